using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BigWalkRadioMusic;

// Loads a same-name .lrc (timestamped preferred) or .txt (plain, line-per-line) sitting next
// to the audio file and tracks the current line from the playback time. Display only.
internal static class Lyrics
{
    private static string _path = "";
    private static string _stamp = "";      // "ticks|length" of the last parsed file
    private static float[] _t = new float[0];
    private static string[] _s = new string[0];
    private static float[] _plainDur = new float[0];
    private static int _idx = -1;
    private static float _time;
    private static string _lastMiss = "";
    private static string _extKey = "";    // last external-lyrics source identity

    internal static bool HasData { get { return _s.Length > 0; } }
    internal static string Source { get { return _path; } }
    internal static int LineCount { get { return _s.Length; } }
    internal static int Index { get { return _idx; } }
    /// <summary>
    /// Prev is empty at index 0 and before the first line (-1).
    /// </summary>
    internal static string Prev { get { return _idx > 0 ? _s[_idx - 1] : ""; } }
    internal static string Next { get { return (_idx >= 0 && _idx + 1 < _s.Length) ? _s[_idx + 1] : ""; } }
    internal static string Cur { get { return (_idx >= 0 && _idx < _s.Length) ? _s[_idx] : ""; } }

    internal static float Progress
    {
        get
        {
            // Plain text has no times until Tick spreads it, so the index is checked against _t.
            if (_idx < 0 || _idx >= _t.Length) return 0f;
            float a = _t[_idx];
            // The last line is assumed to last 4 s. A last stamp at 180 s reaches 1 at 184 s.
            float b = (_idx + 1 < _t.Length) ? _t[_idx + 1] : a + 4f;
            // Equal stamps, as from one text with several tags, count as fully sung.
            if (b <= a) return 1f;
            return Mathf.Clamp01((_time - a) / (b - a));
        }
    }

    internal static void Clear()
    {
        _path = ""; _stamp = ""; _t = new float[0]; _s = new string[0]; _plainDur = new float[0];
        _idx = -1; _time = 0f; _extKey = "";
    }

    // ── selection ───────────────────────────────────────────────────────────
    internal static void Load(string audioPath)
    {
        try
        {
            if (string.IsNullOrEmpty(audioPath)) { Clear(); return; }
            string dir = Path.GetDirectoryName(audioPath);
            string stem = Path.GetFileNameWithoutExtension(audioPath);
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem)) { Clear(); return; }

            string found = null;
            // The exact stem is tried first, in this order, so a timed .lrc wins over a .txt. Only
            // these case spellings are tried.
            string[] exts = { ".lrc", ".LRC", ".Lrc", ".txt", ".TXT" };
            for (int i = 0; i < exts.Length && found == null; i++)
            {
                string cand = Path.Combine(dir, stem + exts[i]);
                if (File.Exists(cand)) found = cand;
            }

