/*
 * Tests the link to an external player process named cloudmusic through a bridge executable.
 * Player writes a catalog of lyric files, starts the player with or without a debug port, and
 * installs the bridge where the plugin looks for it; ToSource switches the lyric source in the
 * panel. Tests check connection status, the followed song and lyric line, pause handling, restarts
 * and reconnects, start from saved config, and how the bridge file is extracted, reused or
 * discarded. Leave returns to the local source, kills the players and restores two switches.
 */
using System.Diagnostics;
using BigWalkRadioMusic;
using Xunit;

public class NeteaseTests
{
    /// <summary>
    /// The bridge path under local application data; InstallBridge writes it here and the last test
    /// checks the plugin extracts it here.
    /// </summary>
    static string BridgePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BigWalkRadioMusic", "bridge", "PeakNeteaseBridge.exe");

    /// <summary>The README's step: the bridge replacement, with its run bit, where BridgeHost extracts it.</summary>
    static void InstallBridge()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(BridgePath));
        File.Copy(Path.Combine(Game.RepoRoot, "stubs", "NeteaseBridge", "PeakNeteaseBridge.exe"), BridgePath, true);
        // 0b111_101_101 is mode 755: read, write and execute for the owner, read and execute for
        // everyone else.
        File.SetUnixFileMode(BridgePath, (UnixFileMode)0b111_101_101);
    }

    static string PlayerExe
    {
        get
        {
            // Picks the build configuration that matches the test binaries' own output folder.
            string cfg = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
            return Path.Combine(Game.RepoRoot, "stubs", "NeteasePlayer", "bin", cfg, "net10.0", "cloudmusic");
        }
    }

    static void KillPlayers()
    {
        // Kills every process named cloudmusic and waits up to 3 s for each; processes that
        // already exited throw and are skipped.
        foreach (var p in Process.GetProcessesByName("cloudmusic")) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
    }

    /// <summary>
    /// The most recently started player; its standard input takes pause and play commands.
    /// </summary>
    static Process _player;

    /// <summary>Bridge replacements running for this port (their command lines, from /proc).</summary>
    static bool BridgeRuns(int port) => Directory.GetDirectories("/proc").Any(d =>
    {
        // Arguments in /proc cmdline are NUL-separated; after turning them into spaces, the
        // trailing space stops port 9223 from matching 92230. Entries that vanish or can't be read
        // count as no match.
        try { return File.ReadAllText(d + "/cmdline").Replace('\0', ' ').Contains("PeakNeteaseBridge.exe --port " + port + " "); }
        catch { return false; }
    });

    /// <summary>A player catalog (first song plays first) and the player, with or without its debug port.</summary>
    static int Player(bool port, params string[] lrcs)
    {
        Game.Frame();
        KillPlayers();
        string dir = Path.Combine(Path.GetTempPath(), "bwrm-player-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Files are named 0.lrc, 1.lrc and so on in the given order, and the first file plays
        // first.
        for (int i = 0; i < lrcs.Length; i++) File.WriteAllText(Path.Combine(dir, i + ".lrc"), lrcs[i]);
        Environment.SetEnvironmentVariable("NETEASE_STANDIN_CATALOG", dir);
        // 端口在选好到播放器绑定之间可能被占：用 GET /now 认准是它在答，不是就换个端口再起
        for (int attempt = 0; ; attempt++)
        {
            int p = HostProc.FreePort();
            Plugin.NeteasePort.Value = p;
            var psi = new ProcessStartInfo(PlayerExe, port ? "--remote-debugging-port=" + p : "") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            var player = _player = Process.Start(psi);
            // With a debug port, the player is up once GET /now returns a song id before it exits;
            // without one, it is up if it is still running after 0.5 s.
            bool up = port
                ? Game.Until(() => player.HasExited || Now(p).Contains("\"id\""), 10f) && !player.HasExited
                : !Game.Until(() => player.HasExited, 0.5f);
            // Up to three retries on new ports; a fourth failure fails the test.
            if (!up && attempt < 3) continue;
            Assert.True(up, "player did not start");
            InstallBridge();
            return p;
        }
    }

    static string Now(int port)
    {
        // Any failure, such as a closed port, returns an empty string, so polling callers just
        // keep waiting.
        try { using var http = new System.Net.Http.HttpClient(); return http.GetStringAsync($"http://127.0.0.1:{port}/now").Result; }
        catch { return ""; }
    }

    /// <summary>
    /// Moon has timed lines at 0, 1.5 and 3 s, while Dark and Sun have none; the first test
    /// registers timed lines for Sun alone with Service.
    /// </summary>
    const string Moon = "[id:501]\n[ti:Moon Walk]\n[ar:Nia]\n[length:00:04]\n[00:00.00]月一\n[00:01.50]月二\n[00:03.00]月三\n";
    const string Dark = "[id:503]\n[ti:Dark Hall]\n[ar:Kai]\n[length:00:03]\nno timed lines\n";
    const string Sun = "[id:502]\n[ti:Sun Rise]\n[ar:Oz]\n[length:00:30]\nno timed lines\n";

    static void Connects() => Assert.True(Game.Until(() => NeteaseLink.Connected, 10f), "not connected: " + NeteaseLink.Status);

    static void ToSource(int i)
    {
        Game.OpenPanel();
        // Index 1 is the player and 0 is local; the option is clicked only when the value differs,
        // and the screen text goes into the failure message.
        if (Plugin.LyricSource.Value != i) Game.Click(i == 1 ? "○ 网易云播放器" : "○ 本地");
        Assert.True(Plugin.LyricSource.Value == i, Game.Screen);
    }

    static void Leave()
    {
        ToSource(0);
        KillPlayers();
        Plugin.NeteaseAutoLaunch.Value = true;
        Plugin.NeteaseEnabled.Value = true;
    }

    [Fact]
    public void SwitchingToThePlayerPausesLocalPlaybackAndFollowsThePlayersSong()
    {
        Player(true, Moon, Dark, Sun);
        Service.Song("n-sun.lrc", "[id:502]\n[ti:Sun Rise]\n[ar:Oz]\n[00:00.00]日一\n[00:05.00]日二\n");
        Game.Track("Before Player.wav", 20f);
        Game.Play("Before Player");
        ToSource(1);
        // Switching to the player pauses the local song, turning surround and playback off.
        Assert.False(RadioSync.SurroundOn);
        Assert.False(AtmosRig.Playing);
        Connects();
        Game.Run(0.3f);
        Assert.Contains("网易云状态：已连接 · Nia - Moon Walk", Game.Screen);
        Assert.Equal("Nia - Moon Walk", RadioSync.NowPlayingText);
        float pos = NeteaseLink.Position;
        // The expected line follows the player's position, with bounds just under 1.5 s and 3 s;
        // at 1.6 s it expects 月二.
        Assert.Equal(pos < 1.48f ? "月一" : pos < 2.98f ? "月二" : "月三", Lyrics.Cur);
        Assert.True(Game.Until(() => Lyrics.Cur == "月三", 5f));

        // 下一首哪里都没有歌词：上一首的行不再显示，浮动歌词显示歌名
        Assert.True(Game.Until(() => NeteaseLink.Title == "Dark Hall", 4f));
        Game.Run(0.3f);
        // Dark Hall has no timed lines here or in the service, so nothing loads, no Moon line
        // stays on screen, and the label shows artist - title.
        Assert.False(Lyrics.HasData);
        Assert.DoesNotContain(UnityEngine.Gui.LastPass, i => i.Text.Contains("月"));
        Assert.Contains(UnityEngine.Gui.LastPass, i => i.Kind == "label" && i.Text == "Kai - Dark Hall");

        // 下一首没有时间轴：歌词从网页接口取
        Assert.True(Game.Until(() => NeteaseLink.Title == "Sun Rise", 6f));
        Assert.True(Game.Until(() => Lyrics.Cur == "日一", 5f));
        // Sun Rise's two timed lines come from the web lyric endpoint.
        Assert.Contains("歌词：已从网易云取到 2 句", Game.Screen);
        Assert.Equal("Oz - Sun Rise", RadioSync.NowPlayingText);
        int hits = Service.Server.Hits.GetValueOrDefault("/api/song/lyric");
        Game.Click("重新取这首的歌词");
        // Refetching hits the lyric endpoint exactly once more and lands on the same line.
        Assert.True(Game.Until(() => Service.Server.Hits.GetValueOrDefault("/api/song/lyric") == hits + 1 && Lyrics.Cur == "日一", 5f));
        Leave();
        // Leaving the player source stops the bridge and drops the link.
        Assert.Contains("[网易云] 桥接已停止", Game.Log);
        Assert.False(NeteaseLink.Connected);
    }

    [Fact]
    public void ClosedPortShowsTheTipAndRestartBringsThePlayerBackWithThePort()
    {
        Player(false, Moon);
        // The player has no debug port and auto launch is off, so the link fails and the screen
        // shows the tip about starting with a debug port.
        Plugin.NeteaseAutoLaunch.Value = false;
        ToSource(1);
        Game.Run(1.5f);
        Assert.False(NeteaseLink.Connected);
        Assert.Contains("网易云状态：没连上网易云：", Game.Screen);
        Assert.Contains("提示：网易云要用带调试端口的方式启动才连得上", Game.Screen);
        // The restart button relaunches the player with its port, and the link connects.
        Game.Click("重启网易云（开歌词连接）");
        Connects();
        Assert.Contains("[网易云] 已带调试端口", Game.Log);

        // 自动重启：端口没开时 Start 自己把播放器带端口重启
        Player(false, Moon);
        Plugin.NeteaseAutoLaunch.Value = true;
        Game.Click("重连");
        Connects();

        KillPlayers();
        Game.Click("重启网易云（开歌词连接）");
        // With every player killed, the restart finds none and logs the failure.
        Assert.Contains("重启网易云失败：没找到网易云", Game.Log);
        Leave();
    }

    [Fact]
    public void PausedPlayerHoldsTheLyricLineUntilPlay()
    {
        Player(true, Moon);
        ToSource(1);
        Connects();
        Assert.True(Game.Until(() => Lyrics.Cur == "月二", 6f));
        _player.StandardInput.WriteLine("pause");
        Game.Run(1f);
        float pos = NeteaseLink.Position;
        Game.Run(2f);
        // While the player is paused, the reported position holds for 2 s and the line stays; play
        // moves on to the next line.
        Assert.Equal(pos, NeteaseLink.Position);
        Assert.Equal("月二", Lyrics.Cur);
        _player.StandardInput.WriteLine("play");
        Assert.True(Game.Until(() => Lyrics.Cur == "月三", 3f));
        Leave();
    }

    [Fact]
    public void ReconnectRestartsTheLinkAndTheSwitchOffStartsNoBridge()
    {
        Player(true, Moon);
        ToSource(1);
        Connects();
        int started = System.Text.RegularExpressions.Regex.Matches(Game.Log, "桥接已启动").Count;
        Game.Click("重连");
        Connects();
        // Reconnecting starts the bridge exactly once more.
        Assert.Equal(started + 1, System.Text.RegularExpressions.Regex.Matches(Game.Log, "桥接已启动").Count);
        Plugin.NeteaseEnabled.Value = false;
        Game.Click("重连");
        Game.Run(1f);
        Assert.False(NeteaseLink.Connected);
        Assert.Contains("网易云连接已关闭", NeteaseLink.Status);
        // With the link switched off, reconnecting starts no bridge and reports the link as
        // closed.
        Assert.Equal(started + 1, System.Text.RegularExpressions.Regex.Matches(Game.Log, "桥接已启动").Count);
        Leave();
    }

    [Fact]
    public void SavedSourceStartsTheLinkAtLoad()
    {
        int port = Player(true, Moon);
        var env = new Dictionary<string, string>();
        string cfgDir = null;
        // A first host run with no setup creates the game folder and its config; the folder path
        // is kept after the host is disposed.
        using (var first = new HostProc("", null, env)) cfgDir = first.GameDir;
        string cfg = Path.Combine(cfgDir, "BepInEx", "config", Plugin.Guid + ".cfg");
        Game.Run(1f);
        // Edits the saved config: source 0 becomes 1, and port 9223 becomes the running player's
        // port.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("来源 = 0", "来源 = 1").Replace("网易云调试端口 = 9223", "网易云调试端口 = " + port));
        // The second run never opens the panel, so the bridge start and the playing song come from
        // the saved settings at load.
        string run = Game.Host(cfgDir, "wait 5\nquit\n");
        Assert.Contains("[网易云] 桥接已启动，端口 " + port, run);
        Assert.True(run.Contains("[网易云] 正在播放：Nia - Moon Walk"), run);
        // 宿主退出后桥接也结束（读它输出的一方没了）
        Assert.True(Game.Until(() => !BridgeRuns(port), 5f), "bridge outlived the host");
        KillPlayers();
    }

    [Fact]
    public void BridgeIsExtractedWhenMissingOrWrongSizeReusedWhenIntactAndDiscardedWhenItCannotStart()
    {
        // Discard removes the bridge file; Ensure writes it back at the packaged size and logs the
        // release.
        BridgeHost.Discard();
        Assert.False(File.Exists(BridgePath));
        string p = BridgeHost.Ensure();
        Assert.Equal(BridgePath, p);
        long size = new FileInfo(p).Length;
        Assert.Equal(new FileInfo(Path.Combine(Game.RepoRoot, "stubs", "NeteaseBridge", "PeakNeteaseBridge.exe")).Length, size);
        Assert.Contains("桥接程序已释放到", Game.Log);

        // 释放出来的没有执行位：启动失败 → Discard，下次 Start 重新释放
        Player(true, Moon);
        // Player installed an executable copy; discarding it makes the source switch extract a
        // fresh copy, and the failed start deletes that again.
        BridgeHost.Discard();
        ToSource(1);
        Game.Run(0.5f);
        Assert.Contains("桥接程序启动失败", NeteaseLink.Status);
        Assert.False(File.Exists(BridgePath));

        // 大小一致就复用（不重写）；大小不对就重新释放
        File.WriteAllBytes(BridgePath, new byte[size]);
        Assert.Equal(BridgePath, BridgeHost.Ensure());
        // A zero-filled file of the right size is kept untouched.
        Assert.All(File.ReadAllBytes(BridgePath), b => Assert.Equal(0, b));
        BridgeHost.Discard();
        File.WriteAllBytes(BridgePath, new byte[3]);
        BridgeHost.Discard();
        File.WriteAllBytes(BridgePath, new byte[3]);
        // A 3-byte file is the wrong size, so Ensure rewrites it at full size.
        Assert.Equal(BridgePath, BridgeHost.Ensure());
        Assert.Equal(size, new FileInfo(BridgePath).Length);
        Leave();
        // Leave killed the players; InstallBridge puts the executable copy back for later tests.
        InstallBridge();
    }
}
