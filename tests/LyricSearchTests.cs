/*
 * Checks automatic lyric fetching against a local lyric service that songs are registered with
 * through Service.Song. Tests play or queue tracks named "artist - title" and check the written
 * .lrc, the on-screen and logged status, and what reached the server. Single-track cases run in
 * this process through PlaySearching and Done. The fill-all, scoring and startup cases run a
 * separate host from SearchHost and read its output. Failure cases repoint the web base
 * environment variable at a closed port, at a listener that answers 429, or at one that never
 * answers.
 */
using System.Net;
using System.Text;
using BigWalkRadioMusic;
using Xunit;

public class LyricSearchTests
{
    /// <summary>
    /// One service entry with id, title, artist and length tags and three timed lines; the scoring
    /// test varies the length tag against each track's duration.
    /// </summary>
    static string Entry(string id, string title, string artist, string length) =>
        $"[id:{id}]\n[ti:{title}]\n[ar:{artist}]\n[length:{length}]\n[00:00.50]{title} 第一句歌词\n[00:02.00]{title} 第二句歌词\n[00:04.00]{title} 第三句歌词\n";

    static string LrcOf(string stem) => Path.Combine(Game.MusicDir, stem + ".lrc");

    // 宽松匹配关掉：不然目录里唯一那份 .lrc 会被当成这首的歌词，就不会去搜
    static void PlaySearching(string stem)
    {
        Plugin.LyricLoose.Value = false;
        Plugin.AutoFetchLyric.Value = true;
        Game.Play(stem);
    }

    [Fact]
    public void PlayingATrackWithoutLrcFetchesWritesAndShowsIt()
    {
        Service.Song("s-sky.lrc", Entry("9001", "Sky Song", "Lyn Artist", "00:05"));
        Game.Track("Lyn Artist - Sky Song.wav", 5f);
        PlaySearching("Lyn Artist - Sky Song");
        // The searching status shows first, then the .lrc is written within 10 s.
        Assert.True(Game.Until(() => Game.Screen.Contains("搜索中："), 3f));
        Assert.True(Game.Until(() => File.Exists(LrcOf("Lyn Artist - Sky Song")), 10f));
        Game.Run(0.2f);
        Assert.Contains("已写入歌词：Lyn Artist - Sky Song.lrc（", Game.Screen);
        byte[] b = File.ReadAllBytes(LrcOf("Lyn Artist - Sky Song"));
        // The written file must not start with the UTF-8 byte order mark EF BB BF.
        Assert.False(b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF);
        Assert.Contains("Sky Song 第一句歌词", Encoding.UTF8.GetString(b));
        Assert.EndsWith("Lyn Artist - Sky Song.lrc", Lyrics.Source);
        // The written file is loaded at once: three lines, from the new path.
        Assert.Equal(3, Lyrics.LineCount);
        Done();
    }

    [Fact]
    public void RetryFailedClearsTriedSoTheTrackIsSearchedAgain()
    {
        Game.Track("Kim - Late Entry.wav", 5f);
        PlaySearching("Kim - Late Entry");
        // No entry matches yet, so the first search ends in a miss.
        Assert.True(Game.Until(() => LyricsFetcher.Status.Contains("没找到：Kim - Late Entry（没搜到匹配的歌词）"), 10f));
        Service.Song("s-late.lrc", Entry("9002", "Late Entry", "Kim", "00:05"));
        Game.Click("■ 停止播放");
        PlaySearching("Kim - Late Entry");
        Game.Run(2f);
        // The track counts as tried, so adding the entry and replaying does not search again
        // within 2 s.
        Assert.False(File.Exists(LrcOf("Kim - Late Entry")));
        // Retrying failed items clears that record, so the next play searches and writes the file.
        Game.Click("重试失败项");
        Game.Click("■ 停止播放");
        PlaySearching("Kim - Late Entry");
        Assert.True(Game.Until(() => File.Exists(LrcOf("Kim - Late Entry")), 10f));
        Done();
    }

