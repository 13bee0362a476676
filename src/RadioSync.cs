/*
 * Streams a song from the Mirror host to every client, then keeps playback, lyrics and speaker
 * placement in step across machines. On the host, HostPlay reads the file and announces it with
 * FileStart, lyrics, pose, camera and style messages. Each frame PumpSend then releases 1024-byte
 * chunks under a token bucket and a sliding window that OnServerData moves forward as client Acks
 * arrive. On a client, OnClientData fills an Incoming buffer and TickReceiveWatch sends Acks that
 * list gaps. FinishReceive writes the song to the session cache, and LoadAndPlay/PumpLoad decode
 * it for AtmosRig. Both roles share the static fields, and the handlers exist only after Tick has
 * run EnsureNet.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;
using UnityEngine.Networking;

namespace BigWalkRadioMusic
{
    /// <summary>
    /// 联机同步：房主点歌 → 整首音频按块广播给所有玩家。
    /// 传输用自定义网络消息（消息号 50219）。
    /// 客户端用房主广播来的影院中心算扬声器位置，多人一致。
    /// </summary>
    internal static class RadioSync
    {
        /// <summary>
        /// Every outgoing message starts with this id (low byte first, via PutMsgId), and EnsureNet
        /// registers the server and client handlers under the same key.
        /// </summary>
        internal const ushort MsgId = 50219;
        /// <summary>
        /// Chunk count is ceil(bytes / 1024); a 3,000,000-byte file gives (3000000 + 1023) / 1024 =
        /// 2930 chunks, the last one shorter. With the client's 32 MiB cap that is at most 32768
        /// chunks, which fits the two-byte indices used in Ack gap lists.
        /// </summary>
        const int ChunkSize = 1024;
        // 房主：每帧最多发这么多块；加上发送侧 4Mbps 限速，不把缓冲区撑爆
        const int ChunksPerFrame = 48;
        // 滑动窗口：最多领先对方回执这么多块
        const int WindowBlocks = 256;
        /// <summary>
        /// Refill rate of the PumpSend token bucket in bytes per second; the bucket holds at most a
        /// quarter of this (131072 bytes, 128 chunks).
        /// </summary>
        const float MaxBytesPerSec = 524288f;

        // ---- 音质 ----
        static float _ringRadius = 6f;

        // key = 文件哈希：同一首重发也不会和另一首撞车
        static readonly Dictionary<int, Incoming> _incoming = new Dictionary<int, Incoming>();
        /// <summary>
        /// File name of the song being received; shown in HudText and cleared when a receive is
        /// abandoned or StopAll runs.
        /// </summary>
        static string _recvName = "";
        /// <summary>
        /// Host-side file name of the song being sent; it is also the input to the song hash.
        /// </summary>
        static string _sendName = "";

        // ---- 状态 ----
        static string _nowPlaying = "";
        /// <summary>
        /// Path last handed to LoadAndPlay: a library file for host and local play, a session cache
        /// file for a client. LyricsFetcher uses it when no lyrics exist.
        /// </summary>
        static string _curPath = "";

        // ---- 房主广播的播放时钟（客户端拿来校对歌词，不靠自己的 AudioSource 时间）----
        static float _hostClockAt = -99f;   // 收到的时刻（本机 unscaledTime）
        /// <summary>
        /// Host playback position from the last Clock or Pause message; TickLyricsFromHost
        /// extrapolates from it.
        /// </summary>
        static float _hostClockPos;
        /// <summary>
        /// Host song length from the last Clock message; used as a fallback duration and as the
        /// upper bound of the extrapolated position.
        /// </summary>
        static float _hostDur;
        static int _hostLrcIdx = -1;        // 房主歌词当前句
        static bool _hostPaused;            // 房主暂停着（这期间不再收到进度，歌词停在暂停处）
        /// <summary>
        /// Index into RadioLibrary.Files of the current song, -1 when nothing is selected; AutoNext
        /// advances from it.
        /// </summary>
        static int _playIndex = -1;
        // —— 歌词样式：房主改一下，所有人迅速对齐 ——
        static int _lastStyleBits = -1; // 上次记日志的样式值，防止重复记
        /// <summary>
        /// Hash of the last style snapshot the host sent, so TickBroadcast sends again only when it
        /// changes or the 6 s beat is due.
        /// </summary>
        static int _lastStyleHash;
        /// <summary>
        /// Next time the host polls its lyric style (every 0.4 s).
        /// </summary>
        static float _nextStyleAt;
        /// <summary>
        /// Next forced style resend (every 6 s) even if nothing changed, so late joiners still get
        /// it.
        /// </summary>
        static float _nextStyleBeat;
        /// <summary>
        /// Next host Clock broadcast (every 2.5 s while playing).
        /// </summary>
        static float _nextClockAt;

        /// <summary>
        /// Starts at -1 so the first Tick always logs the current receive state.
        /// </summary>
        static int _recvHostState = -1;
        /// <summary>
        /// Same -1 trick for the network client state log.
        /// </summary>
        static int _netClientState = -1;
        static bool _recvRefusedLogged;
        static bool _firstMsgLogged;
        static bool _firstClockLogged;
        static bool _firstStyleLogged;
        static bool _styleAppliedLogged;
        /// <summary>
        /// Time of the last local seek; ApplyHostClock ignores host clocks for 3 s after it so an
        /// older host position does not pull playback back.
        /// </summary>
        static float _localSeekAt = -99f;
        /// <summary>
        /// Latch so a finished song triggers AutoNext once, not every frame while AtmosRig reports
        /// Finished.
        /// </summary>
        static bool _autoNextDone;

        /// <summary>
        /// User-facing status line, rewritten by most actions.
        /// </summary>
        internal static string Status = I18n.T("待机", "Idle");
        internal static bool IsEnabled = true; // F11 总开关（关了就不发不收）

        // 这台机器自己在放、不跟房主走（点「本地播放」）
        static bool _localMode;

        internal static bool SurroundOn => _surroundOn;
        internal static string NowPlaying => _nowPlaying;
        /// <summary>
        /// True after PumpLoad has decoded a clip; only StopAll clears it.
        /// </summary>
        internal static bool HasClip => _currentClip != null;
        internal static int PlayIndex => _playIndex;
        internal static int PlayCount => RadioLibrary.Files.Count;
        internal static string CurrentPath => _curPath;
        internal static float Position => AtmosRig.Position;
        internal static float Duration => AtmosRig.Duration;
        internal static bool Playing => AtmosRig.Playing;

        internal static string NowPlayingText
        {
            get
            {
                // 来源切到「网易云」且那边有标题，就显示那边的标题；否则显示本地的文件名
                if (Plugin.LyricSource != null && Plugin.LyricSource.Value == 1 && NeteaseLink.Connected
                    && !string.IsNullOrEmpty(NeteaseLink.Title))
                {
                    string ar = NeteaseLink.Artist;
                    // With an artist the text reads "Artist - Title"; with an empty artist just
                    // the title.
                    return string.IsNullOrEmpty(ar) ? NeteaseLink.Title : ar + " - " + NeteaseLink.Title;
                }
                return _nowPlaying;
            }
        }

        internal static float Radius
        {
            get { return _ringRadius; }
            set
            {
                // Out-of-range values are clamped, so 20 becomes 15 and 0.2 becomes 1.
                float v = Mathf.Clamp(value, 1f, 15f);
                // Changes of 0.05 m or less are ignored, so setting 6.03 while at 6 leaves the
                // radius and the dirty flag alone.
                if (Mathf.Abs(v - _ringRadius) > 0.05f) { _ringRadius = v; _ringDirty = true; }
            }
        }
        internal static bool ReceivingHost
        {
            get
            {
                // True only on a machine that is not the server, is not in local mode and has a
                // decoded clip; Tick uses it to decide whether lyrics, clock and style follow the
                // host.
                try { return !NetworkServer.active && !_localMode && _currentClip != null; } catch { return false; }
            }
        }
        internal static bool HostPoseValid => _hasHostPos;
        internal static Vector3 HostPos => _hostPos;
        internal static float HostYaw => _hostYaw;
        internal static bool HostCamValid => _hasHostCam;
        // 房主相机的位置：给「把歌词摆在房主视角那边」用
        internal static Vector3 HostCamPos => _hasHostCam ? _hostCamPosShown : _hostPos;
        internal static float HostCamYaw => _hasHostCam ? _hostCamYawShown : _hostYaw;

        // 房主能看到的：现在有几个队友连着（不含房主自己）
        internal static string PeerStatus
        {
            get
            {
                try
                {
                    // Only the server has a connection table to count.
                    if (!NetworkServer.active) return I18n.T("（客户端不显示这行）", "(not shown on client)");
                    int total = -1;
                    // The raw table count includes the host's own local connection, so it is shown
                    // only when no remote peers are counted.
                    try { total = NetworkServer.connections?.Count ?? -1; } catch { }
                    int peers = RemoteConnCount();
                    return peers > 0
                        ? I18n.T("当前队友：", "Teammates: ") + peers + I18n.T(" 人（歌和歌词正在下发给", " (sending to ") + peers + I18n.T(" 个连接）", " connections)")
                        : I18n.T("当前没有队友连接（连接表 ", "No teammates (table ") + total + I18n.T(" 项）", " entries)");
                }
                catch { return ""; }
            }
        }

        internal static bool HasCenter => _hasCenter;

        internal static string SessionDir
        {
            get
            {
                // Created on first access. ClearSessionCache resets the field to null, so the next
                // access rebuilds the directory.
                if (_sessionDir == null)
                {
                    _sessionDir = System.IO.Path.Combine(RadioLibrary.CacheDir, "session");
                    try { System.IO.Directory.CreateDirectory(_sessionDir); } catch { }
                }
                return _sessionDir;
            }
        }

        internal static string SendStatus
        {
            get
            {
                try
                {
                    if (!_sending) return "";
                    if (_sendTotal <= 0) return "";
                    // The cursor counts chunks handed to the transport, not acknowledged ones; 512
                    // of 2048 shows 25%. It can drop back to 0 when sending falls back to the
                    // reliable channel.
                    int pct = Mathf.Clamp(Mathf.RoundToInt(_sendCursor * 100f / _sendTotal), 0, 100);
                    return I18n.T("下发进度：", "Sending: ") + pct + "%（" + _sendCursor + "/" + _sendTotal + I18n.T(" 块）", " chunks)");
                }
                catch { return ""; }
            }
        }

        internal static string HudText
        {
            get
            {
                try
                {
                    if (NetworkServer.active)
                    {
                        // The host shows progress only while PumpSend is still walking the file.
                        if (!_sending || _sendTotal <= 0) return null;
                        return I18n.T("下发 ", "Sending ") + Mathf.Clamp(Mathf.RoundToInt(_sendCursor * 100f / _sendTotal), 0, 100) + "%\u3000" + _sendName;
                    }
                    if (RecvTotal > 0)
                    {
                        // RecvBytes is derived from the chunk count and capped at the file size,
                        // so it reaches RecvTotal only when every chunk is in. A cache hit sets
                        // both to the file size at once.
                        if (RecvBytes < RecvTotal)
                            return I18n.T("接收 ", "Receiving ") + Mathf.Clamp(Mathf.RoundToInt(RecvBytes * 100f / RecvTotal), 0, 100) + "%\u3000" + _recvName;
                        // All bytes are in but PumpLoad has not produced a clip yet.
                        if (_currentClip == null)
                            return I18n.T("已接收完毕 · 正在解码\u3000", "Received - decoding\u3000") + _recvName;
                    }
                    return null;
                }
                catch { return null; }
            }
        }

        // ---- 影院中心（底板放下去的位置）；可选跟随玩家 ----
        static Vector3 _center;
        /// <summary>
        /// Yaw in degrees of the center; AtmosRig lays the speaker ring out around it.
        /// </summary>
        static float _centerYaw;
        /// <summary>
        /// False until a center is set from the camera or taken from the host; PlaceRing skips
        /// placement without it.
        /// </summary>
        static bool _hasCenter;
        /// <summary>
        /// Only controls the "sources placed" log in PlaceRing; the geometry itself is pushed every
        /// frame.
        /// </summary>
        static bool _ringDirty = true;

        // ---- 房主下发状态 ----
        static bool _sending;
        /// <summary>
        /// Switched to 0 by the TickBroadcast timeout or a failed send in SendAll; when it
        /// switches, the sequential pass restarts from chunk 0.
        /// </summary>
        static int _chunkCh = 1;          // 块走哪个通道（房主用）：1=不可靠 0=可靠
        /// <summary>
        /// Once a fallback happens this stays 0, so later songs start on the reliable channel.
        /// </summary>
        static int _chunkChDefault = 1;   // _chunkCh 的初值；不可靠通道不通时改 0
        /// <summary>
        /// Managed copy of the whole file being sent; PumpSend and the resend path use its length
        /// to size the last chunk.
        /// </summary>
        static byte[] _sendBytes;
        /// <summary>
        /// Interop array that BroadcastChunk writes from; it is assigned from _sendBytes in
        /// HostPlay.
        /// </summary>
        static Il2CppStructArray<byte> _sendArr;
        /// <summary>
        /// Hash that tags every chunk and Ack of the current song; Acks with another hash are
        /// ignored.
        /// </summary>
        static int _sendHash;
        /// <summary>
        /// Number of chunks in the file; also the upper bound for window limits and resend indices.
        /// </summary>
        static int _sendTotal;
        /// <summary>
        /// Next chunk index of the sequential pass. Gap resends from Acks do not move it.
        /// </summary>
        static int _sendCursor;
        /// <summary>
        /// Lets PumpSend log the connection table once per song.
        /// </summary>
        static bool _sendDumped;

        // —— 滑动窗口（房主下发）+ 缺块回执（客户端报缺口补发）——
        static bool _chunkOk;
        /// <summary>
        /// Once set it stays set, so the channel fallback in SendAll runs at most once.
        /// </summary>
        static bool _chFailedLogged;
        // 限速：令牌桶
        static float _budget, _budgetAt;

        // 先往通道 1 发看回执；没回执才回退到通道 0
        static float _chunkFallbackAt;

        /// <summary>
        /// Highest contiguous-prefix count reported in any Ack for this song. Acks from every
        /// client feed this one value, so the window follows the largest prefix reported.
        /// </summary>
        static int _peerAck;
        /// <summary>
        /// Highest total received count reported in any Ack; SendLimit uses it when the prefix
        /// stalls.
        /// </summary>
        static int _peerCount;
        /// <summary>
        /// Set when HostPlay starts sending and on every matching Ack; SendLimit stops waiting 10 s
        /// after it if no Ack ever came.
        /// </summary>
        static float _lastAckAt = -99f;
        /// <summary>
        /// When _peerAck last grew; a 6 s stall lets SendLimit move the window past a single
        /// missing chunk.
        /// </summary>
        static float _lastContigAt;
        /// <summary>
        /// Until the first Ack the window is measured from chunk 0 with a 10 s timeout.
        /// </summary>
        static bool _anyAck;

        // ---- 收端状态 ----
        static float _lastChunkAt;
        /// <summary>
        /// Count at the previous progress log, giving "chunks in the last 2.5 s".
        /// </summary>
        static int _lastChunkCount;
        static float _nextRecvLogAt;
        static float _nextNackAt;
        static int _nackTotal;
        /// <summary>
        /// Length of the received prefix: chunks 0.._contig-1 are all present. It goes out in every
        /// Ack as the prefix.
        /// </summary>
        static int _contig;
        /// <summary>
        /// Next time an Ack is due; set to 0 to make TickReceiveWatch send one on its next pass.
        /// </summary>
        static float _nextAckAt;
        /// <summary>
        /// Where the next gap scan in SendAck starts; it rotates so each Ack reports a different
        /// slice of the file.
        /// </summary>
        static int _missCursor;
        static int _ackSent;
        /// <summary>
        /// Prefix value sent in the last Ack; once _contig has grown 48 past it, an Ack is sent
        /// early.
        /// </summary>
        static int _ackContig;
        static bool _chunkChLogged;
        /// <summary>
        /// Approximate bytes received (chunk count times 1024, capped at the total), for HudText.
        /// </summary>
        internal static int RecvBytes;
        internal static int RecvTotal;

        // ---- 会话缓存 ----
        static string _sessionDir;
        /// <summary>
        /// Hash of a song this client already has in the session cache; its chunks are read and
        /// thrown away.
        /// </summary>
        static int _skipHash;
        /// <summary>
        /// Chunk count of the cached song, sent as both count and prefix in SendSkipAck so the host
        /// sees it as complete.
        /// </summary>
        static int _skipBlocks;
        /// <summary>
        /// Skip acks repeat until this time (3 s after the cache hit), in case early ones are lost.
        /// </summary>
        static float _skipAckUntil;
        static float _nextSkipAckAt;

        // ---- Unity 音频 ----
        // 解码：UnityWebRequestMultimedia
        static UnityWebRequest _www;
        /// <summary>
        /// Start offset in seconds for the clip being decoded; PumpLoad clamps it to the clip
        /// length.
        /// </summary>
        static float _wantStart;
        /// <summary>
        /// Set by LoadAndPlay and cleared by AbortLoad, so a request finishing after an abort is
        /// not played.
        /// </summary>
        static bool _pendingPlay;

        /// <summary>
        /// Decoded clip now handed to AtmosRig; null means nothing has been decoded or StopAll ran.
        /// </summary>
        static AudioClip _currentClip;

        // ---- 房主的位置/朝向广播（让客户端和房主的影院中心完全一致）----
        static Vector3 _hostPos;
        /// <summary>
        /// Host's center from Pose messages; a client's PlaceRing uses it so every ring matches the
        /// host's.
        /// </summary>
        static float _hostYaw;
        /// <summary>
        /// Set on a client by the first Pose; HostPlay and LocalPlay clear it so the machine uses
        /// its own center.
        /// </summary>
        static bool _hasHostPos;
        /// <summary>
        /// Next Pose broadcast time (every 6 s).
        /// </summary>
        static float _nextPoseSend;

        // ---- 房主的相机位置/朝向广播（歌词按房主相机的朝向摆；不改扬声器摆位）----
        static Vector3 _hostCamPos;
        /// <summary>
        /// Latest raw camera yaw from the host; SmoothHostCam eases the shown value toward it.
        /// </summary>
        static float _hostCamYaw;
        // 平滑后的显示位姿：时间常数 80ms，离散更新不会让歌词一跳一跳
        static Vector3 _hostCamPosShown;
        static float _hostCamYawShown;
        /// <summary>
        /// Set by the first CamPose; until then HostCamPos/HostCamYaw fall back to the center pose.
        /// </summary>
        static bool _hasHostCam;
        /// <summary>
        /// Next camera pose broadcast (every 0.1 s).
        /// </summary>
        static float _nextCamSend;

        /// <summary>
        /// Nothing resets it, so this log appears once per run.
        /// </summary>
        static bool _dropChunksLogged; // 本机已有缓存、房主仍在补发时只记一次

        // ========== 影院中心/声场 ==========
        static bool _surroundOn;

        /// <summary>
        /// Seeks every AtmosRig source; failures only log.
        /// </summary>
        internal static void SeekTo(float sec)
        {
            try { AtmosRig.SeekTo(sec); }
            catch (Exception e) { Plugin.Warn("跳转失败：" + e.GetBaseException().Message); }
        }

        /// <summary>本机拖进度：房主直接广播新进度；客户端（允许时）请房主跟着跳。</summary>
        internal static void ClientSeekTo(float sec)
        {
            // Negative positions are ignored.
            if (sec < 0f) return;
            SeekTo(sec);
            // Marks the seek so ApplyHostClock leaves the new position alone for 3 s.
            _localSeekAt = Time.unscaledTime;
            if (NetworkServer.active)
            {
                // The host tells clients right away instead of waiting for the next 2.5 s Clock.
                if (_currentClip != null && !_localMode) BroadcastClock(AtmosRig.Position, AtmosRig.Duration);
            }
            else if (Plugin.ClientSeek != null && Plugin.ClientSeek.Value && ReceivingHost)
            {
                // A client asks only when the ClientSeek option is on and it is following the
                // host; the host seeks and answers with a Clock message.
                SendClientSeek(sec);
            }
        }

        /// <summary>
        /// Message layout: two-byte id, sub-type byte, then the position as a 4-byte float.
        /// </summary>
        static void SendClientSeek(float sec)
        {
            NetworkWriterPooled w = null;
            try
            {
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.Seek);
                PutFloat(w, sec);
                SendToHost(w.ToArraySegment());
                SyncTrace.Only("[进度] 已请房主把进度跳到 " + sec.ToString("0.0") + "s");
            }
            catch (Exception e) { SyncTrace.Only("[进度] 上行失败：" + e.GetBaseException().Message); }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }

        /// <summary>
        /// Channel 0 is used for all client-to-host traffic. With no connection it throws, and each
        /// caller's catch logs or swallows the failure.
        /// </summary>
        static void SendToHost(Il2CppSystem.ArraySegment<byte> seg)
        {
            NetworkConnection conn = null;
            try { conn = NetworkClient.connection; } catch { }
            if (conn == null) throw new InvalidOperationException("还没连上房主");
            // Channel 0 is the one the host sends control messages on and treats as the reliable
            // fallback.
            conn.Send(seg, 0);
        }

        /// <summary>客户端：歌词按房主广播的进度推算，偏差两句以上直接对齐房主的当前句。</summary>
        internal static void TickLyricsFromHost()
        {
            try
            {
                // Until a Clock or Pause has arrived, lyrics follow local playback.
                if (_hostClockAt < 0f) { Lyrics.Tick(AtmosRig.Position, AtmosRig.Duration); return; }
                // A loaded local clip's length (over 0.5 s) is preferred; otherwise the host's
                // reported length is used.
                float dur = AtmosRig.Duration > 0.5f ? AtmosRig.Duration : _hostDur;
                // Extrapolate from the last Clock message by the time since it arrived. Example:
                // the host said 42.0 s and 1.3 s have passed, so lyrics run at 43.3 s. Once the
                // host's duration is known, the result is held at it. While the host is paused the
                // position stays where its Pause message put it.
                float pos = _hostClockPos + (_hostPaused ? 0f : Mathf.Max(0f, Time.unscaledTime - _hostClockAt));
                if (_hostDur > 0.5f && pos > _hostDur) pos = _hostDur;
                Lyrics.Tick(pos, dur);
                // Lyrics normally follow the extrapolated time. The host's line is from its last
                // Clock message and can only have moved on since, so only a local line two or more
                // behind it is forced onto the host's line.
                if (_hostLrcIdx >= 0 && _hostLrcIdx - Lyrics.Index >= 2)
                    Lyrics.SyncToIndex(_hostLrcIdx);
            }
            catch { }
        }

        internal static void Install()
        {
            // Registers handlers only for a server or client that is already active; Tick repeats
            // this every frame for roles that start later.
            EnsureNet();
        }

        /// <summary>F11：整个同步系统开/关（总开关）。</summary>
        internal static void SetEnabled(bool on)
        {
            IsEnabled = on;
            // Turning off runs StopAll, which on a host also tells clients to stop.
            if (!on) StopAll();
            Status = on ? "Enabled" : "Disabled";
            Plugin.Info(Status);
        }

        /// <summary>把摆放中心设在玩家当前位置（不开「跟随玩家」时用）。</summary>
        internal static void SetCenterHere()
        {
            try
            {
                // The center is the main camera's position (height included) and its yaw.
                Camera cam = Camera.main;
                if (cam == null) { Plugin.Warn("取不到相机"); return; }
                _center = cam.transform.position;
                _centerYaw = cam.transform.eulerAngles.y;
                _hasCenter = true;
                // Marks the ring so the next PlaceRing logs the new placement.
                _ringDirty = true;
                Plugin.Info("影院中心已设：("
                    + _center.x.ToString("0.0") + ", " + _center.z.ToString("0.0") + ") 朝向 " + _centerYaw.ToString("0") + "°");
            }
            catch (Exception e) { Plugin.Warn("设置中心失败：" + e.GetBaseException().Message); }
        }

        internal static void ToggleSurround()
        {
            if (!IsEnabled) { Plugin.Info("总开关已关（F11 打开）"); return; }
            if (_currentClip == null) { Plugin.Info("还没有歌：F9 面板里点一首"); return; }
            // _surroundOn doubles as the play/pause state: true means playing.
            _surroundOn = !_surroundOn;
            // Resuming may create the rig and needs a center before it can play.
            if (_surroundOn) { AtmosRig.Ensure(); if (!_hasCenter) SetCenterHere(); _ringDirty = true; AtmosRig.PlayAll(); Status = I18n.T("全景声播放中", "Atmos playing"); }
            else { AtmosRig.PauseAll(); Status = I18n.T("已暂停", "Paused"); }
            Plugin.Info(_surroundOn ? "全景声已开启（7.1.4 / 12 声道）" : "全景声已关闭");
            // Pausing or resuming is shared with the other machines.
            SyncPause();
        }

        // 暂停/继续：房主广播，客户端（允许时）请求房主
        static void SyncPause()
        {
            try
            {
                if (_currentClip == null) return;
                // Wire state: 0 = resume, 1 = pause.
                byte state = (byte)(_surroundOn ? 0 : 1);
                float pos = AtmosRig.Position;
                if (NetworkServer.active)
                {
                    // A host in local mode keeps its pauses to itself.
                    if (!_localMode) BroadcastPause(state, pos);
                }
                else if (Plugin.ClientSeek != null && Plugin.ClientSeek.Value && ReceivingHost)
                {
                    // A client asks the host only when the ClientSeek option allows it; the host
                    // applies the request and rebroadcasts it to everyone.
                    NetworkWriterPooled w = null;
                    try
                    {
                        w = NetworkWriterPool.Get();
                        PutMsgId(w);
                        w.WriteByte((byte)Msg.Pause);
                        w.WriteByte(state);
                        PutFloat(w, pos);
                        SendToHost(w.ToArraySegment());
                        SyncTrace.Only("[暂停] 已请房主" + (state == 1 ? "暂停" : "继续") + "（" + pos.ToString("0.0") + "s）");
                    }
                    finally { if (w != null) NetworkWriterPool.Return(w); }
                }
            }
            catch (Exception e) { SyncTrace.Only("[暂停] 同步失败：" + e.GetBaseException().Message); }
        }

        static void ApplyPause(byte state, float pos)
        {
            try
            {
                // Pause stops every source; resume creates the rig if needed and jumps to the
                // sender's position when it is past 0.1 s.
                if (state == 1) { AtmosRig.PauseAll(); _surroundOn = false; Status = I18n.T("已暂停（房主暂停）", "Paused (by host)"); }
                else { AtmosRig.Ensure(); AtmosRig.PlayAll(); if (pos > 0.1f) SeekTo(pos); _surroundOn = true; Status = I18n.T("全景声播放中", "Atmos playing"); }
            }
            catch (Exception e) { Plugin.Warn("[暂停] 应用失败：" + e.GetBaseException().Message); }
        }

        /// <summary>歌词来源切到「外部播放器」时：暂停本地播放，从这一刻起按外部进度走。</summary>
        internal static void PauseForExternal()
        {
            // Only acts while playing; the local rig pauses so an external player's audio is not
            // doubled.
            try { if (_surroundOn) { AtmosRig.PauseAll(); _surroundOn = false; Status = I18n.T("本地播放已让位（歌词来源是外部播放器）", "Local yielded"); Plugin.Info(Status); } } catch { }
        }

        internal static void StopAll()
        {
            try
            {
                // Must be read before _localMode is cleared: only a machine that was not playing
                // locally broadcasts Stop.
                bool wasHost = !_localMode;
                _localMode = false;
                _surroundOn = false;
                _currentClip = null;
                AtmosRig.StopAll();

                // Any decode still in flight is dropped so it cannot start playing after the stop.
                AbortLoad();
                _sending = false;
                _sendBytes = null;
                _sendArr = null;
                // Partly received songs are thrown away; their memory goes with them.
                _incoming.Clear();

                _nowPlaying = "";
                _curPath = "";
                _playIndex = -1;
                Lyrics.Clear();
                RecvBytes = RecvTotal = 0;

                // Anchors belong to the stopped song's lyric lines.
                _anchors.Clear();
                _lastAnchorIdx = -99;
                _recvName = "";
                Status = I18n.T("已停止", "Stopped");
                // 新来源接上时重新走「接受房主样式」那条
                LyricStyle.Reset("Playback stopped");
                _styleAppliedLogged = false;

                // Only a server in synced mode tells clients to stop.
                if (NetworkServer.active && wasHost) BroadcastStop();
            }
            catch { }
        }

        internal static void PlaceRing()
        {
            // Center and yaw come from the first source that applies: the player's camera when
            // FollowPlayer is on, then the host's broadcast pose on a synced client, then the
            // stored center.
            Vector3 c; float y;
            if (Plugin.FollowPlayer != null && Plugin.FollowPlayer.Value)
            {
                Camera cam = Camera.main;
                if (cam == null) return;
                // Follow mode rewrites the stored center every frame, so it also wins over the
                // host pose on clients.
                c = cam.transform.position; y = cam.transform.eulerAngles.y;
                _center = c; _centerYaw = y; _hasCenter = true;
            }
            else if (!NetworkServer.active && !_localMode && _hasHostPos)
            {
                // 客户端：就用房主广播来的那一个位置
                c = _hostPos; y = _hostYaw; _hasCenter = true;
            }
            else
            {
                // Nothing has set a center yet, so the rig is left untouched.
                if (!_hasCenter) return;
                c = _center; y = _centerYaw;
            }

            if (_ringDirty)
            {
                _ringDirty = false;
                Plugin.Info("全景声音源已就位（半径 " + _ringRadius.ToString("0.0") + "m / 7.1.4 · "
                    + AtmosRig.ChannelCount + " 声道）");
            }
            // Geometry goes to AtmosRig every frame whatever the dirty flag says.
            AtmosRig.SetGeometry(c, y, _ringRadius);
            AtmosRig.Refresh(Time.unscaledTime);
        }

        /// <summary>每帧调用的轮询入口。</summary>
        internal static void Tick()
        {
            try
            {
                // Handler registration runs first so messages arriving this frame are handled.
                EnsureNet();
                // Decode completion comes before placement so a new clip is positioned in the same
                // frame.
                PumpLoad();
                PumpSend();
                TickReceiveWatch();
                SmoothHostCam();
                PlaceRing();
                AtmosRig.UpdateBeat();
                // 列表循环：一首放完只接一次下一首（下一首还在加载时旧的仍算「放完」）
                if (AtmosRig.Finished && Plugin.ListLoop != null && Plugin.ListLoop.Value)
                {
                    // Example: with ListLoop on, the frame where Finished turns true runs AutoNext
                    // once. The latch stays set while the old song still counts as finished during
                    // the next load, and clears once Finished is false.
                    if (!_autoNextDone) { _autoNextDone = true; AutoNext(); }
                }
                else _autoNextDone = false;
                TickBroadcast();
                TickAnchors();
                LyricsFetcher.Tick();
                // 1 selects the external player as lyric source; 0 is used when the option is
                // missing.
                int lsrc = Plugin.LyricSource != null ? Plugin.LyricSource.Value : 0;

                // 状态切换各打一行，问题报上来时就看得出「歌词/进度按对端走没走」
                int st = ReceivingHost ? 1 : 0;
                if (st != _recvHostState)
                {
                    _recvHostState = st;
                    SyncTrace.Only(st == 1 ? "[状态] 进入「收房主的歌」（歌词/进度按房主走）" : "[状态] 退出「收房主的歌」");
                }
                int ns = NetworkClient.active ? 1 : 0;
                if (ns != _netClientState)
                {
                    _netClientState = ns;
                    SyncTrace.Only(ns == 1
                        ? "[联机] NetworkClient 已连接"
                        : "[联机] NetworkClient 断开（收歌途中断开 = 被房主踢了） 剩余接收缓冲=" + _incoming.Count);
                }

                // A synced client takes lyric timing and style from the host. Otherwise lyrics
                // follow the external player or local playback.
                if (ReceivingHost)
                {
                    // 客户端：歌词和进度都按房主广播的那一份走
                    TickLyricsFromHost();
                    // 歌词样式用房主定稿
                    LyricStyle.Tick();
                    if (!_styleAppliedLogged && LyricStyle.Active)
                    {
                        _styleAppliedLogged = true;
                        SyncTrace.W("[歌词样式] 已改用房主的摆放（世界=" + LyricStyle.World + " 高=" + LyricStyle.Height.ToString("0.00") + " 字=" + LyricStyle.Size.ToString("0") + " 倾斜=" + LyricStyle.Tilt.ToString("0.00") + "）");
                    }
                }
                else if (lsrc == 1)
                {
                    // 歌词来源是网易云：按那边的播放时间走，歌词行缺了就按歌曲 key 去取
                    NeteaseLink.Tick(); NeteaseLyrics.Tick();
                    if (NeteaseLink.Connected)
                    {
                        string sk = NeteaseLink.SongKey;
                        var nl = NeteaseLink.Lines;
                        // When the link supplies no lines, lyrics are requested by song key and
                        // whatever is cached for that key is used.
                        if (nl == null || nl.Count == 0) { NeteaseLyrics.Want(sk); nl = NeteaseLyrics.LinesOf(sk); }
                        Lyrics.LoadExternal(sk, nl);
                        Lyrics.Tick(NeteaseLink.Position, NeteaseLink.Duration);
                    }
                }
                else if (AtmosRig.HasClipNow)
                {
                    Lyrics.Tick(AtmosRig.Position, AtmosRig.Duration);
                }
            }
            catch (Exception e) { Plugin.Warn("Tick 异常：" + e.GetBaseException().Message); }
        }

        /// <summary>
        /// 发送循环：滑动窗口 + 令牌桶限速，每帧最多 ChunksPerFrame 块。
        /// </summary>
        static void PumpSend()
        {
            try
            {
                if (!_sending) return;
                // Lost buffers or a lost server role end the pass quietly.
                if (_sendBytes == null || _sendArr == null) { _sending = false; return; }
                if (!NetworkServer.active) { _sending = false; return; }
                if (!_sendDumped) { _sendDumped = true; DumpConnections("Start sending"); }

                // With no remote peers the limit is the whole file; otherwise SendLimit keeps it
                // within a window of the reported prefix.
                int limit = SendLimit(); // 没有队友在就发到底，有队友才卡在回执进度的窗口里
                float now = Time.unscaledTime;
                // Token bucket: elapsed time times 524288 bytes/s is added, capped at 131072.
                // Example: a 16 ms frame adds about 8389 bytes, so 8 chunks. After 0.1 s idle it
                // adds about 52429 bytes, but the loop still stops at 48 chunks.
                if (now > _budgetAt) { _budget += (now - _budgetAt) * MaxBytesPerSec; const float cap = MaxBytesPerSec * 0.25f; if (_budget > cap) _budget = cap; _budgetAt = now; }
                for (int i = 0; i < ChunksPerFrame; i++)
                {
                    // A chunk is sent only when a full 1024 bytes of budget remain, even if the
                    // last chunk is shorter.
                    if (_sendCursor >= limit || _budget < ChunkSize) break;
                    int off = _sendCursor * ChunkSize;
                    int len = _sendBytes.Length - off;
                    // Guards the window limit running past the end of the file.
                    if (len <= 0) break;
                    if (len > ChunkSize) len = ChunkSize;
                    BroadcastChunk(_sendHash, _sendCursor, _sendArr, off, len);
                    _budget -= len;
                    _sendCursor++;
                }

                // Reaching the end only means every chunk was handed to the transport. Clients can
                // still get gaps resent from OnServerData, because _sendArr is kept.
                if (_sendCursor >= _sendTotal)
                {
                    _sending = false;
                    Plugin.Info("[发送] 全部 " + _sendTotal + " 块（" + (_sendBytes.Length / ChunkSize) + " KB）已交给传输层：" + _sendName);
                    SyncTrace.Only("[房主] 发送完毕：" + _sendName + " " + _sendTotal + " 块");
                }
            }
            catch (Exception e)
            {
                // Any failure ends the pass; gap resends keep working while the buffers remain.
                _sending = false;
                Plugin.Warn("[发送] 异常：" + e.GetBaseException().Message);
                SyncTrace.Only("[房主] 发送异常：" + e.GetBaseException().GetType().Name + " " + e.GetBaseException().Message);
            }
        }

        /// <summary>本机已有缓存：回执「全部收齐」，让房主停止下发这一首。</summary>
        static void SendSkipAck()
        {
            try
            {
                // Only a client with a cached song sends this. Count and prefix both equal the
                // song's chunk count, so OnServerData sees _peerAck >= _sendTotal and stops
                // sending.
                if (NetworkServer.active || _skipHash == 0 || _skipBlocks <= 0)
                    return;
                if (!NetworkClient.active || NetworkClient.connection == null)
                    return;
                NetworkWriterPooled w = null;
                try
                {
                    w = NetworkWriterPool.Get();
                    PutMsgId(w);
                    w.WriteByte((byte)Msg.Ack);
                    PutInt(w, _skipHash);
                    PutInt(w, _skipBlocks);     // 已收计数算满
                    PutInt(w, _skipBlocks);     // 连续前缀抬到本段尾，房主立刻跨过
                    w.WriteByte(0);             // 不报缺块
                    SendToHost(w.ToArraySegment());
                }
                finally { if (w != null) NetworkWriterPool.Return(w); }
            }
            catch { }
        }

        /// <summary>让歌词平滑地靠拢房主的相机位姿（每帧调用）。</summary>
        static void SmoothHostCam()
        {
            if (!_hasHostCam) return;
            float dt = 0f;
            try { dt = Time.unscaledDeltaTime; } catch { }
            // Missing, zero or very long frame times (over 0.5 s, such as after a hitch) are
            // treated as a 60 fps frame.
            if (dt <= 0f || dt > 0.5f) dt = 0.016f;
            // Frame-rate independent easing with an 80 ms time constant; at 16 ms, k = 1 - e^-0.2,
            // about 0.18 of the remaining gap per frame.
            float k = 1f - Mathf.Exp(-dt / 0.08f);
            _hostCamPosShown = Vector3.Lerp(_hostCamPosShown, _hostCamPos, k);
            _hostCamYawShown = Mathf.LerpAngle(_hostCamYawShown, _hostCamYaw, k);
        }

        // 接收侧看门：定时记进度、发回执；40 秒没进展就放弃这一首
        static void TickReceiveWatch()
        {
            try
            {
                float now = Time.unscaledTime;
                // 缓存命中后的几秒内每 0.5s 补发一次「已收齐」回执
                if (_skipHash != 0 && now < _skipAckUntil && now >= _nextSkipAckAt) { _nextSkipAckAt = now + 0.5f; SendSkipAck(); }
                if (_incoming.Count == 0) return;
                bool dropped = false;

                foreach (var kv in _incoming)
                {
                    var inc = kv.Value;
                    if (inc == null || inc.Got == null) continue;
                    if (inc.Count < inc.Got.Length)
                    {
                        // One shared timer, so with several buffers only the first one checked
                        // logs in each 2.5 s window.
                        if (now >= _nextRecvLogAt)
                        {
                            _nextRecvLogAt = now + 2.5f;
                            int per = Math.Max(0, inc.Count - _lastChunkCount);
                            _lastChunkCount = inc.Count;
                            int pct = Mathf.Clamp(Mathf.RoundToInt(inc.Count * 100f / inc.Got.Length), 0, 100);
                            SyncTrace.W("[接收] " + pct + "%（" + inc.Count + "/" + inc.Got.Length + " 块，缺 " + (inc.Got.Length - inc.Count) + "，最近 2.5s 收到 " + per + " 块，回执 " + _ackSent + " 次）");
                        }
                        // 回执：按时重发
                        if (now >= _nextAckAt) { _nextAckAt = now + 0.12f; SendAck(inc); }
                        // _lastChunkAt moves with any accepted chunk, so this measures 40 s
                        // without a single new chunk.
                        if (now - _lastChunkAt > 40f)
                        {
                            Plugin.Warn("[接收] 40 秒没有任何进展，放弃这一首：" + inc.Name + "（缺 " + (inc.Got.Length - inc.Count) + I18n.T(" 块）", " chunks)"));
                            SyncTrace.W("[接收] 放弃：" + inc.Name);
                            dropped = true; break;
                        }
                    }
                }
                // Every partial buffer is discarded, not only the stalled one, and the HUD fields
                // are reset.
                if (dropped) { _incoming.Clear(); RecvBytes = RecvTotal = 0; _recvName = ""; }
            }
            catch { }
        }

        /// <summary>接收侧回执：已收几块 + 连续收齐到第几块；残缺时报缺块最多 24 个。</summary>
        static void SendAck(Incoming inc)
        {
            try
            {
                if (NetworkServer.active) return;
                if (!NetworkClient.active || NetworkClient.connection == null) return;
                // Collects up to 24 missing indices, starting at _missCursor and wrapping.
                // Example: n = 100, cursor 90 scans 90..99 then 0..89.
                var miss = new List<int>();
                int n = inc.Got.Length;
                for (int i = 0; i < n && miss.Count < 24; i++)
                {
                    int idx = (_missCursor + i) % n;
                    if (!inc.Got[idx]) miss.Add(idx);
                }
                // The cursor moves by 24 whatever was found, so the next Ack scans a different
                // part of the file; n = 100, cursor 90 gives 14.
                _missCursor = (_missCursor + 24) % Math.Max(1, n);
                NetworkWriterPooled w = null;
                try
                {
                    w = NetworkWriterPool.Get();
                    PutMsgId(w);
                    w.WriteByte((byte)Msg.Ack);
                    PutInt(w, inc.Hash);
                    // Ack layout after the id and sub-type: hash, received count, contiguous
                    // prefix, gap count byte, then each gap as two bytes, high byte first.
                    PutInt(w, inc.Count);
                    PutInt(w, _contig);
                    w.WriteByte((byte)miss.Count);
                    for (int i = 0; i < miss.Count; i++)
                    {
                        w.WriteByte((byte)((miss[i] >> 8) & 0xFF));
                        w.WriteByte((byte)(miss[i] & 0xFF));
                    }
                    SendToHost(w.ToArraySegment());
                }
                finally { if (w != null) NetworkWriterPool.Return(w); }
                _ackSent++;
                // Remembers the prefix just reported, for the early-ack check in OnClientData.
                _ackContig = _contig;
            }
            catch { }
        }

        /// <summary>这一帧允许发到第几块（exclusive）。没有队友就发到底；有队友时按回执推进窗口。</summary>
        static int SendLimit()
        {
            // With only the local connection there is nobody to wait for.
            if (!HasRemotePeer()) return _sendTotal;
            if (!_anyAck)
            {
                // 10 秒还没有任何回执就不再等，整首发出去
                if (Time.unscaledTime - _lastAckAt > 10f) return _sendTotal;
                // Before any Ack the window is measured from chunk 0, letting the first 256 chunks
                // out.
                return _peerAck + WindowBlocks;
            }
            int baseIdx = _peerAck;
            // 连续前缀 6 秒没动：按已收计数推进，别被一个缺块卡死
            if (Time.unscaledTime - _lastContigAt > 6f && _peerCount > baseIdx) baseIdx = _peerCount;
            // The reliable channel gets a 128-chunk window.
            int window = _chunkCh == 1 ? WindowBlocks : 128;
            int limit = baseIdx + window;
            if (limit > _sendTotal) limit = _sendTotal;
            if (limit < 0) limit = 0;
            return limit;
        }

        /// <summary>至少一个不是房主自己的连接连着服务器（本机那一条按引用和 connectionId 过滤）</summary>
        static bool HasRemotePeer()
        {
            try
            {
                // With no table or an empty one there is nobody to send to.
                var conns = NetworkServer.connections;
                if (conns == null || conns.Count == 0) return false;
                NetworkConnection local = null;
                try { local = NetworkServer.localConnection; } catch { }
                var e = conns.GetEnumerator();
                while (e.MoveNext())
                {
                    var c = e.Current.Value;
                    if (c == null) continue;
                    // The local connection is skipped when it is the same object or has the same
                    // connectionId.
                    if (local != null && c == local) continue;
                    if (local != null)
                    {
                        try { if (c.connectionId == local.connectionId) continue; } catch { }
                    }
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>排查用：开始下发时打印一次房主当前的连接表。</summary>
        static void DumpConnections(string where)
        {
            try
            {
                // Lists every table entry with its key, connectionId and ready flag, plus the
                // local connection's id.
                var conns = NetworkServer.connections;
                NetworkConnection local = null;
                try { local = NetworkServer.localConnection; } catch { }
                var sb = new System.Text.StringBuilder();
                sb.Append("[联机] ").Append(where).Append('：')
                  .Append("connections=").Append(conns == null ? "null" : conns.Count.ToString())
                  .Append(" local=").Append(local == null ? "null" : local.connectionId.ToString());
                if (conns != null)
                {
                    var e = conns.GetEnumerator();
                    while (e.MoveNext())
                    {
                        var kv = e.Current;
                        sb.Append(" {key=").Append(kv.Key);
                        var c = kv.Value;
                        sb.Append(" id=").Append(c == null ? "null" : c.connectionId.ToString());
                        try { sb.Append(" ready=").Append(c != null && c.isReady); } catch { }
                        sb.Append('}');
                    }
                }
                SyncTrace.W(sb.ToString());
            }
            catch (Exception ex) { SyncTrace.Only("[联机] dump 失败：" + ex.GetBaseException().Message); }
        }

        /// <summary>房主点歌：整首按块广播给全场。</summary>
        internal static void HostPlay(int index)
        {
            // Only an enabled server can broadcast; clients are told to use local play.
            if (!IsEnabled) { Plugin.Info("已关闭（F11 打开）"); return; }
            if (!NetworkServer.active) { Plugin.Info("你不是房主：点歌走本地播放"); return; }
            if (index < 0 || index >= RadioLibrary.Files.Count) return;

            // Picking a song as host leaves local mode and drops any pose taken from another host.
            _localMode = false; // 房主回到正常播放
            _hasHostPos = false; // 房主自己就是位置源
            _playIndex = index;
            string path = RadioLibrary.Files[index];
            byte[] data;
            // The whole file is held in memory for the duration of the send.
            try { data = System.IO.File.ReadAllBytes(path); }
            catch (Exception e) { Plugin.Warn("读文件失败：" + e.GetBaseException().Message); return; }
            if (data.Length == 0) return;

            if (!_hasCenter) SetCenterHere();

            _sendName = System.IO.Path.GetFileName(path);
            // Hash of the file name and byte length; clients also use it for cache file names, so
            // a resent song with the same name and size hits the cache.
            _sendHash = RadioLibrary.HashOf(_sendName, data.Length);
            _sendBytes = data;
            try { _sendArr = data; } // byte[] → Il2CppStructArray<byte>
            catch (Exception e) { Plugin.Warn("转换音频数组失败：" + e.GetBaseException().Message); return; }
            // Ceiling division: 2049 bytes gives 3 chunks.
            _sendTotal = (data.Length + ChunkSize - 1) / ChunkSize;
            _sendCursor = 0;

            _sending = true;
            _sendDumped = false;
            // The window and Ack state restart for the new song.
            _peerAck = 0; _peerCount = 0; _anyAck = false;
            _lastAckAt = Time.unscaledTime; _lastContigAt = Time.unscaledTime;
            // Chunks start on the default channel with a 4 s deadline to see an Ack that counts a
            // chunk.
            _chunkCh = _chunkChDefault; _chunkOk = false; _chunkFallbackAt = Time.unscaledTime + 4f;
            // FileStart must go first: clients create the receive buffer from it and drop chunks
            // for unknown hashes.
            BroadcastFileStart(_sendHash, data.Length, _sendName);
            // Lyrics are sent right after FileStart because clients store them only on an existing
            // receive buffer.
            BroadcastLrc(_sendHash, ReadLrcText(path));

            // Clients read this and ignore it; they start playback themselves once the file is in.
            BroadcastPlay(_sendHash, 0);
            if (_hasCenter) BroadcastPose(_center, _centerYaw);
            try { Camera cam = Camera.main; if (cam != null) BroadcastCamPose(cam.transform.position, cam.transform.eulerAngles.y); } catch { }
            var ls = LyricStyle.TakeHost();
            BroadcastStyle(ls);
            // The style timers restart so TickBroadcast does not resend the snapshot just sent.
            _lastStyleHash = ls.Hash();
            _nextStyleBeat = Time.unscaledTime + 6f;
            _nextClockAt = Time.unscaledTime + 1.5f;

            // The host starts at 0; clients start at the seconds their download took (see
            // FinishReceive), and Clock messages correct what is left.
            LoadAndPlay(path, 0f);
            Status = I18n.T("播放：", "Playing: ") + RadioLibrary.Name(index);
            Plugin.Info(Status + "（" + (data.Length / ChunkSize) + " KB / " + _sendTotal + " 块，开始发送）");
            SyncTrace.Only("[房主] 开始广播：" + _sendName + " " + (data.Length / ChunkSize) + " KB / " + _sendTotal + " 块");
        }

        /// <summary>这台机器自己放一首，不发给队友（点「本地播放」）。</summary>
        internal static void LocalPlay(int index)
        {
            if (!IsEnabled) { Plugin.Info("已关闭（F11 打开）"); return; }
            if (index < 0 || index >= RadioLibrary.Files.Count) return;
            string path = RadioLibrary.Files[index];
            // A missing file or a failing check aborts before any state is touched.
            try { if (!System.IO.File.Exists(path)) { Plugin.Warn("文件不见了：" + path); return; } } catch { return; }

            // Local play ends any broadcast and discards partial receives.
            _sending = false; _sendBytes = null; _sendArr = null; // 停掉房主的广播
            _incoming.Clear();
            RecvBytes = RecvTotal = 0;
            _localMode = true;
            _playIndex = index;
            _hasHostPos = false;
            // Cleared so SetCenterHere centers the ring on this player, not on the host's or an
            // older center.
            _hasCenter = false; // 下面 SetCenterHere 重设一个以自己为心的中心
            SetCenterHere();
            LoadAndPlay(path, 0f);
            Status = I18n.T("本地播放：", "Local: ") + RadioLibrary.Name(index);
            Plugin.Info(Status + "（只在这台机器出声，不发给队友）");
            // The style goes back to local settings; a later host song takes the host style again.
            LyricStyle.Reset("You chose local playback");
            _styleAppliedLogged = false;
        }

        /// <summary>
        /// 列表循环：放完最后一首从第一首重来。
        /// 客户端不在本地模式时不自己接歌，等房主播下一首。
        /// </summary>
        static void AutoNext()
        {
            int count = RadioLibrary.Files.Count;
            if (count == 0) return;
            int next = _playIndex + 1;
            // Wraps around: with 5 files, index 4 gives 0; index -1 (nothing played) also gives 0.
            if (next >= count || next < 0) next = 0;
            // 客户端不在本地模式：不自己开播（会抢跑 → 乱掉）
            if (!NetworkServer.active && !_localMode)
            {
                Plugin.Info("列表循环：等房主播下一首");
                return;
            }
            string finName = (_playIndex >= 0 && _playIndex < count) ? RadioLibrary.Name(_playIndex) : "?";
            Plugin.Info("列表循环：放完「" + finName + "」，接着放 " + (next + 1) + "/" + count + "「" + RadioLibrary.Name(next) + "」");
            // Local mode replays locally; a host broadcasts the next song.
            if (_localMode) LocalPlay(next);
            else HostPlay(next);
        }

        // ---- 加载 + 播放 ----
        static void LoadAndPlay(string path, float startSec)
        {
            // Any request still in flight is dropped, so only the newest song can finish loading.
            AbortLoad();
            _curPath = path;
            // Lyrics load now, before decoding finishes.
            Lyrics.Load(path);
            _wantStart = Mathf.Max(0f, startSec);
            _pendingPlay = true;
            try
            {
                _www = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), GuessType(path));
                _www.SendWebRequest();
            }
            catch (Exception e)
            {
                Plugin.Warn("加载失败：" + e.GetBaseException().Message);
                _www = null; _pendingPlay = false;
            }
        }

        static void PumpLoad()
        {
            // Polls once per Tick until the request is done.
            if (_www == null || !_www.isDone) return;
            try
            {
                if (_www.result == UnityWebRequest.Result.Success)
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(_www);
                    // A request aborted or replaced after finishing is ignored through
                    // _pendingPlay.
                    if (clip != null && _pendingPlay)
                    {
                        _currentClip = clip;
                        if (!_hasCenter) SetCenterHere();
                        _ringDirty = true;
                        // The start is kept inside the clip: wanting 250 s of a 200 s clip starts
                        // at 199.5 s.
                        float seek = Mathf.Clamp(_wantStart, 0f, Mathf.Max(0f, clip.length - 0.5f));
                        AtmosRig.Ensure();
                        AtmosRig.SetClip(clip, seek);
                        _surroundOn = true;
                        // The display name is the last URL segment without its extension.
                        _nowPlaying = System.IO.Path.GetFileNameWithoutExtension(
                            System.IO.Path.GetFileName(_www.url));
                        Status = I18n.T("全景声播放中", "Atmos playing");
                        Plugin.Info("开始播放：" + _nowPlaying + "（" + clip.length.ToString("0.0") + "s / "
                            + AtmosRig.ChannelCount + " 声道，起点 " + seek.ToString("0.0") + "s）");
                        SyncTrace.Only("[播放] " + _nowPlaying + " 起点 " + seek.ToString("0.0") + "s 收房主=" + ReceivingHost);
                        // 没有歌词时顺手在线拉一份
                        if (Plugin.AutoFetchLyric != null && Plugin.AutoFetchLyric.Value && !Lyrics.HasData)
                            LyricsFetcher.Request(_curPath, clip.length);
                    }
                }
                else Plugin.Warn("解码失败：" + _www.error);
            }
            catch (Exception e) { Plugin.Warn("解码异常：" + e.GetBaseException().Message); }
            // The request is always disposed and cleared, whether it decoded, failed or threw.
            try { _www.Dispose(); } catch { }
            _www = null;
            _pendingPlay = false;
        }

        static void AbortLoad()
        {
            // An unfinished request is aborted first; either way it is disposed and dropped.
            if (_www != null) { try { _www.Abort(); _www.Dispose(); } catch { } _www = null; }
            _pendingPlay = false;
        }

        static AudioType GuessType(string path)
        {
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".ogg") return AudioType.OGGVORBIS;
            if (ext == ".wav") return AudioType.WAV;
            // Any other extension is treated as MPEG audio.
            return AudioType.MPEG; // mp3 / m4a
        }
        /// <summary>(kept for compatibility — AudioClips in AtmosRig are self-managed)</summary>
        internal static void ResetClips() { }

        // ================== 联机消息（自建）==================

        static void EnsureNet()
        {
            // 服务端注册一次，客户端注册一次
            try
            {
                // Each role registers only when its side is active and the id is not in its
                // handler table yet; Tick calls this every frame.
                if (NetworkServer.active && NetworkServer.handlers != null && !NetworkServer.handlers.ContainsKey(MsgId))
                {
                    // The managed callback is wrapped into an interop NetworkMessageDelegate so
                    // the handler table can hold it.
                    NetworkServer.handlers[MsgId] = DelegateSupport.ConvertDelegate<NetworkMessageDelegate>(
                        (Action<NetworkConnection, NetworkReader, int>)OnServerData);
                    Plugin.Info("已注册房主端消息 " + MsgId);
                }
                if (NetworkClient.active && NetworkClient.handlers != null && !NetworkClient.handlers.ContainsKey(MsgId))
                {
                    NetworkClient.handlers[MsgId] = DelegateSupport.ConvertDelegate<NetworkMessageDelegate>(
                        (Action<NetworkConnection, NetworkReader, int>)OnClientData);
                    Plugin.Info("已注册客户端消息 " + MsgId);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sub-type byte written right after the message id; both ends depend on these numeric
        /// values.
        /// </summary>
        enum Msg : byte { FileStart = 1, Chunk = 2, Play = 3, Stop = 4, Pose = 5, Lrc = 6, Style = 7, Clock = 8, Seek = 9, Anchor = 10, Pause = 11, CamPose = 12, Ack = 14 }

        /// <summary>
        /// Low byte first, then high byte.
        /// </summary>
        static void PutMsgId(NetworkWriter w) { w.WriteByte((byte)(MsgId & 0xFF)); w.WriteByte((byte)(MsgId >> 8)); }

        /// <summary>
        /// Server side of the protocol: handles client seek and pause requests and chunk Acks.
        /// </summary>
        static void OnServerData(NetworkConnection conn, NetworkReader reader, int channel)
        {
            try
            {
                byte sub = reader.ReadByte();
                switch (sub)
                {
                    case (byte)Msg.Seek:
                        float spos = GetFloat(reader);
                        // Requests are honored only while the host is in synced mode with a clip;
                        // the resulting position is broadcast so every client follows.
                        if (!_localMode && _currentClip != null) { SeekTo(spos); BroadcastClock(AtmosRig.Position, AtmosRig.Duration); SyncTrace.W("[进度] 客户端把进度拖到 " + spos.ToString("0.0") + "s，已跟着跳"); }
                        break;
                    case (byte)Msg.Pause:
                        byte pst = reader.ReadByte(); float ppos = GetFloat(reader);
                        // The host applies the request and rebroadcasts it, so the requester and
                        // every other client end in the same state.
                        if (!_localMode && _currentClip != null) { ApplyPause(pst, ppos); BroadcastPause(pst, ppos); SyncTrace.W("[暂停] 客户端请求" + (pst == 1 ? "暂停" : "继续") + "（" + ppos.ToString("0.0") + "s），已跟随并转发"); }
                        break;
                    case (byte)Msg.Ack:
                        int hash = GetInt(reader);
                        int rcount = GetInt(reader);
                        int prefix = GetInt(reader);
                        int miss = reader.ReadByte();
                        // Acks for an older song are ignored; their remaining bytes are drained in
                        // finally.
                        if (hash == _sendHash)
                        {
                            _lastAckAt = Time.unscaledTime;
                            if (!_anyAck) { _anyAck = true; SyncTrace.W("[下发] 收到客户端回执（已收 " + rcount + " / 前缀 " + prefix + " 块），滑动窗口生效（最多领先 " + WindowBlocks + I18n.T(" 块）", " chunks)")); }
                            if (rcount > _peerCount) _peerCount = rcount;
                            // An Ack counting at least one chunk confirms the chunk channel, which
                            // cancels the 4 s fallback in TickBroadcast.
                            if (rcount > 0 && !_chunkOk) { _chunkOk = true; SyncTrace.W("[下发] 音频块通道确认可用（通道 " + _chunkCh + "）"); }
                            if (prefix > _peerAck) { _peerAck = prefix; _lastContigAt = Time.unscaledTime; }
                            else if (prefix < _peerAck - 512) _peerAck = prefix; // 对方重启
                            // Gap counts over 64 are read as none; SendAck never writes more than
                            // 24.
                            if (miss > 64) miss = 0; // 畸形
                            if (_sendArr != null && _sendBytes != null && miss > 0)
                            {
                                // 缺块补发
                                int resent = 0;
                                for (int i = 0; i < miss; i++)
                                {
                                    // Gap indices are two bytes, high byte first, as SendAck
                                    // writes them; out-of-range ones are skipped.
                                    int idx = (reader.ReadByte() << 8) | reader.ReadByte();
                                    if (idx < 0 || idx >= _sendTotal) continue;
                                    int off = idx * ChunkSize;
                                    int len = _sendBytes.Length - off;
                                    if (len <= 0) continue;
                                    if (len > ChunkSize) len = ChunkSize;
                                    // Resends work even after the sequential pass has finished, as
                                    // long as the buffers exist.
                                    BroadcastChunk(_sendHash, idx, _sendArr, off, len);
                                    resent++;
                                }
                                if (resent > 0) SyncTrace.W("[补发] 客户端报缺 " + resent + " 块（已收 " + rcount + "），已重发");
                            }
                            // 客户端全收到了 → 停止下发
                            if (_sending && _peerAck >= _sendTotal && _sendTotal > 0)
                            {
                                // The prefix covers the whole file, so the sequential pass stops.
                                _sending = false;
                                SyncTrace.W("[下发] 客户端已全部收到（" + _peerAck + "/" + _sendTotal + " 块），停止下发：" + _sendName);
                            }
                        }
                        break;
                }
            }
            catch { /* 一条坏消息不能拖垮整个联机 */ }
            finally { DrainReader(reader); }
        }

        /// <summary>
        /// Client side of the protocol: builds incoming songs from chunks and applies the host's
        /// clock, pose, style, anchors, pause and stop.
        /// </summary>
        static void OnClientData(NetworkConnection conn, NetworkReader reader, int channel)
        {
            try
            {
                byte sub = reader.ReadByte();
                // Logged before the enable checks, so it shows the message path works even when
                // messages are ignored.
                if (!_firstMsgLogged) { _firstMsgLogged = true; SyncTrace.W("[接收] 收到房主的第一条消息（类型 " + sub + "），通道正常"); }
                // F11 总开关关着：房主发来的一律不收（finally 照样把消息读掉）
                if (!IsEnabled) return;
                if (Plugin.RecvHost != null && !Plugin.RecvHost.Value)
                {
                    if (!_recvRefusedLogged) { _recvRefusedLogged = true; Plugin.Info("本机设了「只本地播放」，房主发来的消息一律忽略（面板里可改）"); }
                    return;
                }
                // Resets the one-time refusal log once messages are accepted again.
                _recvRefusedLogged = false;
                switch (sub)
                {
                    case (byte)Msg.FileStart:
                    {
                        int hash = GetInt(reader);
                        int total = GetInt(reader);
                        // The name length is one byte; the host caps names at 200 bytes.
                        int nlen = reader.ReadByte();
                        var nb = new byte[nlen];
                        for (int i = 0; i < nlen; i++) nb[i] = reader.ReadByte();
                        string name = Encoding.UTF8.GetString(nb);
                        // Empty or over 32 MiB files are ignored; the name has already been read,
                        // and the finally drain consumes anything left.
                        if (total <= 0 || total > 32 * 1048576) break; // 畸形
                        // 本机在放本地歌 + 房主点了：切回跟房主
                        if (_localMode) { _localMode = false; Plugin.Info("房主开始放歌，已从本地播放切回同步播放"); }
                        // 新的一首：之前没收完的一并丢掉
                        _incoming.Clear();
                        _skipHash = 0;
                        _recvName = name;
                        _anchors.Clear(); _lastAnchorIdx = -99; // 新歌不沿用上一首的发射点
                        // 缓存命中：本次游戏已经收过这一首，直接读缓存播放，并回执「已收齐」让房主不再下发
                        string hit = CacheHit(hash, name, total);
                        if (hit != null)
                        {
                            _skipHash = hash;
                            // Same ceiling division as the host, so the skip ack reports exactly
                            // the host's chunk count.
                            _skipBlocks = (total + ChunkSize - 1) / ChunkSize;
                            // Resetting the skip timer lets TickReceiveWatch repeat the ack on its
                            // next pass, on top of the one sent just below.
                            _skipAckUntil = Time.unscaledTime + 3f; _nextSkipAckAt = 0f;
                            RecvBytes = RecvTotal = total;
                            Status = I18n.T("缓存播放：", "Cached: ") + name;
                            Plugin.Info("[缓存] 这首本次游戏已经下过，直接读缓存播放：" + name);
                            SyncTrace.Only("[缓存] 命中，读缓存播放，并请房主别再传这首：" + name);
                            SendSkipAck();
                            // Cached songs start from 0, not from an elapsed download time.
                            LoadAndPlay(hit, 0f);
                        }
                        else
                        {
                            // The whole file is buffered in memory, with one flag per chunk.
                            _incoming[hash] = new Incoming { Hash = hash, Total = total, Buf = new byte[total], Got = new bool[(total + ChunkSize - 1) / ChunkSize], Name = name, Count = 0, StartedAt = Time.unscaledTime };
                            _lastChunkAt = Time.unscaledTime; _lastChunkCount = 0; _nextNackAt = 0f; _nackTotal = 0;
                            _nextRecvLogAt = Time.unscaledTime + 2.5f;   // 接收进度日志定时器
                            // Ack bookkeeping restarts so the first Ack goes out on the next watch
                            // pass.
                            _contig = 0; _missCursor = 0; _ackSent = 0; _ackContig = 0; _nextAckAt = 0f; // 滑动窗口回执
                            RecvBytes = 0; RecvTotal = total;
                            Status = "接收中：" + name;
                            Plugin.Info("[接收] 开始：" + name + "（" + (total / ChunkSize) + " KB）");
                        }
                        break;
                    }
                    case (byte)Msg.Chunk:
                    {
                        if (!_chunkChLogged) { _chunkChLogged = true; SyncTrace.W("[接收] 音频块走通道 " + channel + (channel == 1 ? "（不可靠，丢了靠补块）" : "（可靠）")); }
                        int hash = GetInt(reader);
                        int idx = GetInt(reader);
                        int n = (reader.ReadByte() << 8) | reader.ReadByte();
                        // Lengths outside 1..1024 are ignored before the payload is read; the
                        // finally drain consumes it.
                        if (n <= 0 || n > ChunkSize) break; // 畸形
                        // The payload is read even for chunks that are then dropped, so the reader
                        // stays aligned.
                        var src = reader.ReadBytes(n); // 负载先读出来，不管收不收
                        // Dropped: chunks of a cached song, chunks for no open buffer, and chunk
                        // indices outside the buffer.
                        if (hash == _skipHash || !_incoming.TryGetValue(hash, out Incoming inc) || idx < 0 || idx >= inc.Got.Length)
                        {
                            if (hash == _skipHash && !_dropChunksLogged)
                            {
                                _dropChunksLogged = true;
                                SyncTrace.Only("[缓存] 房主仍在补发这首的数据，本机已有完整文件 —— 负载照读照丢（旧版在这里漏读字节，会被踢出房间）");
                            }
                            break;
                        }
                        byte[] data = src;
                        int off = idx * ChunkSize;
                        // The last chunk is clipped to the buffer end.
                        if (off + n > inc.Buf.Length) n = inc.Buf.Length - off;
                        if (n <= 0) break;
                        if (data != null) Array.Copy(data, 0, inc.Buf, off, Math.Min(n, data.Length));
                        bool newOne = !inc.Got[idx];
                        // Duplicates from resends overwrite the same bytes but are counted once.
                        if (newOne) { inc.Got[idx] = true; inc.Count++; }
                        // The prefix moves only when this chunk fills its first gap, then runs
                        // over chunks that were already in. Example: chunks 0-4 and 6-9 present,
                        // chunk 5 arrives, prefix jumps from 5 to 10. A jump of 48 or more since
                        // the last Ack forces an early Ack.
                        if (idx == _contig) { while (_contig < inc.Got.Length && inc.Got[_contig]) _contig++; if (_contig - _ackContig >= ChunksPerFrame) _nextAckAt = 0f; }
                        _lastChunkAt = Time.unscaledTime;
                        RecvBytes = Math.Min(inc.Total, inc.Count * ChunkSize);
                        // Completion: the prefix is set to the full count, a final Ack stops the
                        // host, and the file is written and played.
                        if (inc.Count >= inc.Got.Length) { _contig = inc.Got.Length; SendAck(inc); FinishReceive(inc); }
                        break;
                    }
                    case (byte)Msg.Lrc:
                    {
                        int hash = GetInt(reader);
                        int n = (reader.ReadByte() << 8) | reader.ReadByte();
                        // Matches the host's 8000-byte cap; lengths outside 1..8000 are ignored.
                        if (n <= 0 || n > 8000) break;
                        byte[] t = reader.ReadBytes(n);
                        // Lyrics are stored only if the song's buffer already exists;
                        // FinishReceive saves them beside the cached audio.
                        if (t != null && _incoming.TryGetValue(hash, out Incoming inc)) inc.Lrc = Encoding.UTF8.GetString(t);
                        break;
                    }
                    case (byte)Msg.Play:
                        GetInt(reader); GetInt(reader); // 只读掉；开播由收齐后本机自己决定
                        break;
                    case (byte)Msg.Stop:
                        // 本机在放本地歌：房主停的是它自己那首
                        if (!_localMode) StopAll();
                        break;
                    case (byte)Msg.Style:
                    {
                        // Flag bits: 1 show, 2 world, 4 two sides, 8 trail, 16 follow view, 32
                        // gradient. Fields are read in the same order BroadcastStyle writes them.
                        byte bits = reader.ReadByte();
                        int tc = reader.ReadByte();
                        float sy = GetFloat(reader);
                        float ss = GetFloat(reader);
                        float sh = GetFloat(reader);
                        float sf = GetFloat(reader);
                        float sp = GetFloat(reader);
                        float st = GetFloat(reader);
                        float sox = GetFloat(reader);
                        Color cm = GetCol(reader);
                        Color cs = GetCol(reader);
                        Color cg = GetCol(reader);
                        var snap = new LyricStyle.Snapshot
                        {
                            Show = (bits & 1) != 0,
                            World = (bits & 2) != 0,
                            TwoSides = (bits & 4) != 0,
                            Trail = (bits & 8) != 0,
                            FollowView = (bits & 16) != 0,
                            Grad = (bits & 32) != 0,
                            TrailCount = tc, Y = sy, Size = ss, Height = sh, Forward = sf,
                            Spread = sp, Tilt = st, OffsetX = sox,
                            Main = cm, Sung = cs, GradTo = cg,
                        };
                        LyricStyle.FromHost(snap);
                        // 只有开关位变了才记日志，免得每 0.4s 刷一条
                        if (_firstStyleLogged && bits == _lastStyleBits) break;
                        _firstStyleLogged = true;
                        _lastStyleBits = bits;
                        SyncTrace.W("[歌词样式] 收到房主的样式包：世界=" + snap.World + " 左右各一句=" + snap.TwoSides + " 跟随生成=" + snap.Trail + " 保留句数=" + snap.TrailCount + " 高=" + sh.ToString("0.00") + " 字=" + ss.ToString("0") + " 倾斜=" + st.ToString("0.00") + " 偏移=" + sox.ToString("0.00") + " 正文=" + LyricColors.Hex(cm) + " 已唱=" + LyricColors.Hex(cs) + (snap.Grad ? " 渐变→" + LyricColors.Hex(cg) : ""));
                        break;
                    }
                    case (byte)Msg.Clock:
                    {
                        float cpos = GetFloat(reader);
                        float cdur = GetFloat(reader);
                        int lrc = GetInt(reader);
                        // Any Clock clears the paused flag, so lyric extrapolation runs again.
                        _hostClockPos = cpos; _hostClockAt = Time.unscaledTime; _hostLrcIdx = lrc; _hostDur = cdur; _hostPaused = false;
                        ApplyHostClock(cpos, cdur);
                        if (!_firstClockLogged)
                        {
                            _firstClockLogged = true;
                            SyncTrace.W("[同步] 收到房主进度：" + cpos.ToString("0.0") + "s / " + cdur.ToString("0.0") + "s，歌词第 " + (lrc + 1) + " 句");
                        }
                        break;
                    }
                    // 房主的影院中心（每 6s 广播）
                    case (byte)Msg.Pose:
                    {
                        float px = GetFloat(reader), py = GetFloat(reader), pz = GetFloat(reader), pyaw = GetFloat(reader);
                        var np = new Vector3(px, py, pz);
                        // The ring is marked dirty only when the center moves more than 0.2 m
                        // (0.04 squared) or turns more than 2 degrees, or on the first pose.
                        if (!_hasHostPos || (np - _hostPos).sqrMagnitude > 0.04f || Mathf.Abs(pyaw - _hostYaw) > 2f)
                            _ringDirty = true;
                        _hostYaw = pyaw; _hostPos = np; _hasHostPos = true;
                        break;
                    }
                    case (byte)Msg.CamPose: // 房主相机位姿（歌词朝向跟它）
                    {
                        float cx = GetFloat(reader), cy = GetFloat(reader), cz = GetFloat(reader), cyaw = GetFloat(reader);
                        _hostCamPos = new Vector3(cx, cy, cz); _hostCamYaw = cyaw;
                        // The first pose is copied straight into the shown values, so lyrics do
                        // not sweep in from the origin.
                        if (!_hasHostCam) { _hasHostCam = true; _hostCamPosShown = _hostCamPos; _hostCamYawShown = _hostCamYaw; SyncTrace.W("[歌词位姿] 收到房主相机位姿（" + cx.ToString("0.0") + ", " + cy.ToString("0.0") + ", " + cz.ToString("0.0") + "）朝向 " + cyaw.ToString("0") + "° —— 歌词改按房主视角摆"); }
                        break;
                    }
                    case (byte)Msg.Anchor:
                    {
                        int idx = GetInt(reader);
                        float apx = GetFloat(reader), apy = GetFloat(reader), apz = GetFloat(reader);
                        float rpx = GetFloat(reader), rpy = GetFloat(reader), rpz = GetFloat(reader);
                        float ryaw = GetFloat(reader);
                        // Negative line indices are ignored.
                        if (idx < 0) break;
                        // A lower index than last time means playback went back, so all stored
                        // anchors are dropped.
                        if (idx < _lastAnchorIdx) _anchors.Clear(); // 说明回到了前面的句子
                        _lastAnchorIdx = idx;
                        _anchors[idx] = new Anchor { Pos = new Vector3(apx, apy, apz), RefPos = new Vector3(rpx, rpy, rpz), RefYaw = ryaw };
                        break;
                    }
                    case (byte)Msg.Pause:
                    {
                        byte pst = reader.ReadByte(); float ppos = GetFloat(reader);
                        // 本机在放本地歌：不跟房主暂停/继续
                        if (_localMode) break;
                        // 暂停/继续带着房主的进度：歌词从这里算起，暂停期间不往前走
                        _hostClockPos = ppos; _hostClockAt = Time.unscaledTime; _hostPaused = pst == 1;
                        ApplyPause(pst, ppos);
                        SyncTrace.Only("[暂停] 房主" + (pst == 1 ? "暂停" : "继续") + "（" + ppos.ToString("0.0") + "s）");
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Warn("[接收] 异常：" + e.GetBaseException().Message); SyncTrace.Only("[接收] 异常：" + e.GetBaseException().GetType().Name + " " + e.GetBaseException().Message); }
            finally { DrainReader(reader); }
        }

        /// <summary>把这一次消息没读完的字节读掉，不让下一条粘上来</summary>
        static void DrainReader(NetworkReader r)
        {
            if (r == null) return;
            try
            {
                // -1 means the remaining count could not be read.
                int rem = -1;
                try { rem = r.Remaining; } catch { rem = -1; }
                if (rem == 0) return;
                // At most 64 KiB is consumed.
                if (rem > 0) { if (rem > 65536) rem = 65536; r.ReadBytes(rem); } // 把剩余一次读完
                else { for (int i = 0; i < 65536; i++) r.ReadByte(); } // 拿不到剩余数时逐字节读到越界为止
            }
            catch { }
        }

        // ================================================================
        // 会话缓存：收齐的歌写成本次游戏的会话文件，同一首再次下发时直接读缓存。
        // 目录：RadioLibrary.CacheDir/session
        // 命名：{哈希}_{文件名}，按文件大小和期望总字节核对。

        sealed class Incoming
        {
            /// <summary>
            /// Hash ties chunks to this song; Total is the byte length from FileStart.
            /// </summary>
            public int Hash, Total;
            /// <summary>
            /// Number of distinct chunks received; the song is complete when it equals Got.Length.
            /// </summary>
            public int Count;
            /// <summary>
            /// Reassembly buffer sized to Total; chunk i goes at offset i * 1024.
            /// </summary>
            public byte[] Buf;
            /// <summary>
            /// One flag per chunk; Count and the prefix are derived from it.
            /// </summary>
            public bool[] Got;
            /// <summary>
            /// Lrc holds lyrics from the host's Lrc message, if one arrived after FileStart.
            /// </summary>
            public string Name, Lrc;
            /// <summary>
            /// Receive start time; FinishReceive uses the elapsed time as the playback start.
            /// </summary>
            public float StartedAt;
        }

        /// <summary>游戏启动时清空上次留下的会话缓存。</summary>
        internal static void InitSession()
        {
            try
            {
                string dir = System.IO.Path.Combine(RadioLibrary.CacheDir, "session");
                // Everything cached by earlier runs is deleted, so hits only come from songs
                // received in this run.
                if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
                System.IO.Directory.CreateDirectory(dir);
                _sessionDir = dir;
                // No song is treated as cached after a reset.
                _skipHash = 0;
            }
            catch (Exception e) { Plugin.Warn("[缓存] 初始化失败：" + e.GetBaseException().Message); }
        }

        internal static void ClearSessionCache()
        {
            try
            {
                // Nothing is deleted if the directory was never created or is already gone.
                if (_sessionDir != null && System.IO.Directory.Exists(_sessionDir))
                {
                    System.IO.Directory.Delete(_sessionDir, true);
                    Plugin.Info("[缓存] 本次游戏的临时缓存已清空");
                }
            }
            catch (Exception e) { Plugin.Warn("[缓存] 清理失败：" + e.GetBaseException().Message); }
            // Cleared even on failure, so SessionDir recreates the directory on next use.
            _sessionDir = null;
        }

        static string CacheHit(int hash, string name, int total)
        {
            try
            {
                // Same naming as CachePath: the hash as eight hex digits, an underscore, then the
                // cleaned name; hash 255 and "song.mp3" give "000000FF_song.mp3".
                string path = System.IO.Path.Combine(SessionDir, hash.ToString("X8") + "_" + SafeName(name));
                if (!System.IO.File.Exists(path)) return null;
                var fi = new System.IO.FileInfo(path);
                // A size mismatch counts as a miss and the song is downloaded again.
                if (fi.Length == total) return path;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Null becomes "track" and each invalid file-name character becomes an underscore, so
        /// "a/b.mp3" becomes "a_b.mp3".
        /// </summary>
        static string SafeName(string name) { string n = name ?? "track"; try { foreach (char bad in System.IO.Path.GetInvalidFileNameChars()) n = n.Replace(bad, '_'); } catch { } return n; }
        /// <summary>收齐直接拼回原文件到缓存，读缓存播放。</summary>
        static void FinishReceive(Incoming inc)
        {
            try
            {
                string path = CachePath(inc);
                // Seconds since FileStart, used as the start offset so the client lands roughly
                // where the host is.
                float spent = Mathf.Max(0f, Time.unscaledTime - inc.StartedAt);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllBytes(path, inc.Buf);
                if (!string.IsNullOrEmpty(inc.Lrc))
                    try { System.IO.File.WriteAllText(System.IO.Path.ChangeExtension(path, ".lrc"), inc.Lrc, System.Text.Encoding.UTF8); } catch { }
                Plugin.Info("[接收] 收齐并写盘完成：" + inc.Name + "（耗时 " + spent.ToString("0.0") + "s，开始解码）");
                SyncTrace.Only("[接收] 收齐写盘：" + inc.Name + " 耗时 " + spent.ToString("0.0") + "s");
                _incoming.Remove(inc.Hash); // 解码改读磁盘，内存里的缓冲放掉
                inc.Buf = null; inc.Got = null;
                // Example: a 12.5 s download starts playback at 12.5 s; the next Clock fixes any
                // remaining drift over 0.7 s.
                LoadAndPlay(path, spent);
            }
            catch (Exception e) { Plugin.Warn("[接收] 写盘失败：" + e.GetBaseException().Message); }
        }
        static string CachePath(Incoming inc)
        {
            // Must stay identical to the name CacheHit builds, or later copies of the same song
            // will miss the cache.
            return System.IO.Path.Combine(SessionDir, inc.Hash.ToString("X8") + "_" + SafeName(inc.Name));
        }

        // ---- 发送 ----
        /// <summary>房主下发：新文件开头（哈希 / 总字节 / 文件名最长 200 字节）。</summary>
        static void BroadcastFileStart(int hash, int total, string name)
        {
            NetworkWriterPooled w = null;
            try
            {
                byte[] nb = Encoding.UTF8.GetBytes(name ?? "");
                // Truncated to 200 bytes so the length fits the single length byte.
                if (nb.Length > 200) { var t = new byte[200]; Array.Copy(nb, t, 200); nb = t; }
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.FileStart);
                PutInt(w, hash);
                PutInt(w, total);
                w.WriteByte((byte)nb.Length);
                for (int i = 0; i < nb.Length; i++) w.WriteByte(nb[i]);
                SendAll(w.ToArraySegment());
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }

        /// <summary>广播这一首的歌词文本（最长 8000 字节）。</summary>
        static void BroadcastLrc(int hash, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            NetworkWriterPooled w = null;
            try
            {
                byte[] t = Encoding.UTF8.GetBytes(text);
                // Capped at 8000 bytes; the length goes out as two bytes, high byte first, and the
                // client rejects anything longer.
                if (t.Length > 8000) { var a = new byte[8000]; Array.Copy(t, a, 8000); t = a; }
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.Lrc);
                PutInt(w, hash);
                w.WriteByte((byte)((t.Length >> 8) & 0xFF));
                w.WriteByte((byte)(t.Length & 0xFF));
                w.WriteBytes(t, 0, t.Length);
                SendAll(w.ToArraySegment());
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }
        /// <summary>取这首歌的歌词文本：旁边有同名的 .lrc / .txt 就读出来，没有就返回空。</summary>
        static string ReadLrcText(string audioPath)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(audioPath);
                string stem = System.IO.Path.GetFileNameWithoutExtension(audioPath);
                // Without both a folder and a stem there is nothing to look for.
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem)) return "";
                // Tried in this order; the first file that exists wins.
                string[] exts = { ".lrc", ".LRC", ".Lrc", ".txt", ".TXT" };
                for (int i = 0; i < exts.Length; i++)
                {
                    string p = System.IO.Path.Combine(dir, stem + exts[i]);
                    if (System.IO.File.Exists(p)) return System.IO.File.ReadAllText(p, Encoding.UTF8);
                }
            }
            catch { }
            return "";
        }

        /// <summary>一块：哈希 + 块号 + 本块实际字节数 + 块内容，走当前块通道。</summary>
        static void BroadcastChunk(int hash, int index, Il2CppStructArray<byte> src, int off, int len)
        {
            NetworkWriterPooled w = null;
            try
            {
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.Chunk);
                // Layout after the id and sub-type: hash, chunk index, two-byte length (high byte
                // first), then the payload, up to 1037 bytes in all.
                PutInt(w, hash);
                PutInt(w, index);
                w.WriteByte((byte)((len >> 8) & 0xFF));
                w.WriteByte((byte)(len & 0xFF));
                w.WriteBytes(src, off, len);
                // Goes on whichever channel is current, so after a fallback the chunks use the
                // reliable channel.
                SendAll(w.ToArraySegment(), _chunkCh);
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }

        static void BroadcastPlay(int hash, int startMs)
        {
            NetworkWriterPooled w = null;
            try
            {
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.Play);
                PutInt(w, hash);
                // Sent with hash and 0; clients read both values and ignore them.
                PutInt(w, startMs);
                SendAll(w.ToArraySegment());
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }

        static void BroadcastPose(Vector3 p, float yaw)
        {
            NetworkWriterPooled w = null;
            try
            {
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.Pose);
                // Four 4-byte floats: x, y, z and yaw in degrees.
                PutFloat(w, p.x); PutFloat(w, p.y); PutFloat(w, p.z); PutFloat(w, yaw);
                SendAll(w.ToArraySegment());
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }

        /// <summary>房主相机位姿广播：客户端的歌词朝向按它摆。</summary>
        static void BroadcastCamPose(Vector3 p, float yaw)
        {
            NetworkWriterPooled w = null;
            try
            {
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.CamPose);
                PutFloat(w, p.x); PutFloat(w, p.y); PutFloat(w, p.z); PutFloat(w, yaw);
                SendAll(w.ToArraySegment());
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }

        static void BroadcastStop()
        {
            NetworkWriterPooled w = null;
            try
            {
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.Stop);
                SendAll(w.ToArraySegment());
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }

        // ---- 房主定时广播 ----
        // 样式变了就发，且每 6s 补一次；进度每 2.5s；中心每 6s；相机每 0.1s。
        static void TickBroadcast()
        {
            try
            {
                // Only a synced host with a clip sends these periodic updates.
                if (!NetworkServer.active || _localMode || _currentClip == null) return;
                float now = Time.unscaledTime;
                if (now >= _nextStyleAt)
                {
                    _nextStyleAt = now + 0.4f;
                    var s = LyricStyle.TakeHost();
                    int h = s.Hash();
                    // A new snapshot goes out when its hash changes, or at the 6 s beat.
                    if (h != _lastStyleHash || now >= _nextStyleBeat)
                    {
                        _lastStyleHash = h;
                        _nextStyleBeat = now + 6f;
                        BroadcastStyle(s);
                    }
                }
                // Clock messages go out only while playing, so a paused host stops moving clients'
                // lyrics.
                if (_surroundOn && now >= _nextClockAt)
                {
                    _nextClockAt = now + 2.5f;
                    BroadcastClock(AtmosRig.Position, AtmosRig.Duration);
                }
                if (_hasCenter && now >= _nextPoseSend)
                { _nextPoseSend = now + 6f; BroadcastPose(_center, _centerYaw); }
                if (now >= _nextCamSend)
                {
                    _nextCamSend = now + 0.1f;
                    Camera cam = null;
                    try { cam = Camera.main; } catch { }
                    if (cam != null) { var t = cam.transform; BroadcastCamPose(t.position, t.eulerAngles.y); }
                }
                // 通道 1 没回执 → 改走通道 0 从头重发
                if (_sending && _chunkCh == 1 && !_chunkOk && now > _chunkFallbackAt)
                {
                    // If no Ack has counted a chunk within 4 s, sending restarts from chunk 0 on
                    // channel 0. The deadline moves far ahead so this runs once per song, and
                    // later songs start on channel 0.
                    _chunkCh = 0; _chunkChDefault = 0; _sendCursor = 0; _chunkFallbackAt = now + 1e9f;
                    SyncTrace.W("[下发] 不可靠通道 4 秒无进展，改用可靠通道重发：" + _sendName);
                }
            }
            catch { }
        }

        /// <summary>连接表里除了房主自己还剩几个远端连接</summary>
        static int RemoteConnCount()
        {
            try
            {
                var conns = NetworkServer.connections;
                // With no table, the count is zero.
                if (conns == null) return 0;
                NetworkConnection local = null;
                try { local = NetworkServer.localConnection; } catch { }
                int n = 0;
                var e = conns.GetEnumerator();
                while (e.MoveNext())
                {
                    var c = e.Current.Value;
                    if (c == null) continue;
                    if (local != null)
                    {
                        if (c == local) continue;
                        // The local connection is excluded by reference and by connectionId, the
                        // same test as HasRemotePeer and SendAll.
                        try { if (c.connectionId == local.connectionId) continue; } catch { }
                    }
                    n++;
                }
                return n;
            }
            catch { return 0; }
        }

        static void BroadcastStyle(LyricStyle.Snapshot s)
        {
            NetworkWriterPooled w = null;
            try
            {
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.Style);
                // Only the low eight bits of Bits are sent, which holds the six flags the client
                // decodes.
                w.WriteByte((byte)s.Bits);
                // The trail count is clamped to a single byte.
                w.WriteByte((byte)Mathf.Clamp(s.TrailCount, 0, 255));
                // Float order is Y, Size, Height, Forward, Spread, Tilt, OffsetX; the client reads
                // them in this order.
                PutFloat(w, s.Y); PutFloat(w, s.Size); PutFloat(w, s.Height); PutFloat(w, s.Forward);
                PutFloat(w, s.Spread); PutFloat(w, s.Tilt); PutFloat(w, s.OffsetX);
                PutCol(w, s.Main); PutCol(w, s.Sung); PutCol(w, s.GradTo);
                SendAll(w.ToArraySegment());
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }
        static void PutCol(NetworkWriter w, Color c)
        {
            // Each channel is rounded to 0-255 and alpha is dropped; 0.5 becomes 128.
            w.WriteByte((byte)Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255));
            w.WriteByte((byte)Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255));
            w.WriteByte((byte)Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255));
        }
        static Color GetCol(NetworkReader r)
        {
            float rr = r.ReadByte() / 255f;
            float gg = r.ReadByte() / 255f;
            float bb = r.ReadByte() / 255f;
            // Alpha comes back as 1, and 128 reads as about 0.502.
            return new Color(rr, gg, bb, 1f);
        }

        // —— 进度：房主广播，客户端对齐
        static void BroadcastClock(float pos, float dur)
        {
            NetworkWriterPooled w = null;
            try
            {
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.Clock);
                PutFloat(w, pos);
                PutFloat(w, dur);
                // The host's current lyric line goes along so clients can catch up if they fall
                // two or more lines behind.
                PutInt(w, Lyrics.Index);
                SendAll(w.ToArraySegment());
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }

        static void BroadcastPause(byte state, float pos)
        {
            NetworkWriterPooled w = null;
            try
            {
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.Pause);
                w.WriteByte(state);
                PutFloat(w, pos);
                SendAll(w.ToArraySegment());
                // Sent on channel 0 to every remote connection.
                SyncTrace.Only("[暂停] 广播：" + (state == 1 ? "暂停" : "继续") + " " + pos.ToString("0.0") + "s");
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }

        // === 歌词发射点：房主按自己的相机算「当前句该摆到哪」广播给所有人；
        //     客户端直接钉在那，不跟着自己的相机 ===
        internal static bool TryAnchor(int idx, out Anchor a) { return _anchors.TryGetValue(idx, out a); }

        static void BroadcastAnchor(int idx, Vector3 pos, Vector3 refPos, float refYaw)
        {
            NetworkWriterPooled w = null;
            try
            {
                w = NetworkWriterPool.Get();
                PutMsgId(w);
                w.WriteByte((byte)Msg.Anchor);
                PutInt(w, idx);
                PutFloat(w, pos.x); PutFloat(w, pos.y); PutFloat(w, pos.z);
                // 房主相机位姿一并发出去
                PutFloat(w, refPos.x); PutFloat(w, refPos.y); PutFloat(w, refPos.z); PutFloat(w, refYaw);
                SendAll(w.ToArraySegment());
            }
            catch { }
            finally { if (w != null) NetworkWriterPool.Return(w); }
        }

        static void TickAnchors()
        {
            try
            {
                // Only a playing host with a clip produces anchors.
                if (!NetworkServer.active || !_surroundOn || _currentClip == null) return;
                // Anchors are needed only in world-space trail mode with lyrics loaded.
                if (!LyricStyle.World || !LyricStyle.Trail || !Lyrics.HasData) return; // 不是世界跟随模式就各做各的，不需要同步
                int idx = Lyrics.Index;
                // One anchor per lyric line, sent when the line changes.
                if (idx < 0 || idx == _lastAnchorIdx) return;
                Camera cam = Camera.main;
                if (cam == null) return;
                var t = cam.transform;
                if (t == null) return;
                // Forward is flattened to the ground; when the camera looks nearly straight up or
                // down, the raw forward is used.
                Vector3 fw = new Vector3(t.forward.x, 0f, t.forward.z);
                if (fw.sqrMagnitude < 0.01f) fw = t.forward;
                fw.Normalize();
                float fwd = LyricStyle.Forward, ht = LyricStyle.Height;
                // Horizontal right vector; a forward of (0, 0, 1) gives (1, 0, 0).
                Vector3 right = new Vector3(fw.z, 0f, -fw.x);
                // The line sits at least 1.5 m ahead, raised by the style height and shifted
                // sideways by OffsetX.
                Vector3 pos = t.position + fw * Mathf.Max(1.5f, fwd) + new Vector3(0f, ht, 0f) + right * LyricStyle.OffsetX;
                _lastAnchorIdx = idx;
                BroadcastAnchor(idx, pos, t.position, t.eulerAngles.y);
            }
            catch { }
        }

        /// <summary>客户端：以房主当前进度为准 —— 漂了就跳过去</summary>
        static void ApplyHostClock(float pos, float dur)
        {
            // Only a synced client with a playing clip is corrected.
            if (!ReceivingHost || !AtmosRig.HasClipNow) return;
            if (Time.unscaledTime - _localSeekAt < 3f) return; // 刚跳过去，让它稳一下
            float drift = pos - AtmosRig.Position;
            // Example: host 42.0 s, local 40.9 s is 1.1 s of drift, over the 0.7 s dead band, so
            // playback seeks to 42.0 s; the log line needs more than 1.5 s.
            if (Mathf.Abs(drift) <= 0.7f) return;             // 漂得不多就不动（别来回抢）
            if (Mathf.Abs(drift) > 3600f) return;             // 差得离谱就不跟
            // The seek is kept 0.2 s before the end, e.g. host 185 s of a 180 s song gives 179.8
            // s.
            float target = Mathf.Clamp(pos, 0f, Mathf.Max(0f, dur - 0.2f));
            SeekTo(target);
            if (Mathf.Abs(drift) > 1.5f)
                Plugin.Info("[同步] 进度和房主差 " + drift.ToString("0.0") + "s，已跳到 " + target.ToString("0.0") + "s");
        }

        // ---- 收发（异常吞掉，绝不因为联机消息抛错影响游戏）----

        static void SendAll(Il2CppSystem.ArraySegment<byte> seg)
        {
            // Control messages use channel 0.
            SendAll(seg, 0);
        }
        static void SendAll(Il2CppSystem.ArraySegment<byte> seg, int channel)
        {
            var conns = NetworkServer.connections;
            if (conns == null) return;
            NetworkConnection local = null;
            try { local = NetworkServer.localConnection; } catch { }
            var e = conns.GetEnumerator();
            while (e.MoveNext())
            {
                var kv = e.Current;
                var c = kv.Value;
                if (c == null) continue;
                // The host already plays locally and never gets its own messages.
                if (local != null && c == local) continue; // 房主自己不用回发
                if (local != null)
                {
                    try { if (c.connectionId == local.connectionId) continue; } catch { }
                }
                // A failed send to one connection does not stop sending to the others.
                try { c.Send(seg, channel); }
                catch (Exception ex)
                {
                    // A first failure on a non-zero channel moves chunk traffic to channel 0 and
                    // restarts the sequential pass from chunk 0.
                    if (channel != 0 && !_chFailedLogged)
                    {
                        _chFailedLogged = true;
                        _chunkCh = 0; _chunkChDefault = 0; // 不可靠通道送不出去：回退可靠通道并从头补
                        if (_sending) _sendCursor = 0;
                        SyncTrace.W("[下发] 通道 " + channel + " 发送失败（" + ex.GetBaseException().GetType().Name + "），改走可靠通道重发");
                    }
                }
            }
        }

        static void PutFloat(NetworkWriter w, float f)
        {
            // Uses the machine's native byte order; GetFloat reads it back the same way.
            var b = BitConverter.GetBytes(f);
            for (int i = 0; i < 4; i++) w.WriteByte(b[i]);
        }
        static float GetFloat(NetworkReader r)
        {
            var b = new byte[4];
            for (int i = 0; i < 4; i++) b[i] = r.ReadByte();
            return BitConverter.ToSingle(b, 0);
        }
        static void PutInt(NetworkWriter w, int v)
        {
            // Little-endian, low byte first; GetInt reverses it.
            w.WriteByte((byte)(v & 0xFF));
            w.WriteByte((byte)((v >> 8) & 0xFF));
            w.WriteByte((byte)((v >> 16) & 0xFF));
            w.WriteByte((byte)((v >> 24) & 0xFF));
        }
        static int GetInt(NetworkReader r)
        {
            byte b0 = r.ReadByte(), b1 = r.ReadByte(), b2 = r.ReadByte(), b3 = r.ReadByte();
            // Rebuilds the value from four bytes, low byte first, so negative values come back
            // with their sign.
            return b0 | (b1 << 8) | (b2 << 16) | (b3 << 24);
        }

        /// <summary>发射点：第 idx 句发出时刻歌词在世界里的位置，以及当时房主相机的位姿</summary>
        internal struct Anchor { internal Vector3 Pos; internal Vector3 RefPos; internal float RefYaw; }
        /// <summary>
        /// Client-side anchors by lyric line index, filled from Anchor messages; cleared on a new
        /// song, a stop, or an index that goes back.
        /// </summary>
        static readonly Dictionary<int, Anchor> _anchors = new Dictionary<int, Anchor>();
        /// <summary>
        /// -99 makes any real line index (0 or more) count as new.
        /// </summary>
        static int _lastAnchorIdx = -99;
    }
}
