/*
 * Tests two playback features of the in-process plugin. The first is list loop moving on from a
 * finished track, including when it is paused near the end. The second is the current lyric line
 * bouncing with low-frequency thumps. Each test drives frames through Game's helpers, then reads
 * RadioSync, AtmosRig, the GUI pass and the plugin log. The bounce test first runs the host as a
 * separate process on a fresh game folder, so its once-per-session diagnostic is printed. It then
 * repeats the check in-process with the bounce strength at 0 and with a silent track.
 */
using System.Text.RegularExpressions;
using BigWalkRadioMusic;
using UnityEngine;
using Xunit;

public class AutoNextBeatTests
{
    [Fact]
    public void ListLoopMovesOnOnceAndWrapsToTheFirstTrack()
    {
        // Both tracks are 2 s long. n is read after both are added, and the log check below
        // expects "zz loop 2" as entry n of n.
        Game.Track("zz loop 1.wav", 2f);
        Game.Track("zz loop 2.wav", 2f);
        int n = RadioLibrary.Files.Count;
        Plugin.ListLoop.Value = true;
        Game.Play("zz loop 1");
        // 最后 1.2 秒内按 F10 暂停：停着不接下一首；再按 F10 放完才接
        Assert.True(Game.Until(() => AtmosRig.Position > 1.1f, 3f));
        Game.Key(KeyCode.F10);
        Game.Run(1.5f);
        Assert.True(RadioSync.NowPlaying == "zz loop 1" && AtmosRig.PausedNow && !AtmosRig.Playing);
        Game.Key(KeyCode.F10);
        // After the resume, the rest of the track plays out and the loop must hand over to "zz
        // loop 2". Assert.Single then proves the hand-off was logged once, not again after the
        // second F10.
        Assert.True(Game.Until(() => RadioSync.NowPlaying == "zz loop 2", 6f));
        Game.Run(1f);
        Assert.True(RadioSync.NowPlaying == "zz loop 2" && AtmosRig.Playing);
        Assert.Single(Regex.Matches(Game.Log, "列表循环：放完「zz loop 1」"));
        Assert.Contains($"列表循环：放完「zz loop 1」，接着放 {n}/{n}「zz loop 2」", Game.Log);
        // When "zz loop 2" ends, the loop wraps to index 0. The log names it "1/n" with the name
        // RadioLibrary.Name(0) gives.
        Assert.True(Game.Until(() => RadioSync.PlayIndex == 0 && AtmosRig.Playing, 6f));
        Assert.Contains($"接着放 1/{n}「{RadioLibrary.Name(0)}」", Game.Log);

        // With list loop off, 3 s of frames runs past the 2 s track. NowPlaying keeps its name,
        // but nothing plays.
        Plugin.ListLoop.Value = false;
        Game.Play("zz loop 2");
        Game.Run(3f);
        Assert.Equal("zz loop 2", RadioSync.NowPlaying);
        Assert.False(AtmosRig.Playing);
        Game.Click("■ 停止播放");
    }

    /// <summary>
    /// Rich-text tags are stripped before comparing. Only labels whose colour has red above 0.5
    /// count, and the last match in the pass wins. Last throws if no label matches, which fails the
    /// test.
    /// </summary>
    static int CurSize(string text) =>
        Gui.LastPass.Last(i => i.Kind == "label" && Regex.Replace(i.Text, "<[^>]*>", "") == text && i.Color.r > 0.5f).FontSize;

    /// <summary>
    /// Steps frames for the given wall-clock time and collects the distinct font sizes seen. One
    /// element means the size never changed.
    /// </summary>
    static HashSet<int> Sizes(string text, float seconds)
    {
        var set = new HashSet<int>();
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end) { Game.Frame(); set.Add(CurSize(text)); }
        return set;
    }

    [Fact]
    public void CurrentLineBouncesWithLowThumpsOnlyWhenBounceIsOn()
    {
        Game.Lrc("Thump.lrc", "[00:00.00]咚咚咚\n");
        // Game.Wav adds a decaying 80 Hz thump every half second to the Thump track. Quiet is
        // written with silent, so every sample is zero.
        Game.Track("Thump.wav", 8f, thumps: true);
        Game.Lrc("Quiet.lrc", "[00:00.00]静悄悄\n");
        Game.Track("Quiet.wav", 8f, silent: true);
        // 一次新的游戏会话（诊断每次会话只记一次）：放低音鼓点，当前句的字号随鼓点变
        string game = Path.Combine(Path.GetTempPath(), "bwrm-beat-" + Guid.NewGuid().ToString("N"));
        // The host gets its own game folder holding only Thump, so its diagnostic line belongs to
        // a session that played that track.
        string music = Path.Combine(game, "BepInEx", "plugins", Plugin.Name);
        Directory.CreateDirectory(music);
        File.Copy(Path.Combine(Game.MusicDir, "Thump.wav"), Path.Combine(music, "Thump.wav"));
        File.Copy(Path.Combine(Game.MusicDir, "Thump.lrc"), Path.Combine(music, "Thump.lrc"));
        string cfg = Path.Combine(game, "BepInEx", "config", Plugin.Guid + ".cfg");
        // This first run, with only "quit", writes the config file; the next line edits it.
        // Replace leaves the text unchanged if the default line differs, and the bounce assertions
        // would then fail.
        Game.Host(game, "quit\n");
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("世界3D悬浮 = true", "世界3D悬浮 = false").Replace("跳动强度 = 0.65", "跳动强度 = 1"));
        // Twenty-five screen dumps 0.07 s apart cover about 1.75 s, which is three to four thump
        // periods.
        string shots = string.Concat(Enumerable.Repeat("screen\nwait 0.07\n", 25));
        string run = Game.Host(game, "wait 0.3\nkey F9\nwait 0.2\nclick Thump\nkey F9\nwait 2.6\n" + shots + "quit\n");
        // The regex needs a digit 1-9 after "0." and any zeros, so a printed energy of exactly
        // zero fails.
        Assert.Matches(@"歌词跳动诊断：低频能量 0\.0*[1-9]", run);
        // Only white labels containing the lyric are read. Two or more distinct sizes mean the
        // line bounced, and the whole output is attached as the failure message.
        var sizes = Regex.Matches(run, "label \"[^\"]*咚咚咚[^\"]*\" rect=[^\n]* size=(\\d+) color=#FFFFFFFF").Select(m => m.Groups[1].Value).ToHashSet();
        Assert.True(sizes.Count > 1, run);

        Plugin.LyricWorld.Value = false;
        Plugin.LyricBeat.Value = 1f;
        Game.Play("Thump");
        Game.Run(0.3f);
        // With bounce strength 0, the size must stay fixed even on the thumping track.
        Game.Slide("跳动强度", 0f);
        Assert.Single(Sizes("咚咚咚", 1f));
        Game.Slide("跳动强度", 1f);
        // At full strength the silent track must give one size as well, and AtmosRig.Beat must
        // stay 0.
        Game.Play("Quiet");
        Game.Run(0.3f);
        Assert.Single(Sizes("静悄悄", 1f));
        Assert.Equal(0f, AtmosRig.Beat);
        // Puts back the world-floating setting changed above, since the game is shared with later
        // tests.
        Plugin.LyricWorld.Value = true;
        Game.Click("■ 停止播放");
    }
}
