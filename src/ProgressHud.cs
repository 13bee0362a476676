/*
 * Draws RadioSync.HudText as an IMGUI label that appears to hang 2.2 m ahead of the main camera
 * and 1.55 m above it, reprojected to screen space on every call. Draw uses GUI.Label, so it has
 * to run during an OnGUI pass. It returns early when the FloatingProgress setting is off, the text
 * is empty, there is no main camera, or the anchor is behind the viewer. The GUIStyle is cached
 * and rebuilt only when a different size is requested.
 */
using UnityEngine;

namespace BigWalkRadioMusic
{
    internal static class ProgressHud
    {
        private static GUIStyle _st;
        /// <summary>
        /// Starts at -1 so the first Style call always builds a style.
        /// </summary>
        private static int _size = -1;

        /// <summary>
        /// The cache is keyed by the requested size, but the font size is clamped to 10 through 48.
        /// GUI.skin is only valid inside OnGUI, which is another reason Draw must be called there.
        /// </summary>
        private static GUIStyle Style(int size)
        {
            if (_st != null && _size == size) return _st;
            _st = new GUIStyle(GUI.skin.label);
            _st.fontSize = Mathf.Clamp(size, 10, 48);
            _st.alignment = TextAnchor.MiddleCenter;
            _st.richText = false;
            _st.wordWrap = false;
            _st.clipping = TextClipping.Overflow;
            _st.normal.textColor = Color.white;
            _size = size;
            return _st;
        }

        internal static void Draw()
        {
            try
            {
                if (Plugin.FloatingProgress == null || !Plugin.FloatingProgress.Value) return;
                string txt = RadioSync.HudText;
                if (string.IsNullOrEmpty(txt)) return;
                Camera cam = null;
                try { cam = Camera.main; } catch { }
                if (cam == null) return;
                Transform tr = null;
                try { tr = cam.transform; } catch { }
                if (tr == null) return;
                // 水平方向的前方（不管你是不是平视）
                Vector3 fwd = new Vector3(tr.forward.x, 0f, tr.forward.z);
                // When looking straight up or down, the flattened vector is near zero. Falling
                // back to the full forward vector keeps Normalize from returning zero and placing
                // the label on the camera itself.
                if (fwd.sqrMagnitude < 0.01f) fwd = tr.forward;
                fwd.Normalize();
                Vector3 anchor = tr.position + fwd * 2.2f + new Vector3(0f, 1.55f, 0f);
                Vector3 sp = cam.WorldToScreenPoint(anchor);
                // A z of 0.3 or less means the point is behind or almost at the camera, so nothing
                // is drawn.
                if (sp.z <= 0.3f) return; // 在身后
                float cx = sp.x;
                // WorldToScreenPoint measures y from the bottom while GUI rects measure from the
                // top. For example, with a screen height of 1080 and sp.y of 700, cy becomes 380.
                float cy = Screen.height - sp.y;
                // The width is capped at 900 and keeps a 40 px margin on narrow screens: 1920 wide
                // gives 900, 800 wide gives 760. The text stays centred because of the style's
                // alignment.
                float w = Mathf.Min(Screen.width - 40f, 900f);
                float h = 34f;
                Rect r = new Rect(cx - w * 0.5f, cy - h * 0.5f, w, h);
                var st = Style(20);
                Color prev = GUI.contentColor;
                try
                {
                    // Two black labels offset by ±1.5 px form an outline, then the light-blue text
                    // is drawn on top. The finally block restores contentColor so later OnGUI
                    // drawing is not tinted.
                    GUI.contentColor = new Color(0f, 0f, 0f, 0.75f);
                    GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), txt, st);
                    GUI.Label(new Rect(r.x - 1.5f, r.y - 1.5f, r.width, r.height), txt, st);
                    GUI.contentColor = new Color(0.72f, 0.88f, 1f, 0.95f);
                    GUI.Label(r, txt, st);
                }
                finally { GUI.contentColor = prev; }
            }
            catch { }
        }
    }
}
