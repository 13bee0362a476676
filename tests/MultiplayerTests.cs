/*
 * Runs this process as a teammate against a room host in a separate process. It checks song
 * transfer, lyric and clock sync, playback control in both directions, and transfer
 * acknowledgements. Room starts the host with one song and its lyrics, turns on receiving, style
 * following and client seek here, connects, and places the host. Host actions are typed commands,
 * and host state is read back from its output and screen. Later tests use FakeHost or RawPeer to
 * send malformed or partial transfers and to watch acks and resent chunks directly. Each test ends
 * with Leave so the next one starts disconnected and silent.
 */
using BigWalkRadioMusic;
using UnityEngine;
using Xunit;

public class MultiplayerTests
{
    /// <summary>A room host process with one song (and its .lrc); this process joins as the teammate.</summary>
    static HostProc Room(string song, float seconds, out int port)
    {
        // The out parameter and the local get the same free port; the host listens on it and this
        // process connects to it.
        int p = port = HostProc.FreePort();
        var host = new HostProc("--listen " + p, h =>
        {
            Game.Wav(Path.Combine(h.MusicDir, song + ".wav"), seconds);
            File.WriteAllText(Path.Combine(h.MusicDir, song + ".lrc"), "[00:00.00]房一\n[00:02.00]房二\n[00:04.00]房三\n[00:30.00]房四\n");
        });
        Plugin.RecvHost.Value = true;
        Plugin.FollowHostLyricStyle.Value = true;
        Plugin.ClientSeek.Value = true;
        Mirror.NetworkClient.Connect("127.0.0.1", p);
        // Places the host with yaw 90; the centre source and trail anchor asserted later are
        // positions set by this pose.
        host.Cmd("move 10 0 5 90");
        host.Cmd("key F9");
        return host;
    }

    [Fact]
    public void JoiningARoomThatIsNotThereLeavesTheHostRunning()
    {
        string game = Path.Combine(Path.GetTempPath(), "bwrm-nojoin-" + Guid.NewGuid().ToString("N"));
        string music = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins", Plugin.Name)).FullName;
        Game.Wav(Path.Combine(music, "Alone.wav"), 5f);
        // The script runs with --connect pointing at a free port where no room exists, yet the
        // host still plays Alone and reaches quit.
        string run = Game.Host(game, "key F9\nwait 0.3\nclick 1. Alone\nwait 1\nsources\nquit\n", "--connect 127.0.0.1:" + HostProc.FreePort());
        Assert.Contains("开始播放：Alone", run);
        Assert.Matches("BigWalkAtmos_Center clip=Alone time=[^ ]+ playing=True", run);
        Assert.Contains("> quit", run);
    }

    /// <summary>
    /// The short wait after each click lets the host act before the next command.
    /// </summary>
    static void HostClicks(HostProc host, string text) { host.Cmd("click " + text); host.Cmd("wait 0.1"); }

    /// <summary>
    /// Success needs all three at once: receiving from the host, audio playing, and the shown song
    /// ending with the name.
    /// </summary>
    static void Received(string song) =>
        Assert.True(Game.Until(() => RadioSync.ReceivingHost && AtmosRig.Playing && RadioSync.NowPlaying.EndsWith(song), 20f), "client did not play " + song);

