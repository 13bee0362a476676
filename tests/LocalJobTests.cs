/*
 * Exercises the plugin's local controls through keys, the F9 panel, buttons and sliders. Covered
 * are config saving on close, the F11 switch, F10 pause, the twelve-speaker rig and its sliders,
 * seeking, stop and rescan, the language switch, and the quit-time cache cleanup. All tests share
 * one in-process game and run one at a time, so several of them put back the settings they change.
 */
using BigWalkRadioMusic;
using UnityEngine;
using Xunit;

public class LocalJobTests
{
    /// <summary>
    /// Reads the file afresh on each use, so an assertion sees the state last saved.
    /// </summary>
    static string Cfg => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));

    static float Dist(Vector3 a, Vector3 b) => Vector3.Distance(a, b);

    [Fact]
    public void F9PanelListsTracksAndClosingSavesSettings()
    {
        Game.Track("Panel One.wav");
        // Closes first, so the following F9 press is known to open the panel.
        Game.ClosePanel();
        Game.Key(KeyCode.F9);
        Assert.Contains("杜比全景声 · 7.1.4 影院", Game.Screen);
        Assert.Contains("状态：", Game.Screen);
        Assert.Matches(@"音乐目录：.*（\d+ 首）", Game.Screen);
        Assert.Matches(@"\(本地\) \d+\. Panel One", Game.Screen);
        bool was = Plugin.Force2D.Value;
        Game.Click("强制 2D");
        Assert.Equal(!was, Plugin.Force2D.Value);
        // Closing with F9 must save the flipped value. The second round flips it back and closes
        // with "×", which must save too.
        Game.Key(KeyCode.F9);
        Assert.False(Game.PanelOpen);
        Assert.Contains("强制2D声音 = " + (!was ? "true" : "false"), Cfg);
        Game.OpenPanel();
        Game.Click("强制 2D");
        Game.Click("×");
        Assert.False(Game.PanelOpen);
        Assert.Contains("强制2D声音 = " + (was ? "true" : "false"), Cfg);
        Game.OpenPanel();
        Game.Click("关闭面板");
        Assert.False(Game.PanelOpen);
    }

    [Fact]
    public void F11StopsEverythingAndTheEnableToggleDoesTheSame()
    {
        Game.Track("Switch.wav", 6f);
        Game.Play("Switch");
        Game.ClosePanel();
        Game.Key(KeyCode.F11);
        Assert.False(RadioSync.IsEnabled);
        Assert.All(Frames.Sources, s => Assert.False(s.isPlaying));
        Assert.Contains("已关闭（停止播放）", Game.Screen);
        Game.OpenPanel();
        // A track clicked while disabled must not start.
        Game.Click(". Switch");
        Assert.False(AtmosRig.Playing);
        Game.Key(KeyCode.F11);
        Assert.True(RadioSync.IsEnabled);
        Game.Click("启用（F11");
        Assert.False(RadioSync.IsEnabled);
        Game.Click("启用（F11");
        Assert.True(RadioSync.IsEnabled);
    }

    [Fact]
    public void F10PausesAndResumesFromTheSameTime()
    {
        Game.Track("Pause.wav", 8f);
        Game.Play("Pause");
        Game.Run(0.5f);
        Game.Key(KeyCode.F10);
        // Center's time is taken right after the pause, must stand still for 0.5 s, and must
        // resume within 0.2 s of it.
        float t = Game.Src("Center").time;
        Assert.All(Frames.Sources.Where(s => s.clip != null), s => Assert.False(s.isPlaying));
        Game.Run(0.5f);
        Assert.Equal(t, Game.Src("Center").time);
        Game.Key(KeyCode.F10);
        Assert.True(Game.Src("Center").isPlaying);
        Assert.InRange(Game.Src("Center").time, t, t + 0.2f);
        Game.OpenPanel();
        // The play button toggles playback off and on, like F10.
        Game.Click("播放全景声");
        Assert.False(AtmosRig.Playing);
        Game.Click("播放全景声");
        Assert.True(AtmosRig.Playing);
    }

    [Fact]
    public void LocalPlayPlacesTwelveSpeakersAndPanelChangesThem()
    {
        Game.Track("Rig.wav", 6f);
        Game.Track("Rig.mp3");
        Game.Track("Rig.ogg");
        Game.Cam.transform.position = new Vector3(0f, 0f, 0f);
        Game.Cam.transform.eulerAngles = new Vector3(0f, 0f, 0f);
        // The WAV is made here at 6 s. The mp3 and ogg are copies of the tone3 test files,
        // expected to decode to 3 s within 0.1 s.
        foreach (var (file, len) in new[] { ("Rig.mp3", 3.0f), ("Rig.ogg", 3.0f), ("Rig.wav", 6.0f) })
        {
            int i = RadioLibrary.Files.FindIndex(f => f.EndsWith(file));
            Game.OpenPanel();
            Game.Click("■ 停止播放");
            // The buttons are numbered from 1 by library index, which tells apart three tracks
            // with the same stem.
            Game.Click((i + 1) + ". Rig");
            Assert.True(Game.Until(() => AtmosRig.Playing && AtmosRig.Duration > 0f));
            Assert.InRange(AtmosRig.Duration, len - 0.1f, len + 0.1f);
        }
        Assert.Contains("开始播放：Rig（6.0s / 12 声道，起点 0.0s）", Game.Log);
        string[] ids = { "ScreenL", "ScreenR", "Center", "SurrL", "SurrR", "RearL", "RearR", "TopFL", "TopFR", "TopRL", "TopRR", "LFE" };
        Game.Run(0.2f);
        Assert.All(ids, id => Assert.True(Game.Src(id).isPlaying));
        // The camera sits at the origin with no rotation, so at the default radius of 6 Center is
        // 6 ahead and SurrL 6 to the left.
        Assert.True(Dist(Game.Src("Center").transform.position, new Vector3(0, 0, 6)) < 0.01f);
        Assert.True(Dist(Game.Src("SurrL").transform.position, new Vector3(-6, 0, 0)) < 0.01f);
        Assert.True(Game.Src("TopFL").transform.position.y > 3f);

        Game.Slide("影院半径", 10f);
        Game.Run(0.1f);
        Assert.True(Dist(Game.Src("Center").transform.position, new Vector3(0, 0, 10)) < 0.01f);
        // At strength 0 the top and LFE sources are muted, and all twelve sit on a flat ring of
        // radius 10: y is 0 and each is 10 from the origin.
        Game.Slide("全景强度", 0f);
        Game.Run(0.1f);
        Assert.Equal(0f, Game.Src("TopFL").volume);
        Assert.Equal(0f, Game.Src("LFE").volume);
        Assert.All(ids, id => { var p = Game.Src(id).transform.position; Assert.Equal(0f, p.y, 3); Assert.InRange(p.magnitude, 9.99f, 10.01f); });
        Game.Slide("全景强度", 1f);
        float v = Game.Src("Center").volume;
        Game.Slide("总音量增益", 2f);
        Game.Run(0.1f);
        // A gain of 2 must raise Center's volume beyond 1.5 times its earlier value.
        Assert.True(Game.Src("Center").volume > v * 1.5f);
        Game.Slide("顶置", 0f);
        Game.Run(0.1f);
        Assert.Equal(0f, Game.Src("TopRR").volume);
        Game.Slide("超低音", 2f);
        Game.Slide("顶置", 1f);
        Game.Slide("总音量增益", 1f);
        Game.Click("强制 2D");
        Game.Run(0.1f);
        Assert.Equal(0f, Game.Src("TopFL").spatialBlend);
        Game.Click("强制 2D");

        Game.Click("动态飞行对象");
        Game.Run(0.3f);
        // With flying objects on, Object0 must play within 0.05 s of Center's time and move over
        // 0.5 in 0.5 s.
        var obj = Game.Src("Object0");
        var p0 = obj.transform.position;
        Assert.True(obj.isPlaying && obj.volume > 0f);
        Assert.True(obj.time > 0.5f && Math.Abs(obj.time - Game.Src("Center").time) < 0.05f, obj.time + " vs " + Game.Src("Center").time);
        Game.Run(0.5f);
        Assert.True(Dist(p0, obj.transform.position) > 0.5f);
        Game.Click("动态飞行对象");

        Game.Click("音源跟随玩家");
        Game.Cam.transform.position = new Vector3(20f, 0f, 0f);
        Game.Run(0.1f);
        // With follow on, the rig centre tracks the camera: a camera at x=20 puts Center at
        // (20,0,10). After follow is turned off the rig stays put until the centre button moves it
        // to the camera.
        Assert.True(Dist(Game.Src("Center").transform.position, new Vector3(20, 0, 10)) < 0.01f);
        Game.Click("音源跟随玩家");
        Game.Cam.transform.position = new Vector3(-20f, 0f, 0f);
        Game.Run(0.1f);
        Assert.True(Dist(Game.Src("Center").transform.position, new Vector3(20, 0, 10)) < 0.01f);
        Game.Click("把影院中心设为我当前位置");
        Game.Run(0.1f);
        Assert.True(Dist(Game.Src("Center").transform.position, new Vector3(-20, 0, 10)) < 0.01f);
        // Puts the radius and camera back for the tests that follow.
        Game.Slide("影院半径", 6f);
        Game.Cam.transform.position = Vector3.zero;
    }

    [Fact]
    public void ProgressSliderSeeksEverySource()
    {
        Game.Track("Seek.wav", 40f);
        Game.Play("Seek");
        Game.Slide("进度", 30f);
        // Every rig source except the flying objects must land within 0.3 s after the 30 s seek
        // target.
        Assert.All(Frames.Sources.Where(s => s.clip != null && s.name.StartsWith("BigWalkAtmos_") && !s.name.Contains("Object")),
                   s => Assert.InRange(s.time, 30f, 30.3f));
        Game.ClosePanel();
        Assert.Contains("已跳到 0:30", Game.Screen);
    }

    [Fact]
    public void StopClearsNowPlayingAndRescanFindsNewFiles()
    {
        Game.Track("Stopper.wav");
        Game.Play("Stopper");
        Game.Click("■ 停止播放");
        // Stop empties NowPlaying. A file written straight to the folder is not listed until the
        // rescan button is clicked.
        Assert.Equal("", RadioSync.NowPlaying);
        Assert.DoesNotContain("正在播放：", Game.Screen);
        Assert.False(AtmosRig.Playing);
        Game.Wav(Path.Combine(Game.MusicDir, "Late Comer.wav"), 2f);
        Assert.DoesNotContain(". Late Comer", Game.Screen);
        Game.Click("重新扫描音乐目录");
        Assert.Contains(". Late Comer", Game.Screen);
    }
}

