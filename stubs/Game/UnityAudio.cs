// Stand-in for UnityEngine's audio: AudioClip, AudioSource (time runs with frames, no sound out), filters, spectrum.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }
    public enum AudioReverbPreset { Off, Generic, User = 27 }

    public static class AudioSettings
    {
        public static string GetSpatializerPluginName() => "";
    }

    public sealed class AudioClip : Object
    {
        /// <summary>Interleaved samples, -1..1.</summary>
        internal float[] samples;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samplesCount => channels > 0 ? samples.Length / channels : 0;
        public float length => frequency > 0 ? (float)samplesCount / frequency : 0f;

        /// <summary>
        /// The stream flag is ignored here, and the whole sample buffer is allocated at once.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            FromSamples(name, new float[lengthSamples * channels], channels, frequency);

        internal static AudioClip FromSamples(string name, float[] samples, int channels, int frequency) =>
            new AudioClip { name = name, samples = samples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        private float _time;
        private AudioClip _clip;
        /// <summary>A new clip starts at time 0, as in Unity.</summary>
        public AudioClip clip
        {
            get => _clip;
            set { if (!ReferenceEquals(value, _clip)) _time = 0f; _clip = value; }
        }
        /// <summary>
        /// Only stored: nothing in this stub starts playback from it, unlike Unity, which starts
        /// the clip on Awake when it is true.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool spatialize { get; set; }
        public bool isPlaying { get; private set; }

        public float time
        {
            get => _time;
            set => _time = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length);
        }

        public void Play() { if (clip != null) isPlaying = true; }
        public void Pause() => isPlaying = false;
        public void Stop() { isPlaying = false; _time = 0f; }

        /// <summary>Frame driver: playback time moves on; a clip played to its end stops there.</summary>
        internal void Advance(float dt)
        {
            if (!isPlaying || clip == null) return;
            _time += dt;
            if (_time < clip.length) return;
            if (loop && clip.length > 0f) { _time %= clip.length; return; }
            _time = clip.length;
            isPlaying = false;
        }

        /// <summary>Magnitude spectrum of the clip's samples at the current time (zeros when there are none).</summary>
        public void GetSpectrumData(Il2CppStructArray<float> samples, int channel, FFTWindow window)
        {
            float[] outp = samples;
            // Unity requires the array length to be a power of two from 64 to 8192; no length is
            // checked here, so other lengths give a wrong transform rather than an error.
            int n = outp.Length * 2;
            Array.Clear(outp, 0, outp.Length);
            if (clip == null || clip.samples == null || clip.samplesCount == 0 || !isPlaying) return;
            var re = new double[n];
            var im = new double[n];
            // The channel argument is ignored and all channels are averaged, unlike Unity, which
            // returns the spectrum of the requested channel.
            int ch = clip.channels;
            int start = (int)(_time * clip.frequency);
            for (int i = 0; i < n; i++)
            {
                int s = start + i;
                if (s >= clip.samplesCount) break;
                double v = 0;
                for (int c = 0; c < ch; c++) v += clip.samples[s * ch + c];
                re[i] = v / ch * Window(window, i, n);
            }
            Fft(re, im);
            for (int k = 0; k < outp.Length; k++) outp[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) * 2.0 / n);
        }

        private static double Window(FFTWindow w, int i, int n)
        {
            double x = 2 * Math.PI * i / (n - 1);
            switch (w)
            {
                case FFTWindow.BlackmanHarris: return 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
                case FFTWindow.Blackman: return 0.42 - 0.5 * Math.Cos(x) + 0.08 * Math.Cos(2 * x);
                case FFTWindow.Hanning: return 0.5 - 0.5 * Math.Cos(x);
                case FFTWindow.Hamming: return 0.54 - 0.46 * Math.Cos(x);
                case FFTWindow.Triangle: return 1 - Math.Abs((i - (n - 1) / 2.0) / ((n - 1) / 2.0));
                default: return 1;
            }
        }

        /// <summary>In-place radix-2 FFT (n a power of two).</summary>
        private static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = -2 * Math.PI / len;
                for (int i = 0; i < n; i += len)
                    for (int k = 0; k < len / 2; k++)
                    {
                        double wr = Math.Cos(ang * k), wi = Math.Sin(ang * k);
                        int a = i + k, b = a + len / 2;
                        double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - xr; im[b] = im[a] - xi;
                        re[a] += xr; im[a] += xi;
                    }
            }
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; }
        public float dryLevel { get; set; }
        public float room { get; set; }
        public float roomHF { get; set; }
        public float decayTime { get; set; }
        public float decayHFRatio { get; set; }
        public float reflectionsLevel { get; set; }
        public float reflectionsDelay { get; set; }
        public float reverbLevel { get; set; }
        public float reverbDelay { get; set; }
        public float diffusion { get; set; }
        public float density { get; set; }
        public float hfReference { get; set; }
    }
}