            // Loose fallback, only when enabled: strip a leading track number ("03 song.lrc").
            if (found == null && Plugin.LyricLoose != null && Plugin.LyricLoose.Value)
            {
                string stripped = StripIndex(stem);
                if (stripped != stem)
                {
                    string[] exts2 = { ".lrc", ".LRC", ".txt", ".TXT" };
                    for (int i = 0; i < exts2.Length && found == null; i++)
                    {
                        string cand = Path.Combine(dir, stripped + exts2[i]);
                        if (File.Exists(cand)) found = cand;
                    }
                }
                if (found == null)
                {
                    // Directory with a single lyric file is almost certainly its pair.
                    List<string> sibs = new List<string>();
                    try
                    {
                        // A listing failure leaves no siblings, so nothing is picked.
                        string[] all = Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly);
                        for (int i = 0; i < all.Length; i++)
                        {
                            string ext = Path.GetExtension(all[i]).ToLowerInvariant();
                            if (ext == ".lrc" || ext == ".txt") sibs.Add(all[i]);
                        }
                    }
                    catch { }
                    // With two or more lyric files the pairing is ambiguous and none is used.
                    if (sibs.Count == 1) found = sibs[0];
                }
            }

            if (found == null)
            {
                Clear();
                // The miss is logged once per stem, not every time the track is loaded.
                if (_lastMiss != stem)
                {
                    _lastMiss = stem;
                    Plugin.Info("这首没有歌词文件：找的是「" + stem + ".lrc」（同目录放一份即可）");
                }
                return;
            }
            _lastMiss = "";

            string stamp;
            try
            {
                // Write time plus size. An edit to the file changes the stamp and forces a
                // re-parse.
                stamp = File.GetLastWriteTime(found).Ticks.ToString() + "|" + new FileInfo(found).Length.ToString();
            }
            catch { stamp = ""; }

            // The same file, unchanged, keeps _idx and skips re-parsing.
            if (found == _path && stamp == _stamp) return; // already parsed — keep _idx intact

            _path = found;
            _stamp = stamp;
            _idx = -1;
            var raw = File.ReadAllLines(found, Encoding.UTF8);
            bool plain = Path.GetExtension(found).ToLowerInvariant() == ".txt";
            Parse(raw, plain);
            Plugin.Info("歌词已载入：" + Path.GetFileName(found)
                        + "（" + _s.Length + " 句"
                        + (_t.Length > 0 ? "，带时间轴" : "，按行均分") + "）");
        }
        catch (Exception e)
        {
            Plugin.Warn("歌词载入失败：" + e.GetBaseException().Message);
            Clear();
        }
    }

    private static string StripIndex(string s)
    {
        int i = 0;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        // A name that is all digits or has no leading digits is returned unchanged. "03 - song"
        // becomes "song".
        if (i == 0 || i >= s.Length) return s;
        char c = s[i];
        if (c == '.' || c == '-' || c == '_' || c == ' ' || c == '、')
            return s.Substring(i + 1).TrimStart('.', '-', '_', ' ');
        return s;
    }

    // External lyrics (timed lines supplied from outside). Treated like a parsed .lrc file.
    internal static void LoadExternal(string key, List<KeyValuePair<float, string>> lines)
    {
        try
        {
            // No lines (yet, or at all): the previous song's lines must not stay on screen.
            if (lines == null || lines.Count == 0) { if (HasData) Clear(); return; }
            // Clear() resets _extKey, so the key is set again right after it.
            if (key == _extKey) return; // unchanged — keep _idx so rendering does not restart
            Clear();
            _extKey = key;
            // Times are stored as given. Tick's binary search expects them in ascending order.
            _t = new float[lines.Count];
            _s = new string[lines.Count];
            for (int i = 0; i < lines.Count; i++)
            {
                _t[i] = lines[i].Key;
                _s[i] = lines[i].Value;
            }
            _path = "（外部来源）";
            _stamp = key;
            Plugin.Info("外部歌词已载入：" + _s.Length + " 句（" + key + "）");
        }
        catch (Exception e)
        {
            Plugin.Warn("外部歌词载入失败：" + e.GetBaseException().Message);
        }
    }

    internal static void ResetExternal()
    {
        _extKey = "";
    }

    private static void Parse(string[] raw, bool plain)
    {
        List<float> ts = new List<float>();
        List<string> tx = new List<string>();

        if (!plain) Stamps(raw, ts, tx);

        // A .lrc without any valid stamp falls back to plain lines.
        if (ts.Count == 0)
        {
            var lines = new List<string>();
            for (int i = 0; i < raw.Length; i++)
            {
                string t = raw[i] == null ? "" : raw[i].Trim();
                if (t.Length > 0) lines.Add(t);
            }
            _s = lines.ToArray();
            _t = new float[0];
            // All-zero durations mean Tick has not yet spread the lines over the track.
            _plainDur = new float[_s.Length];
            return;
        }

        // LRC can be authored out of order; sort a copy so seek can binary-search.
        int n = ts.Count;
        int[] ord = new int[n];
        for (int i = 0; i < n; i++) ord[i] = i;
        // Ties keep file order, so lines sharing a stamp stay in their written order.
        Array.Sort(ord, delegate(int a, int b)
        {
            int c = ts[a].CompareTo(ts[b]);
            return c != 0 ? c : a.CompareTo(b);
        });
        _t = new float[n];
        _s = new string[n];
        for (int i = 0; i < n; i++) { _t[i] = ts[ord[i]]; _s[i] = tx[ord[i]]; }
        _plainDur = new float[0];
    }

    // Timed entries of LRC lines: every [mm:ss.xx] stamp gives one (time, text) pair, in file order.
    private static void Stamps(string[] raw, List<float> ts, List<string> tx)
    {
        for (int i = 0; i < raw.Length; i++)
        {
            string line = raw[i];
            if (string.IsNullOrEmpty(line)) continue;
            List<float> stamps = new List<float>();
            int p = 0;
            // "[00:12.00][01:30.00]text" yields two entries with the same text.
            while (p < line.Length && line[p] == '[')
            {
                int close = line.IndexOf(']', p);
                if (close < 0) break;
                if (TryParseTag(line.Substring(p + 1, close - p - 1), out float sec)) stamps.Add(sec);
                p = close + 1;
            }
            string text = p > 0 ? line.Substring(p).Trim() : "";
            if (stamps.Count == 0) continue; // metadata tag ([ti:], [ar:]) or blank
            for (int k = 0; k < stamps.Count; k++)
            {
                ts.Add(stamps[k]);
                tx.Add(text);
            }
        }
    }

    // Timed lines of an LRC text, sorted by time (ties keep file order). Used for lyrics that arrive as text.
    internal static List<KeyValuePair<float, string>> TimedLines(string text)
    {
        var ts = new List<float>();
        var tx = new List<string>();
        Stamps((text ?? "").Replace("\r", "").Split('\n'), ts, tx);
        var r = new List<KeyValuePair<float, string>>();
        for (int i = 0; i < ts.Count; i++) r.Add(new KeyValuePair<float, string>(ts[i], tx[i]));
        // OrderBy is stable, so lines sharing a stamp stay in their written order.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(r, kv => kv.Key));
    }

    private static bool TryParseTag(string tag, out float sec)
    {
        sec = 0f;
        if (string.IsNullOrEmpty(tag)) return false;
        int colon = tag.IndexOf(':');
        if (colon <= 0) return false;
        if (!int.TryParse(tag.Substring(0, colon), out int m)) return false;
        // Colons after the minutes become a decimal point, so "01:23:45" and "01:23.45" both give
        // 83.45 s.
        string rest = tag.Substring(colon + 1).Replace('：', ':').Replace(':', '.');
        if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) return false;
        sec = m * 60f + s;
        return true;
    }

    // ── wire sync ───────────────────────────────────────────────────────────
    // Adopt a line index computed elsewhere instead of deriving it from song time.
    internal static void SyncToIndex(int idx)
    {
        // -1 is accepted and means before the first line.
        if (_s.Length == 0 || idx < -1 || idx >= _s.Length) return;
        _idx = idx;
    }

    internal static void Tick(float time, float duration)
    {
        _time = time;
        if (_s.Length == 0) return;

        // _plainDur is non-empty only for plain text, so a built plain timeline is checked again.
        if (_t.Length == 0 || _plainDur.Length > 0)
        {
            // Plain text: spread the lines across the track so it still reads as lyrics.
            if (duration <= 0.5f) return;
            // The plain timeline is rebuilt only when the duration moves by 0.5 s or more.
            if (!(_plainDur.Length == _s.Length && Mathf.Abs(_plainDur[0] - duration) < 0.5f && _plainDur[0] > 0f))
            {
                // For example, 20 lines over 200 s start every 10 s.
                float dt = duration / Mathf.Max(1, _s.Length);
                _t = new float[_s.Length];
                for (int i = 0; i < _s.Length; i++) { _t[i] = i * dt; _plainDur[i] = duration; }
            }
        }

        // Binary search the line playing at this time (the hot path runs every frame).
        int lo = 0, hi = _t.Length - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            // A line becomes current 0.02 s before its stamp. Before the first stamp found stays
            // -1.
            if (_t[mid] <= time + 0.02f) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        _idx = found;
    }
}
