// Stand-in for Unity's audio decoder: MPEG through NLayer, Ogg Vorbis through NVorbis, PCM WAV read directly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    internal static class AudioDecode
    {
        internal static AudioClip Decode(string name, byte[] data, AudioType type)
        {
            switch (type)
            {
                case AudioType.WAV: return Wav(name, data);
                case AudioType.OGGVORBIS: return Ogg(name, data);
                default: return Mpeg(name, data);
            }
        }

        private static AudioClip Mpeg(string name, byte[] data)
        {
            using var mp = new NLayer.MpegFile(new MemoryStream(data));
            var all = ReadAll((buf, off, n) => mp.ReadSamples(buf, off, n));
            if (all.Length == 0 || mp.SampleRate <= 0) throw new InvalidDataException("no MPEG frames");
            return AudioClip.FromSamples(name, all, mp.Channels, mp.SampleRate);
        }

        private static AudioClip Ogg(string name, byte[] data)
        {
            using var vr = new NVorbis.VorbisReader(new MemoryStream(data), false);
            var all = ReadAll((buf, off, n) => vr.ReadSamples(buf, off, n));
            if (all.Length == 0) throw new InvalidDataException("no Vorbis samples");
            return AudioClip.FromSamples(name, all, vr.Channels, vr.SampleRate);
        }

        private static float[] ReadAll(Func<float[], int, int, int> read)
        {
            var list = new List<float>();
            var buf = new float[16384];
            int n;
            while ((n = read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++) list.Add(buf[i]);
            return list.ToArray();
        }

        /// <summary>RIFF/WAVE with 8/16/24/32-bit integer PCM or 32-bit float.</summary>
        private static AudioClip Wav(string name, byte[] d)
        {
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int fmt = 0, ch = 0, rate = 0, bits = 0, p = 12;
            while (p + 8 <= d.Length)
            {
                string id = Encoding.ASCII.GetString(d, p, 4);
                int size = BitConverter.ToInt32(d, p + 4);
                int body = p + 8;
                if (id == "fmt ")
                {
                    fmt = BitConverter.ToUInt16(d, body); ch = BitConverter.ToUInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4); bits = BitConverter.ToUInt16(d, body + 14);
                }
                else if (id == "data")
                {
                    if (ch <= 0 || rate <= 0 || bits <= 0) break;
                    int bps = bits / 8, n = Math.Min(size, d.Length - body) / bps;
                    var s = new float[n - n % ch];
                    for (int i = 0; i < s.Length; i++)
                    {
                        int o = body + i * bps;
                        s[i] = fmt == 3 && bits == 32 ? BitConverter.ToSingle(d, o)
                             : bits == 8 ? (d[o] - 128) / 128f
                             : bits == 16 ? BitConverter.ToInt16(d, o) / 32768f
                             : bits == 24 ? ((d[o] | d[o + 1] << 8 | (sbyte)d[o + 2] << 16)) / 8388608f
                             : BitConverter.ToInt32(d, o) / 2147483648f;
                    }
                    return AudioClip.FromSamples(name, s, ch, rate);
                }
                p = body + size + (size & 1);
            }
            throw new InvalidDataException("WAV has no fmt/data chunk");
        }
    }
}
