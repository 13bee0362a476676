/*
 * Draws the panel's small IMGUI controls (a float slider, an integer slider and a color swatch
 * row), each bound to a BepInEx ConfigEntry. Labels go through Text, which tints with
 * RadioUI.TextCol and then restores GUI.contentColor. Swatches are painted with TexProbe.Fill and
 * covered by invisible buttons.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BigWalkRadioMusic
{
    // 面板里的几种小组件。
    // 文字颜色读自 RadioUI.TextCol；绘图一律走 TexProbe.Fill(矩形, 颜色)（见 TexProbe.cs）。
    internal static class UiHelpers
    {
        /// <summary>
        /// Created on the first ColorPicker call and reused afterwards.
        /// </summary>
        private static GUIStyle _mini;

        private static void Text(string s)
        {
            var prev = GUI.contentColor;
            GUI.contentColor = RadioUI.TextCol;
            GUILayout.Label(s);
            GUI.contentColor = prev;
        }
        private static void Text(string s, float width)
        {
            var prev = GUI.contentColor;
            GUI.contentColor = RadioUI.TextCol;
            GUILayout.Label(s, GUILayout.Width(width));
            GUI.contentColor = prev;
        }

        // 滑条
        internal static void Slider(string label, ConfigEntry<float> ce, float min, float max, string fmt)
        {
            if (ce == null) return;
            Text(label + "：" + ce.Value.ToString(fmt));
            float v = GUILayout.HorizontalSlider(ce.Value, min, max);
            // Writing back only when the change exceeds 0.001 leaves ce.Value untouched on frames
            // where the slider did not move.
            if (Mathf.Abs(v - ce.Value) > 0.001f) ce.Value = v;
        }

        // 调色盘：10 枚纯色方钮 + 当前色名。
        // 选中态 —— 外扩 3px 的浅色 (0.92,0.96,1) 底框；
        // 自定义 (9) —— 灰色方钮 (0.45,0.45,0.45) + RadioUI.TextCol 文字“自定”。
        internal static void ColorPicker(string label, ConfigEntry<int> ce)
        {
            if (ce == null) return;
            if (_mini == null)
            {
                // 显式指定 fontSize / 对齐 / 内边距的小号居中字
                _mini = new GUIStyle(GUI.skin.label);
                _mini.fontSize = 11;
                _mini.alignment = TextAnchor.MiddleCenter;
                _mini.padding = new RectOffset(0, 0, 0, 0);
            }
            GUILayout.BeginHorizontal();
            Text(label + "：", 170f);
            // Runs from 0 to LyricColors.Custom inclusive, so the custom slot is the last swatch.
            for (int i = 0; i <= LyricColors.Custom; i++)
            {
                bool sel = ce.Value == i;
                var hit = GUILayoutUtility.GetRect(30f, 24f, GUILayout.Width(30f), GUILayout.Height(24f));
                // The highlight is drawn before the swatch. Since the swatch is inset 1px and the
                // highlight grows 3px, a 4px frame stays visible around it.
                if (sel)
                    TexProbe.Fill(new Rect(hit.x - 3f, hit.y - 3f, hit.width + 6f, hit.height + 6f),
                                                  new Color(0.92f, 0.96f, 1f));
                var fillCol = (i == LyricColors.Custom) ? new Color(0.45f, 0.45f, 0.45f) : LyricColors.At(i);
                TexProbe.Fill(new Rect(hit.x + 1f, hit.y + 1f, hit.width - 2f, hit.height - 2f), fillCol); // 内缩 1px 的纯色方块
                // GUIStyle.none makes the button invisible over the swatch, and clicking the
                // already selected swatch does not save again.
                if (GUI.Button(hit, "", GUIStyle.none) && ce.Value != i)
                { ce.Value = i; Plugin.SaveConfig(); }
                if (i == LyricColors.Custom)
                {
                    var prev = GUI.contentColor;
                    GUI.contentColor = RadioUI.TextCol;
                    GUI.Label(new Rect(hit.x - 1f, hit.y + 4f, hit.width + 2f, hit.height), "自定", _mini);
                    GUI.contentColor = prev;
                }
            }
            // Clamping keeps an out-of-range stored value from indexing past Names.
            Text(LyricColors.Names[Mathf.Clamp(ce.Value, 0, LyricColors.Custom)]);
            GUILayout.EndHorizontal();
        }

        // 整数滑条
        internal static void SliderInt(string label, ConfigEntry<float> ce, int min, int max)
        {
            if (ce == null) return;
            // The stored float is rounded and clamped before display. A value outside min..max
            // therefore shows as the nearest bound but is not written back until the slider moves.
            int v = Mathf.Clamp(Mathf.RoundToInt(ce.Value), min, max);
            Text(label + "：" + v);
            int nv = Mathf.RoundToInt(GUILayout.HorizontalSlider(v, min, max));
            if (nv != v) ce.Value = nv;
        }
    }
}
