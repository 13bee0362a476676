// Test helper: example/GameHost as a separate process (a room host or teammate), driven line by line while this process runs frames.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

/// <summary>
/// Runs example/GameHost on its own temporary game folder. Output lines are collected into _out by
/// the async reader, and Cmd writes a command line to the host's stdin. Every wait runs frames in
/// this process too, so a host connected to the in-process plugin can make progress.
/// </summary>
sealed class HostProc : IDisposable
{
    readonly Process _p;
    readonly StringBuilder _out = new StringBuilder();
    /// <summary>
    /// A fresh GUID folder per instance keeps the config and music of two hosts apart.
    /// </summary>
    public readonly string GameDir = Path.Combine(Path.GetTempPath(), "bwrm-host-" + Guid.NewGuid().ToString("N"));
    public string MusicDir => Path.Combine(GameDir, "BepInEx", "plugins", "BigWalkRadioMusic");

    /// <summary>
    /// Binds port 0, reads the port the OS chose, then frees it for the caller to pass to a host.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Starts the host; `prepare` may put music in the game folder first.</summary>
    public HostProc(string args, Action<HostProc> prepare = null, Dictionary<string, string> env = null)
    {
        Directory.CreateDirectory(MusicDir);
        // Runs after the music folder exists and before the process starts, so files placed here
        // are there when the host loads.
        prepare?.Invoke(this);
        var psi = Game.HostStart(GameDir, args);
        // Each entry is set in the child's environment only.
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
        _p = Process.Start(psi);
        // The handler is attached before reading begins, so no early line is lost. Null Data marks
        // the end of output and is not stored.
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
        _p.BeginOutputReadLine();
        // The constructor blocks up to 20 s for the load message and fails the test if it does not
        // appear.
        Assert.True(WaitOut("已加载", 20f));
    }

    public string Out { get { lock (_out) return _out.ToString(); } }

    public void Cmd(string line) { _p.StandardInput.WriteLine(line); _p.StandardInput.Flush(); }

    /// <summary>Waits for text in the host's output while this process keeps running frames.</summary>
    public bool WaitOut(string text, float timeout = 10f) => Game.Until(() => Out.Contains(text), timeout);

    /// <summary>
    /// Counts non-overlapping ordinal matches: "aa" in "aaaa" counts 2.
    /// </summary>
    public int Count(string text) { string o = Out; int n = 0, i = 0; while ((i = o.IndexOf(text, i, StringComparison.Ordinal)) >= 0) { n++; i += text.Length; } return n; }

    /// <summary>The host's `screen`, as printed.</summary>
    public string Screen()
    {
        // The host echoes each command as "> command". A "wait 0.05" sent after "screen" acts as a
        // fence: once its echo count exceeds the earlier count of screen marks, the screen dump
        // before it is complete.
        string mark = "> screen";
        int before = Count(mark);
        Cmd("screen");
        Cmd("wait 0.05");
        Assert.True(Game.Until(() => Count("> wait 0.05") > before, 5f));
        string o = Out;
        int at = o.LastIndexOf(mark, StringComparison.Ordinal);
        // Returns everything from the newest "> screen" echo to the end of the output.
        return o.Substring(at);
    }

    public void Dispose()
    {
        // Asks the host to quit and kills its process tree after 5 s. Errors, for example from an
        // already exited process, are swallowed.
        try { Cmd("quit"); if (!_p.WaitForExit(5000)) _p.Kill(true); } catch { }
    }
}

/// <summary>A teammate at the byte level: reads the host's frames and sends hand-made acks.</summary>
sealed class RawPeer : IDisposable
{
    readonly TcpClient _c = new TcpClient();
    readonly NetworkStream _s;
    /// <summary>
    /// Sub-type and chunk index of every frame read, in arrival order; index is -1 for frames other
    /// than chunks.
    /// </summary>
    public readonly List<(byte sub, int index)> Got = new List<(byte, int)>();

    public RawPeer(int port)
    {
        _c.Connect(IPAddress.Loopback, port);
        _s = _c.GetStream();
        Task.Run(() =>
        {
            try
            {
                var head = new byte[4];
                while (Read(head, 4))
                {
                    // The body follows the 4-byte length. body[0] is the zero byte, body[1..2] the
                    // id, body[3] the sub-type. A chunk frame has its 4-byte hash at body[4] and
                    // its index at body[8], as in FakeHost.SendSong.
                    var body = new byte[BitConverter.ToInt32(head, 0)];
                    if (!Read(body, body.Length)) break;
                    byte sub = body[3];
                    int index = sub == 2 ? BitConverter.ToInt32(body, 8) : -1;
                    lock (Got) Got.Add((sub, index));
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Loops because one stream read may return fewer bytes than asked. Returns false when the host
    /// closes mid-frame.
    /// </summary>
    bool Read(byte[] b, int n)
    {
        int got = 0;
        while (got < n) { int r = _s.Read(b, got, n - got); if (r <= 0) return false; got += r; }
        return true;
    }

    /// <summary>
    /// Duplicates are kept, so a resent chunk appears twice.
    /// </summary>
    public List<int> Chunks { get { lock (Got) return Got.Where(g => g.sub == 2).Select(g => g.index).ToList(); } }

    /// <summary>An ack as a client sends it: received count, contiguous prefix, then the missing indices.</summary>
    public void Ack(int hash, int count, int prefix, params int[] missing)
    {
        var p = new List<byte> { 0x2B, 0xC4, 14 };
        p.AddRange(BitConverter.GetBytes(hash)); p.AddRange(BitConverter.GetBytes(count)); p.AddRange(BitConverter.GetBytes(prefix));
        // The missing count is one byte and each index two bytes, high byte first: indices above
        // 65535, or more than 255 of them, do not fit.
        p.Add((byte)missing.Length);
        foreach (int m in missing) { p.Add((byte)(m >> 8)); p.Add((byte)m); }
        var frame = new List<byte>(BitConverter.GetBytes(p.Count + 1)) { 0 };
        frame.AddRange(p);
        _s.Write(frame.ToArray());
    }

    public void Dispose() { try { _c.Close(); } catch { } }
}
