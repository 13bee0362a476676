/*
 * Keeps one BepInEx boolean config entry that chooses English or Chinese UI text. Init binds it
 * once; until then IsEnglish is false and Toggle does nothing and returns false. Toggle writes the
 * flipped value back to the entry, and T and the label properties read it on every call.
 */
using BepInEx.Configuration;

namespace BigWalkRadioMusic;

/// <summary>
/// 双语切换：中文 ↔ English，由配置项 "English" 决定。
/// </summary>
internal static class I18n
{
    /// <summary>当前是否英文；配置尚未绑定时为中文。</summary>
    internal static bool IsEnglish => _english != null && _english.Value;

    /// <summary>绑定配置项；只在首次调用时生效。</summary>
    internal static void Init(ConfigFile config)
    {
        if (_english != null) return;
        _english = config.Bind("界面/UI", "English", false,
            "界面语言：false=中文，true=English。也可用 F9 面板的「中/EN」按钮实时切换。");
    }

    /// <summary>中英二选一。</summary>
    internal static string T(string zh, string en) => IsEnglish ? en : zh;

    /// <summary>切换，返回切换后是否英文。</summary>
    internal static bool Toggle()
    {
        if (_english == null) return false;
        _english.Value = !_english.Value;
        return _english.Value;
    }

    /// <summary>切换按钮上的标签：中文界面按钮写 EN，英文界面写中文。</summary>
    internal static string ButtonLabel => IsEnglish ? "中文" : "EN";

    /// <summary>当前已在用的语言，给「状态：」一行用。</summary>
    internal static string CurrentLabel => IsEnglish ? "English" : "中文";

    private static ConfigEntry<bool> _english;
}
