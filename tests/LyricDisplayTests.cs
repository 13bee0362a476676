/*
 * Drives the lyric overlay in the test game and checks what the GUI pass draws. It covers where
 * the current and neighbouring lines sit, how world-space lines follow camera moves, the two-sided
 * and trail layouts, colours and gradients, and lyric lookup for plain text and prefixed file
 * names. Each test writes a lyric file and a silent track of a given length, sets display switches
 * through Set, then calls Start to play and seek. Line finds a drawn label by its tag-free text,
 * so the assertions read only GUI output. Several tests put switches back at the end so later
 * tests start from the same settings.
 */
using System.Text.RegularExpressions;
using BigWalkRadioMusic;
using UnityEngine;
using Xunit;

public class LyricDisplayTests
{
    /// <summary>
    /// Five lines one second apart after a title tag; with a 6 s track and a seek to 1.5 s, the
    /// second line is current with one neighbour above and one below.
    /// </summary>
    const string Lrc = "[ti:Lyr]\n[00:00.00]甲一\n[00:01.00]乙二\n[00:02.00]丙三\n[00:03.00]丁四\n[00:04.00]戊五\n";

    /// <summary>
    /// Strips rich-text tags, so "&lt;color=#7FD8FF&gt;乙&lt;/color&gt;二" compares as "乙二".
    /// </summary>
    static string Plain(string s) => Regex.Replace(s, "<[^>]*>", "");

    /// <summary>The drawn (not shadow) label of a lyric line.</summary>
    static GuiItem Line(string text) =>
        Gui.LastPass.LastOrDefault(i => i.Kind == "label" && Plain(i.Text) == text && i.Color.a > 0.1f && (i.Color.r > 0.1f || i.Color.g > 0.1f));

    /// <summary>
    /// Centre of a label's rect in screen pixels; the assertions compare it against 960 and
    /// 1080-based values.
    /// </summary>
    static float Cx(GuiItem i) => i.Rect.x + i.Rect.width / 2f;
    static float Cy(GuiItem i) => i.Rect.y + i.Rect.height / 2f;

    /// <summary>
    /// Resets the lyric beat and puts the camera at eye height, facing straight ahead with no
    /// rotation, so screen positions are comparable between tests. It then plays the stem, drags
    /// the 进度 slider to the seek point and lets 0.3 s run.
    /// </summary>
    static void Start(string stem, float at)
    {
        Plugin.LyricBeat.Value = 0f;
        Game.Cam.transform.position = new Vector3(0f, 1.7f, 0f);
        Game.Cam.transform.eulerAngles = Vector3.zero;
        Game.Play(stem);
        Game.Slide("进度", at);
        Game.Run(0.3f);
        // Position is read after 0.3 s of play, so it must be at or past the seek point; the
        // message carries the lyric source to tell a failed seek from a wrong file.
        Assert.True(AtmosRig.Position >= at, "seek missed: " + AtmosRig.Position + " " + Lyrics.Source);
    }

    /// <summary>
    /// One frame after the write lets the plugin pick up the new value before the next assertion.
    /// </summary>
    static void Set(BepInEx.Configuration.ConfigEntry<bool> e, bool v) { e.Value = v; Game.Frame(); }

