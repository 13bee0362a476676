// Test helper: the lyric-service stand-in in this process, on a free loopback port, with STANDIN_WEB_BASE pointed at it.
using System.Net;
using System.Net.Sockets;

static class Service
{
    public static readonly string Catalog = Path.Combine(Path.GetTempPath(), "bwrm-catalog-" + Environment.ProcessId);
    public static readonly LyricService.Server Server;

    static Service()
    {
        Directory.CreateDirectory(Catalog);
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Server = new LyricService.Server(Catalog, port);
        Environment.SetEnvironmentVariable("STANDIN_WEB_BASE", "http://127.0.0.1:" + port);
    }

    public static void Song(string file, string text) => File.WriteAllText(Path.Combine(Catalog, file), text);
}
