/*
 * Supplies lyric colours for rich-text output: a preset palette chosen by index, current colours
 * read from LyricStyle on every access, and #RRGGBB strings for color tags. GradBody builds a
 * gradient string one character at a time. MainHex and SungHex cache their text and recompute it
 * only when the colour changes.
 */
using UnityEngine;

namespace BigWalkRadioMusic;

/// <summary>
/// 歌词配色：主色 / 已唱色 / 渐变标志 / 渐变终色 取自全局登记位 <see cref="LyricStyle"/>，另有预设盘、十六进制转换与渐变拼色。
/// </summary>
internal static class LyricColors
{
    /// <summary>选项：白 / 暖黄 / 金黄 / 冰蓝 / 樱粉 / 薄荷 / 橙 / 紫 / 红 / 自定义。</summary>
    internal const int Custom = 9;

    /// <summary>
    /// Names has one more entry than Preset; the last entry, at index Custom, has no palette colour
    /// and is resolved from RGB instead.
    /// </summary>
    internal static readonly string[] Names = { "白", "暖黄", "金黄", "冰蓝", "樱粉", "薄荷", "橙", "紫", "红", "自定义" };

    private static readonly Color[] Preset =
    {
        new Color(1.000f,1.000f,1.000f),   // 白
        new Color(1.000f,0.851f,0.541f),   // 暖黄
        new Color(1.000f,0.773f,0.239f),   // 金黄
        new Color(0.498f,0.847f,1.000f),   // 冰蓝
        new Color(1.000f,0.620f,0.769f),   // 樱粉
        new Color(0.486f,0.941f,0.722f),   // 薄荷
        new Color(1.000f,0.604f,0.361f),   // 橙
        new Color(0.753f,0.608f,1.000f),   // 紫
        new Color(1.000f,0.420f,0.420f),   // 红
    };

    // ---- 当前主色 / 已唱色 / 渐变标志 / 渐变终色：全局登记位 LyricStyle ----
    internal static Color Main => LyricStyle.MainCol;

    internal static Color Sung => LyricStyle.SungCol;

    internal static bool Grad => LyricStyle.GradOn;

    internal static Color GradTo => LyricStyle.GradToCol;

    // ---- 取色 / 拼字 ----
    internal static Color At(int idx) => (idx < 0 || idx >= Preset.Length) ? Color.white : Preset[idx];   // 取预设色
    internal static Color Resolve(int idx, float r, float g, float b) => idx == Custom ? new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b)) : At(idx);   // 自定义=RGB，预设=盘色

    /// <summary>渐变展开体 <c>&lt;color=..&gt;字&lt;/color&gt;</c> 序列：主色到渐变终色逐字插值；
    /// sung &lt; 0 整行原色，否则第 sung 个字起压暗到 0.62。尖括号换成全角以免破坏富文本。</summary>
    internal static string GradBody(string text, int sung)
    {
        if (string.IsNullOrEmpty(text)) return "";
        int L = text.Length;
        Color a = Main, b = GradTo;
        var sb = new System.Text.StringBuilder(L * 24);
        for (int i = 0; i < L; i++)
        {
            // Example: a 5-character line uses factors 0, 0.25, 0.5, 0.75 and 1, so the first
            // character is Main and the last is GradTo; a single character takes Main.
            Color c = L <= 1 ? a : Color.Lerp(a, b, (float)i / (L - 1));
            // Example: sung = 2 keeps characters 0–1 at full brightness and multiplies the RGB of
            // every later character by 0.62.
            float f = sung < 0 || i < sung ? 1f : 0.62f;
            sb.Append("<color=").Append(Hex(new Color(c.r * f, c.g * f, c.b * f))).Append('>')
              .Append(text[i] switch { '<' => '＜', '>' => '＞', var ch => ch }).Append("</color>");
        }
        return sb.ToString();
    }

    // ---- 十六进制色串（颜色变了才重算）----
    internal static string MainHex
    {
        get
        {
            Color c = Main;
            // Hex runs only when the colour differs from the cached one, so repeated reads reuse
            // the same string.
            if (c != _mainC) { _mainC = c; _mainHex = Hex(c); }
            return _mainHex;
        }
    }

    internal static string SungHex
    {
        get
        {
            Color c = Sung;
            if (c != _sungC) { _sungC = c; _sungHex = Hex(c); }
            return _sungHex;
        }
    }

    internal static string Hex(Color c)   // RGB8 拼 #RRGGBB（钳到 [0,255]，不带透明度）
    {
        // Example: a channel of 0.851 becomes round(217.005) = 217, which is D9; values outside
        // 0–1 are clamped after scaling.
        int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255), g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255), b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
        return "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
    }

    private static string _mainHex = "#FFFFFF", _sungHex = "#FFD98A";   // 缓存的色串
    private static Color _mainC = new Color(-1, -1, -1), _sungC = new Color(-1, -1, -1);   // 缓存对应的颜色（哨兵值保证首次必算）
}
