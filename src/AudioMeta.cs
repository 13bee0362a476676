/*
 * Estimates the playing length of a local audio file in seconds from a few header and trailer
 * bytes, without decoding audio. Duration picks a parser by extension. For .mp3 and the Ogg family
 * it tries the matching parser first, and tries the other one if the result is 0.5 s or less. Each
 * parser opens its own read-only stream that allows shared read/write access, returns 0 when it
 * cannot parse, and rejects results beyond MaxSec. Any exception is caught and also becomes 0.
 */
namespace BigWalkRadioMusic;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// 本机音频文件的时长探测：只读文件头 / 文件尾的少量字节。
/// OGG 的采样率在 OpusHead / vorbis 标识页（开头 4 KB 内），时长取文件尾 64 KB 里最后一个 OGG 页的 granulepos（从尾向前找 "OggS" 魔数）。
/// MP3 的采样率/码率取首个 MPEG Layer III 帧头（ID3v2 标签之后的 16 KB 内），有 Xing/Info 头时按总帧数计算，否则按文件大小估算。
/// </summary>
internal static class AudioMeta
{
    /// <summary>时长（秒）。读不到返回 0——调用方应把 0 当「未知」。</summary>
    internal static float Duration(string path)
    {
        // File access errors and any other exception from either parser end in the catch below, so
        // callers only ever see a number.
        try
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".mp3":
                {
                    // The 0.5 s threshold treats near-zero results as a failed parse, not just an
                    // exact 0.
                    float d = Mp3(path);
                    return d > 0.5f ? d : Ogg(path);   // 头帧拿不到采样率才回退
                }
                case ".ogg":
                case ".oga":
                case ".opus":
                {
                    float d = Ogg(path);
                    return d > 0.5f ? d : Mp3(path);
                }
                case ".wav":
                    // WAV has no fallback, so a file without the RIFF tag gives 0.
                    return Wav(path);
                // Unknown extensions are never opened.
                default:
                    return 0f;
            }
        }
        catch { return 0f; }
    }

    /// <summary>OGG 系（含 OPUS）：读 OpusHead / vorbis 的采样率，再从文件尾找最后一个页的 granulepos。只读头 4 KB + 尾 64 KB。</summary>
    private static float Ogg(string path)
    {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            long len = fs.Length;
            // Files under 1 KB are rejected outright, which also leaves the tail scan at least 27
            // bytes to search.
            if (len < 1024) return 0f;

            int rate = 0;
            bool isOpus = false;

            // ---- 头部：vorbis 标识页优先，没有再找 OpusHead ----
            int headBytes = (int)Math.Min(4096L, len);
            byte[] head = new byte[headBytes];
            fs.Read(head, 0, headBytes);

            // A vorbis marker wins; OpusHead is only searched for when no vorbis marker is found
            // at a positive offset.
            int vorbis = Find(head, headBytes, "vorbis", 0);
            if (vorbis > 0)
            {
                // The offset 11 skips the six marker bytes, the 4-byte version and the 1-byte
                // channel count of the Vorbis identification header. BitConverter reads the rate
                // in the machine's byte order.
                if (vorbis + 11 + 4 <= headBytes) rate = BitConverter.ToInt32(head, vorbis + 11);
            }
            else if (Find(head, headBytes, "OpusHead", 0) > 0)
            {
                isOpus = true;
                rate = 48000;   // OPUS 的输出采样率认为恒定 48 kHz
            }
            // Without a usable rate the tail is never read.
            if (rate <= 0) return 0f;

            // ---- 尾部：找最后一个 OGG 页 ----
            int tailBytes = (int)Math.Min(64L * 1024L, len);
            byte[] tail = new byte[tailBytes];
            fs.Seek(len - tailBytes, SeekOrigin.Begin);
            fs.Read(tail, 0, tailBytes);

            long granule = 0;
            // Scanning backwards means the first page with a positive granule is the last one in
            // the file. Stopping 27 bytes short also keeps the 8-byte read at i + 6 in bounds.
            for (int i = tailBytes - 27; i >= 0; i--)   // 'OggS' 至少要有 27 字节的页头
            {
                if (tail[i] != 79 || tail[i + 1] != 103 || tail[i + 2] != 103 || tail[i + 3] != 83) continue;   // 'O','g','g','S'
                // Bytes 6–13 of an Ogg page header, after the capture pattern, version and
                // header-type bytes, hold the 64-bit granule position.
                long gp = BitConverter.ToInt64(tail, i + 6);
                if (gp > 0) { granule = gp; break; }   // -1（未定义）的页跳过，继续往前找
            }
            if (granule <= 0) return 0f;

            // Example: a Vorbis file at 44100 Hz whose last granule is 8,820,000 gives 200 s.
            float s = (float)granule / rate;
            if (s <= 0f || s > MaxSec) return 0f;
            // For Opus, rate was already set to 48000, so both branches yield the same number.
            return isOpus ? granule / 48000f : s;   // OPUS 的 granule 恒按 48 kHz 计（RFC 7845）
        }
    }

    /// <summary>在 <paramref name="buf"/> 里从 <paramref name="from"/> 起逐字节找一个 ASCII 串，返回其起点；找不到返回 -1。</summary>
    private static int Find(byte[] buf, int len, string ascii, int from)
    {
        byte[] p = System.Text.Encoding.ASCII.GetBytes(ascii);
        // Matching is a plain byte compare at each start position and stops once fewer than
        // pattern-length bytes remain, so a match cut off at the buffer end is never reported.
        for (int s = from; s + p.Length <= len; s++)
        {
            bool ok = true;
            for (int i = 0; i < p.Length; i++)
                if (buf[s + i] != p[i]) { ok = false; break; }
            if (ok) return s;
        }
        return -1;
    }

    /// <summary>MP3：跳过开头的 ID3v2 标签，从音频起点（16 KB 内）解析首个 MPEG Layer III 帧头——比特率、采样率、侧信息长度。
    /// 有 Xing/Info 头且登记了帧数时直接取其帧数×每帧样本数。
    /// 否则按首帧起到文件尾的大小 ÷ 首帧码率估算。</summary>
    private static float Mp3(string path)
    {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            long len = fs.Length;
            if (len < 1024) return 0f;

            long start = 0;
            byte[] id3 = new byte[10];
            // An ID3v2 header is 10 bytes: the tag text, two version bytes, flags at byte 5 and
            // the size at bytes 6–9.
            if (fs.Read(id3, 0, 10) == 10 && id3[0] == 73 && id3[1] == 68 && id3[2] == 51)   // "ID3"
            {
                // Example: size bytes 00 00 02 01 give (2 << 7) | 1 = 257, and because the size
                // excludes the 10-byte header, audio starts at 267.
                int size = ((id3[6] & 0x7F) << 21) | ((id3[7] & 0x7F) << 14) | ((id3[8] & 0x7F) << 7) | (id3[9] & 0x7F);   // 同步安全整数（28 位）
                start = 10 + size;
                if ((id3[5] & 0x10) != 0) start += 10;   // 标志位带页脚
            }
            // A tag size at or past the end of the file leaves no audio to scan.
            if (start >= len) return 0f;

            fs.Seek(start, SeekOrigin.Begin);
            byte[] buf = new byte[16 * 1024];
            // Only the first 16 KB after the tag are searched for a frame, so longer padding or
            // junk gives 0.
            int read = fs.Read(buf, 0, buf.Length);
            if (read < 4) return 0f;

            int sync = -1, ver = 0, kbps = 0, rate = 0, slots = 0;
            for (int i = 0; i + 4 <= read; i++)
            {
                // Eleven set bits, 0xFF followed by the top three bits of the next byte, form the
                // frame sync.
                if (buf[i] != 0xFF || (buf[i + 1] & 0xE0) != 0xE0) continue;
                int v     = (buf[i + 1] >> 3) & 3;   // 0=2.5 1=保留 2=MPEG2 3=MPEG1
                int layer = (buf[i + 1] >> 1) & 3;   // 1=Layer III（唯一用得到的）
                int bi    = (buf[i + 2] >> 4) & 0xF;
                int ri    = (buf[i + 2] >> 2) & 3;
                // These checks drop stray sync patterns: only Layer III, no reserved version, no
                // free-format (0) or invalid (15) bitrate index, and no reserved rate index.
                if (layer != 1 || v == 1 || bi == 0 || bi == 0xF || ri == 3) continue;
                int[] br = v == 3 ? BrMpeg1L3 : BrMpeg2L3;
                int[] sr = v == 3 ? new[] { 44100, 48000, 32000 } : (v == 2 ? new[] { 22050, 24000, 16000 } : new[] { 11025, 12000, 8000 });
                sync = i; ver = v; kbps = br[bi]; rate = sr[ri];
                int mode = (buf[i + 3] >> 6) & 3;    // 3 = 单声道
                // This is the byte count between the 4-byte header and the Xing/Info tag: 32 for
                // MPEG1 stereo, 17 for MPEG1 mono or MPEG2/2.5 stereo, and 9 for MPEG2/2.5 mono.
                slots = v == 3 ? (mode == 3 ? 17 : 32) : (mode == 3 ? 9 : 17);   // 侧信息长度
                break;
            }
            if (sync < 0 || kbps <= 0 || rate <= 0) return 0f;

            // Xing/Info 头：这类文件直接登记了总帧数
            int xp = sync + 4 + slots;
            // The 12 bytes hold the 4-byte tag name, the 4-byte flags word and the 4-byte frame
            // count.
            if (xp + 12 <= read)
            {
                bool xing = buf[xp] == 'X' && buf[xp + 1] == 'i' && buf[xp + 2] == 'n' && buf[xp + 3] == 'g';
                bool info = buf[xp] == 'I' && buf[xp + 1] == 'n' && buf[xp + 2] == 'f' && buf[xp + 3] == 'o';
                // Bit 0 of the flags word marks the frame-count field at xp + 8 as present. Both
                // fields are stored big-endian.
                if ((xing || info) && (BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(xp + 4)) & 0x1) != 0)
                {
                    int frames = BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(xp + 8));
                    int spf = ver == 3 ? 1152 : 576;   // MPEG1 Layer III 每帧 1152 样本，MPEG2/2.5 为 576
                    if (frames > 0)
                    {
                        // Example: 10,000 MPEG1 frames at 44100 Hz give 10,000 × 1152 / 44100 ≈
                        // 261.2 s.
                        float s = (float)frames * spf / rate;
                        // A result outside the allowed range falls through to the size estimate
                        // instead of returning 0.
                        if (s > 0f && s < MaxSec) return s;
                    }
                }
            }

            // 没有 Xing 头（含 CBR）：按首帧起到文件尾的大小 ÷ 当前码率估算。
            float total = (len - start - sync) * 8f / (float)(kbps * 1000);
            return (total > 0f && total <= MaxSec) ? total : 0f;
        }
    }

    /// <summary>WAV(PCM)：读 44 字节标准头里的字节率，按头之后的文件长度算时长。</summary>
    private static float Wav(string path)
    {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            byte[] h = new byte[44];
            // Only the RIFF tag is checked; the byte rate is read from offset 28, its place in the
            // 44-byte header.
            if (fs.Read(h, 0, 44) < 44) return 0f;
            if (h[0] != 'R' || h[1] != 'I' || h[2] != 'F' || h[3] != 'F') return 0f;   // "RIFF"
            int byteRate = BitConverter.ToInt32(h, 28);
            if (byteRate <= 0) return 0f;
            // Example: a 10,584,044-byte file with byte rate 176,400 (44.1 kHz, 16-bit stereo)
            // gives 10,584,000 / 176,400 = 60 s.
            return (fs.Length - 44) / (float)byteRate;
        }
    }

    /// <summary>
    /// Used by the Ogg and MP3 parsers; Wav returns its value without this check.
    /// </summary>
    private const float MaxSec = 7200f;   // 2 小时；超出视为解析失败

    // MPEG Layer III 比特率查表（kbps）
    private static readonly int[] BrMpeg1L3 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
    /// <summary>
    /// Both tables are indexed by the 4-bit bitrate index from the frame header; entry 0 is never
    /// used because index 0 is rejected before lookup.
    /// </summary>
    private static readonly int[] BrMpeg2L3 = { 0,  8, 16, 24, 32, 40, 48,  56,  64,  80,  96, 112, 128, 144, 160 };
}
