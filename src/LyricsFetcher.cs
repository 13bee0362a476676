/*
 * Fetches missing lyrics for songs in the radio library and writes each one as a UTF-8 .lrc beside
 * its audio file. It handles one song and one HTTP request at a time, driven from Tick each frame
 * rather than from a thread. Request and FillAll add jobs to _queue, and Tick takes one, marks it
 * in _tried and calls StartSearch. Poll then routes each finished response by stage to OnSearch,
 * OnKrcs and OnDownload, and each of these either sends the next request through Send or ends with
 * Fail. All progress lives in static fields shared by these methods, so only one job is active and
 * _stage must return to Idle before the next job starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;

namespace BigWalkRadioMusic
{
    // ==============================================================
    //  自动搜歌词
    //      流程  搜索 mobiles.kugou.com/api/v3/search/song → 比对（时长 / 歌手 / 版本）
    //        → krcs.kugou.com/search 拿 id+accesskey → lyrics.kugou.com 下载
    //        → 解码后以 UTF-8（无 BOM）写成与音频同名的 .lrc
    //      因网络错 / 限流 / 超时放弃的歌会从「已搜过」里移除，之后还能再排
    // ==============================================================
    internal static class LyricsFetcher
    {
        // ---- 搜索状态 ----
        private static readonly HashSet<string> _tried = new HashSet<string>();   // 这次会话里已经排过的路径
        /// <summary>
        /// The request in flight, or null when idle; Send replaces it and Dispose releases it, so
        /// at most one request exists at a time.
        /// </summary>
        private static UnityWebRequest _web;
        /// <summary>
        /// Which step the current request belongs to; any value other than Idle makes Tick hand
        /// control to Poll instead of starting new work.
        /// </summary>
        private static Stage _stage = Stage.Idle;
        /// <summary>
        /// _deadline is the absolute unscaled time at which the in-flight request is abandoned;
        /// _nextAllowed is the earliest time Tick may send anything, used both for MinGap spacing
        /// and for throttle back-off.
        /// </summary>
        private static float _deadline, _nextAllowed;
        /// <summary>
        /// The song being worked on. It stays set after the job ends, which is why Request compares
        /// against it only while _stage is not Idle.
        /// </summary>
        private static Job _job;
        /// <summary>
        /// Hash of the best search hit, carried from OnSearch to StartKrcs.
        /// </summary>
        private static string _hash = "";
        /// <summary>
        /// 0 means title plus first artist and 1 means title alone; OnSearch moves from 0 to 1
        /// once, when nothing scores high enough.
        /// </summary>
        private static int _queryStep;                                            // 搜「歌名 歌手」不行再只搜歌名
        private static string _status = "";

        // ---- 限流 / 重试 ----
        private static Stage _lastStage = Stage.Idle;
        /// <summary>
        /// The last request sent, kept so a throttled request can be re-sent unchanged from Tick.
        /// </summary>
        private static string _lastUrl = "", _lastRef = "";
        /// <summary>
        /// Number of re-sends already made for the current request; Poll allows another only while
        /// this is below 4.
        /// </summary>
        private static int _retry;
        /// <summary>
        /// Set by Poll when a throttled request should be re-sent once _nextAllowed has passed.
        /// </summary>
        private static bool _retryPending;

        // ---- 计数 ----
        internal static int HitCount, TryCount;            // 本次会话：写成功了多少首 / 一共搜了多少首
        /// <summary>
        /// Working counters behind HitCount and TryCount; the public pair is refreshed only on
        /// success and when Fail gives up.
        /// </summary>
        private static int _hit, _try;

        /// <summary>
        /// First-in, first-out list of pending jobs; Tick always takes index 0.
        /// </summary>
        private static readonly List<Job> _queue = new List<Job>();

        internal static string Status { get { return _status; } }
        /// <summary>
        /// False during a throttle back-off wait, because Poll sets _stage to Idle while the retry
        /// is pending.
        /// </summary>
        internal static bool Busy { get { return _stage != Stage.Idle; } }
        internal static int QueueLength { get { return _queue.Count; } }

        // 版本关键词：两边的版本标签必须一致（伴奏 / 纯音乐 / 翻唱 不能当原曲）
        private static readonly string[] VerTags = new string[]
        {
            "dj", "remix", "live", "inst", "instrumental", "cover", "acoustic",
            "伴奏", "纯音乐", "翻唱", "加速", "慢速", "女声", "男声", "8d", "环绕",
            "现场", "钢琴", "吉他", "抖音", "铃声", "合唱",
        };

        /// <summary>
        /// Everything one lookup needs, fixed at enqueue time: the full audio path, the target .lrc
        /// path, the title and artist parsed from the file name, and the duration in seconds.
        /// </summary>
        private struct Job
        {
            public string AudioPath, LrcPath, Title, Artist;
            public float Dur;
        }

        /// <summary>
        /// Idle plus the three request steps in order: Search, then Krcs, then Download.
        /// </summary>
        private enum Stage { Idle, Search, Krcs, Download }

        /// <summary>
        /// Clears the session memory so that songs given up for non-network reasons can be queued
        /// again; _queue, the active job and the public counters are left untouched.
        /// </summary>
        internal static void ResetSession() { _tried.Clear(); _hit = 0; _try = 0; }

        // ==============================================================
        //  入队 —— 每首只排一次，立刻返回，不卡游戏
        // ==============================================================
        internal static void Request(string audioPath, float duration)
        {
            // Every check runs before anything is queued, and exceptions are logged rather than
            // thrown, so callers on the game thread are never interrupted.
            try
            {
                if (string.IsNullOrEmpty(audioPath) || !File.Exists(audioPath)) return;
                string full = Path.GetFullPath(audioPath);
                // The .lrc sits next to the audio with the same stem; for example, /music/a.mp3
                // gives /music/a.lrc.
                string lrcPath = Path.ChangeExtension(full, ".lrc");
                if (File.Exists(lrcPath)) return;                       // 早就有词了
                if (_tried.Contains(full)) return;                      // 这次会话已经搜过
                // A duration at or below half a second is treated as unknown and read from the
                // file's metadata instead.
                if (duration <= 0.5f) duration = AudioMeta.Duration(full);
                if (_stage != Stage.Idle && _job.AudioPath == full) return;     // 正在搜它
                for (int i = 0; i < _queue.Count; i++)
                    if (_queue[i].AudioPath == full) return;                    // 已经在排队

                // Artist and title come only from the file name, as split by SplitName.
                SplitName(Path.GetFileNameWithoutExtension(full), out string artist, out string title);
                _queue.Add(new Job
                {
                    AudioPath = full, LrcPath = lrcPath,
                    Title = title, Artist = artist, Dur = duration,
                });
            }
            catch (Exception e) { Plugin.Warn("排入歌词搜索失败：" + e.GetBaseException().Message); }
        }

        // 把库里所有还没有 .lrc 的歌全排上
        internal static int FillAll()
        {
            // queued counts each file without an .lrc that was handed to Request, including files
            // that Request then skipped as already tried or already queued.
            int queued = 0;
            try
            {
                List<string> all = RadioLibrary.Files;
                for (int i = 0; i < all.Count; i++)
                {
                    string p = all[i];
                    string lrc = Path.ChangeExtension(p, ".lrc");
                    if (File.Exists(lrc)) continue;
                    // The duration is read here up front, so Request's metadata fallback only runs
                    // if this returns 0.5 or less.
                    Request(p, AudioMeta.Duration(p)); queued++;
                }
            }
            catch (Exception e) { Plugin.Warn("批量补词失败：" + e.GetBaseException().Message); }
            return queued;
        }

        // ==============================================================
        //  每帧推进（不开线程）
        // ==============================================================
        internal static void Tick()
        {
            // Any exception drops the active request via HardReset, so a bad response cannot leave
            // _stage stuck.
            try
            {
                // 启动后第一次：若开了「自动补词」就把没词的歌全排上（只一次）
                if (!_autoFilled && Time.unscaledTime > 6f)
                {
                    // Set first, so the fill is attempted once per process whatever it finds.
                    _autoFilled = true;
                    if (Plugin.AutoFetchLyric != null && Plugin.AutoFetchLyric.Value)
                    {
                        int n = FillAll();
                        if (n > 0) Plugin.Info("启动自动补词：" + n + " 首缺 .lrc，已排队慢慢抓（不影响游戏）");
                    }
                }
                // While a request is active, this frame only polls it; nothing new starts until it
                // finishes or times out.
                if (_stage != Stage.Idle) { Poll(); return; }
                // Enforces both the MinGap spacing between requests and the throttle back-off
                // window.
                if (Time.unscaledTime < _nextAllowed) return;

                // A pending retry takes priority over the queue and re-sends the exact same URL
                // and stage, so a throttled Krcs or Download step resumes without repeating the
                // search.
                if (_retryPending && _retry < 4 && _job.AudioPath != null)
                {
                    _retryPending = false;
                    _retry++;
                    Send(_lastUrl, _lastStage, _lastRef);
                    return;
                }

                if (_queue.Count == 0) return;
                // The job is marked in _tried as soon as it starts, so Request refuses it until
                // Fail removes it or ResetSession clears the set.
                _job = _queue[0];
                _queue.RemoveAt(0);
                _tried.Add(_job.AudioPath);
                // Per-job state is reset here; without this, leftovers from the previous song
                // could skip the title-and-artist query or inherit its retry count.
                _queryStep = 0;
                _hash = "";
                _retry = 0;
                _retryPending = false;
                // _try counts a started lookup; Fail takes it back for songs given up for reasons
                // other than network errors, throttling or timeout.
                _try++;
                StartSearch();
            }
            catch (Exception e)
            {
                Plugin.Warn("歌词搜索异常：" + e.GetBaseException().Message);
                HardReset();
            }
        }

        private static void Poll()
        {
            // Having no request object while not Idle is inconsistent, so HardReset returns to
            // Idle.
            if (_web == null) { HardReset(); return; }
            bool done;
            // An exception while reading isDone is treated as finished, so the result checks below
            // report the error.
            try { done = _web.isDone; } catch { done = true; }
            if (!done)
            {
                // This deadline runs alongside the request's own timeout and catches requests that
                // never report done.
                if (Time.unscaledTime > _deadline)
                {
                    // The stage name is taken here because Fail resets it to Idle. A timeout gives
                    // the song up, so it can be queued again.
                    string stage = _stage.ToString();
                    Dispose();
                    Fail("超时（" + stage + "）", true);
                }
                return;
            }
            // text is read only on success; on failure, err holds the request error or the
            // exception thrown while reading the result.
            bool ok = false; string text = "", err = ""; long code = 0;
            try
            {
                ok = _web.result == UnityWebRequest.Result.Success;
                code = _web.responseCode;
                if (ok) text = _web.downloadHandler != null ? _web.downloadHandler.text : "";
                else err = _web.error;
            }
            catch (Exception e) { err = e.GetBaseException().Message; }
            // The stage is read before Dispose so the switch below still knows which step produced
            // this response.
            Stage doneStage = _stage;
            Dispose();

            if (!ok)
            {
                // 被限流 / 网关拦：隔一会儿再试（不放弃这首）
                bool throttled = code == 403 || code == 429 || code == 503 || code == 502;
                if (throttled && _retry < 4)
                {
                    _retryPending = true;
                    // _stage goes Idle so Tick stops polling, while the job itself stays alive
                    // through _retryPending.
                    _stage = Stage.Idle;
                    // The wait grows linearly: with _retry at 0, 1, 2 and 3 the waits are 8, 16,
                    // 24 and 32 seconds. A fifth throttle, with _retry at 4, falls through to
                    // Fail.
                    _nextAllowed = Time.unscaledTime + 8f * (_retry + 1);
                    _status = "被限流了，等 " + (8 * (_retry + 1)) + " 秒重试（第 " + (_retry + 1) + " 次）";
                    Plugin.Info(_status);
                    return;
                }
                // Both messages contain a keyword that Fail looks for, so the song is removed from
                // _tried and can be queued again later.
                Fail(throttled ? "接口限流" : "网络错误 " + err, true);
                return;
            }

            // A successful response clears the retry budget, so each step gets its own four
            // retries.
            _retry = 0;
            _retryPending = false;
            switch (doneStage)
            {
                case Stage.Search: OnSearch(text); break;
                case Stage.Krcs: OnKrcs(text); break;
                case Stage.Download: OnDownload(text); break;
                // Idle here means the state was changed mid-request, so the response is dropped.
                default: HardReset(); break;
            }
        }

        // ---------------------------------------------------- 1) 搜索
        private static void StartSearch()
        {
            string q;
            // The first query adds the artist to narrow the results; an empty artist starts
            // straight away with the bare title.
            if (_queryStep == 0 && !string.IsNullOrEmpty(_job.Artist))
            {
                // 歌手可以是多人 —— 只取第一个
                string firstArtist = _job.Artist;
                // For example, 'A/B' or 'A、B' becomes 'A'; a separator at index 0 is ignored
                // because cut must be above 0.
                int cut = firstArtist.IndexOfAny(new char[] { '/', '&', '_', '、' });
                if (cut > 0) firstArtist = firstArtist.Substring(0, cut);
                q = Bare(_job.Title) + " " + firstArtist.Trim();
            }
            else q = Bare(_job.Title);
            _status = "搜索歌词：" + q;
            // Asks for the first 10 results, with the mobile site passed as the Referer.
            Send("https://mobiles.kugou.com/api/v3/search/song?format=json&keyword=" + Esc(q)
                 + "&page=1&pagesize=10", Stage.Search, "https://m.kugou.com/");
        }

        /// <summary>
        /// One scored search hit; Dur holds whole seconds as given in the search results.
        /// </summary>
        private sealed class Cand
        {
            public string Hash = "", Title = "", Artist = "";
            public int Dur;
            public float Score;
        }

        private static void OnSearch(string text)
        {
            Dictionary<string, object> root = MiniJson.Parse(text);
            // Hits are read from data.info; a missing or non-list value leaves info null, so best
            // stays null.
            List<object> info = MiniJson.List(MiniJson.Get(root, "data", "info"));
            Cand best = null;
            if (info != null)
            {
                for (int i = 0; i < info.Count; i++)
                {
                    Dictionary<string, object> it = MiniJson.Dict(info[i]);
                    if (it == null) continue;
                    Cand c = new Cand
                    {
                        Hash = MiniJson.Str(it, "hash"),
                        Title = MiniJson.Str(it, "songname"),
                        Artist = MiniJson.Str(it, "singername"),
                        Dur = (int)MiniJson.Num(it, "duration"),
                    };
                    // A hit without a hash cannot be followed up, and one without a title cannot
                    // be scored.
                    if (string.IsNullOrEmpty(c.Hash) || string.IsNullOrEmpty(c.Title)) continue;
                    c.Score = ScoreOf(c.Title, c.Artist, c.Dur, _job.Title, _job.Artist, _job.Dur);
                    // Hits below MinScore (55) are dropped even if they are the best; on a tie the
                    // earlier hit is kept, because the comparison is strict.
                    if (c.Score < MinScore) continue;
                    if (best == null || c.Score > best.Score) best = c;
                }
            }
            if (best == null)
            {
                // Falls back once to a title-only search. After that an empty result gives up, and
                // because the reason has none of Fail's keywords, the song stays in _tried.
                if (_queryStep == 0) { _queryStep = 1; StartSearch(); return; }
                Fail("没搜到匹配的歌词", true);
                return;
            }
            _hash = best.Hash;
            _status = "找到匹配：" + best.Artist + " - " + best.Title + "（" + best.Dur + "s，分 " + best.Score.ToString("0") + "）";
            // The hit's own duration, not the file's, is sent to the next step.
            StartKrcs(best.Dur);
        }

        // ---------------------------------------------------- 2) 拿候选
        private static void StartKrcs(int kgDur)
        {
            // Converts the hit's seconds to milliseconds, for example 215 to 215000; the keyword
            // is left empty, so the hash alone identifies the song.
            Send("https://krcs.kugou.com/search?ver=1&man=yes&client=mobi&keyword=&duration=" + (kgDur * 1000)
                 + "&hash=" + Esc(_hash), Stage.Krcs, "https://m.kugou.com/");
        }

        private static void OnKrcs(string text)
        {
            Dictionary<string, object> root = MiniJson.Parse(text);
            List<object> cands = MiniJson.List(MiniJson.Get(root, "candidates"));
            if (cands == null || cands.Count == 0) { Fail("这首歌没有歌词", true); return; }
            // Candidate durations are compared in milliseconds against the file's duration, not
            // against the search hit's.
            double target = _job.Dur * 1000.0;
            Dictionary<string, object> pick = null;
            double bestD = double.MaxValue;
            for (int i = 0; i < cands.Count; i++)
            {
                Dictionary<string, object> c = MiniJson.Dict(cands[i]);
                if (c == null || string.IsNullOrEmpty(MiniJson.Str(c, "id"))
                    || string.IsNullOrEmpty(MiniJson.Str(c, "accesskey"))) continue;
                double d = MiniJson.Num(c, "duration");
                // With both durations known, the closer candidate wins. If either is unknown, the
                // first usable candidate gets distance 0 and later ones get MaxValue, so the first
                // is kept.
                double diff = (target > 1 && d > 1) ? Math.Abs(d - target) : (pick == null ? 0 : double.MaxValue);
                if (pick == null || diff < bestD) { pick = c; bestD = diff; }
                // Example: with a target of 215000 and a candidate at 214300, the difference is
                // 700, under 1200, so the scan stops there.
                if (target > 1 && d > 1 && Math.Abs(d - target) < 1200) break;   // 时长对上了 = 就是它
            }
            if (pick == null) { Fail("歌词候选都不可用", true); return; }
            string id = MiniJson.Str(pick, "id"), ak = MiniJson.Str(pick, "accesskey");
            // The chosen id and accesskey go to the download step, which asks for lrc format in
            // utf8.
            Send("https://lyrics.kugou.com/download?ver=1&client=pc&id=" + Esc(id)
                 + "&accesskey=" + Esc(ak) + "&fmt=lrc&charset=utf8", Stage.Download, "https://krcs.kugou.com/");
        }

        // ---------------------------------------------------- 3) 下载 + 写文件
        private static void OnDownload(string text)
        {
            Dictionary<string, object> root = MiniJson.Parse(text);
            // The lyrics arrive as Base64 in the content field.
            string b64 = MiniJson.Str(root, "content");
            if (string.IsNullOrEmpty(b64)) { Fail("歌词内容为空", true); return; }
            string lrc;
            try
            {
                byte[] raw = Convert.FromBase64String(b64);
                lrc = Encoding.UTF8.GetString(raw);
                // A leading byte-order mark is removed after decoding, so the file is written
                // without one.
                if (lrc.Length > 0 && lrc[0] == '\uFEFF') lrc = lrc.Substring(1);
            }
            catch { Fail("歌词解码失败", true); return; }
            if (!Meaningful(lrc)) { Fail("歌词是纯音乐/空词", true); return; }
            try
            {
                string folder = Path.GetDirectoryName(_job.LrcPath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(_job.LrcPath, lrc, new UTF8Encoding(false));      // .lrc = UTF-8 无 BOM
            }
            catch (Exception e) { Fail("写歌词文件失败 " + e.GetBaseException().Message, true); return; }

            // Success is the only place where HitCount and TryCount are both refreshed.
            _hit++; HitCount = _hit; TryCount = _try;
            _status = "已写入歌词：" + Path.GetFileName(_job.LrcPath) + "（" + CountLines(lrc) + " 行）";
            Plugin.Info(_status);
            // 正在播的就是这首 → 立刻重新加载歌词
            try
            {
                string cur = RadioSync.CurrentPath;
                // Full paths are compared because _job.AudioPath was made absolute in Request.
                if (!string.IsNullOrEmpty(cur) && Path.GetFullPath(cur) == _job.AudioPath) Lyrics.Load(_job.AudioPath);
            }
            catch { }
            // Ends the job directly rather than through Fail, with the same MinGap pause before
            // the next request.
            _stage = Stage.Idle;
            _web = null;
            _nextAllowed = Time.unscaledTime + MinGap;
        }

        // 标题里出现了哪些版本关键词（按 VerTags 的下标成位）
        private static int TagMask(string s)
        {
            // Bit i is set when VerTags[i] appears anywhere in the lowercased text. Matching is by
            // substring, so 'instrumental' sets both the inst and the instrumental bits. The i <
            // 31 limit keeps every shift inside an int.
            if (string.IsNullOrEmpty(s)) return 0;
            string low = s.ToLowerInvariant();
            int mask = 0;
            for (int i = 0; i < VerTags.Length && i < 31; i++)
                if (low.IndexOf(VerTags[i], StringComparison.Ordinal) >= 0) mask |= 1 << i;
            return mask;
        }

        // ==============================================================
        //  打分
        //     · 核心歌名必须对上；歌手、时长越接近分越高
        //     · 时长差超过 20 秒、或版本标签（DJ / 伴奏 / 翻唱…）不一致 → 直接排除
        // ==============================================================
        private static float ScoreOf(string kTitle, string kArtist, int kDur,
                                     string title, string artist, float dur)
        {
            // Titles are compared after Norm, so bracketed version text, spacing, punctuation and
            // case do not matter here; versions are judged later by TagMask on the raw titles.
            string t = Norm(title), ct = Norm(kTitle);
            if (ct.Length == 0 || t.Length == 0) return -1f;
            float sc;
            // Exact title 60, containment either way 26. Example: exact title, exact artist and a
            // 1-second gap give 60+25+30 = 115. A containment-only title with no artist match and
            // a 4-second gap gives 26+22 = 48, which is below MinScore.
            if (ct == t) sc = 60f;
            else if (ct.IndexOf(t, StringComparison.Ordinal) >= 0 || t.IndexOf(ct, StringComparison.Ordinal) >= 0) sc = 26f;
            else return -1f;                                  // 核心片名都对不上 → 别碰

            string a = Norm(artist), ca = Norm(kArtist);
            if (a.Length > 0)
            {
                if (ca.Length > 0 && ca == a) sc += 25f;
                else if (ca.Length > 0 && (ca.IndexOf(a, StringComparison.Ordinal) >= 0 || a.IndexOf(ca, StringComparison.Ordinal) >= 0)) sc += 14f;
                else
                {
                    bool part = false;
                    // Splits the raw artist on the listed separators and adds 8 if any part of at
                    // least two normalized characters appears in the hit's artist.
                    string[] parts = artist.Split(new char[] { '/', '&', '_', '、', ',', '，' });
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string q = Norm(parts[i]);
                        if (q.Length >= 2 && ca.IndexOf(q, StringComparison.Ordinal) >= 0) { part = true; break; }
                    }
                    if (part) sc += 8f;
                    // 歌手完全对不上，不直接弃 —— 时长很吻合也可能是同一首
                }
            }

            // Duration is scored only when both sides are above one second; a missing duration
            // neither adds points nor rejects the hit.
            if (dur > 1f && kDur > 1)
            {
                float gap = Mathf.Abs(dur - kDur);
                if (gap <= 2f) sc += 30f;
                else if (gap <= 5f) sc += 22f;
                else if (gap <= 10f) sc += 12f;
                else if (gap <= 20f) sc += 4f;
                else return -1f;                              // 长这么多肯定不是同一个版本
            }

            // Tags are taken from the raw titles, because Norm would already have stripped
            // bracketed labels such as (Live).
            int want = TagMask(title), got = TagMask(kTitle);
            if (want == 0 && got != 0) return -1f;            // DJ / Remix / 伴奏 / 翻唱 永远禁
            if (want != 0 && got == 0) return -1f;            // 指定了版本却搜到原曲 → 砍掉
            // Both sides tagged but sharing no tag, for example live versus cover, is rejected as
            // well.
            if (want != 0 && got != 0 && (want & got) == 0) return -1f;
            if (want != 0 && (want & got) != 0) sc += 8f;
            return sc;
        }

        // 标准化：花括号 / 方括号里的内容（版本信息）挪掉，只留歌名与歌手的核心
        private static string Norm(string s)
        {
            // Bracket tracking is a single flag, not a depth count, so any closing bracket ends
            // the skipped region. Example: 'Song (Live) !' becomes 'song'.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            bool inBrace = false;
            foreach (char ch in s)
            {
                if (ch == '(' || ch == '（' || ch == '[' || ch == '【' || ch == '{') { inBrace = true; continue; }
                if (ch == ')' || ch == '）' || ch == ']' || ch == '】' || ch == '}') { inBrace = false; continue; }
                if (inBrace) continue;
                if (char.IsWhiteSpace(ch) || char.IsPunctuation(ch) || char.IsSymbol(ch)) continue;   // 标点 / 书名号 / 空格全扔掉
                sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        // 不带括号的片名（搜歌时用）
        private static string Bare(string s)
        {
            // Unlike Norm, this keeps spaces and punctuation, counts nesting depth, and does not
            // treat curly braces as brackets. Example: 'Song 【伴奏】' becomes 'Song'. A title made
            // only of bracketed text falls back to the trimmed original, so the query is never
            // empty.
            if (string.IsNullOrEmpty(s)) return "";
            int depth = 0;
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '(' || ch == '（' || ch == '[' || ch == '【') { depth++; continue; }
                if (ch == ')' || ch == '）' || ch == ']' || ch == '】') { if (depth > 0) depth--; continue; }
                if (depth <= 0) sb.Append(ch);
            }
            string r = sb.ToString().Trim();
            return r.Length > 0 ? r : s.Trim();
        }

        // 从文件名拆出歌手 + 歌名
        //     典型格式：「歌手 - 歌名」；没有分隔符时剥掉开头的序号
        private static void SplitName(string stem, out string artist, out string title)
        {
            // Only the first ' - ' splits, so 'A - B - C' gives artist 'A' and title 'B - C'. In
            // the artist, ' _ ' becomes ' / ', which StartSearch and ScoreOf treat as a separator;
            // a dash at index 0 is not a split.
            artist = "";
            title = stem ?? "";
            if (string.IsNullOrEmpty(stem)) return;
            int dash = stem.IndexOf(" - ", StringComparison.Ordinal);
            if (dash > 0)
            {
                artist = stem.Substring(0, dash).Replace(" _ ", " / ").Trim();
                title = stem.Substring(dash + 3).Trim();
                return;
            }
            // 没分隔符：「01.Title」「01-Title」 —— 把开头的序号剥掉
            int i = 0;
            while (i < stem.Length && char.IsDigit(stem[i])) i++;
            // Example: '07.Title' gives 'Title'. A stem made only of digits, or digits followed by
            // any other character, keeps the whole stem as the title.
            if (i > 0 && i < stem.Length && (stem[i] == '.' || stem[i] == '-' || stem[i] == '_' || stem[i] == ' ' || stem[i] == '、'))
                title = stem.Substring(i + 1).Trim();
        }

        // 这段歌词是不是「纯音乐 / 没有人声」—— 是的话就不拿
        private static bool Meaningful(string lrc)
        {
            // Counts non-whitespace characters outside [...] tags, so timestamp and metadata tags
            // are excluded. Fewer than 6 counts as empty, and a text mentioning 纯音乐 with fewer
            // than 40 is treated as an instrumental placeholder.
            if (string.IsNullOrEmpty(lrc)) return false;
            int letters = 0;
            bool inTag = false;
            foreach (char ch in lrc)
            {
                if (ch == '[') { inTag = true; continue; }
                if (ch == ']') { inTag = false; continue; }
                if (inTag || char.IsWhiteSpace(ch)) continue;
                letters++;
            }
            if (letters < 6) return false;                               // 连一行歌词都没有
            if (lrc.IndexOf("纯音乐", StringComparison.Ordinal) >= 0 && letters < 40) return false;
            return true;
        }

        private static int CountLines(string s)
        {
            // Counts newline characters plus one, so text ending in a newline reports one extra
            // line; the result is used only in the status message.
            int n = 1;
            for (int i = 0; i < s.Length; i++) if (s[i] == '\n') n++;
            return n;
        }

        // ==============================================================
        //  请求（都走 Unity 自己的 UnityWebRequest）
        // ==============================================================
        private static string Esc(string s)
        {
            // Percent-encodes the UTF-8 bytes of s, leaving only ASCII letters, digits and - _ . ~
            // as they are. A space becomes %20, and each byte of a multi-byte character gets its
            // own %XX.
            if (string.IsNullOrEmpty(s)) return "";
            byte[] b = Encoding.UTF8.GetBytes(s);
            StringBuilder sb = new StringBuilder(b.Length * 3);
            for (int i = 0; i < b.Length; i++)
            {
                byte c = b[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '_' || c == '.' || c == '~') sb.Append((char)c);
                else sb.Append('%').Append(c.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sent as the User-Agent header on every request.
        /// </summary>
        private const string UA = "Mozilla/5.0 (iPhone; CPU iPhone OS 14_0 like Mac OS X) AppleWebKit/605.1.15 Mobile/15E148";
        /// <summary>
        /// In seconds; used both as the request's own timeout and to set the _deadline that Poll
        /// checks.
        /// </summary>
        private const float ReqTimeout = 12f;
        private const float MinGap = 0.7f;          // 两次请求至少隔这么久
        private const float MinScore = 55f;         // 低于这个就是「没搜到」

        private static void Send(string url, Stage stage, string referer)
        {
            // Releases any previous request first, so only one is ever held. The URL, stage and
            // referer are saved before sending, so Tick can repeat this exact request after a
            // throttle.
            Dispose();
            _stage = stage;
            _lastUrl = url; _lastStage = stage; _lastRef = referer;
            _deadline = Time.unscaledTime + ReqTimeout;
            // If creating or sending fails, Fail resets to Idle; its reason has none of the
            // network keywords, so the song stays in _tried.
            try
            {
                UnityWebRequest w = UnityWebRequest.Get(url);
                w.timeout = (int)ReqTimeout;
                w.SetRequestHeader("User-Agent", UA);
                w.SetRequestHeader("Referer", referer);
                w.SetRequestHeader("Accept", "*/*");
                w.SendWebRequest();
                _web = w;
            }
            catch (Exception e) { Plugin.Warn("发起歌词请求失败：" + e.GetBaseException().Message); Fail("请求失败", true); }
        }

        /// <summary>
        /// Disposes of and forgets the current request; exceptions from Dispose are swallowed, so
        /// cleanup cannot interrupt a reset.
        /// </summary>
        private static void Dispose()
        {
            if (_web != null)
            {
                try { _web.Dispose(); } catch { }
                _web = null;
            }
        }

        // ==============================================================
        //  失败处理
        //     · 放弃这首时：网络错 / 限流 / 超时 → 从「已搜过」里移除，之后还能再排；
        //       其他原因 → 不计入搜索次数
        //     · 不放弃时只复位状态
        // ==============================================================
        private static void Fail(string why, bool giveUp)
        {
            // The reason is matched by substring, so a caller's message must contain one of those
            // keywords for the song to be queued again; any other reason leaves the song in _tried
            // until ResetSession.
            Dispose();
            _stage = Stage.Idle;
            _nextAllowed = Time.unscaledTime + MinGap;
            _web = null;
            _retryPending = false;
            _retry = 0;
            if (giveUp)
            {
                if (why.IndexOf("网络", StringComparison.Ordinal) >= 0
                    || why.IndexOf("限流", StringComparison.Ordinal) >= 0
                    || why.IndexOf("超时", StringComparison.Ordinal) >= 0)
                    _tried.Remove(_job.AudioPath);
                else
                    _try--;
                TryCount = _try;
                _status = "没找到：" + Path.GetFileNameWithoutExtension(_job.AudioPath) + "（" + why + "）";
                Plugin.Info("自动搜歌词失败：" + Path.GetFileName(_job.AudioPath) + " → " + why);
            }
        }

        /// <summary>
        /// Checked by Tick against 6 seconds of unscaled time and never cleared, so the auto-fill
        /// runs once per process, even across ResetSession.
        /// </summary>
        private static bool _autoFilled;            // 启动后自动补词一次（只 1 次）

        /// <summary>
        /// Unlike Fail, this only drops the request and returns to Idle, leaving _tried, the
        /// counters and _nextAllowed as they are.
        /// </summary>
        private static void HardReset()
        {
            Dispose();
            _stage = Stage.Idle;
            _web = null;
        }
    }
}
