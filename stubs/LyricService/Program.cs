// Stand-in lyric service: `LyricService --catalog DIR [--port N]`, runs until Ctrl+C.
namespace LyricService;

static class Program
{
    static int Main(string[] args)
    {
        string dir = null; int port = 8787;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--catalog") dir = args[++i];
            else if (args[i] == "--port") port = int.Parse(args[++i]);
        }
        if (dir == null) { Console.Error.WriteLine("usage: LyricService --catalog DIR [--port N]"); return 2; }
        using var s = new Server(dir, port);
        Console.WriteLine($"[lyric-service] http://127.0.0.1:{port}/ catalog={Path.GetFullPath(dir)} ({Catalog.Load(dir).Count} songs)");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
        return 0;
    }
}