    [Fact]
    public void CurrentLineWithNeighboursFollowsTimeOnScreenAndInTheWorld()
    {
        Game.Lrc("Lyr.lrc", Lrc);
        Game.Track("Lyr.wav", 6f);
        Set(Plugin.LyricWorld, false);
        Set(Plugin.LyricTrail, false);
        Set(Plugin.LyricTwoSides, false);
        Start("Lyr", 1.5f);
        var cur = Line("乙二");
        Assert.NotNull(cur);
        Assert.Contains("<color=" + LyricColors.SungHex + ">", cur.Text);
        // The current line is centred at LyricY as a fraction of a 1080-pixel height, within 2 px;
        // a value of 0.8 would need a centre between 862 and 866.
        Assert.InRange(Cy(cur), 1080 * Plugin.LyricY.Value - 2f, 1080 * Plugin.LyricY.Value + 2f);
        Assert.True(Cy(Line("甲一")) < Cy(cur) && Cy(Line("丙三")) > Cy(cur));
        Assert.Equal(26, cur.FontSize);
        // 丙三 starts at 2 s, half a second after the seek, so within 3 s it becomes current and
        // takes the 26-point size.
        Assert.True(Game.Until(() => Line("丙三") != null && Line("丙三").FontSize == 26, 3f));

        Set(Plugin.LyricWorld, true);
        Game.Run(0.3f);
        float x0 = Cx(Line(Lyrics.Cur));
        // In world mode, with the camera at the origin facing ahead, the current line lands within
        // 5 px of the horizontal middle.
        Assert.InRange(x0, 955f, 965f);
        Game.Cam.transform.position = new Vector3(2f, 1.7f, 0f);
        Game.Frame();
        float x1 = Cx(Line(Lyrics.Cur));
        // Moving the camera 2 units right shifts the line more than 100 px left, so the line is
        // fixed in the world, not on the screen.
        Assert.True(x1 < x0 - 100f);
        Game.Cam.transform.eulerAngles = new Vector3(0f, -20f, 0f);
        Game.Frame();
        Assert.True(Cx(Line(Lyrics.Cur)) > x1 + 100f);
        Game.Cam.transform.eulerAngles = new Vector3(0f, 180f, 0f);
        Game.Frame();
        // Facing the other way, the line is behind the camera and no label is drawn, so Line
        // returns null.
        Assert.Null(Line(Lyrics.Cur));
    }

    [Fact]
    public void TwoSidesTrailTiltOffsetAndSizeShapeTheWorldLines()
    {
        Game.Lrc("Lyr2.lrc", Lrc.Replace("[ti:Lyr]", "[ti:Lyr2]"));
        Game.Track("Lyr2.wav", 6f);
        Set(Plugin.LyricWorld, true);
        Set(Plugin.LyricTrail, false);
        Set(Plugin.LyricTwoSides, true);
        Plugin.LyricTilt.Value = 1f;
        Start("Lyr2", 1.5f);
        GuiItem left = Line("乙二"), right = Line("丙三");
        // Two sides puts the current line left of centre and the next line right of it; a tilt of
        // 1 narrows the rect below the untilted width.
        Assert.True(Cx(left) < 960f && Cx(right) > 960f);
        Assert.True(left.Rect.width < 1390f);
        Game.Slide("倾斜感", 0f);
        Game.Frame();
        // With no tilt the width is 1400 to one decimal place.
        Assert.Equal(1400f, Line("乙二").Rect.width, 1);
        float lx = Cx(Line("乙二"));
        Game.Slide("左右偏移", 2f);
        Game.Frame();
        Assert.True(Cx(Line("乙二")) > lx + 50f);
        Game.Slide("左右偏移", 0f);
        // The offset slider is back at 0 before the size is read, so only the size slider changes
        // FontSize.
        int size = Line("乙二").FontSize;
        Game.Slide("字号", 40f);
        Game.Frame();
        Assert.True(Line("乙二").FontSize > size);
        Game.Slide("字号", 26f);

        // 跟随生成：每句在眼前生成一枚，旧的钉在原地，最多留「同时保留句数」句
        Set(Plugin.LyricTwoSides, false);
        Set(Plugin.LyricTrail, true);
        Game.Slide("同时保留句数", 2f);
        Assert.Equal(2, LyricStyle.TrailCount);
        Game.Slide("进度", 0.2f);
        Game.Run(0.3f);
        // 甲一 is current at 0.2 s and is spawned in front of the unrotated camera; its centre is
        // the reference for the turn that follows.
        float first = Cx(Line("甲一"));
        Game.Cam.transform.eulerAngles = new Vector3(0f, 30f, 0f);
        Assert.True(Game.Until(() => Line("乙二") != null, 2f));
        Game.Run(0.3f);
        // After a 30° turn, the pinned old line slides more than 100 px left, while the newly
        // spawned 乙二 sits near the middle of the turned view.
        Assert.True(Cx(Line("甲一")) < first - 100f);
        Assert.InRange(Cx(Line("乙二")), 940f, 980f);
        Assert.True(Game.Until(() => Line("丙三") != null, 2f));
        Game.Run(0.3f);
        // With a trail of two, the third line pushes out the oldest, so only 乙二 and 丙三 remain.
        Assert.Null(Line("甲一"));
        Assert.NotNull(Line("乙二"));
        Game.Cam.transform.eulerAngles = Vector3.zero;
        Set(Plugin.LyricTrail, false);
    }