    [Fact]
    public void ServiceDownOrSilentGivesUpAndThrottleIsRetriedAfterTheWait()
    {
        Service.Song("s-down.lrc", Entry("9003", "Down Time", "Pat", "00:05"));
        Game.Track("Pat - Down Time.wav", 5f);
        string up = Environment.GetEnvironmentVariable("STANDIN_WEB_BASE");
        // Nothing listens on a fresh free port, so the request fails and the status reports a
        // network error.
        Environment.SetEnvironmentVariable("STANDIN_WEB_BASE", "http://127.0.0.1:" + HostProc.FreePort());
        PlaySearching("Pat - Down Time");
        Assert.True(Game.Until(() => LyricsFetcher.Status.Contains("没找到：Pat - Down Time（网络错误"), 10f));

        // 限流：先回 429，等代码定的 8 秒后原样重发
        using var busy = new HttpListener();
        int port = HostProc.FreePort();
        busy.Prefixes.Add($"http://127.0.0.1:{port}/");
        busy.Start();
        int asked = 0;
        // Every request gets status 429 and is counted.
        Task.Run(() => { while (busy.IsListening) { try { var c = busy.GetContext(); asked++; c.Response.StatusCode = 429; c.Response.Close(); } catch { } } });
        Environment.SetEnvironmentVariable("STANDIN_WEB_BASE", "http://127.0.0.1:" + port);
        Game.Click("■ 停止播放");
        PlaySearching("Pat - Down Time");
        Assert.True(Game.Until(() => LyricsFetcher.Status.Contains("被限流了，等 8 秒重试（第 1 次）"), 10f));
        Environment.SetEnvironmentVariable("STANDIN_WEB_BASE", up);
        // Six seconds into the 8 s wait there is still no file.
        Game.Run(6f);
        Assert.False(File.Exists(LrcOf("Pat - Down Time")));
        Assert.True(Game.Until(() => File.Exists(LrcOf("Pat - Down Time")), 8f));
        // asked staying at 1 shows the retry went to the restored base, not back to the throttling
        // listener.
        Assert.Equal(1, asked);
        Done();

        // 不应答：到 12 秒截止算超时，放弃这首，再点一次会重新搜
        using var mute = new HttpListener();
        int mutePort = HostProc.FreePort();
        mute.Prefixes.Add($"http://127.0.0.1:{mutePort}/");
        mute.Start();
        var heard = new List<string>();
        Task.Run(() => { while (mute.IsListening) { try { var c = mute.GetContext(); lock (heard) heard.Add(c.Request.RawUrl); } catch { } } });
        // A separate host whose web base is a listener that accepts requests and never responds;
        // its one track is item 1 in the panel.
        using var host = new HostProc("", h => Game.Wav(Path.Combine(h.MusicDir, "Pat - Silent Wait.wav"), 30f),
            new Dictionary<string, string> { ["STANDIN_WEB_BASE"] = "http://127.0.0.1:" + mutePort });
        host.Cmd("key F9");
        host.Cmd("click 1. Pat");
        // 16 s leaves room past the 12 s cutoff.
        Assert.True(host.WaitOut("自动搜歌词失败：Pat - Silent Wait.wav → 超时（Search）", 16f), host.Out);
        host.Cmd("click ■ 停止播放");
        host.Cmd("wait 0.2");
        host.Cmd("click 1. Pat");
        // Two requests naming the track reach the listener, so a timed-out track is searched again
        // instead of being skipped.
        Assert.True(Game.Until(() => { lock (heard) return heard.Count(u => u.Contains("Silent")) == 2; }, 5f));
    }

    /// <summary>
    /// Puts back the settings PlaySearching changed.
    /// </summary>
    static void Done() { Plugin.AutoFetchLyric.Value = false; Plugin.LyricLoose.Value = true; }

    /// <summary>
    /// Starts a host with 30 s tracks and this process's web base, so it queries the same service.
    /// </summary>
    static HostProc SearchHost(params string[] tracks) =>
        new HostProc("", h =>
        {
            foreach (string t in tracks) Game.Wav(Path.Combine(h.MusicDir, t + ".wav"), 30f);
        }, new Dictionary<string, string> { ["STANDIN_WEB_BASE"] = Environment.GetEnvironmentVariable("STANDIN_WEB_BASE") });

    [Fact]
    public void FillAllFetchesEachMissingTrackInTurnAndReportsMisses()
    {
        // Reading Service.Server first means whatever it sets up on first access is done before
        // songs are registered and the host starts.
        _ = Service.Server;
        Service.Song("f-alpha.lrc", Entry("9101", "Alpha Fill", "Ann", "00:30"));
        Service.Song("f-beta.lrc", Entry("9102", "Beta Fill", "Bob", "00:31"));
        using var host = SearchHost("Ann - Alpha Fill", "Bob - Beta Fill", "Nobody - Unknown Tune");
        host.Cmd("key F9");
        host.Cmd("click 立即补全缺失歌词");
        // None of the three tracks has an .lrc, so all three are queued.
        Assert.True(host.WaitOut("已排入 3 首待搜歌词"));
        Assert.True(host.WaitOut("自动搜歌词失败：Nobody - Unknown Tune.wav → 没搜到匹配的歌词", 20f));
        Assert.True(host.WaitOut("已写入歌词：Bob - Beta Fill.lrc", 20f), host.Out);
        Assert.Contains("已写入歌词：Ann - Alpha Fill.lrc", host.Out);
        Assert.True(File.Exists(Path.Combine(host.MusicDir, "Ann - Alpha Fill.lrc")));
        Assert.False(File.Exists(Path.Combine(host.MusicDir, "Nobody - Unknown Tune.lrc")));
        // 再点一次（启动时的自动补词已过）：上一轮没找到的那首在曲库里补上后就搜得到
        Assert.True(host.WaitOut("启动自动补词", 15f));
        // The missing entry is registered only now, so the second fill-all finds the track the
        // first round missed.
        Service.Song("f-nobody.lrc", Entry("9103", "Unknown Tune", "Nobody", "00:30"));
        host.Cmd("click 立即补全缺失歌词");
        Assert.True(host.WaitOut("已写入歌词：Nobody - Unknown Tune.lrc", 20f), host.Out);
    }

