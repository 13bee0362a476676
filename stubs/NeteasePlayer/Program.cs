// Stand-in for the desktop music player: `cloudmusic [--remote-debugging-port=N]` plays through NETEASE_STANDIN_CATALOG; with the port, GET /now tells the song.
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using LyricService;

static class Program
{
    static int Main(string[] args)
    {
        string dir = Environment.GetEnvironmentVariable("NETEASE_STANDIN_CATALOG");
        var songs = Catalog.Load(dir);
        int port = 0;
        foreach (string a in args)
            if (a.StartsWith("--remote-debugging-port=")) int.TryParse(a.Substring(24), out port);
        Console.WriteLine($"[cloudmusic] {songs.Count} songs from {dir}; debug port {(port > 0 ? port.ToString() : "closed")}");
        if (songs.Count == 0) { Console.Error.WriteLine("[cloudmusic] set NETEASE_STANDIN_CATALOG to a folder of .lrc files"); return 2; }

        // Plays the catalog in order from start-up, each song for its [length:] (30 s when it has none), then wraps.
        var clock = Stopwatch.StartNew();
        (Song song, double pos) Now()
        {
            double t = clock.Elapsed.TotalSeconds, total = songs.Sum(Len);
            t %= total;
            foreach (var s in songs) { if (t < Len(s)) return (s, t); t -= Len(s); }
            return (songs[0], 0);
        }

        if (port <= 0) { Thread.Sleep(Timeout.Infinite); return 0; }
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = http.GetContext(); }
            catch when (http.IsListening) { continue; }   // a peer that only probed the port and left
            try { Answer(ctx, Now()); } catch { }
        }
    }

    static void Answer(HttpListenerContext ctx, (Song song, double pos) now)
    {
        var (s, pos) = now;
        object body = ctx.Request.Url.AbsolutePath == "/now"
            ? new { id = s.Id, title = s.Title, artist = s.Artist, pos = Math.Round(pos, 3), dur = (double)Len(s), playing = true, lrc = s.Timed ? s.Text : "" }
            : new { error = "unknown path" };
        byte[] b = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/now" ? 200 : 404;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(b, 0, b.Length);
        ctx.Response.Close();
    }

    static int Len(Song s) => s.Seconds > 0 ? s.Seconds : 30;
}