    [Fact]
    public void ColoursAndGradientReachTheDrawnLineAndThePreview()
    {
        Game.Lrc("Lyr3.lrc", Lrc.Replace("[ti:Lyr]", "[ti:Lyr3]"));
        Game.Track("Lyr3.wav", 6f);
        Set(Plugin.LyricWorld, false);
        Set(Plugin.LyricGrad, false);
        Plugin.LyricSungColor.Value = 9;
        Start("Lyr3", 1.5f);
        // 点「正文：」的第 4 枚色块（冰蓝），和宿主的 tap 一样按屏幕坐标
        var swatch = Gui.LastPass.SkipWhile(i => i.Text != "正文：").Where(i => i.Kind == "button").ElementAt(3).Rect;
        Gui.Tap(swatch.x + swatch.width / 2f, swatch.y + swatch.height / 2f);
        Game.Frame();
        // ElementAt(3) is the fourth button after the label, and tapping it sets colour index 3,
        // which is checked in memory and in the saved .cfg file.
        Assert.Equal(3, Plugin.LyricColor.Value);
        Assert.Contains("歌词颜色 = 3", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg")));
        Game.Slide("滚动 R", 0f);
        Game.Slide("滚动 G", 0f);
        Game.Slide("滚动 B", 1f);
        Game.Run(0.1f);
        // The unsung part keeps swatch 3's text colour and the sung part takes the RGB sliders,
        // where 0, 0, 1 gives #0000FF; the preview sample line uses the same sung colour.
        Assert.Contains("<color=#7FD8FF>", Line("乙二").Text);
        Assert.Contains("<color=#0000FF>", Line("乙二").Text);
        Assert.Contains(Gui.LastPass, i => i.Text.StartsWith("<color=#0000FF>示例歌词"));

        Game.Click("渐变文字");
        Assert.True(Plugin.LyricGrad.Value);
        Plugin.LyricGradColor.Value = 8;
        Game.Run(0.1f);
        var t = Line("乙二").Text;
        // With the gradient on, each character gets its own colour tag, starting from the text
        // colour at the first character.
        Assert.StartsWith("<color=#7FD8FF>乙</color>", t);
        Assert.Contains(">二</color>", t);
        Game.Click("渐变文字");
        // Puts back the colours and the world switch this test changed.
        Plugin.LyricColor.Value = 0;
        Plugin.LyricSungColor.Value = 1;
        Set(Plugin.LyricWorld, true);
    }

    [Fact]
    public void TxtSpreadsLooseMatchFindsStrippedNameAndNoLyricShowsTheTrackName()
    {
        Game.Lrc("Spread.txt", "one\ntwo\nthree\n");
        Game.Track("Spread.wav", 3f);
        Set(Plugin.LyricWorld, false);
        Start("Spread", 1.5f);
        // A .txt has no timestamps, so its three lines are spread over the 3 s track at one per
        // second, and 1.5 s falls in the second line.
        Assert.Equal("two", Lyrics.Cur);
        Assert.NotNull(Line("two"));
        // 刚载入、还没按时长均分的纯文本：对齐到某一句时进度为 0
        Lyrics.Clear();
        Lyrics.Load(Path.Combine(Game.MusicDir, "Spread.wav"));
        Lyrics.SyncToIndex(1);
        Assert.Equal(0f, Lyrics.Progress);

        Game.Lrc("Loose.lrc", "[00:00.00]松散\n");
        Game.Track("01. Loose.wav", 3f);
        Plugin.LyricLoose.Value = true;
        Start("01. Loose", 0.5f);
        // Loose matching finds Loose.lrc for the stem "01. Loose" despite the number prefix.
        Assert.Equal("松散", Lyrics.Cur);
        Game.Click("■ 停止播放");
        Plugin.LyricLoose.Value = false;
        Start("01. Loose", 0.5f);
        // With loose matching off, the prefixed stem finds no lyrics, so there is no lyric data
        // and the overlay shows the track name instead.
        Assert.False(Lyrics.HasData);
        Assert.NotNull(Line("01. Loose"));
        Plugin.LyricLoose.Value = true;
        Set(Plugin.LyricWorld, true);
    }
}