    static float HostTime(HostProc host)
    {
        // A 0.01 s wait follows as a marker. Once it is echoed and a centre source line comes
        // after the sources echo, the last such line is parsed. For "BigWalkAtmos_Center clip=X
        // time=12.5 playing=True" the result is 12.5, read with the invariant culture so the
        // decimal point parses in any locale.
        host.Cmd("sources");
        host.Cmd("wait 0.01");
        Assert.True(Game.Until(() => host.Count("> wait 0.01") > 0 && host.Out.LastIndexOf("BigWalkAtmos_Center") > host.Out.LastIndexOf("> sources"), 5f));
        string o = host.Out;
        string line = o.Substring(o.LastIndexOf("BigWalkAtmos_Center clip="));
        int t = line.IndexOf("time=") + 5;
        return float.Parse(line.Substring(t, line.IndexOf(' ', t) - t), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Disconnecting, letting 0.3 s run and stopping all playback returns this process to a solo
    /// state.
    /// </summary>
    static void Leave() { Mirror.NetworkClient.Disconnect(); Game.Run(0.3f); RadioSync.StopAll(); }

    [Fact]
    public void HostPlayReachesTeammateWithLyricsClockCentreAndStyle()
    {
        using var host = Room("MP Song", 40f, out _);
        Assert.True(host.WaitOut("> key F9"));
        string screen = host.Screen();
        Assert.Contains("当前队友：1 人", screen);
        Assert.Contains("\"1. MP Song\"", screen);
        HostClicks(host, "1. MP Song");
        Assert.Contains("下发进度：", host.Screen());
        Received("MP Song");
        Assert.Contains("[接收] 开始：MP Song.wav", Game.Log);
        Assert.Contains("收齐并写盘完成：MP Song.wav", Game.Log);
        Assert.True(host.WaitOut("[下发] 收到客户端回执"));
        Assert.Equal(4, Lyrics.LineCount);
        Game.Run(3f);
        // After 3 s of play, the teammate's position is within 1.2 s of the host's.
        Assert.InRange(AtmosRig.Position - HostTime(host), -1.2f, 1.2f);
        // The teammate places its centre source at (16, 0, 5), within 5 cm, a point set by the
        // host pose from Room.
        Assert.True(Vector3.Distance(Game.Src("Center").transform.position, new Vector3(16f, 0f, 5f)) < 0.05f);

        Assert.True(LyricStyle.World);
        HostClicks(host, "世界 3D");
        // Toggling world mode on the host reaches the teammate within 1.5 s; turning following off
        // falls back to the local setting, which is still on.
        Assert.True(Game.Until(() => !LyricStyle.World, 1.5f));
        Plugin.FollowHostLyricStyle.Value = false;
        Game.Frame();
        Assert.True(LyricStyle.World);
        Plugin.FollowHostLyricStyle.Value = true;
        Leave();
    }

    [Fact]
    public void RepeatedSongPlaysFromCacheAndHostStopsSending()
    {
        using var host = Room("Cache Song", 30f, out _);
        HostClicks(host, "1. Cache Song");
        Received("Cache Song");
        HostClicks(host, "1. Cache Song");
        // The second play of the same song is read from the teammate's cache, and the host logs
        // that the client has everything.
        Assert.True(Game.Until(() => Game.Log.Contains("[缓存] 这首本次游戏已经下过，直接读缓存播放：Cache Song.wav"), 10f));
        Received("Cache Song");
        Assert.True(host.WaitOut("[下发] 客户端已全部收到"));
        Leave();
    }

    [Fact]
    public void HostStopSwitchAndPauseReachTheTeammateButNotItsLocalSong()
    {
        using var host = Room("Stop Song", 30f, out _);
        HostClicks(host, "1. Stop Song");
        Received("Stop Song");
        HostClicks(host, "■ 停止播放");
        Assert.True(Game.Until(() => RadioSync.NowPlaying == "" && !AtmosRig.Playing, 5f));
        HostClicks(host, "1. Stop Song");
        Received("Stop Song");
        host.Cmd("key F10");
        // F10 on the host pauses it, and the teammate stops with surround off.
        Assert.True(Game.Until(() => !AtmosRig.Playing && !RadioSync.SurroundOn, 5f));
        // 房主暂停着：歌词停在暂停处
        float held = Lyrics.Progress;
        Game.Run(1.5f);
        Assert.Equal(held, Lyrics.Progress);
        host.Cmd("key F10");
        Assert.True(Game.Until(() => AtmosRig.Playing, 5f));

        // 本机在放本地歌：房主暂停、停止的是它自己那首
        Game.Track("Own Beat.wav", 20f);
        Game.Play("Own Beat");
        // Counts the host's pause log lines before pressing F10, so the wait below sees a new one.
        int paused = host.Count("全景声已关闭");
        host.Cmd("key F10");
        Assert.True(Game.Until(() => host.Count("全景声已关闭") > paused, 5f));
        HostClicks(host, "■ 停止播放");
        Game.Run(1f);
        // With a local song playing here, the host's pause and stop affect only the host, and the
        // teammate keeps Own Beat.
        Assert.True(AtmosRig.Playing && RadioSync.NowPlaying == "Own Beat");
        HostClicks(host, "1. Stop Song");
        Received("Stop Song");
        // After another song is received, F11 on the host stops the teammate's playback as well.
        host.Cmd("key F11");
        Assert.True(Game.Until(() => RadioSync.NowPlaying == "" && !AtmosRig.Playing, 5f));
        Leave();
    }

    [Fact]
    public void TeammateSeekAndPauseMoveTheHostOnlyWhenAllowedAndRecvOffOrF11OffIgnoresHost()
    {
        using var host = Room("Ctl Song", 40f, out _);
        HostClicks(host, "1. Ctl Song");
        Received("Ctl Song");
        Game.OpenPanel();
        Game.Slide("进度", 20f);
        // With client seek allowed, dragging the slider here moves the host to about 20 s.
        Assert.True(host.WaitOut("[进度] 客户端把进度拖到 20.0s"));
        Assert.InRange(HostTime(host), 19.5f, 22f);
        Game.ClosePanel();
        Game.Key(KeyCode.F10);
        Assert.True(host.WaitOut("[暂停] 客户端请求暂停"));
        Game.Key(KeyCode.F10);
        Assert.True(host.WaitOut("[暂停] 客户端请求继续"));

        Plugin.ClientSeek.Value = false;
        Game.OpenPanel();
        Game.Slide("进度", 5f);
        Game.Run(1f);
        Assert.InRange(AtmosRig.Position, 5f, 7f);
        // With client seek off, the drag moves only this side: the host logs no second seek and
        // stays past 20 s.
        Assert.Equal(1, host.Count("客户端把进度拖到"));
        Assert.True(HostTime(host) > 20f);
        Plugin.ClientSeek.Value = true;

        Game.Click("接收房主的歌");
        Assert.False(Plugin.RecvHost.Value);
        // Turning receiving off drops the host's song at once; a later host play leaves the local
        // Own Tune running and the ignore message is logged.
        Assert.Equal("", RadioSync.NowPlaying);
        Game.Track("Own Tune.wav", 5f);
        Game.Play("Own Tune");
        HostClicks(host, "1. Ctl Song");
        Game.Run(2f);
        Assert.Equal("Own Tune", RadioSync.NowPlaying);
        Assert.Contains("房主发来的消息一律忽略", Game.Log);
        Game.Click("接收房主的歌");
        Assert.True(Plugin.RecvHost.Value);
        // F11 总开关关着：房主点歌也不收
        Game.Key(KeyCode.F11);
        HostClicks(host, "1. Ctl Song");
        Game.Run(2f);
        // With the local F11 switch off, a host play is not received either.
        Assert.Equal("", RadioSync.NowPlaying);
        Game.Key(KeyCode.F11);
        Leave();
    }

    [Fact]
    public void TrailLinesSitAtTheAnchorsTheHostSent()
    {
        using var host = Room("Trail Song", 30f, out _);
        HostClicks(host, "跟随生成");
        HostClicks(host, "1. Trail Song");
        Received("Trail Song");
        // Waits for a current line that has an anchor from the host; that anchor sits at (13, 2,
        // 5) with yaw 90, set by the host pose.
        Assert.True(Game.Until(() => Lyrics.Index >= 0 && RadioSync.TryAnchor(Lyrics.Index, out _), 5f));
        RadioSync.TryAnchor(Lyrics.Index, out var a);
        Assert.True(Vector3.Distance(a.Pos, new Vector3(13f, 2f, 5f)) < 0.05f);
        Assert.Equal(90f, a.RefYaw, 1);
        Leave();
    }

    [Fact]
    public void TransferProgressFloatsOnBothSidesUnlessSwitchedOff()
    {
        using var host = Room("Big Song", 120f, out _);
        HostClicks(host, "1. Big Song");
        // With a 120 s file, the receive progress label shows here before the song arrives, and
        // the host shows a percent send label.
        Assert.True(Game.Until(() => Game.Screen.Contains("接收 "), 10f));
        Assert.Matches(@"label ""下发 \d+%", host.Screen());
        Plugin.FloatingProgress.Value = false;
        Game.Frame();
        // Floating progress off here hides the receive label within a frame; the host's own toggle
        // hides its send label.
        Assert.DoesNotContain("接收 ", Game.Screen);
        Plugin.FloatingProgress.Value = true;
        HostClicks(host, "悬浮显示下发");
        Assert.DoesNotContain("label \"下发 ", host.Screen());
        Received("Big Song");
        Leave();
    }

    [Fact]
    public void BrokenMessagesLeaveTheLinkUpAndTheNextSongArrives()
    {
        Game.Frame();
        using var fake = new FakeHost();
        Game.Run(0.2f);
        // Type 99 is no message the client knows; together with the bad chunk and the negative
        // size, none of these may drop the link.
        fake.Send(99, 1, 2, 3);
        fake.Send(2, 12345, 0, (byte)0x40, (byte)0x00, new byte[8]);   // a chunk that says 16384 bytes
        fake.Send(1, 777, -5, (byte)0);                                  // a file of negative size
        string song = Path.Combine(Path.GetTempPath(), "bwrm-after-" + Guid.NewGuid().ToString("N") + ".wav");
        Game.Wav(song, 3f);
        fake.SendSong(song);
        // After the bad messages a valid song still arrives and plays, and the client stays
        // active.
        Assert.True(Game.Until(() => RadioSync.ReceivingHost && AtmosRig.Playing, 10f));
        Assert.True(Mirror.NetworkClient.active);
        Leave();
    }

    [Fact]
    public void ClientAcksReportGapsAndACachedSongIsAckedAsComplete()
    {
        Game.Frame();
        using var fake = new FakeHost();
        Game.Run(0.2f);
        string song = Path.Combine(Path.GetTempPath(), "bwrm-gap-" + Guid.NewGuid().ToString("N") + ".wav");
        Game.Wav(song, 3f);
        // Blocks are 1 KiB, so a 2500-byte file gives (2500 + 1023) / 1024 = 3 blocks.
        int blocks = (int)((new FileInfo(song).Length + 1023) / 1024);
        int hash = fake.SendSong(song, skip: 3);
        // With block 3 skipped, the ack lists 3 as missing and reports a contiguous prefix of 3,
        // meaning blocks 0 to 2.
        Assert.True(Game.Until(() => fake.Acks.Any(a => a.hash == hash && a.missing.Contains(3) && a.prefix == 3), 5f));
        Assert.DoesNotContain(fake.Acks, a => a.hash == hash && a.prefix > 3);
        // An incomplete song does not start playing.
        Assert.False(AtmosRig.Playing && RadioSync.ReceivingHost);
        fake.SendChunk(song, 3);
        Assert.True(Game.Until(() => RadioSync.ReceivingHost && AtmosRig.Playing, 10f));
        // Once block 3 arrives, the prefix covers all blocks.
        Assert.Contains(fake.Acks, a => a.hash == hash && a.prefix == blocks);

        int before = fake.Acks.Count;
        fake.SendSong(song);
        Assert.True(Game.Until(() => Game.Log.Contains("[缓存] 这首本次游戏已经下过"), 5f));
        // A resent cached song is acked as complete: count and prefix equal the block count and
        // nothing is missing.
        Assert.True(Game.Until(() => fake.Acks.Skip(before).Any(a => a.hash == hash && a.count == blocks && a.prefix == blocks && a.missing.Length == 0), 5f));
        Leave();
    }

    [Fact]
    public void HostKeepsWithinTheAckWindowResendsGapsAndIgnoresOtherSongsAcks()
    {
        int port = HostProc.FreePort();
        using var host = new HostProc("--listen " + port, h => Game.Wav(Path.Combine(h.MusicDir, "Window.wav"), 30f));
        var data = File.ReadAllBytes(Path.Combine(host.MusicDir, "Window.wav"));
        // Acks must carry this hash of name and length to count for the song.
        int hash = RadioLibrary.HashOf("Window.wav", data.Length);
        using var peer = new RawPeer(port);
        host.Cmd("key F9");
        HostClicks(host, "1. Window");
        Assert.True(Game.Until(() => peer.Chunks.Count >= 256, 5f));
        Game.Run(1f);
        // Without acks, the host stops at 256 chunks, numbered 0 to 255.
        Assert.Equal(256, peer.Chunks.Count);
        Assert.Equal(255, peer.Chunks.Max());

        // An ack with a different hash moves nothing.
        peer.Ack(hash + 1, 100, 100, 5);
        Game.Run(0.5f);
        Assert.Equal(256, peer.Chunks.Count);
        // An ack at 100 listing 5 and 7 as missing makes the host resend both and extend to block
        // 355, which is 100 + 255, and no further.
        peer.Ack(hash, 100, 100, 5, 7);
        Assert.True(Game.Until(() => peer.Chunks.Count(c => c == 5) == 2 && peer.Chunks.Count(c => c == 7) == 2, 3f));
        Assert.True(Game.Until(() => peer.Chunks.Max() == 355, 3f));
        Game.Run(0.5f);
        Assert.Equal(355, peer.Chunks.Max());
        Assert.True(host.WaitOut("[补发] 客户端报缺 2 块"));
    }
}
