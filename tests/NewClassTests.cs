/*
 * Runs the radio mod inside a simulated game loop. The first test has a fake host send a song and
 * a style packet, then checks that the host's lyric style applies only while following is on and
 * is dropped when the host stops. The second checks the small JSON reader against the shapes the
 * fetcher parses. The third fetches lyrics by id from the in-process lyric service and counts its
 * request hits to show that results and failures are cached until Reset.
 */
using BigWalkRadioMusic;
using UnityEngine;
using Xunit;

public class NewClassTests
{
    [Fact]
    public void HostStyleMessageRulesLyricLookOnlyWhileFollowingAndIsDroppedByReset()
    {
        Game.Frame();
        using var host = new FakeHost();
        // Host messages only reach the mod once the client has a handler registered for
        // RadioSync.MsgId, so the test waits for that before sending.
        Assert.True(Game.Until(() => Mirror.NetworkClient.handlers.ContainsKey(RadioSync.MsgId)));
        // A GUID in the name keeps repeated runs from reusing one temp file.
        string song = Path.Combine(Path.GetTempPath(), "bwrm-style-" + Guid.NewGuid().ToString("N") + ".wav");
        Game.Wav(song, 3f);
        host.SendSong(song, "[00:00.50]第一句\n[00:01.50]第二句\n");
        // Show | World | Trail, keep 4 lines, y, size, height, forward, spread, tilt, offset, three colours
        host.Send(7, (byte)11, (byte)4, 0.3f, 33f, 5f, 2f, 1f, 0.5f, -2f, (byte)255, (byte)0, (byte)0, (byte)0, (byte)255, (byte)0, (byte)0, (byte)0, (byte)255);
        Assert.True(Game.Until(() => RadioSync.ReceivingHost && LyricStyle.Active));
        Assert.True(LyricStyle.World && LyricStyle.Trail && !LyricStyle.TwoSides);
        Assert.Equal(4, LyricStyle.TrailCount);
        Assert.Equal(33f, LyricStyle.Size);
        // The first colour bytes 255, 0, 0 become red with full alpha.
        Assert.Equal(new Color(1f, 0f, 0f, 1f), LyricStyle.MainCol);
        Assert.Equal(2, Lyrics.LineCount);

        // 不跟随房主样式：回到本机自己的设置
        Plugin.FollowHostLyricStyle.Value = false;
        Game.Frame();
        Assert.False(LyricStyle.Active);
        // With following off, the size comes from the local setting instead of the host's 33.
        Assert.Equal(Plugin.LyricSize.Value, LyricStyle.Size);
        Plugin.FollowHostLyricStyle.Value = true;
        Game.Frame();
        Assert.True(LyricStyle.Active);

        // 房主停播 → StopAll → Reset：丢掉房主样式包并记一行
        host.Send(4);
        Assert.True(Game.Until(() => !LyricStyle.Active));
        Assert.Contains("已恢复本机自己的歌词设置", Game.Log);
        // A later Tick must not bring the dropped host style back.
        LyricStyle.Tick();
        Assert.False(LyricStyle.Active);
        Mirror.NetworkClient.Disconnect();
        Game.Run(0.2f);
    }

    [Fact]
    public void MiniJsonReadsTheShapesTheFetcherUses()
    {
        var d = MiniJson.Parse("{\"data\":{\"info\":[{\"hash\":\"AB\",\"songname\":\"\\u4f60\\u597d \\\"x\\\"\",\"duration\":215,\"ok\":true,\"n\":null}]},\"dur\":\"12.5\"}");
        var info = MiniJson.List(MiniJson.Get(d, "data", "info"));
        var it = MiniJson.Dict(info[0]);
        Assert.Equal("你好 \"x\"", MiniJson.Str(it, "songname"));
        // A numeric value can be read either as text or as a number.
        Assert.Equal("215", MiniJson.Str(it, "duration"));
        Assert.Equal(215, MiniJson.Num(it, "duration"));
        Assert.Equal(12.5, MiniJson.Num(d, "dur"));
        Assert.Equal("", MiniJson.Str(it, "missing"));
        Assert.Equal(0, MiniJson.Num(it, "missing"));
        Assert.Null(MiniJson.Get(d, "data", "nope", "x"));
        // Asking for the wrong shape returns null instead of throwing.
        Assert.Null(MiniJson.Dict(info));
        Assert.Null(MiniJson.List(it));
        // A top-level array, an unclosed object and trailing text are all rejected.
        Assert.Null(MiniJson.Parse("[1,2]"));
        Assert.Null(MiniJson.Parse("{\"a\":1"));
        Assert.Null(MiniJson.Parse("{\"a\":1} x"));
    }
}

public class NeteaseLyricsTests
{
    [Fact]
    public void FetchesByIdOnceSortsLinesAndRemembersFailuresUntilReset()
    {
        // The timed lines are out of order so the sorting can be checked.
        Service.Song("nl-a.lrc", "[id:7101]\n[ti:Alpha]\n[ar:Ann]\n[00:03.00]third\n[00:01.00]first\n[00:02.00]second\n");
        Service.Song("nl-b.lrc", "[id:7102]\n[ti:Beta]\nno timed lines here\n");
        Game.Frame();
        NeteaseLyrics.Reset();
        NeteaseLyrics.Want("7101");
        Assert.True(Game.Until(() => { NeteaseLyrics.Tick(); return NeteaseLyrics.LinesOf("7101") != null; }));
        Assert.Equal(new[] { "first", "second", "third" }, NeteaseLyrics.LinesOf("7101").Select(kv => kv.Value));
        Assert.Equal(1f, NeteaseLyrics.LinesOf("7101")[0].Key);

        // Baseline hit count, so the later checks count only new requests.
        int before = Service.Server.Hits.GetValueOrDefault("/api/song/lyric");
        NeteaseLyrics.Want("7101");
        NeteaseLyrics.Want("7102");
        NeteaseLyrics.Want("7102");
        Assert.True(Game.Until(() => { NeteaseLyrics.Tick(); return NeteaseLyrics.Status.Contains("没有歌词"); }));
        Game.Run(0.3f);
        NeteaseLyrics.Tick();
        // The cached 7101 and the repeated 7102 together cost a single request.
        Assert.Equal(before + 1, Service.Server.Hits.GetValueOrDefault("/api/song/lyric"));
        Assert.Null(NeteaseLyrics.LinesOf("7102"));

        // The failure for 7102 is remembered, so asking again sends nothing.
        NeteaseLyrics.Want("7102");
        NeteaseLyrics.Tick();
        Assert.Equal(before + 1, Service.Server.Hits.GetValueOrDefault("/api/song/lyric"));
        NeteaseLyrics.Reset();
        Assert.Null(NeteaseLyrics.LinesOf("7101"));
        NeteaseLyrics.Want("7199");
        Assert.True(Game.Until(() => { NeteaseLyrics.Tick(); return NeteaseLyrics.Status.Contains("失败"); }));
        Assert.Equal(before + 2, Service.Server.Hits.GetValueOrDefault("/api/song/lyric"));
    }
}