/// <summary>
/// The EN and 中文 buttons switch the panel's language, and the choice is saved in the config as
/// "English" when the panel closes.
/// </summary>
public class LanguageAndQuitTests
{
    [Fact]
    public void LanguageButtonSwitchesPanelStringsAndIsSaved()
    {
        Game.OpenPanel();
        Game.Click("EN");
        Assert.Contains("Dolby Atmos - 7.1.4 Theater", Game.Screen);
        Assert.Contains("Status: ", Game.Screen);
        Assert.DoesNotContain("状态：", Game.Screen);
        Game.Click("Close panel");
        Assert.Contains("English = true", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg")));
        Game.OpenPanel();
        Game.Click("中文");
        Assert.Contains("状态：", Game.Screen);
        Game.ClosePanel();
        Assert.Contains("English = false", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg")));
    }

    [Fact]
    public void QuitDeletesThisRunsReceiveCacheAndTheSyncLogHasTheStartLine()
    {
        string dir = RadioSync.SessionDir;
        // A file is put in the session receive cache so it is not empty. Frames.Quit must delete
        // the whole folder and log the cleanup.
        File.WriteAllText(Path.Combine(dir, "00000000_x.wav"), "x");
        Frames.Quit();
        Assert.False(Directory.Exists(dir));
        Assert.Contains("[缓存] 本次游戏的临时缓存已清空", Game.Log);
        Assert.Contains("======== 启动 BigWalkRadioMusic", File.ReadAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "BigWalkRadioMusic-sync.log")));
    }
}
