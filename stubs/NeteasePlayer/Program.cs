// Stand-in for the desktop music player: `cloudmusic [--remote-debugging-port=N]` plays through NETEASE_STANDIN_CATALOG, `pause`/`play` on stdin; with the port, GET /now tells the song.
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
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
        // The user pressing pause / play in the player: lines on stdin; while paused the position stands still.
        // Plain reads of fd 0 (no terminal set-up) with SIGTTIN ignored: started with `&` from a terminal,
        // reading fails instead of stopping the player.
        signal(21, 1);
        new Thread(() =>
        {
            try
            {
                using var input = new StreamReader(new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(0, false), FileAccess.Read));
                string l;
                while ((l = input.ReadLine()) != null)
                    if (l.Trim() == "pause") clock.Stop(); else if (l.Trim() == "play") clock.Start();
            }
            catch (IOException) { }
        }) { IsBackground = true }.Start();

        if (port <= 0) { Thread.Sleep(Timeout.Infinite); return 0; }
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = http.GetContext(); }
            catch when (http.IsListening) { continue; }   // a peer that only probed the port and left
            try { Answer(ctx, Now(), clock.IsRunning); } catch { }
        }
    }

    static void Answer(HttpListenerContext ctx, (Song song, double pos) now, bool playing)
    {
        var (s, pos) = now;
        object body = ctx.Request.Url.AbsolutePath == "/now"
            ? new { id = s.Id, title = s.Title, artist = s.Artist, pos = Math.Round(pos, 3), dur = (double)Len(s), playing, lrc = s.Timed ? s.Text : "" }
            : new { error = "unknown path" };
        byte[] b = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/now" ? 200 : 404;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(b, 0, b.Length);
        ctx.Response.Close();
    }

    [DllImport("libc")] static extern nint signal(int sig, nint handler);

    static int Len(Song s) => s.Seconds > 0 ? s.Seconds : 30;
}
