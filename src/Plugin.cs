/*
 * Entry point of a BepInEx IL2CPP plugin. Load binds every setting into static ConfigEntry fields
 * that the rest of the plugin reads directly. It then prepares and scans the music folder, sets up
 * the sync state, injects the RadioUI type into IL2CPP and attaches it to a persistent GameObject.
 * The order matters: the entries must exist before the library, sync and UI code read them, and
 * RadioUI must be registered before AddComponent can create it. Disk writes are batched by turning
 * off SaveOnConfigSet and saving once at the end. SaveConfig, Info and Warn let static classes
 * persist settings and log without throwing.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using Mirror;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace BigWalkRadioMusic
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// Guid, Name and Version feed the BepInPlugin attribute above. Name also names the music
        /// folder and the persistent GameObject.
        /// </summary>
        public const string Guid = "britetor.bigwalk.radiomusic";
        public const string Name = "BigWalkRadioMusic";
        public const string Version = "2.2.0";

        /// <summary>
        /// Set once in Load. SaveConfig reaches the instance's Config through it, so saving does
        /// nothing until Load has run.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Static copy of the instance logger so static classes can log. Info and Warn silently do
        /// nothing while it is still null.
        /// </summary>
        internal static ManualLogSource SLog;

        // ─── 总开关 ───
        internal static ConfigEntry<bool> Enabled;

        // ─── 播放 ───
        internal static ConfigEntry<float> Gain;            // 用户音量增益(0-2)
        internal static ConfigEntry<bool> Force2D;          // 排查用强制2D
        internal static ConfigEntry<KeyCode> PanelKey;
        internal static ConfigEntry<KeyCode> ToggleKey;     // 总开关
        internal static ConfigEntry<KeyCode> SurroundKey;   // 环绕开关
        internal static ConfigEntry<float> Radius;          // 环绕半径
        internal static ConfigEntry<bool> ShowHint;
        internal static ConfigEntry<bool> LocalOnly;
        internal static ConfigEntry<bool> RecvHost;
        internal static ConfigEntry<bool> FollowHostLyricStyle;
        internal static ConfigEntry<bool> ClientSeek;
        internal static ConfigEntry<bool> FloatingProgress;

        // 音源锚定：跟随玩家 / 固定在你按下播放时的位置
        internal static ConfigEntry<bool> FollowPlayer;

        // ─── 播放（续）───
        internal static ConfigEntry<bool> ListLoop;   // 列表循环：放完自动下一首

        // ─── 界面 ───
        internal static ConfigEntry<bool> ShowLyric;
        // ─── 歌词 ───
        internal static ConfigEntry<bool> LyricWorld;
        internal static ConfigEntry<bool> LyricTwoSides;   // 仿 PEAK：左边当前句、右边下一句
        internal static ConfigEntry<bool> LyricFollowView; // 歌词挂在眼前（否则钉在场景里）
        internal static ConfigEntry<float> LyricForward;   // 挂在中心前方几米（世界模式）
        internal static ConfigEntry<float> LyricSpread;    // 两侧歌词相距几米
        internal static ConfigEntry<float> LyricHeight;    // 世界模式离地高度
        internal static ConfigEntry<float> LyricY;         // 屏幕模式：纵向位置 0~1
        internal static ConfigEntry<float> LyricSize;      // 基础字号
        internal static ConfigEntry<bool> LyricLoose;      // 宽松匹配（去掉数字前缀）
        internal static ConfigEntry<bool> LyricTrail;      // 跟随生成(走一路留一路)
        internal static ConfigEntry<float> LyricTrailCount; // 同时保留几句
        internal static ConfigEntry<float> LyricTilt;      // 倾斜强度 0~1
        internal static ConfigEntry<float> LyricOffsetX;  // 左右偏移：负=往左 正=往右
        internal static ConfigEntry<float> LyricBeat;    // 跳动强度 0~1（0=不动）
        // 歌词颜色：索引 0~9，9=自定义（RGB 配置项）。歌词颜色/已唱颜色各一套。
        internal static ConfigEntry<int> LyricColor;
        internal static ConfigEntry<int> LyricSungColor;
        internal static ConfigEntry<float> LyricColorR, LyricColorG, LyricColorB;
        internal static ConfigEntry<float> LyricSungR, LyricSungG, LyricSungB;
        // 渐变：整句从左到右渐变，已唱的字亮 / 未唱的字暗（所以还能看出唱到哪）。
        internal static ConfigEntry<bool> LyricGrad;
        internal static ConfigEntry<int> LyricGradColor;
        internal static ConfigEntry<float> LyricGradR, LyricGradG, LyricGradB;
        // ─── 歌词来源 ───
        internal static ConfigEntry<int> LyricSource;          // 0 本地, 1 网易云
        internal static ConfigEntry<int> NeteasePort;
        internal static ConfigEntry<bool> NeteaseEnabled;
        internal static ConfigEntry<bool> NeteaseAutoLaunch;
        internal static ConfigEntry<bool> AutoFetchLyric;
        // ─── 全景 / 环绕增强 ───
        internal static ConfigEntry<float> AtmosMix;
        internal static ConfigEntry<float> HeightGain;
        internal static ConfigEntry<float> LfeGain;
        internal static ConfigEntry<bool> MovingObjects;

        /// <summary>
        /// Recomputed on every read as a folder named after the plugin inside BepInEx's plugin
        /// directory. Load creates it and RadioLibrary.Scan reads from it.
        /// </summary>
        internal static string MusicDir =>
            System.IO.Path.Combine(Paths.PluginPath, Name);

        /// <summary>
        /// Called once by BepInEx when the plugin loads. Everything below runs synchronously in
        /// this one call.
        /// </summary>
        public override void Load()
        {
            Instance = this;
            SLog = Log;
            // 批量绑定时别每次都写盘，最后统一 Save。
            Config.SaveOnConfigSet = false;

            // Runs before any Bind in this method and receives the same ConfigFile the settings
            // below are bound into.
            I18n.Init(Config);

            // Each Bind takes a section, key, default and description. If the .cfg already holds a
            // value for that section and key, the saved value wins over the default.
            Enabled = Config.Bind("总开关", "启用", true,
                "总开关：关闭会停止本插件的全部音源并通知队友。");

            // No range is attached to these float entries, so the limits named in the descriptions
            // (0.1 to 2 here, 1 to 15 for Radius) are not enforced at bind time.
            Gain = Config.Bind("播放", "音量增益", 1.0f,
                "总音量倍数 0.1 ~ 2。1 = 标准（12 声道已做 RMS 归一，不会互相叠加变吵）。");
            Force2D = Config.Bind("播放", "强制2D声音", false,
                "排查用：开后所有声道变成 2D，不受距离/朝向影响。正常听歌请保持关闭。");
            Radius = Config.Bind("播放", "环绕半径（米）", 6.0f,
                "影院声道围成的圆的半径，1 ~ 15。影院感建议 5~10 米。");
            LocalOnly = Config.Bind("播放", "仅本地播放", false,
                "开：点歌只在自己这台机器出声，不广播给队友（客户端本来就只有本地播放）。关：房主点歌会分块传给所有装了本插件的队友。");
            FollowPlayer = Config.Bind("播放", "音源跟随玩家", false,
                "关（默认）：音箱摆在你按下播放时站的地方，走远会变小、回头能听出方向。开：整套音箱跟着你走，始终围在身边，像戴着耳机听环绕。");
            // Section names group the keys in the .cfg file. RecvHost and FollowHostLyricStyle sit
            // under the multiplayer section even though they are declared among the playback
            // fields.
            RecvHost = Config.Bind("联机", "接收房主的歌", true,
                "客户端用。开（默认）：房主点歌就收到并跟着放，房主一开播会接管你的本地播放。关：只玩本地播放，房主的歌、进度、歌词样式一概不理（他开他的，你放你的）。");
            FollowHostLyricStyle = Config.Bind("联机", "跟随房主的歌词样式", true,
                "客户端用。开（默认）：接收房主的歌时，悬浮歌词的位置/高度/字号/倾斜/左右偏移/左右各一句/跟随生成/保留句数，连颜色和渐变都按房主那套来，两边看到的词一模一样。关：只跟着听歌，歌词外观仍用你自己的设置。");
            ClientSeek = Config.Bind("联机", "允许客户端控制进度", true,
                "开（默认）：客户端拖动进度条会请求房主一起跳（会发一条上行消息）。如果拖进度后出现掉线/被踢，把这里关掉 —— 关掉后只有客户端自己跳，房主那边不动。");
            FloatingProgress = Config.Bind("联机", "悬浮显示下发/接收进度", true,
                "开：房主下发和客户端接收时，进度像歌词一样悬在空中（正前方约 2 米）。关掉就不显示。");
            ListLoop = Config.Bind("播放", "列表循环", true,
                "开：一首放完自动播下一首，最后一首放完回到开头。关：放完就停。");

            ShowLyric = Config.Bind("界面", "显示悬浮歌词", true,
                "显示歌词。曲目目录里放同名 .lrc（或 .txt）才会显示。");
            LyricWorld = Config.Bind("歌词", "世界3D悬浮", true,
                "开：歌词挂在影院中心上方的世界坐标里，走过去会变大、转头会移出视野（真 3D 悬浮）。关：固定在屏幕下部（老式 2D 叠层）。");
            LyricHeight = Config.Bind("歌词", "悬浮高度（米）", 2.0f,
                "世界模式下歌词离地多高。0.3 ~ 12。默认 2.0（略高于头顶）；调低会贴着地面飘。");
            LyricForward = Config.Bind("歌词", "前方距离（米）", 3.0f,
                "世界模式下歌词挂在影院中心正前方多远。0 ~ 10。太远会很小，太近会糊脸。");
            LyricSpread = Config.Bind("歌词", "左右间距（米）", 3.2f,
                "左右各一句时，两句各自往两边偏多少米。0.5 ~ 10。");
            LyricTwoSides = Config.Bind("歌词", "左右各一句", false,
                "关（默认）：三行（上一句 / 当前句 / 下一句）堆在一个点上。开（仿 PEAK）：左边挂当前句、右边挂下一句，各钉一个世界坐标。");
            LyricFollowView = Config.Bind("歌词", "始终在眼前", false,
                "开：歌词悬在你视线前方，走到哪都看得见（但少了「钉在场景里」的视差）。关：歌词钉在影院中心前方，转身/走远就看不到了 —— 这才是真 3D。");
            LyricY = Config.Bind("歌词", "屏幕模式纵向位置", 0.80f,
                "关掉「世界3D悬浮」时才用：0.15 = 靠上，0.5 = 屏幕正中，1.0 = 贴底。");
            LyricSize = Config.Bind("歌词", "歌词字号", 26f,
                "当前句字号，14 ~ 40。上下句按 0.72 倍缩小；世界模式还会按距离再缩放。");
            LyricLoose = Config.Bind("歌词", "宽松匹配歌词", true,
                "同名 .lrc 找不到时，忽略「01. 」这类序号前缀再找一次；还找不到就用目录里唯一的那份 .lrc。");
            LyricTrail = Config.Bind("歌词", "跟随生成（走一路留一路）", false,
                "开：每句歌词出现时在你正前方生成一枚，之后钉死在原地不再动。你往哪走都在前面冒出新句子，旧句子留在世界各处 —— 走过两个句子中间时它们会朝你转过来。关：所有句子共用固定的左右两个锚点（PEAK 那种）。");
            // Stored as a float although it counts sentences (1 to 20, default 6), so readers get
            // a fractional value if the file holds one.
            LyricTrailCount = Config.Bind("歌词", "同时保留句数", 6f,
                "跟随生成模式下世界里最多留几句，多了就把最旧的收掉。1 ~ 20（1 = 只留当前一句）。");
            LyricTilt = Config.Bind("歌词", "倾斜感", 1.0f,
                "0 = 永远正对屏幕（像贴纸）；1 = 完全按方位角压缩+斜切，侧看会明显往里倾。0 ~ 1。");
            LyricOffsetX = Config.Bind("歌词", "左右偏移（米）", 0f,
                "整组歌词往左/往右挪。负 = 往左，正 = 往右，-8 ~ 8。世界模式按米算；屏幕模式按 1 米 ≈ 40 像素折算。跟随房主时用房主的偏移。");
            LyricBeat = Config.Bind("歌词", "跳动强度", 0.65f,
                "当前这句跟着音乐鼓点上下弹跳 + 轻微放大。0 = 完全不动（原来的样子）；1 = 跳得最厉害。");
            // Color entries are indexes 0 to 9, where 9 selects the matching custom R/G/B entries
            // below. Body color defaults to 0, sung color to 1, and the gradient end color to 3.
            LyricColor = Config.Bind("歌词", "歌词颜色", 0,
                "当前句「还没唱到」的字、以及上下两句的颜色。0=白 1=暖黄 2=金黄 3=冰蓝 4=樱粉 5=薄荷 6=橙 7=紫 8=红 9=自定义（用下面的 R/G/B）。面板里点色块直接切。");
            LyricSungColor = Config.Bind("歌词", "已唱（滚动）颜色", 1,
                "已经唱过去、正在滚动的那些字。编号同上面的「歌词颜色」。");
            LyricColorR = Config.Bind("歌词", "自定义正文 R", 1f, "「歌词颜色」选到「自定义」时才生效。0 ~ 1。");
            LyricColorG = Config.Bind("歌词", "自定义正文 G", 1f, "同上。0 ~ 1。");
            LyricColorB = Config.Bind("歌词", "自定义正文 B", 1f, "同上。0 ~ 1。");
            LyricSungR = Config.Bind("歌词", "自定义已唱 R", 1f, "「已唱颜色」选到「自定义」时才生效。0 ~ 1。");
            LyricSungG = Config.Bind("歌词", "自定义已唱 G", 0.85f, "同上。0 ~ 1。");
            LyricSungB = Config.Bind("歌词", "自定义已唱 B", 0.54f, "同上。0 ~ 1。");
            LyricGrad = Config.Bind("歌词", "渐变文字", false,
                "开：整句歌词从左到右渐变（「歌词颜色」→「渐变到颜色」）。已唱的字满亮度、未唱的字压暗，所以还能看出唱到哪。");
            LyricGradColor = Config.Bind("歌词", "渐变到颜色", 3,
                "渐变终点色。编号同「歌词颜色」：0=白 1=暖黄 2=金黄 3=冰蓝 4=樱粉 5=薄荷 6=橙 7=紫 8=红 9=自定义。");
            LyricGradR = Config.Bind("歌词", "自定义渐变 R", 0.5f, "「渐变到颜色」选到「自定义」时才生效。0 ~ 1。");
            LyricGradG = Config.Bind("歌词", "自定义渐变 G", 0.85f, "同上。0 ~ 1。");
            LyricGradB = Config.Bind("歌词", "自定义渐变 B", 1f, "同上。0 ~ 1。");

            // The source is 0 for local files or 1 for the external player bridge. Larger saved
            // values are reset further down in Load.
            LyricSource = Config.Bind("歌词来源", "来源", 0,
                "0 = 本地（插件自己放歌，读同名 .lrc）；1 = 网易云（连本机网易云播放器，歌词跟着它走）。面板上可以直接切。");
            NeteaseEnabled = Config.Bind("歌词来源", "网易云连接开关", true,
                "关掉就不再启动网易云桥接进程（换了别的来源想彻底停掉时用）。");
            // Default 9223. The external player has to be launched with this remote debugging port
            // before it can be reached.
            NeteasePort = Config.Bind("歌词来源", "网易云调试端口", 9223,
                "网易云必须带 --remote-debugging-port=这个端口 启动才能连。面板上有「重启网易云」按钮。");
            NeteaseAutoLaunch = Config.Bind("歌词来源", "自动重启网易云", true,
                "选网易云当歌词来源、但它的调试端口没开时，自动把网易云重启一遍（带上调试端口），省得手动去跑「启动网易云歌词连接.cmd」。关掉就只在面板里提示。");

            AutoFetchLyric = Config.Bind("歌词", "自动搜索歌词", true,
                "开：播一首没有 .lrc 的歌时，自动去酷狗按「歌名+歌手+时长」找最匹配的那份并写到歌旁边。面板里还有「立即补全缺失歌词」可以一次性把整个曲库补齐。");

            AtmosMix = Config.Bind("全景", "全景强度", 1.0f,
                "0 = 普通等距环绕（无顶置/超低/滤波）；1 = 完整 7.1.4 类杜比全景声。中间值可 A/B 对比。");
            HeightGain = Config.Bind("全景", "顶置声道音量", 1.0f,
                "4 个头顶声道的音量倍数 0 ~ 2。听不出「头顶」就调大一点。");
            LfeGain = Config.Bind("全景", "超低音音量", 1.0f,
                "LFE 超低声道的音量倍数 0 ~ 2。");
            MovingObjects = Config.Bind("全景", "动态飞行对象", false,
                "开：额外 2 个音源绕着中心缓慢飞行（Atmos 招牌的对象音频）。关：所有音源严格固定在生成位置。");

            // The hotkeys default to F9 for the panel, F10 for surround and F11 for the master
            // toggle.
            PanelKey = Config.Bind("界面", "面板热键", KeyCode.F9,
                "打开/关闭全景声设置面板。");
            SurroundKey = Config.Bind("界面", "环绕开关热键", KeyCode.F10,
                "F10：开/关全景声播放。");
            ToggleKey = Config.Bind("界面", "开关热键", KeyCode.F11,
                "F11：总开关（停止/恢复本插件播放）。");
            ShowHint = Config.Bind("界面", "屏幕提示", true,
                "切换状态时在左下角提示。");

            // A failure here is swallowed. Scan tries to create the folder again and logs a
            // warning if that also fails.
            try { System.IO.Directory.CreateDirectory(MusicDir); }
            catch { }
            // Fills RadioLibrary.Files. The resulting count is logged and checked at the end of
            // Load.
            RadioLibrary.Scan();

            RadioSync.ResetClips();
            RadioSync.InitSession();

            // A managed MonoBehaviour cannot be added in IL2CPP Unity until ClassInjector has
            // registered it, so this must come before the AddComponent call below.
            ClassInjector.RegisterTypeInIl2Cpp<RadioUI>();

            var go = new GameObject(Name);
            // Keeps the host object, and with it the RadioUI component, alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<RadioUI>();

            // The value is copied once before Install. Later edits to the Radius entry do not
            // reach RadioSync through this line.
            RadioSync.Radius = Radius.Value;
            RadioSync.Install();
            // 旧版来源：QQ 音乐（二级来源）已移除 → 回落成本地
            if (LyricSource != null && LyricSource.Value > 1)
            {
                // Only 0 and 1 are accepted as sources, and anything larger falls back to local.
                // Because SaveOnConfigSet is off, this change is written only by the Save further
                // down.
                LyricSource.Value = 0;
                Log.LogInfo("[歌词来源] 原来的 QQ 音乐来源已移除，回落成本地");
            }

            AtmosRig.SelfTestBeat();

            TexProbe.Create();
            // The null checks make the log show -1 or false when an entry is missing instead of
            // throwing.
            Log.LogInfo("[歌词来源] 配置值=" + (LyricSource != null ? LyricSource.Value : -1) +
                        " 网易云开=" + (NeteaseEnabled != null && NeteaseEnabled.Value));

            // This single write persists every Bind above and the source fallback. Errors are
            // ignored so loading still completes.
            try { Config.Save(); }
            catch { }

            // 启动标记（日志首行就能判断这次跑的是哪一版 dll）
            SyncTrace.Only("======== 启动 BigWalkRadioMusic 2.1.6 ========");
            Log.LogInfo($"{Name} 2.1.6 已加载。音乐目录={MusicDir} 曲目={RadioLibrary.Files.Count}" +
                        $" | 面板={PanelKey.Value} 开关={ToggleKey.Value} | 全景强度={AtmosMix.Value}");
            // With an empty library, the warning points to the folder path and the rescan button.
            if (RadioLibrary.Files.Count == 0)
            {
                Log.LogWarning($"音乐目录是空的：{MusicDir}（把 mp3/ogg/wav 放进去，F9 面板里点「重新扫描」）");
            }
        }

        /// <summary>
        /// Needed because SaveOnConfigSet stays false: changes made through ConfigEntry.Value after
        /// Load reach disk only when something calls this. It does nothing before Load sets
        /// Instance, and exceptions are swallowed.
        /// </summary>
        internal static void SaveConfig()
        {
            try { Instance?.Config.Save(); }
            catch { }
        }

        /// <summary>
        /// Adds a fixed tag to the message. Logging failures are swallowed, and the call is a no-op
        /// before Load assigns SLog. Warn works the same way at warning level.
        /// </summary>
        internal static void Info(string s)
        {
            try { SLog?.LogInfo("[全景声] " + s); } catch { }
        }

        internal static void Warn(string s)
        {
            try { SLog?.LogWarning("[全景声] " + s); } catch { }
        }
    }
}
