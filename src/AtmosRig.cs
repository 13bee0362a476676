/*
 * Builds twelve Unity AudioSources that all play one clip and places them around a screen center,
 * each with its own gain, filters and optional reverb, to form a 7.1.4 layout; two more optional
 * sources can orbit the room. Ensure creates the speakers once from Table, and SetGeometry must
 * run before Refresh will do anything. SetClip then loads a clip into every source and starts
 * them, and Refresh runs each frame, comparing settings and geometry against cached last values so
 * it only rewrites positions or acoustics when something changed. SeekTo, PlayAll, PauseAll and
 * StopAll act on all sources together. The center speaker at index 2 is the reference for playback
 * time, play state and the beat value that UpdateBeat derives from its low-frequency spectrum.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BigWalkRadioMusic;

/// <summary>
/// 全景声渲染器（7.1.4，12 声道）。
///
/// 3D 位置按「屏幕局部坐标」计算：中心声道贴在屏幕前方、
/// 左右屏幕声道用 pan 拆开。
/// 空间化：
///   · 挂上引擎的空间化插件（如有）
///   · 对数衰减 + panStereo 左右分离
///   · 后置与头顶声道用「带通 + 短混响」合成高度感
///   · 2 个动态对象（氛围）在房间里环绕飞行
/// </summary>
internal static class AtmosRig
{
    /// <summary>
    /// Table must return exactly this many entries, because Ensure indexes tab[i] for every i below
    /// Count.
    /// </summary>
    internal const int Count = 12;

    /// <summary>
    /// One channel's layout values from Table, plus the components Ensure attaches. Az and El are
    /// in degrees, Dist is a multiple of the radius, and Blend and Pan are the spatialBlend and
    /// panStereo used at full mix. Lpf, Hpf and Rev stay null when the matching frequency is 0,
    /// when Reverb is false, or when adding the component threw.
    /// </summary>
    internal sealed class Speaker
    {
        internal string Id;
        internal AudioSource Src;
        internal AudioLowPassFilter Lpf;
        internal AudioHighPassFilter Hpf;
        internal AudioReverbFilter Rev;
        internal float Az, El, Dist, Gain, Delay, LpHz, HpHz, Blend, Pan;
        internal bool Reverb, Height, Lfe, Ambient;
    }

    /// <summary>
    /// Slots follow Table order, so index 2 is always Center. A slot stays null if that channel's
    /// creation threw, and every loop over it skips null entries.
    /// </summary>
    private static readonly Speaker[] _sp = new Speaker[Count];
    private const int ObjCount = 2;
    private static readonly AudioSource[] _obj = new AudioSource[ObjCount];
    private static bool _ready, _objectsReady;

    private static Vector3 _center;
    /// <summary>
    /// _norm is 1/sqrt(sum of squared table gains), computed in Ensure, and stays 0.5 until then.
    /// _radius defaults to 6 and is clamped to 1..15 by SetGeometry.
    /// </summary>
    private static float _yaw, _norm = 0.5f, _radius = 6f;
    private static bool _geometrySet;
    private static string _spatializer = "无（Unity 内置 3D panning，无 HRTF）";
    private static bool _hasSpatializer;

    // 正在映射的那段音轨
    private static AudioClip _clip;
    /// <summary>
    /// The last start or seek position. RefreshObjects uses it so objects created later join at
    /// that point instead of at 0.
    /// </summary>
    private static float _clipStart;
    private static bool _lastForce2d;

    // 按需刷新：只在 挂载 / 切换 / 位置明显变化 时才动音频，不每帧写 Unity 属性
    private static float _lastGain = -999f, _lastMix = -999f, _lastHg = -999f, _lastLg = -999f, _lastRadius = -999f;
    /// <summary>
    /// The 1e9 sentinels make the first Refresh count as moved even when the geometry was never
    /// changed.
    /// </summary>
    private static float _lastYaw = 1e9f;
    private static bool _applied;
    /// <summary>
    /// True when the orbiting objects are already silent, so the "off" branch of RefreshObjects can
    /// return without touching their volumes again.
    /// </summary>
    private static bool _objectsMuted = true;
    private static Vector3 _lastCenter = new Vector3(1e9f, 1e9f, 1e9f);

    private static bool _paused;

    // ---------- 歌词节奏（取自中心声道的低频能量）----------
    // 512 点 FFT；只在歌词显示时计算。
    private static float[] _spec;
    /// <summary>
    /// _bassMax starts at a tiny positive floor, so the first ratio in UpdateBeat never divides by
    /// zero.
    /// </summary>
    private static float _beat, _env, _bassMax = 1e-9f;
    private static bool _beatLogged;
    /// <summary>
    /// Deadline for the single diagnostic log. It stays 0 until the first frame that actually
    /// computes a spectrum.
    /// </summary>
    private static float _beatAt;
    internal static float Beat => _beat;

    internal static bool Ready => _ready;
    internal static string Spatializer => _spatializer;
    internal static int ChannelCount => Count;
    internal static bool HasGeometry => _geometrySet;
    internal static Vector3 Center => _center;
    internal static float Yaw => _yaw;
    internal static bool HasClipNow => _clip != null;
    internal static bool PausedNow => _paused;
    internal static float Duration => _clip != null ? _clip.length : 0f;

    /// <summary>
    /// Reads playback time from the center source first, then from the first other source that has
    /// a clip. Returns 0 when none has a clip or every read throws.
    /// </summary>
    internal static float Position
    {
        get
        {
            var sp = _sp[2]; // 中心
            if (sp != null && sp.Src != null && sp.Src.clip != null)
            {
                try { return sp.Src.time; } catch { }
            }
            for (int i = 0; i < Count; i++)
            {
                var s = _sp[i];
                if (s == null || s.Src == null || s.Src.clip == null) continue;
                try { return s.Src.time; } catch { }
            }
            return 0f;
        }
    }

    /// <summary>
    /// Only the center source is consulted. The result is false when it is missing or reading
    /// isPlaying throws.
    /// </summary>
    internal static bool Playing
    {
        get
        {
            var sp = _sp[2];
            if (sp != null && sp.Src != null)
            {
                try { return sp.Src.isPlaying; } catch { }
            }
            return false;
        }
    }

    internal static bool Finished
    {
        get
        {
            // A loaded clip is required, so after StopAll clears _clip this reports false.
            // Example: a 200 s clip stopped at 199 s gives 199 >= 198.8, which counts as finished.
            if (_clip == null) return false;
            if (Playing || _paused) return false;
            float d = _clip.length;
            if (d < 1f) return false;
            // Counts as finished only once stopped (not paused) within 1.2 s of the end. Clips
            // shorter than 1 s never finish.
            return Position >= d - 1.2f;
        }
    }

    /// <summary>
    /// Ambient is true only when blend &gt; 0.5 and at least one filter frequency is set. For
    /// example, SurrL (blend 1, lp 8000) and LFE (blend 0.6, lp 120) are ambient, while Center
    /// (blend 1, no filters) is not.
    /// </summary>
    private static Speaker Sp(string id, float az, float el, float dist, float gain, float delay,
                              float lp, float hp, bool reverb, float blend, float pan,
                              bool height = false, bool lfe = false)
    {
        return new Speaker
        {
            Id = id, Az = az, El = el, Dist = dist, Gain = gain, Delay = delay,
            LpHz = lp, HpHz = hp, Reverb = reverb, Blend = blend, Pan = pan,
            Height = height, Lfe = lfe, Ambient = blend > 0.5f && (lp > 0f || hp > 0f)
        };
    }

    /// 方位角：0 屏幕前 / ±90 侧 / ±145 后方 / ±45、±135 头顶
    private static Speaker[] Table()
    {
        // The order here fixes the _sp indices: 0 ScreenL, 1 ScreenR, 2 Center. ScreenL and
        // ScreenR have blend 0, so at full mix they are plain 2D sources panned to ±0.9.
        return new[]
        {
            //  7.1.4：前置 3 + 环绕 4 + 头顶 4 + LFE 1
            Sp("ScreenL", 0f, 0f, 1.00f, 0.50f, 0f,     0f, 0f, false, 0.00f, -0.9f),
            Sp("ScreenR", 0f, 0f, 1.00f, 0.50f, 0f,     0f, 0f, false, 0.00f,  0.9f),
            Sp("Center",  0f, 0f, 1.00f, 0.70f, 0f,     0f, 0f, false, 1.00f,  0f),

            Sp("SurrL",  -90f, 0f, 1.0f, 0.62f, 0.013f, 8000f, 120f, false, 1f, 0f),
            Sp("SurrR",   90f, 0f, 1.0f, 0.62f, 0.013f, 8000f, 120f, false, 1f, 0f),
            Sp("RearL", -145f, 0f, 1.0f, 0.55f, 0.021f, 6000f, 150f, true,  1f, 0f),
            Sp("RearR",  145f, 0f, 1.0f, 0.55f, 0.021f, 6000f, 150f, true,  1f, 0f),

            // 头顶：高通拿掉低频，只留高频的方向线索
            Sp("TopFL",  -45f, 48f, 0.8f, 0.48f, 0.019f, 10000f, 500f, true, 1f, 0f, true),
            Sp("TopFR",   45f, 48f, 0.8f, 0.48f, 0.019f, 10000f, 500f, true, 1f, 0f, true),
            Sp("TopRL", -135f, 48f, 0.8f, 0.44f, 0.025f, 10000f, 500f, true, 1f, 0f, true),
            Sp("TopRR",  135f, 48f, 0.8f, 0.44f, 0.025f, 10000f, 500f, true, 1f, 0f, true),

            // 重低音：120 Hz 低通
            Sp("LFE",      0f, -10f, 0.35f, 0.75f, 0f, 120f, 25f, false, 0.6f, 0f, false, true)
        };
    }

    /// <summary>
    /// Idempotent, guarded by _ready. Example normalization: the squared gains sum to about 3.774,
    /// sqrt is about 1.943, so _norm is about 0.515, and every channel volume is later scaled by
    /// it.
    /// </summary>
    internal static void Ensure()
    {
        if (_ready) return; // 只建一次
        try
        {
            // If this query throws or returns empty, _spatializer keeps its default text and
            // spatialize is never turned on.
            string n = AudioSettings.GetSpatializerPluginName();
            _hasSpatializer = !string.IsNullOrEmpty(n);
            if (_hasSpatializer) _spatializer = n;
        }
        catch { }

        var tab = Table();
        float pow = 0f;
        for (int i = 0; i < Count; i++) pow += tab[i].Gain * tab[i].Gain;
        // The 0.01 floor prevents a division by zero if every table gain were 0.
        _norm = 1f / Mathf.Max(0.01f, Mathf.Sqrt(pow));

        for (int i = 0; i < Count; i++)
        {
            try
            {
                var go = new GameObject("BigWalkAtmos_" + tab[i].Id);
                // DontDestroyOnLoad keeps the speakers across scene loads, because _ready stops
                // Ensure from ever rebuilding them.
                UnityEngine.Object.DontDestroyOnLoad(go);
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop        = false;
                // Volume stays 0 until Acoustics runs through Refresh, so a clip started before
                // SetGeometry plays silently.
                src.volume      = 0f;
                src.spatialBlend = tab[i].Blend;
                src.panStereo    = tab[i].Pan;
                src.rolloffMode  = AudioRolloffMode.Logarithmic;
                // These distances are only initial values. Acoustics replaces them with radius +
                // 35 and a minimum of the radius, which give the same 6 and 41 at the default
                // radius.
                src.minDistance  = 6f;
                src.maxDistance  = 41f;
                src.spread       = 0f;
                src.dopplerLevel = 0f;
                src.bypassEffects = false;
                src.bypassListenerEffects = false;
                // Scene reverb zones are bypassed; the height impression instead comes from each
                // channel's own filters and reverb.
                src.bypassReverbZones = true;
                if (_hasSpatializer)
                {
                    try { src.spatialize = true; } catch { }
                }
                tab[i].Src = src;

                // Filters are added only when a frequency is above 0, so ScreenL, ScreenR and
                // Center get none.
                if (tab[i].LpHz > 0f)
                {
                    try
                    {
                        var lp = go.AddComponent<AudioLowPassFilter>();
                        lp.cutoffFrequency = tab[i].LpHz;
                        lp.lowpassResonanceQ = 0.8f;
                        tab[i].Lpf = lp;
                    }
                    catch { }
                }
                if (tab[i].HpHz > 0f)
                {
                    try
                    {
                        var hp = go.AddComponent<AudioHighPassFilter>();
                        hp.cutoffFrequency = tab[i].HpHz;
                        hp.highpassResonanceQ = 0.8f;
                        tab[i].Hpf = hp;
                    }
                    catch { }
                }
                if (tab[i].Reverb)
                {
                    try
                    {
                        // 自定义的短混响
                        var rv = go.AddComponent<AudioReverbFilter>();
                        // Selecting the User preset before writing the individual parameters lets
                        // the custom values apply instead of a stock preset. Levels are in
                        // millibels, and reverbLevel is overwritten later by Acoustics according
                        // to mix.
                        rv.reverbPreset      = AudioReverbPreset.User;
                        rv.dryLevel          = 0f;
                        rv.room              = -14f;
                        rv.roomHF            = -10f;
                        rv.decayTime         = 1.05f;
                        rv.decayHFRatio      = 0.55f;
                        rv.reflectionsLevel  = -20f;
                        rv.reflectionsDelay  = 0.015f;
                        rv.reverbLevel       = -9f;
                        rv.reverbDelay       = 0.018f;
                        rv.diffusion         = 88f;
                        rv.density           = 70f;
                        rv.hfReference       = 5000f;
                        tab[i].Rev           = rv;
                    }
                    catch { }
                }
                // The slot is filled only after the whole setup succeeded; a throw anywhere above
                // leaves it null.
                _sp[i] = tab[i];
            }
            catch (Exception e) { Plugin.Warn($"创建声道失败 idx={i}：{e.GetBaseException().Message}"); }
        }
        // _ready is set even when some channels failed, so a failed channel is never retried.
        _ready = true;
        Plugin.Info("全景声渲染器就绪：7.1.4 / " + Count + " 声道 | 空间化插件：" + _spatializer +
                    " | 头顶线索由「带通 + 短混响 + 哈斯延迟」合成");
    }

    /// <summary>2 个漂浮的动态对象（氛围音）。按需创建。</summary>
    private static void EnsureObjects()
    {
        // Called lazily from RefreshObjects when moving objects are enabled. No clip is assigned
        // here; RefreshObjects or a later SetClip does that.
        if (_objectsReady) return;
        for (int i = 0; i < ObjCount; i++)
        {
            try
            {
                var go = new GameObject("BigWalkAtmos_Object" + i);
                UnityEngine.Object.DontDestroyOnLoad(go);
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop        = false;
                src.volume      = 0f;
                src.spatialBlend = 1f;
                src.rolloffMode  = AudioRolloffMode.Logarithmic;
                src.minDistance  = 2f;
                src.maxDistance  = 60f;   // 别衰减到听不见
                src.spread       = 0f;
                src.dopplerLevel = 0f;
                src.bypassEffects = false;
                src.bypassListenerEffects = false;
                src.bypassReverbZones = true;
                try
                {
                    var lp = go.AddComponent<AudioLowPassFilter>();
                    // The objects are band-limited to roughly 800–6500 Hz by this low-pass and the
                    // high-pass below.
                    lp.cutoffFrequency = 6500f; // 柔一点
                }
                catch { }
                try
                {
                    var hp = go.AddComponent<AudioHighPassFilter>();
                    hp.cutoffFrequency = 800f; // 只留高频细节
                }
                catch { }
                // Volume stays 0 here; RefreshObjects sets its volume on each frame that runs.
                _obj[i] = src;
            }
            catch (Exception e) { Plugin.Warn("创建动态对象失败：" + e.GetBaseException().Message); }
        }
        _objectsReady = true;
        Plugin.Info("已创建 " + ObjCount + " 个动态全景对象");
    }

    /// <summary>设屏幕中心、朝向与半径。</summary>
    internal static void SetGeometry(Vector3 center, float yaw, float radius)
    {
        // _applied is not cleared here. Refresh notices the change on its own, a radius change
        // through _lastRadius and yaw or center changes through the moved test.
        _center = center;
        _yaw = yaw;
        // Example: 20 becomes 15 and 0.5 becomes 1. This also keeps Acoustics' minDistance at 1 or
        // more.
        _radius = Mathf.Clamp(radius, 1f, 15f); // 别太大
        _geometrySet = true;
    }

    /// <summary>每帧按需刷新：参数/位置没变就完全跳过。</summary>
    internal static void Refresh(float t)
    {
        // Requires Ensure and SetGeometry first. While paused nothing runs, including the orbiting
        // objects. Each setting falls back to a default when its holder is null.
        if (!_ready || !_geometrySet) return;
        if (_paused) return;

        float gain   = Plugin.Gain != null ? Plugin.Gain.Value : 1f;
        float mix    = Plugin.AtmosMix != null ? Mathf.Clamp01(Plugin.AtmosMix.Value) : 1f;
        float hg     = Plugin.HeightGain != null ? Mathf.Clamp(Plugin.HeightGain.Value, 0f, 2f) : 1f;
        float lg     = Plugin.LfeGain != null ? Mathf.Clamp(Plugin.LfeGain.Value, 0f, 2f) : 1f;
        bool force2d = Plugin.Force2D != null && Plugin.Force2D.Value;
        bool movingObjects = Plugin.MovingObjects != null && Plugin.MovingObjects.Value;

        // ---- ① 空间化效果设置 ----
        // 基础音量只随总增益变化，不随 mix 变。
        float baseV = Mathf.Clamp01(0.2f * gain) * _norm;
        float r = _radius;

        // Any setting change larger than the small thresholds, or a Force2D toggle, triggers a
        // full re-apply of positions and acoustics on every channel.
        bool changed = !_applied || Mathf.Abs(gain - _lastGain) > 0.001f || Mathf.Abs(mix - _lastMix) > 0.001f
            || Mathf.Abs(hg - _lastHg) > 0.001f || Mathf.Abs(lg - _lastLg) > 0.001f
            || Mathf.Abs(r - _lastRadius) > 0.01f || force2d != _lastForce2d;
        // A yaw change above 0.05 degrees or a center shift above 0.02 units (sqrt of 0.0004) only
        // repositions the channels; acoustics are left as they are.
        bool moved = changed || Mathf.Abs(_yaw - _lastYaw) > 0.05f || (_center - _lastCenter).sqrMagnitude > 0.0004f;

        if (changed)
        {
            _lastGain = gain; _lastMix = mix; _lastHg = hg; _lastLg = lg;
            _lastRadius = r; _lastForce2d = force2d;
            _applied = true;
            for (int i = 0; i < Count; i++)
            {
                var s = _sp[i];
                if (s == null || s.Src == null) continue;
                Place(s, i, mix, r);
                Acoustics(s, mix, r, baseV, hg, lg, force2d);
            }
        }
        else if (moved)
        {
            for (int i = 0; i < Count; i++)
            {
                var s = _sp[i];
                if (s == null || s.Src == null) continue;
                Place(s, i, mix, r);
            }
        }
        // The last yaw and center are updated only when a move is applied, so small drifts add up
        // until they pass the threshold.
        if (moved)
        {
            _lastYaw = _yaw;
            _lastCenter = _center;
        }

        // ---- ② 动态对象 ----
        RefreshObjects(t, movingObjects, baseV);
    }

    /// <summary>位置。mix=0 时各声道均匀排在一圈上。</summary>
    private static void Place(Speaker s, int i, float mix, float r)
    {
        // 方位：把屏幕局部方位转成世界方位（只绕 Y 轴转 yaw）
        float localA = Mathf.Lerp(i * (360f / 7f), s.Az, mix);
        // At mix 0 each channel sits at i × 360/7 degrees; at mix 1 it uses its table angle.
        // Example: SurrR (i = 4, Az 90) at mix 0.5 is lerp(205.7, 90, 0.5) ≈ 147.9 degrees.
        // Elevation and distance fade in the same way.
        float el     = s.El * mix;
        // Example: TopFL at mix 1 with radius 6 sits 6 × 0.8 = 4.8 units from the center.
        float realR  = r * Mathf.Lerp(1f, s.Dist, mix);
        float az     = (_yaw + localA) * Mathf.Deg2Rad;
        float el2    = el * Mathf.Deg2Rad;

        // Converts spherical to Cartesian coordinates. Azimuth 0 with yaw 0 points along +Z,
        // positive angles turn toward +X, and elevation lifts along +Y.
        float hr     = realR * Mathf.Cos(el2);
        float x = Mathf.Sin(az) * hr;
        float y = Mathf.Sin(el2) * realR;
        float z = Mathf.Cos(az) * hr;

        try
        {
            s.Src.transform.position = _center + new Vector3(x, y, z);
        }
        catch { }
    }

    private static void Acoustics(Speaker s, float mix, float r, float baseV,
                                  float hg, float lg, bool force2d)
    {
        // ---- 空间化三维 ----
        float blend = force2d ? 0f : Mathf.Lerp(1f, s.Blend, mix);
        try
        {
            s.Src.spatialBlend = blend;
            s.Src.panStereo    = s.Pan * mix;
            // Example: radius 6 gives 6 and 41, the same as the defaults set in Ensure.
            s.Src.minDistance  = Mathf.Max(0.5f, r);
            s.Src.maxDistance  = r + 35f;
            s.Src.rolloffMode  = AudioRolloffMode.Logarithmic;
        }
        catch { }

        // ---- 单个音箱音量 ----
        // 头顶与 LFE 声道随 mix 淡入，其余声道在 0.8 与自身增益之间插值
        float v;
        // Height and LFE channels fade in with mix and their own setting. Other channels go from
        // 0.8 at mix 0 to their table gain. Example: Center at mix 1 with baseV 0.103 gets 0.103 ×
        // 0.7 ≈ 0.072.
        if (s.Height)
        {
            v = s.Gain * hg * mix;
        }
        else if (!s.Lfe)
        {
            v = Mathf.Lerp(0.8f, s.Gain, mix);
        }
        else
        {
            v = s.Gain * lg * mix;
        }
        try { s.Src.volume = Mathf.Clamp01(baseV * v); } catch { }

        // ---- 滤镜：mix≈0 时关闭，mix=1 时各用各自的频段 ----
        if (s.Lpf != null)
        {
            try
            {
                // Filters are switched off at mix 0.02 or below. Cutoffs slide from fully open to
                // the table value; for example, SurrL at mix 0.5 gets a low-pass at 15000 Hz and a
                // high-pass at 65 Hz.
                s.Lpf.enabled = mix > 0.02f;
                s.Lpf.cutoffFrequency = Mathf.Lerp(22000f, s.LpHz, mix);
            }
            catch { }
        }
        if (s.Hpf != null)
        {
            try
            {
                s.Hpf.enabled = mix > 0.02f;
                s.Hpf.cutoffFrequency = Mathf.Lerp(10f, s.HpHz, mix);
            }
            catch { }
        }
        if (s.Rev != null)
        {
            try
            {
                s.Rev.enabled = mix > 0.02f;
                // The reverb level is in millibels. Example: mix 0.5 gives -34.5.
                s.Rev.reverbLevel = Mathf.Lerp(-60f, -9f, mix);
            }
            catch { }
        }
    }

    /// <summary>
    /// Unlike the speakers, this runs on every unpaused Refresh. When disabled, it mutes the
    /// objects once and then returns early on later frames. When enabled, it creates the objects if
    /// needed, attaches the current clip and moves them along their orbits.
    /// </summary>
    private static void RefreshObjects(float t, bool on, float baseV)
    {
        if (!on)
        {
            if (_objectsMuted) return;
            for (int i = 0; i < ObjCount; i++)
            {
                if (_obj[i] != null) { try { _obj[i].volume = 0f; } catch { } }
            }
            _objectsMuted = true;
            return;
        }
        _objectsMuted = false;
        EnsureObjects();
        for (int i = 0; i < ObjCount; i++)
        {
            var a = _obj[i];
            if (a == null) continue;
            try
            {
                // Objects created after SetClip take the current clip here and start at the
                // speakers' current time (_clipStart right at the start), in step with them.
                if (a.clip == null && _clip != null)
                {
                    // When the speakers have already advanced past _clipStart, Position is larger,
                    // so the object starts in step with them. Times of 0.05 s or less are left at
                    // the start, the same as in SetClip.
                    float at = Mathf.Max(_clipStart, Position);
                    a.clip = _clip;
                    if (at > 0.05f) a.time = at;
                    a.Play();
                }
                // The two objects stay 180 degrees apart while orbiting at 32 degrees per second.
                float az  = (t * 32f + i * 180f) * Mathf.Deg2Rad; // 方位 32 度/秒 全向旋转
                float alt = (i == 0 ? 30f : -6f) * Mathf.Deg2Rad; // 对象 0 在上方 ~30°，对象 1 略低
                float rad = _radius * 1.05f;

                float hr = rad * Mathf.Cos(alt);
                a.transform.position = _center + new Vector3(
                    Mathf.Sin(az) * hr,
                    Mathf.Sin(alt) * rad,
                    Mathf.Cos(az) * hr);
                // 缓慢起伏的音量
                float breath = 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(t * 1.7f + i * 2.4f));
                // The breath factor swings between 0.35 and 1 with a period of about 3.7 s, and
                // object 1 is phase-shifted by 2.4 rad. The loudest volume is therefore baseV ×
                // 0.55.
                a.volume = Mathf.Clamp01(baseV * 0.55f * breath);
            }
            catch { }
        }
    }

    /// <summary>把一段音乐挂到所有声道上，从指定位置开始。</summary>
    internal static void SetClip(AudioClip clip, float startSec)
    {
        // A null clip is ignored. Ensure runs first so the sources exist. Clearing _applied makes
        // the next Refresh re-apply every channel's volume, which is otherwise 0.
        if (clip == null) return;
        Ensure();
        _clip = clip;
        _clipStart = Mathf.Max(0f, startSec);
        _paused = false;
        _objectsMuted = false;
        _applied = false; // 强制下一帧重新摆位置
        // Example: for a 180 s clip, a start of 300 s is clamped to 179.95 s. Starts of 0.05 s or
        // less play from the beginning.
        float st = Mathf.Clamp(_clipStart, 0f, Mathf.Max(0f, clip.length - 0.05f));
        for (int i = 0; i < Count; i++)
        {
            var s = _sp[i];
            if (s == null || s.Src == null) continue;
            try
            {
                s.Src.clip = clip;
                if (st > 0.05f) s.Src.time = st;
                s.Src.Play();
            }
            catch { }
        }
        // Only objects that already exist are started here. Objects created later get the clip in
        // RefreshObjects.
        for (int i = 0; i < ObjCount; i++)
        {
            if (_obj[i] == null) continue;
            try
            {
                _obj[i].clip = clip;
                if (st > 0.05f) _obj[i].time = st;
                _obj[i].Play();
            }
            catch { }
        }
        // Refreshing right away means volumes and positions apply on this frame instead of the
        // next.
        if (_geometrySet) Refresh(Time.unscaledTime);
    }

    internal static void SeekTo(float sec)
    {
        if (_clip == null) return;
        // The clamp keeps 0.35 s before the end, stricter than SetClip. Updating _clipStart lets
        // objects created later join at the seek point. Seeking does not change the play or pause
        // state.
        float st = _clipStart = Mathf.Clamp(sec, 0f, Mathf.Max(0f, _clip.length - 0.35f));
        for (int i = 0; i < Count; i++)
        {
            var s = _sp[i];
            if (s == null || s.Src == null || s.Src.clip == null) continue;
            try { s.Src.time = st; } catch { }
        }
        for (int i = 0; i < ObjCount; i++)
        {
            if (_obj[i] == null || _obj[i].clip == null) continue;
            try { _obj[i].time = st; } catch { }
        }
    }

    internal static void PlayAll()
    {
        // Speakers are started whether or not they hold a clip, but objects only when they have
        // one. Clearing _paused lets Refresh run again.
        _paused = false;
        _applied = false; // 下一次刷新重新摆位置和音量
        _objectsMuted = false;
        for (int i = 0; i < Count; i++)
        {
            if (_sp[i] != null && _sp[i].Src != null)
            {
                try { _sp[i].Src.Play(); } catch { }
            }
        }
        for (int i = 0; i < ObjCount; i++)
        {
            if (_obj[i] != null && _obj[i].clip != null)
            {
                try { _obj[i].Play(); } catch { }
            }
        }
        if (_geometrySet) Refresh(Time.unscaledTime);
    }

    internal static void PauseAll()
    {
        // Objects are also muted here, because Refresh, and with it RefreshObjects, stops updating
        // them while paused. Setting _objectsMuted records that they are already silent.
        _paused = true;
        for (int i = 0; i < Count; i++)
        {
            if (_sp[i] != null && _sp[i].Src != null)
            {
                try { _sp[i].Src.Pause(); } catch { }
            }
        }
        for (int i = 0; i < ObjCount; i++)
        {
            if (_obj[i] != null)
            {
                try { _obj[i].volume = 0f; _obj[i].Pause(); } catch { }
            }
        }
        _objectsMuted = true;
    }

    internal static void StopAll()
    {
        // Clearing _clip makes HasClipNow, Duration and Finished report no clip. _paused stays
        // true, so Refresh is idle until SetClip or PlayAll.
        _clip = null;
        _paused = true;
        _objectsMuted = true;
        _applied = false;
        for (int i = 0; i < Count; i++)
        {
            if (_sp[i] != null && _sp[i].Src != null)
            {
                try { _sp[i].Src.Stop(); _sp[i].Src.clip = null; } catch { }
            }
        }
        for (int i = 0; i < ObjCount; i++)
        {
            if (_obj[i] != null)
            {
                try { _obj[i].Stop(); _obj[i].clip = null; _obj[i].volume = 0f; } catch { }
            }
        }
    }

    /// <summary>
    /// 从中心声道的低频能量估算节拍强度 0～1。只在歌词显示时计算。
    /// </summary>
    internal static void UpdateBeat()
    {
        // The beat value is only computed while the lyric display and a beat strength above 0.01
        // are both enabled; otherwise it is held at 0.
        if (Plugin.ShowLyric == null || !Plugin.ShowLyric.Value
         || Plugin.LyricBeat == null || Plugin.LyricBeat.Value <= 0.01f)
        {
            _beat = 0f;
            return;
        }
        // Falls back to index 0 (ScreenL) only when the center slot failed to build.
        var sp = _sp[2] != null ? _sp[2] : _sp[0]; // 参考 = 中心声道
        if (sp == null || sp.Src == null) { _beat = 0f; return; }

        bool playing = false;
        try { playing = sp.Src.isPlaying && sp.Src.clip != null; } catch { }
        if (!playing) { _beat = 0f; _env = 0f; return; }

        // The 512-sample buffer is allocated once. The spectrum is written into an Il2Cpp array
        // and read back from it element by element into _spec.
        if (_spec == null) _spec = new float[512];
        try
        {
            var buf = new Il2CppStructArray<float>(_spec);
            sp.Src.GetSpectrumData(buf, 0, FFTWindow.BlackmanHarris);
            for (int i = 0; i < _spec.Length; i++) _spec[i] = buf[i];
        }
        catch { _beat = 0f; return; }

        // 低频 bin 1～5——节拍集中在这里
        float bass = 0f;
        // The average of bins 1–5; bin 0 is skipped.
        for (int i = 1; i <= 5; i++) bass += _spec[i];
        bass *= 0.2f;

        // 自动增益：缓慢衰减的峰值跟踪
        _bassMax = Mathf.Max(bass, _bassMax * 0.998f);
        if (_bassMax < 1e-9f) { _beat = 0f; return; }

        // The square root lifts quiet hits. For example, bass at 25% of the peak gives 0.5.
        float now = Mathf.Sqrt(Mathf.Clamp01(bass / _bassMax));

        // 诊断：开始 2 s 后记一次日志，只记一次
        if (!_beatLogged)
        {
            // The first computed call sets a deadline 2 s ahead, and the log is written once it
            // passes. Neither flag is reset, so it happens once per session.
            if (_beatAt <= 0f) _beatAt = Time.unscaledTime + 2f;
            else if (Time.unscaledTime >= _beatAt)
            {
                _beatLogged = true;
                Plugin.Info("歌词跳动诊断：低频能量 " + bass.ToString("0.0000000")
                          + "（峰值 " + _bassMax.ToString("0.0000000") + "）→ 强度 " + now.ToString("0.000")
                          + (bass <= 0f ? "（为 0，说明 FFT 拿不到数据）" : "（正常）"));
            }
        }

        // 安静段（人声/间奏）压住，别让残留跟着动
        if (now < 0.012f)
        {
            // Below 0.012 the baseline keeps following slowly while the beat decays by 25% per
            // call toward 0.
            _env = Mathf.Lerp(_env, now, 0.05f);
            _beat = Mathf.Lerp(_beat, 0f, 0.25f);
            return;
        }

        // 比较慢的包络做基线
        float baseline = Mathf.Max(0.015f, _env);
        // Measured against the previous baseline, before it updates. Example: _env 0.3 and now 0.4
        // give 0.1 / 0.255 ≈ 0.39; now 0.6 gives about 1.18, which is clamped to 1.
        float rel = Mathf.Clamp01((now - _env) / (baseline * 0.85f));
        _env = Mathf.Lerp(_env, now, 0.05f);     // 慢基线，不跟音符

        // 攻击快、释放慢，手感利落
        _beat = rel > _beat ? Mathf.Lerp(_beat, rel, 0.75f) : Mathf.Lerp(_beat, rel, 0.10f);
    }

    /// <summary>
    /// 自检：看频谱接口能不能用——写进日志方便后续排查，不做补偿。
    /// </summary>
    internal static void SelfTestBeat()
    {
        // Logs whether the spectrum call works, using a temporary silent source at volume 0 and no
        // effect on the speakers. Any exception is logged as a failure, and the probe is destroyed
        // either way.
        GameObject probe = null;
        AudioClip clip = null;
        try
        {
            probe = new GameObject("BigWalkBeatProbe");
            UnityEngine.Object.DontDestroyOnLoad(probe);
            var src = probe.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.volume = 0f;
            // 放一小段静音保证 FFT 有缓冲区可读
            clip = AudioClip.Create("beatprobe", 4410, 1, 44100, false);
            src.clip = clip;
            src.Play();
            var buf = new float[512];
            src.GetSpectrumData(new Il2CppStructArray<float>(buf), 0, FFTWindow.BlackmanHarris);
            float sum = 0f;
            for (int i = 0; i < buf.Length; i++) sum += buf[i];
            Plugin.Info("歌词跳动自检通过：频谱接口可用（512 点 FFT，静音样本和=" + sum.ToString("0.0000") + "）");
        }
        catch (Exception e)
        {
            Plugin.Warn("歌词跳动自检失败（跳动会一直不动）：" + e.GetBaseException().Message);
        }
        finally
        {
            // 自检用过的物体和静音片段用完即销毁（销毁物体不会连带释放片段）
            try { if (probe != null) UnityEngine.Object.Destroy(probe); } catch { }
            try { if (clip != null) UnityEngine.Object.Destroy(clip); } catch { }
        }
    }
}
