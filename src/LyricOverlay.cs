using System;
using System.Collections.Generic;
using UnityEngine;

namespace BigWalkRadioMusic;

// Draws the current lyric line (with the previous and next lines) either as a screen overlay
// or anchored in the world in front of the listener.
internal static class LyricOverlay
{
    /// <summary>
    /// Keyed by the requested size before clamping. The beat pulse yields many sizes, so the whole
    /// cache is dropped once it grows past 120 entries.
    /// </summary>
    private static readonly Dictionary<int, GUIStyle> _cache = new Dictionary<int, GUIStyle>();
    /// <summary>
    /// Start values make the first line, like any line whose hash differs, restart the fade-in.
    /// </summary>
    private static int _lastSig = -2;
    private static float _fadeAt = -10f;
    private static bool _loggedOnce;
    private static bool _errLogged;

    private static bool _useHostRef;
    private static Vector3 _refPos;
    private static float _refYaw;

    // Forward vector of a horizontal yaw (deg).
    private static Vector3 ForwardOf(float yawDeg)
    {
        float r = yawDeg * Mathf.Deg2Rad;
        var f = new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
        return f.normalized;
    }

    private static Vector3 HostForward() => ForwardOf(RadioSync.HostCamYaw);

    private static GUIStyle Style(int size)
    {
        if (_cache.TryGetValue(size, out GUIStyle st) && st != null) return st;
        if (_cache.Count > 120) _cache.Clear();
        st = new GUIStyle(GUI.skin.label);
        st.fontSize = Mathf.Clamp(size, 8, 96);
        st.alignment = TextAnchor.MiddleCenter;
        st.richText = true;
        st.wordWrap = false;
        st.clipping = TextClipping.Overflow;
        st.normal.textColor = Color.white;
        _cache[size] = st;
        return st;
    }

