// Stand-in for the lyric web APIs: kugou-style search / candidates / download and the desktop player's song-lyric path, on 127.0.0.1.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LyricService;

public sealed class Server : IDisposable
{
    readonly HttpListener _http = new HttpListener();
    readonly string _dir;
    public int Port { get; }
    /// <summary>How many requests each path was asked.</summary>
    public readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> Hits = new();

    public Server(string catalogDir, int port)
    {
        _dir = catalogDir;
        Port = port;
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        Task.Run(Loop);
    }

    async Task Loop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch { if (_http.IsListening) continue; return; }   // a peer that left before asking
            try { Answer(ctx); } catch { ctx.Response.StatusCode = 500; }
            try { ctx.Response.Close(); } catch { }
        }
    }

    void Answer(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        var songs = Catalog.Load(_dir);
        string path = ctx.Request.Url.AbsolutePath;
        Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
        Console.WriteLine($"[lyric-service] GET {ctx.Request.Url.PathAndQuery}");
        object reply;
        switch (path)
        {
            case "/api/v3/search/song":
                reply = new
                {
                    status = 1,
                    data = new
                    {
                        info = Catalog.Search(songs, q["keyword"]).Take(int.TryParse(q["pagesize"], out int n) ? n : 10)
                            .Select(s => new { hash = Catalog.Hash(s), songname = s.Title, singername = s.Artist, duration = s.Seconds }).ToList(),
                    },
                };
                break;
            case "/search":
            {
                var s = songs.FirstOrDefault(x => Catalog.Hash(x) == q["hash"]);
                reply = new
                {
                    status = 200,
                    candidates = s == null ? new List<object>()
                        : new List<object> { new { id = s.Id, accesskey = Catalog.AccessKey(s), song = s.Title, singer = s.Artist, duration = s.Seconds * 1000 } },
                };
                break;
            }
            case "/download":
            {
                var s = songs.FirstOrDefault(x => x.Id == q["id"] && Catalog.AccessKey(x) == q["accesskey"]);
                if (s == null) { Send(ctx, 404, new { status = 404, info = "no such lyric" }); return; }
                reply = new { status = 200, charset = "utf8", fmt = "lrc", content = Convert.ToBase64String(Encoding.UTF8.GetBytes(s.Text)) };
                break;
            }
            case "/api/song/lyric":
            {
                var s = songs.FirstOrDefault(x => x.Id == q["id"]);
                if (s == null) { Send(ctx, 404, new { code = 404, msg = "no such song" }); return; }
                reply = new { code = 200, lrc = new { version = 1, lyric = s.Timed ? s.Text : "" } };
                break;
            }
            default:
                Send(ctx, 404, new { code = 404, msg = "unknown path" });
                return;
        }
        Send(ctx, 200, reply);
    }

    static void Send(HttpListenerContext ctx, int code, object body)
    {
        byte[] b = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = b.Length;
        ctx.Response.OutputStream.Write(b, 0, b.Length);
    }

    public void Dispose() { try { _http.Stop(); _http.Close(); } catch { } }
}