    [Fact]
    public void ScoringTakesOnlyTheSameTitleWithinTwentySecondsAndTheSameVersion()
    {
        _ = Service.Server;
        Service.Song("r-near.lrc", Entry("9201", "Near Gap", "Cy", "00:45"));     // 15 s longer: taken
        Service.Song("r-far.lrc", Entry("9202", "Far Gap", "Cy", "00:55"));       // 25 s longer: not taken
        Service.Song("r-river.lrc", Entry("9203", "River Run (Live)", "Cy", "00:30"));   // only a live version
        Service.Song("r-stream.lrc", Entry("9204", "Stream Bed (Live)", "Cy", "00:30"));
        Service.Song("r-other.lrc", Entry("9205", "Other Artist Song", "Dee", "00:30"));
        Service.Song("r-long.lrc", Entry("9206", "Long Tone", "Cy", "01:01"));
        // Locally, River Run lacks the (Live) tag that the service's only version has, and Other
        // Artist Song has a different artist than the service entry.
        using var host = SearchHost("Cy - Near Gap", "Cy - Far Gap", "Cy - River Run", "Cy - Stream Bed (Live)", "Zed - Other Artist Song");
        // 没放过的 MP3 按 Info 头登记的帧数（大端）算时长：tone3 的音频帧重复 20 遍 ≈ 61 s
        byte[] mp3 = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "tone3.mp3"));
        // Keeps the first 0xE3 bytes once and repeats the rest 20 times, then writes 117 * 20 =
        // 2340 big-endian at offset 0x42. The file then reports about 61 s, within twenty seconds
        // of Long Tone's 01:01.
        var longMp3 = mp3.Take(0xE3).Concat(Enumerable.Repeat(mp3.Skip(0xE3), 20).SelectMany(f => f)).ToArray();
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(longMp3.AsSpan(0x42), 117 * 20);
        File.WriteAllBytes(Path.Combine(host.MusicDir, "Cy - Long Tone.mp3"), longMp3);
        host.Cmd("key F9");
        // The rescan picks up the MP3 written after the host started, making six queued tracks.
        host.Cmd("click 重新扫描音乐目录");
        host.Cmd("wait 0.2");
        host.Cmd("click 立即补全缺失歌词");
        Assert.True(host.WaitOut("已排入 6 首待搜歌词"));
        // Waits until every queued track has either a written line or a failed line.
        Assert.True(Game.Until(() => host.Count("自动搜歌词失败") + host.Count("已写入歌词：") >= 6, 40f), host.Out);
        Assert.Contains("已写入歌词：Cy - Long Tone.lrc", host.Out);
        Assert.Contains("已写入歌词：Cy - Near Gap.lrc", host.Out);
        // Far Gap is 25 s off its 30 s track and River Run has only a live version, so both miss.
        // A different artist still matches, as does Stream Bed with (Live) on both sides.
        Assert.Contains("自动搜歌词失败：Cy - Far Gap.wav → 没搜到匹配的歌词", host.Out);
        Assert.Contains("自动搜歌词失败：Cy - River Run.wav → 没搜到匹配的歌词", host.Out);
        Assert.Contains("已写入歌词：Cy - Stream Bed (Live).lrc", host.Out);
        Assert.Contains("已写入歌词：Zed - Other Artist Song.lrc", host.Out);
    }

    [Fact]
    public void AtLoadTracksWithoutLrcAreQueuedOnceAfterSixSeconds()
    {
        _ = Service.Server;
        Service.Song("l-one.lrc", Entry("9301", "Load One", "Eve", "00:30"));
        using var host = SearchHost("Eve - Load One", "Eve - Load Two");
        // Load Two already has an .lrc, so only Load One counts as missing.
        File.WriteAllText(Path.Combine(host.MusicDir, "Eve - Load Two.lrc"), "[00:00.00]已有\n");
        host.Cmd("wait 4");
        // The unknown command echoes an error only after the 4 s wait has run, which marks that
        // point in the output; no startup fill may have been logged by then.
        host.Cmd("rescan-marker");
        Assert.True(host.WaitOut("unknown command: rescan-marker"));
        Assert.DoesNotContain("启动自动补词", host.Out);
        Assert.True(host.WaitOut("启动自动补词：1 首缺 .lrc", 6f));
        Assert.True(host.WaitOut("已写入歌词：Eve - Load One.lrc", 10f));
        Game.Run(2f);
        // Two seconds later the startup fill has still been logged only once.
        Assert.Equal(1, host.Count("启动自动补词"));
    }
}