    // Escape only the two tag delimiters so user lyric text can never open a color tag.
    private static string Esc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace('<', '＜').Replace('>', '＞');
    }

    internal static void Draw()
    {
        if (!LyricStyle.Show) return;

        // Decide the display line. With lyrics it's the current line; otherwise the
        // now-playing text is shown instead.
        bool hasLrc = Lyrics.HasData && !string.IsNullOrEmpty(Lyrics.Cur);
        string cur;
        if (hasLrc)
        {
            cur = Lyrics.Cur;
        }
        else
        {
            cur = RadioSync.NowPlayingText;
            if (string.IsNullOrEmpty(cur)) return;
        }

        float now = Time.unscaledTime;
        // A line is identified by its string hash. A new hash restarts the fade-in.
        int sig = cur.GetHashCode();
        if (sig != _lastSig) { _lastSig = sig; _fadeAt = now; }
        // Alpha ramps from 0 to 1 over 0.22 s. At 0.11 s after a change it is 0.5. On the frame of
        // the change it is 0, so nothing is drawn.
        float alpha = Mathf.Clamp01((now - _fadeAt) / 0.22f);
        if (alpha <= 0.01f) return;

        int sz = Mathf.RoundToInt(LyricStyle.Size);
        string prev = hasLrc ? Lyrics.Prev : "";
        string next = hasLrc ? Lyrics.Next : "";
        float prog = hasLrc ? Lyrics.Progress : -1f;

        // Screen overlay: stacked Prev/Cur/Next, no world anchor.
        if (!LyricStyle.World)
        {
            // Screen mode scales OffsetX by 40 px per unit. Y is a fraction of the screen height.
            DrawStack(prev, cur, next, Screen.width * 0.5f + LyricStyle.OffsetX * 40f, Screen.height * LyricStyle.Y, sz, 1f, alpha, prog);
            return;
        }

        Camera cam = null;
        // A failing Camera.main lookup skips the whole frame.
        try { cam = Camera.main; } catch { }
        if (cam == null) return;

        float h = LyricStyle.Height;
        float fwd = LyricStyle.Forward;
        float spread = LyricStyle.Spread;
        bool follow = LyricStyle.FollowView;

        // Use the host listener's pose as the reference when one is available.
        _useHostRef = LyricStyle.Active && (RadioSync.HostCamValid || RadioSync.HostPoseValid);
        // TiltOf reads this reference pose. DrawTrail overwrites it per entry before drawing.
        if (_useHostRef) { _refPos = RadioSync.HostCamPos; _refYaw = RadioSync.HostCamYaw; }

        // No host pose and no atmosphere geometry -> follow camera.
        if (!AtmosRig.HasGeometry && !_useHostRef) follow = true;

        // Trail mode: each line keeps its own world anchor and older lines fade out.
        if (LyricStyle.Trail) { DrawTrail(cam, hasLrc, sz, h, fwd, alpha); return; }

        // Anchor direction: host listener, render camera (follow) or the atmosphere rig.
        Vector3 ahead, center, side;
        if (_useHostRef)
        {
            ahead = HostForward();
            // Follow keeps the anchor at least 1.5 m ahead and at 35% of the configured height.
            center = follow
                ? RadioSync.HostCamPos + ahead * Mathf.Max(1.5f, fwd) + new Vector3(0f, h * 0.35f, 0f)
                : RadioSync.HostCamPos + ahead * fwd + new Vector3(0f, h, 0f);
        }
        else if (follow)
        {
            Transform c;
            try { c = cam.transform; } catch { c = null; }
            if (c == null) return;
            // Flattened to the horizon. When looking almost straight up or down the flat vector is
            // near zero, so the full forward is used instead.
            ahead = new Vector3(c.forward.x, 0f, c.forward.z);
            if (ahead.sqrMagnitude < 0.01f) ahead = c.forward;
            ahead.Normalize();
            center = c.position + ahead * Mathf.Max(1.5f, fwd) + new Vector3(0f, h * 0.35f, 0f);
        }
        else
        {
            float yr = AtmosRig.Yaw * Mathf.Deg2Rad;
            ahead = new Vector3(Mathf.Sin(yr), 0f, Mathf.Cos(yr));
            center = AtmosRig.Center + ahead * fwd + new Vector3(0f, h, 0f);
        }
        // For example, ahead (0,0,1) gives side (1,0,0).
        side = new Vector3(ahead.z, 0f, -ahead.x); // ahead rotated -90 deg about up -> listener's right

        // Shift the anchor sideways by the configured offset.
        if (Mathf.Abs(LyricStyle.OffsetX) > 0.001f) center += side * LyricStyle.OffsetX;

        if (LyricStyle.TwoSides)
        {
            // Two-sides mode: the current line on the left and the next line on the right.
            DrawWorldText(cam, center - side * spread, cur, sz, alpha, prog, LyricColors.Main);
            if (!string.IsNullOrEmpty(next))
                DrawWorldText(cam, center + side * spread, next, sz, alpha * 0.92f, -1f, LyricColors.Main);
            // _loggedOnce is shared with the trail-mode log, so only the first mode used logs.
            // Reset re-arms it.
            if (!_loggedOnce)
            {
                _loggedOnce = true;
                Plugin.Info("左右各一句歌词已就位（间距 " + spread.ToString("0.0") + "m / 前方 " + fwd.ToString("0.0") + "m / 高 " + h.ToString("0.0") + "m）");
            }
            return;
        }

        // Single-anchor mode: the Prev/Cur/Next stack projected from the world anchor.
        // A point behind, too close or far off screen draws nothing this frame.
        if (!Project(cam, center, out float sx, out float sy, out float scale)) return;
        DrawStack(prev, cur, next, sx, sy, sz, scale, alpha, prog);
    }

    // One world-anchored lyric line in trail mode.
    private sealed class Trail
    {
        public string Text;
        public Vector3 Pos;
        public int Line;
        public Vector3 RefPos;  // host listener pose this anchor was made against
        public float RefYaw;
    }

    private static readonly List<Trail> _trail = new List<Trail>();
    private static int _trailLine = -99;
    private static string _trailSrc = "";

    private static void DrawTrail(Camera cam, bool hasLrc, int baseSize, float h, float fwd, float alpha)
    {
        int idx = hasLrc ? Lyrics.Index : -1;

        string src = Lyrics.Source;
        // A different lyric source starts a fresh trail. -99 makes any later index, including -1,
        // count as a new line.
        if (src != _trailSrc) { _trail.Clear(); _trailSrc = src; _trailLine = -99; }
        if (idx < 0 && _trail.Count > 0 && !hasLrc) _trail.Clear();

        Transform ct;
        try { ct = cam.transform; } catch { ct = null; }
        if (ct == null) return;

        // A trail entry is spawned only once, on the frame the line index changes.
        if (hasLrc && idx != _trailLine)
        {
            // A seek (back-jump) drops the old trail.
            if (idx < _trailLine) _trail.Clear();
            Vector3 spawn;
            Vector3 refPos;
            float refYaw;
            if (_useHostRef)
            {
                // Anchor the line from the host listener's pose.
                RadioSync.Anchor an;
                // Returning before _trailLine is updated means the same index is retried next
                // frame.
                if (!RadioSync.TryAnchor(idx, out an)) return; // no pose yet: wait a frame

                spawn = an.Pos;
                refPos = an.RefPos;
                refYaw = an.RefYaw;
            }
            else
            {
                // Anchor ahead of the camera on the level horizon, independent of head pitch.
                Vector3 ahead = new Vector3(ct.forward.x, 0f, ct.forward.z);
                if (ahead.sqrMagnitude < 0.01f) ahead = ct.forward;
                ahead.Normalize();
                Vector3 rt = new Vector3(ahead.z, 0f, -ahead.x);
                spawn = ct.position + ahead * Mathf.Max(1.5f, fwd) + new Vector3(0f, h, 0f)
                        + rt * LyricStyle.OffsetX;
                refPos = ct.position;
                // Without a host pose, the entry keeps the local camera pose for TiltOf.
                refYaw = ct.eulerAngles.y;
            }
            _trailLine = idx;
            _trail.Add(new Trail { Text = Lyrics.Cur, Pos = spawn, Line = idx, RefPos = refPos, RefYaw = refYaw });
            int max = LyricStyle.TrailCount;
            while (_trail.Count > max) _trail.RemoveAt(0);
            if (!_loggedOnce)
            {
                _loggedOnce = true;
                Plugin.Info("跟随生成歌词已启用：第 " + (idx + 1) + " 句在前方生成锚点 ("
                            + spawn.x.ToString("0.0") + ", " + spawn.y.ToString("0.0") + ", " + spawn.z.ToString("0.0")
                            + ")，最多保留 " + max + " 句");
            }
        }

        if (_trail.Count == 0) return;

        // Entry i gets i/denom, which is 0 for the oldest and 1 for the newest. With 3 entries
        // lifeA is 0.3, 0.65 and 1.
        float denom = _trail.Count - 1;
        for (int i = 0; i < _trail.Count; i++)
        {
            Trail t = _trail[i];
            bool cur = t.Line == idx;
            // Only the live line uses real progress. Earlier lines count as fully sung.
            float prog = cur ? Lyrics.Progress : (t.Line < idx ? 1f : 0f);
            // Older spots fade, the newest keeps full readability.
            float lifeA = denom <= 0f ? 1f : Mathf.Lerp(0.3f, 1f, i / denom);
            float a = alpha * (cur ? 1f : lifeA);
            if (a <= 0.02f) continue;
            // Each entry is tilted against the pose it was spawned from, not the current one.
            if (_useHostRef) { _refPos = t.RefPos; _refYaw = t.RefYaw; }
            DrawWorldText(cam, t.Pos, t.Text, baseSize, a, prog, LyricColors.Main, cur);
        }
    }

    // Screen-space projection of a world point with a distance-based scale factor.
    private static bool Project(Camera cam, Vector3 world, out float cx, out float cy, out float scale)
    {
        cx = 0f; cy = 0f; scale = 1f;
        Vector3 s3;
        try { s3 = cam.WorldToScreenPoint(world); } catch { return false; }
        // s3.z is depth along the view. Points behind or within 0.5 units are rejected.
        if (s3.z <= 0.5f) return false;
        float dist = 0f;
        try { dist = Vector3.Distance(cam.transform.position, world); } catch { }
        if (dist < 0.05f) return false; // too close to the camera
        // Scale is 1 at 6 m and 2 at 3 m. At 20 m the raw 0.3 is clamped up to 0.42.
        scale = Mathf.Clamp(6.0f / dist, 0.42f, 2.1f);
        cx = s3.x;
        // Screen space has its origin at the bottom and IMGUI at the top.
        cy = Screen.height - s3.y;
        // The margins keep partly visible text drawn near the edges.
        if (cx < -400f || cx > Screen.width + 400f) return false;
        if (cy < -240f || cy > Screen.height + 240f) return false;
        return true;
    }

    // Left-right tilt vs the listener: returns the X squash and the shear amplitude
    // (sign preserved) for text seen at an angle. 1/0 when head-on.
    private static void TiltOf(Camera cam, Vector3 world, out float kx, out float sh)
    {
        kx = 1f; sh = 0f;
        float tilt = LyricStyle.Tilt;
        if (tilt <= 0.01f) return;

        Vector3 camPos;
        Vector3 camFwd;
        if (_useHostRef) { camPos = _refPos; camFwd = ForwardOf(_refYaw); }
        else
        {
            Transform ct;
            try { ct = cam.transform; } catch { ct = null; }
            if (ct == null) return;
            camPos = ct.position; camFwd = ct.forward;
        }

        Vector3 toText = world - camPos;
        toText.y = 0f;
        camFwd.y = 0f;
        // Near-zero vectors have no usable direction, so the text stays head-on.
        if (toText.sqrMagnitude < 0.04f || camFwd.sqrMagnitude < 0.04f) return;
        toText.Normalize();
        camFwd.Normalize();
        // The clamp keeps Acos from returning NaN when float error pushes the dot slightly past
        // ±1.
        float ang = Mathf.Acos(Mathf.Clamp(Vector3.Dot(camFwd, toText), -1f, 1f));
        // Features never vanish into edge-on; 0.28 keeps them legible at the ends.
        float squash = Mathf.Max(0.28f, Mathf.Cos(ang));
        // Positive when the text is to the listener's right.
        float sign = Vector3.Cross(camFwd, toText).y >= 0f ? 1f : -1f;
        kx = Mathf.Lerp(1f, squash, tilt);
        sh = Mathf.Lerp(0f, Mathf.Sin(ang) * 0.42f * sign, tilt);
    }

    private static void DrawWorldText(Camera cam, Vector3 world, string text, int baseSize,
                                      float alpha, float prog, Color col, bool live = true)
    {
        if (string.IsNullOrEmpty(text) || !Project(cam, world, out float cx, out float cy, out float scale)) return;

        // Size is clamped to 9..96 after perspective scaling.
        int size = Mathf.Clamp(Mathf.RoundToInt(baseSize * scale), 9, 96);
        float w = Mathf.Min(Screen.width - 20f, 1400f);
        float h = size * 1.42f;
        var rect = new Rect(cx - w * 0.5f, cy - h * 0.5f, w, h);

        TiltOf(cam, world, out float kx, out float sh);
        // The finally block restores this matrix even when drawing throws.
        var prev = GUI.matrix;
        bool tilted = Mathf.Abs(kx - 1f) > 0.01f || Mathf.Abs(sh) > 0.005f;
        try
        {
            if (tilted)
            {
                // Squash X and shear about the row centre so the text slants with the viewing angle.
                float cxc = rect.x + rect.width * 0.5f;
                float cyc = rect.y + rect.height * 0.5f;
                var shear = Matrix4x4.identity;
                shear.m00 = kx;
                shear.m01 = sh;
                // The shear is applied about the row centre so the row does not slide sideways. The
                // incoming matrix is applied after it, so any outer GUI scaling is kept and the
                // pivot stays the row centre.
                GUI.matrix = prev
                             * Matrix4x4.TRS(new Vector3(cxc, cyc, 0f), Quaternion.identity, Vector3.one)
                             * shear
                             * Matrix4x4.TRS(new Vector3(-cxc, -cyc, 0f), Quaternion.identity, Vector3.one);
            }
            Line(text, rect, size, col, alpha, prog, live);
        }
        catch
        {
            // Logged once for the whole run; Reset does not clear this flag.
            if (!_errLogged) { _errLogged = true; Plugin.Warn("歌词绘制异常（已吞掉，避免刷屏）"); }
        }
        finally { GUI.matrix = prev; }
    }

    // Prev / current / next stacked around a single anchor, each centered on the same GUI
    // x as the current line. Shared by the screen overlay and the single-anchor world mode.
    // `scale` is the perspective factor (1 for the screen overlay).
    private static void DrawStack(string prev, string cur, string next,
                                  float cx, float cy, int baseSize, float scale,
                                  float alpha, float prog)
    {
        // The minimum here is 10, while the world path allows 9.
        int size = Mathf.Clamp(Mathf.RoundToInt(baseSize * scale), 10, 96);
        // Neighbour lines are 72% of the main size with a floor of 8. Size 30 gives 22.
        int small = Mathf.Max(8, Mathf.RoundToInt(size * 0.72f));
        float w = Mathf.Min(Screen.width - 20f, 1400f);
        float x = cx - w * 0.5f;
        float lh = size * 1.42f;
        float smallLh = small * 1.42f;
        Color main = LyricColors.Main;

        if (!string.IsNullOrEmpty(prev))
            Line(prev, new Rect(x, cy - lh * 0.5f - smallLh * 0.92f, w, smallLh), small, main, alpha * 0.55f, -1f);
        Line(cur, new Rect(x, cy - lh * 0.5f, w, lh), size, main, alpha, prog);
        if (!string.IsNullOrEmpty(next))
            Line(next, new Rect(x, cy + lh * 0.5f + smallLh * 0.05f, w, smallLh), small, main, alpha * 0.55f, -1f);
    }

    private static void Line(string text, Rect r, int size, Color col, float alpha, float prog, bool live = true)
    {
        if (alpha <= 0.01f) return;
        float beat = Plugin.LyricBeat != null ? Mathf.Clamp01(Plugin.LyricBeat.Value) : 0f;
        // prog >= 0 marks the current line. Callers pass -1 for neighbour lines; older trail lines
        // keep their sung colours (prog 1 or 0) with live false.
        if (beat > 0.001f && prog >= 0f && live) // current line only — prev/next stay steady
        {
            float pulse = AtmosRig.Beat * beat;
            if (pulse > 0.001f)
            {
                // With pulse 1 and size 40 the rect rises 13.6 px, the size becomes 44 and alpha
                // grows by 18% before clamping.
                r.y -= pulse * size * 0.34f; // grow upward
                size = Mathf.Clamp(Mathf.RoundToInt(size * (1f + pulse * 0.11f)), 8, 96);
                alpha = Mathf.Clamp01(alpha * (1f + pulse * 0.18f));
            }
        }
        // The pulsed size is the cache key, so each pulse size gets its own style.
        GUIStyle st = Style(size);

        string body;
        if (LyricColors.Grad)
        {
            // For example, progress 0.5 on a 10-character line splits after 5 characters.
            int split = prog >= 0f
                ? Mathf.Clamp(Mathf.RoundToInt(prog * text.Length), 0, text.Length)
                : -1;
            body = LyricColors.GradBody(text, split);
        }
        else if (prog >= 0f)
        {
            int split = Mathf.Clamp(Mathf.RoundToInt(prog * text.Length), 0, text.Length);
            // Each half is escaped after splitting, so the inserted colour tags are the only tags
            // in the body.
            string a = Esc(text.Substring(0, split));
            string b = Esc(text.Substring(split));
            body = "<color=" + LyricColors.SungHex + ">" + a + "</color>"
                 + "<color=" + LyricColors.MainHex + ">" + b + "</color>";
        }
        else
        {
            body = Esc(text);
        }

        Color prev = GUI.contentColor;
        try
        {
            // Four black copies offset by 2 px form an outline behind the text.
            GUI.contentColor = new Color(0f, 0f, 0f, alpha * 0.72f); // backdrop shadow
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), body, st);
            GUI.Label(new Rect(r.x - 2, r.y - 2, r.width, r.height), body, st);
            GUI.Label(new Rect(r.x + 2, r.y - 2, r.width, r.height), body, st);
            GUI.Label(new Rect(r.x - 2, r.y + 2, r.width, r.height), body, st);
            // contentColor multiplies tag colours. White leaves tagged text as given, and untagged
            // lines take col.
            Color tint = (prog >= 0f || LyricColors.Grad) ? Color.white : col;
            GUI.contentColor = new Color(tint.r, tint.g, tint.b, alpha);
            GUI.Label(r, body, st);
        }
        catch
        {
            if (!_errLogged) { _errLogged = true; Plugin.Warn("歌词绘制异常（已吞掉，避免刷屏）"); }
        }
        finally { GUI.contentColor = prev; }
    }

    internal static void Reset()
    {
        _cache.Clear();
        _lastSig = -2;
        _fadeAt = -10f;
        _loggedOnce = false;
        _trail.Clear();
        _trailLine = -99;
        _trailSrc = "";
    }
}
