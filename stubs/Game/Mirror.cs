// Stand-in for Mirror: NetworkServer/NetworkClient over TCP on loopback, raw message handlers keyed by the first two bytes, reader/writer/pool.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Mirror
{
    public delegate void NetworkMessageDelegate(NetworkConnection conn, NetworkReader reader, int channelId);

    public class NetworkReader
    {
        private readonly byte[] _buf;
        private int _pos;
        public NetworkReader(byte[] buf, int offset) { _buf = buf; _pos = offset; }
        public int Remaining => _buf.Length - _pos;
        public byte ReadByte()
        {
            if (_pos >= _buf.Length) throw new EndOfStreamException("ReadByte out of range");
            return _buf[_pos++];
        }
        public byte[] ReadBytes(int count)
        {
            if (count < 0 || count > Remaining) throw new EndOfStreamException("ReadBytes out of range: " + count);
            var r = new byte[count];
            Buffer.BlockCopy(_buf, _pos, r, 0, count);
            _pos += count;
            return r;
        }
    }

    public class NetworkWriter
    {
        private byte[] _buf = new byte[1500];
        public int Position { get; private set; }
        public void Reset() => Position = 0;
        private void Ensure(int n) { if (Position + n > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, Position + n)); }
        public void WriteByte(byte b) { Ensure(1); _buf[Position++] = b; }
        public void WriteBytes(byte[] a, int offset, int count)
        {
            Ensure(count);
            Buffer.BlockCopy(a, offset, _buf, Position, count);
            Position += count;
        }
        public Il2CppSystem.ArraySegment<byte> ToArraySegment() => new Il2CppSystem.ArraySegment<byte>(_buf, 0, Position);
    }

    public sealed class NetworkWriterPooled : NetworkWriter, IDisposable
    {
        public void Dispose() => NetworkWriterPool.Return(this);
    }

    public static class NetworkWriterPool
    {
        private static readonly Stack<NetworkWriterPooled> _pool = new Stack<NetworkWriterPooled>();
        public static NetworkWriterPooled Get()
        {
            lock (_pool)
            {
                var w = _pool.Count > 0 ? _pool.Pop() : new NetworkWriterPooled();
                w.Reset();
                return w;
            }
        }
        public static void Return(NetworkWriterPooled w) { lock (_pool) _pool.Push(w); }
    }

    /// <summary>A TCP peer; frames on the wire are [u32 length][u8 channel][payload].</summary>
    public abstract class NetworkConnection
    {
        internal TcpClient tcp;
        internal NetworkStream stream;
        public int connectionId { get; internal set; }
        public bool isReady { get; internal set; }

        public void Send(Il2CppSystem.ArraySegment<byte> segment, int channelId)
        {
            var frame = new byte[5 + segment.Count];
            BitConverter.GetBytes(segment.Count + 1).CopyTo(frame, 0);
            frame[4] = (byte)channelId;
            Buffer.BlockCopy(segment.Array, segment.Offset, frame, 5, segment.Count);
            lock (this) stream.Write(frame, 0, frame.Length);
        }

        public void Disconnect() { try { tcp?.Close(); } catch { } }

        /// <summary>Reads frames until the socket closes; each goes to the main-thread queue.</summary>
        internal void StartReading(ConcurrentQueue<Action> inbox, Dictionary<ushort, NetworkMessageDelegate> handlers, Action closed)
        {
            var t = new Thread(() =>
            {
                try
                {
                    var head = new byte[4];
                    while (ReadFull(head, 4))
                    {
                        int len = BitConverter.ToInt32(head, 0);
                        var body = new byte[len];
                        if (len < 1 || !ReadFull(body, len)) break;
                        inbox.Enqueue(() => Deliver(handlers, body));
                    }
                }
                catch { }
                inbox.Enqueue(closed);
            }) { IsBackground = true };
            t.Start();
        }

        private bool ReadFull(byte[] b, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = stream.Read(b, got, n - got);
                if (r <= 0) return false;
                got += r;
            }
            return true;
        }

        private void Deliver(Dictionary<ushort, NetworkMessageDelegate> handlers, byte[] body)
        {
            if (body.Length < 3) return;
            ushort id = (ushort)(body[1] | body[2] << 8);
            if (handlers.TryGetValue(id, out var h)) h(this, new NetworkReader(body, 3), body[0]);
        }
    }

    public sealed class NetworkConnectionToClient : NetworkConnection { }
    public sealed class NetworkConnectionToServer : NetworkConnection { }

    public static class NetworkServer
    {
        private static TcpListener _listener;
        private static int _nextId = 1;
        internal static readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();

        public static bool active { get; private set; }
        public static Dictionary<ushort, NetworkMessageDelegate> handlers { get; } = new Dictionary<ushort, NetworkMessageDelegate>();
        public static Dictionary<int, NetworkConnectionToClient> connections { get; } = new Dictionary<int, NetworkConnectionToClient>();
        /// <summary>
        /// Always null in this stub, unlike Mirror, where it holds the host's own client connection
        /// while the server runs in host mode.
        /// </summary>
        public static NetworkConnectionToClient localConnection => null;

        /// <summary>
        /// The argument is a loopback TCP port here, whereas Mirror's NetworkServer.Listen takes a
        /// maximum connection count and leaves address and port to the transport.
        /// </summary>
        public static void Listen(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            active = true;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var tcp = _listener.AcceptTcpClient();
                        tcp.NoDelay = true;
                        // Marked ready as soon as it is accepted, whereas Mirror sets isReady only
                        // after the client's ready message arrives.
                        var c = new NetworkConnectionToClient { tcp = tcp, stream = tcp.GetStream(), isReady = true };
                        inbox.Enqueue(() =>
                        {
                            c.connectionId = _nextId++;
                            connections[c.connectionId] = c;
                            c.StartReading(inbox, handlers, () => connections.Remove(c.connectionId));
                        });
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
    }

    public static class NetworkClient
    {
        internal static readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        public static bool active { get; private set; }
        public static NetworkConnection connection { get; private set; }
        public static Dictionary<ushort, NetworkMessageDelegate> handlers { get; } = new Dictionary<ushort, NetworkMessageDelegate>();

        /// <summary>
        /// Connects synchronously to the given host and port, unlike Mirror's
        /// NetworkClient.Connect, which takes only an address, gets the port from the transport and
        /// completes the connection asynchronously.
        /// </summary>
        public static void Connect(string host, int port)
        {
            var tcp = new TcpClient();
            try { tcp.Connect(host, port); }
            catch (SocketException e)
            {
                // As in the game: a failed connect leaves the client not connected.
                tcp.Dispose();
                Console.WriteLine($"[Mirror] connect to {host}:{port} failed: {e.Message}");
                return;
            }
            tcp.NoDelay = true;
            var c = new NetworkConnectionToServer { tcp = tcp, stream = tcp.GetStream(), isReady = true };
            connection = c;
            active = true;
            c.StartReading(inbox, handlers, () => { active = false; connection = null; });
        }

        public static void Disconnect() { connection?.Disconnect(); }
    }

    /// <summary>Stand-in only: the per-frame update that hands received messages to their handlers on the main thread.</summary>
    public static class NetworkLoop
    {
        public static void Update()
        {
            while (NetworkServer.inbox.TryDequeue(out var a)) Run(a);
            while (NetworkClient.inbox.TryDequeue(out var b)) Run(b);
        }
        private static void Run(Action a) { try { a(); } catch (Exception e) { Console.WriteLine("[Mirror] handler error: " + e.Message); } }
    }
}
