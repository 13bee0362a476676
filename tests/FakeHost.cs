// Test helper: a room host on loopback that speaks the plugin's message format over the Mirror stand-in's framing.
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Plays the room host on the other end of the plugin's Mirror connection. The constructor makes
/// Mirror.NetworkClient connect to this listener, and a background task appends every byte it reads
/// to Received. Send and SendSong write frames; Acks parses the ack frames out of Received.
/// </summary>
sealed class FakeHost : IDisposable
{
    /// <summary>
    /// Port 0 makes the OS choose a free port, which the constructor reads back from LocalEndpoint.
    /// </summary>
    readonly TcpListener _l = new TcpListener(IPAddress.Loopback, 0);
    TcpClient _c;
    NetworkStream _s;
    public readonly List<byte> Received = new List<byte>();

    public FakeHost()
    {
        _l.Start();
        int port = ((IPEndPoint)_l.LocalEndpoint).Port;
        // Accepting starts before the client connects, and .Result blocks until it is accepted.
        // The constructor therefore returns only with a live stream.
        var accept = _l.AcceptTcpClientAsync();
        Mirror.NetworkClient.Connect("127.0.0.1", port);
        _c = accept.Result;
        _s = _c.GetStream();
        // Reads until the peer closes (Read returns 0) or Dispose breaks the stream; the exception
        // is swallowed. Received is locked because Acks copies it from the test thread.
        Task.Run(() => { var b = new byte[4096]; int n; try { while ((n = _s.Read(b, 0, b.Length)) > 0) lock (Received) Received.AddRange(b.AsSpan(0, n).ToArray()); } catch { } });
    }

    /// <summary>One message: the id 50219, the sub-type, then the body.</summary>
    public void Send(byte sub, params object[] fields)
    {
        // Payload: the two id bytes from the summary, the sub-type, then the fields in order.
        var p = new List<byte> { 0x2B, 0xC4, sub };
        foreach (var f in fields)
        {
            switch (f)
            {
                // Fields of any other type are skipped without error. int and float go out as
                // BitConverter bytes, in machine byte order.
                case byte b: p.Add(b); break;
                case int i: p.AddRange(BitConverter.GetBytes(i)); break;
                case float x: p.AddRange(BitConverter.GetBytes(x)); break;
                case byte[] a: p.AddRange(a); break;
            }
        }
        // Frame: a 4-byte length covering the payload plus one, a zero byte, then the payload. For
        // example, Send(1) with no fields gives a 3-byte payload, length 4, and 8 bytes on the
        // wire.
        var frame = new List<byte>(BitConverter.GetBytes(p.Count + 1)) { 0 };
        frame.AddRange(p);
        _s.Write(frame.ToArray());
    }

    /// <summary>FileStart, optional lyric text and every chunk of a file, as the host sends a song.</summary>
    public int SendSong(string path, string lrc = null, int skip = -1)
    {
        byte[] data = File.ReadAllBytes(path);
        string name = Path.GetFileName(path);
        int hash = BigWalkRadioMusic.RadioLibrary.HashOf(name, data.Length);
        byte[] nb = Encoding.UTF8.GetBytes(name);
        // FileStart (sub 1) carries the hash, the total size and the name length in one byte. The
        // hash is the one RadioLibrary.HashOf gives the client for the same name and size.
        Send(1, hash, data.Length, (byte)nb.Length, nb);
        // The lyric message (sub 6) gives the text length as two bytes, high byte first.
        if (lrc != null) { byte[] t = Encoding.UTF8.GetBytes(lrc); Send(6, hash, (byte)(t.Length >> 8), (byte)t.Length, t); }
        // Sends 1024-byte chunks with a two-byte big-endian length. A 2500-byte file gives chunks
        // 0 and 1 of 1024 bytes and chunk 2 of 452. skip leaves one index out, to act as a lost
        // chunk; -1 leaves none out.
        for (int i = 0; i * 1024 < data.Length; i++)
        {
            if (i == skip) continue;
            int len = Math.Min(1024, data.Length - i * 1024);
            Send(2, hash, i, (byte)(len >> 8), (byte)len, data.AsSpan(i * 1024, len).ToArray());
        }
        return hash;
    }

    /// <summary>
    /// Sends one chunk alone, for example the one SendSong skipped, with the same hash and layout.
    /// </summary>
    public void SendChunk(string path, int i)
    {
        byte[] data = File.ReadAllBytes(path);
        int len = Math.Min(1024, data.Length - i * 1024);
        Send(2, BigWalkRadioMusic.RadioLibrary.HashOf(Path.GetFileName(path), data.Length), i, (byte)(len >> 8), (byte)len, data.AsSpan(i * 1024, len).ToArray());
    }

    /// <summary>The acks the client sent: hash, received count, contiguous prefix, missing indices.</summary>
    public List<(int hash, int count, int prefix, int[] missing)> Acks
    {
        get
        {
            // Works on a copy taken under the lock, so the reader task can keep appending.
            byte[] b; lock (Received) b = Received.ToArray();
            var r = new List<(int, int, int, int[])>();
            // Walks whole frames and stops at a partial one at the end. m skips the length and the
            // zero byte, so b[m+2] is the sub-type and 14 marks an ack.
            for (int p = 0; p + 4 <= b.Length;)
            {
                int len = BitConverter.ToInt32(b, p);
                if (p + 4 + len > b.Length) break;
                int m = p + 5;
                if (b[m + 2] == 14)
                {
                    // Ack layout after the sub-type: hash, count and prefix as 4-byte ints, a
                    // one-byte missing count, then two-byte big-endian indices. It matches what
                    // RawPeer.Ack writes.
                    int n = b[m + 15];
                    var miss = Enumerable.Range(0, n).Select(i => b[m + 16 + 2 * i] << 8 | b[m + 17 + 2 * i]).ToArray();
                    r.Add((BitConverter.ToInt32(b, m + 3), BitConverter.ToInt32(b, m + 7), BitConverter.ToInt32(b, m + 11), miss));
                }
                p += 4 + len;
            }
            return r;
        }
    }

    /// <summary>
    /// Errors are swallowed, so a second Dispose or an already closed peer does not throw.
    /// </summary>
    public void Dispose() { try { _c.Close(); _l.Stop(); } catch { } }
}
