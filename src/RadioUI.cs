/*
 * Draws the in-game control panel for the surround music player and handles its hotkeys. Update
 * runs RadioSync.Tick every frame, reacts to three configurable keys (playback on/off, surround
 * on/off, panel open/close) and keeps the cursor freed while the panel is open. OnGUI always draws
 * the lyric, progress and texture overlays first, then either the panel or a short hint line.
 * DrawPanel temporarily enlarges the shared GUI.skin styles and restores them in a finally block.
 * It draws a glass frame and lays out Body inside a scroll view. In Body, checkboxes and sliders
 * write straight to Plugin config entries and call into RadioSync, Lyrics, LyricsFetcher and
 * NeteaseLink.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;


namespace BigWalkRadioMusic
{
    /// <summary>
    /// Unity calls Update once per frame and OnGUI once or more per frame, once for each GUI event.
    /// Both wrap their whole body in try/catch, so an exception from any helper is logged or
    /// swallowed instead of escaping the Unity callback.
    /// </summary>
    internal sealed class RadioUI : MonoBehaviour
    {

        // —— 浅蓝面板主题（冰蓝/天空蓝，液态玻璃，参考银幕界面的玻璃蓝面板） ——
        private static readonly Color PanelBg   = new Color(0.070f, 0.125f, 0.255f, 0.970f);   // 深海蓝半透明
        /// <summary>
        /// The edge colour fills the full panel rect and the background is drawn 1.5 px inset on
        /// top of it, so this colour only shows as a thin rim.
        /// </summary>
        private static readonly Color PanelEdge = new Color(0.560f, 0.790f, 1.000f, 0.700f);   // 冰蓝描边
        /// <summary>
        /// These are applied through GUI.contentColor and GUI.backgroundColor, which tint the
        /// existing skin rather than replace its textures.
        /// </summary>
        internal static readonly Color TextCol   = new Color(0.855f, 0.914f, 1.000f);            // 淡蓝白文字
        internal static readonly Color BtnBlue   = new Color(0.600f, 0.790f, 0.980f);            // 按钮浅蓝
        /// <summary>
        /// The outer rim uses this radius; the inset glass body uses PanelRad - 2 = 20, so the
        /// inner corner follows the 1.5 px inset.
        /// </summary>
        private const int PanelRad  = 22;    // 面板圆角
        /// <summary>
        /// Applied to the label, button, toggle and textField skin styles only while DrawPanel
        /// runs, then put back.
        /// </summary>
        private const int PanelFont = 15;    // 面板字号（大一圈）

        /// <summary>
        /// Screen-space rect. On the first draw after each open, each side is capped to the screen
        /// size minus 24 and the panel is centred. For example, on a 1280x720 screen the height
        /// becomes 696, x = (1280-760)/2 = 260 and y = max(8, 12) = 12.
        /// </summary>
        private Rect _rect = new Rect(0, 0, 760, 800);   // 面板初始尺寸，打开时按屏幕收缩并居中，可拖动
        /// <summary>
        /// Chooses panel versus hint in OnGUI, and holding versus releasing the cursor in Update.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Cleared on every open, so the next DrawPanel recentres the panel before drawing it.
        /// </summary>
        private bool _placed;
        /// <summary>
        /// The scroll offset lives on the instance, so it survives closing and reopening the panel.
        /// </summary>
        private Vector2 _scroll;
        private string _hint = "";
        /// <summary>
        /// Unscaled time, so a paused or slowed game does not stretch the 4-second hint window in
        /// DrawHint.
        /// </summary>
        private float _hintAt;

        /// <summary>
        /// While true, the progress slider shows _dragPos instead of the live position, and the
        /// seek is sent only on release. ClosePanel clears it, which discards a drag that is still
        /// in progress.
        /// </summary>
        private bool _dragging;
        private float _dragPos;
        /// <summary>
        /// Marks that _prevLock and _prevVisible hold the cursor state from before the panel
        /// opened. They are captured only once per open so the per-frame HoldCursor calls do not
        /// overwrite them with the panel's own unlocked state.
        /// </summary>
        private bool _cursorHeld;
        private CursorLockMode _prevLock;
        private bool _prevVisible;


        /// <summary>
        /// Created lazily from GUI.skin.label inside DrawPanel, since the GUI skin can only be read
        /// from within OnGUI.
        /// </summary>
        private static GUIStyle _titleStyle;   // 标题行复用（每帧 new 会造成 GC 抖动）
        private void Update()
        {
            try
            {
            // Ticks every frame whether or not the panel is open, and before the hotkeys are read.
            RadioSync.Tick();

            // KeyCode.None disables a hotkey. GetKeyDown fires only on the frame the key goes
            // down, so holding the key does not toggle repeatedly.
            if (Plugin.ToggleKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.ToggleKey.Value))
            {
                RadioSync.SetEnabled(!RadioSync.IsEnabled);
                // Reads IsEnabled after SetEnabled, so the hint reports the new state.
                Flash(RadioSync.IsEnabled ? I18n.T("已启用（全景声）", "Enabled (Atmos)")
                                          : I18n.T("已关闭（停止播放）", "Disabled (stopped)"));
            }
            // F10：开/关全景声播放（开着时就把音源挪到你脚下）
            if (Plugin.SurroundKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.SurroundKey.Value))
            {
                RadioSync.ToggleSurround();
                // Same pattern as above: the message is chosen from SurroundOn after the toggle
                // has run.
                Flash(RadioSync.SurroundOn ? I18n.T("全景声：开", "Atmos: ON") : I18n.T("全景声：关", "Atmos: OFF"));
            }
            // F9 开关面板
            if (Plugin.PanelKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.PanelKey.Value))
            {
                // Closing goes through ClosePanel so the cursor is restored and config saved.
                // Opening only sets flags; the cursor is taken a few lines below.
                if (_open) ClosePanel();
                else
                {
                    // Resetting _placed makes DrawPanel recompute size and centre on the next
                    // OnGUI.
                    _open = true; _placed = false;   // 每次打开都回到屏幕正中
                }
            }

            // Runs every frame rather than once, because the game re-locks the cursor each frame.
            // ReleaseCursor returns at once unless a hold is active.
            if (_open) HoldCursor();      // 面板打开时全程是「弹出鼠标」状态，直接点按钮
            else ReleaseCursor();         // 没开就还原
            }
            catch (Exception e)
            {
                // GetBaseException unwraps nested exceptions so the log shows the innermost
                // message.
                Plugin.Warn(I18n.T("Update 异常：", "Update error: ") + e.GetBaseException().Message);
            }
        }

        private void OnGUI()
        {
            try
            {
                // The overlays are drawn before the panel, so they keep showing while the panel is
                // open and the panel paints over them.
                LyricOverlay.Draw();     // 悬浮歌词（自己管开关，且音频空闲时也绘制）
                ProgressHud.Draw();      // 下发/接收进度：浮在空中，和歌词同款
                TexProbe.DrawOnce();     // 测试用贴图：和按钮一样直接在屏幕上画，不进任何面板
                // The panel and the hint are mutually exclusive: the hint only appears while the
                // panel is closed.
                if (_open) DrawPanel();
                else DrawHint();
            }
            catch { /* 绘制层别让整个插件挂掉 */ }
        }

        // —— 光标管理 ——
        // 面板打开时把光标摆到「弹出/正常」状态，关闭时还原原来的状态（游戏如果原本锁着光标就再锁回去）。

        private void ClosePanel()
        {
            // Shared by the hotkey, the × button and the Close button. The order is: cancel any
            // progress drag, give the cursor back, then persist every slider and checkbox change
            // made while the panel was open.
            _open = false;
            _dragging = false;
            ReleaseCursor();
            Plugin.SaveConfig();
        }

        /// <summary>
        /// Called every frame while open. The first call after a release snapshots the game's
        /// cursor state, and later calls only undo whatever the game re-applied.
        /// </summary>
        private void HoldCursor()
        {
            try
            {
                if (!_cursorHeld)
                {
                    _prevLock = Cursor.lockState;
                    _prevVisible = Cursor.visible;
                    _cursorHeld = true;
                }
                // 游戏会每帧把光标锁回画面中央，
                // 所以要在这里不断改回去，而不是只改一次。
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                // Each property is assigned only when it differs, so an already-free cursor is
                // left untouched.
                if (!Cursor.visible) Cursor.visible = true;
            }
            catch { }
        }

        /// <summary>
        /// Any failure while clearing the receive cache is ignored, so quitting is not interrupted.
        /// </summary>
        private void OnApplicationQuit()
        {
            try { RadioSync.ClearSessionCache(); } catch { }// 游戏退出就删掉接收缓存
        }

        /// <summary>
        /// Update calls this every frame while the panel is closed. The early return keeps it from
        /// overriding cursor state the game sets on its own.
        /// </summary>
        private void ReleaseCursor()
        {
            if (!_cursorHeld) return;
            // The flag is cleared before restoring, so even if the assignments throw, the next
            // HoldCursor takes a fresh snapshot.
            _cursorHeld = false;
            try
            {
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
            }
            catch { }
        }

        /// <summary>
        /// Also logs the message through Plugin.Info, so hotkey feedback reaches the log even when
        /// the on-screen hint is turned off.
        /// </summary>
        private void Flash(string s)
        {
            _hint = s;
            _hintAt = Time.unscaledTime;
            Plugin.Info(s);
        }

        private void DrawHint()
        {
            // A missing ShowHint entry is treated the same as the option being off.
            if (Plugin.ShowHint == null || !Plugin.ShowHint.Value) return;
            // Shows the hint for 4 seconds of unscaled time; for example, a hint set at t=10 is
            // drawn until t=14.
            if (string.IsNullOrEmpty(_hint) || Time.unscaledTime - _hintAt > 4f) return;
            // Anchored 122 px above the bottom edge, so it follows the screen height.
            GUI.Label(new Rect(18, Screen.height - 122, 760, 24), I18n.T("[全景声] ", "[Atmos] ") + _hint);
        }

        // 圆角玻璃：底投影 → 边 → 玻璃 → 内顶高光/分隔光/底影
        private static void DrawGlass(Rect r)
        {
            // Two translucent black shapes, offset downward and slightly right, are painted first
            // so the rim and body cover all but their lower edge, leaving a soft drop shadow.
            TexProbe.Round(new Rect(r.x + 2, r.y + 7, r.width, r.height), new Color(0, 0, 0, 0.30f), 25);
            TexProbe.Round(new Rect(r.x + 1, r.y + 3, r.width, r.height), new Color(0, 0, 0, 0.20f), 23);

            // The body rect is inset 1.5 px on every side, leaving that width of the edge colour
            // visible as the rim.
            Rect g = new Rect(r.x + 1.5f, r.y + 1.5f, r.width - 3, r.height - 3);
            TexProbe.Round(r, PanelEdge, PanelRad);                      // 边
            TexProbe.Round(g, PanelBg, PanelRad - 2);                    // 玻璃主体
            // 内容区玻璃感
            float cardTop = Mathf.Min(g.height * 0.42f, 260f);
            // The highlight band's height is min(42% of body height, 260). A 696-tall body gives
            // 292.3, which is capped to 260; a 400-tall body gives 168.
            TexProbe.Fill(new Rect(g.x + 12, g.y + 2, g.width - 24, cardTop), new Color(0.78f, 0.90f, 1f, 0.055f)); // 冰蓝面
            TexProbe.Fill(new Rect(g.x + 12, g.y + 2, g.width - 24, 30), new Color(0.86f, 0.95f, 1f, 0.05f));
            // A 62 px darkening band ending 2 px above the body's bottom edge.
            TexProbe.Fill(new Rect(g.x + 12, g.yMax - 64, g.width - 24, 62), new Color(0, 0, 0, 0.15f));  // 底压暗
            TexProbe.Fill(new Rect(g.x + 18, g.y + 1, g.width - 36, 1), new Color(1, 1, 1, 0.18f));        // 顶内高光
            // A one-pixel line at body y+36, just under the title label, which spans rect y+6 to
            // y+32.
            TexProbe.Fill(new Rect(g.x + 14, g.y + 36, g.width - 28, 1), new Color(1, 1, 1, 0.09f));       // 标题下分隔光
        }

        // —— 统一着色的小组件：按钮浅蓝底色、文字淡蓝白，画完还原原来的颜色
        private static bool Btn(string s)
        {
            // Each Btn overload saves the background tint, draws with BtnBlue and restores it, so
            // the tint does not leak into later controls.
            var oldBg = GUI.backgroundColor;
            GUI.backgroundColor = BtnBlue;
            bool r = GUILayout.Button(s);
            GUI.backgroundColor = oldBg;
            return r;
        }
        private static bool Btn(string s, GUILayoutOption opt)
        {
            var oldBg = GUI.backgroundColor;
            GUI.backgroundColor = BtnBlue;
            bool r = GUILayout.Button(s, opt);
            GUI.backgroundColor = oldBg;
            return r;
        }
        private static bool Btn(Rect r, string s)
        {
            var oldBg = GUI.backgroundColor;
            GUI.backgroundColor = BtnBlue;
            bool b = GUI.Button(r, s);
            GUI.backgroundColor = oldBg;
            return b;
        }
        /// <summary>
        /// The Lbl and Chk helpers do the same with contentColor, which tints the text.
        /// </summary>
        private static void Lbl(string s)
        {
            var old = GUI.contentColor;
            GUI.contentColor = TextCol;
            GUILayout.Label(s);
            GUI.contentColor = old;
        }
        private static void Lbl(string s, GUILayoutOption opt)
        {
            var old = GUI.contentColor;
            GUI.contentColor = TextCol;
            GUILayout.Label(s, opt);
            GUI.contentColor = old;
        }
        /// <summary>
        /// Returns the toggle's new value. Callers compare it with the value they passed in to
        /// detect a click, then write config or call the matching action.
        /// </summary>
        private static bool Chk(bool v, string label)
        {
            var old = GUI.contentColor;
            GUI.contentColor = TextCol;
            bool r = GUILayout.Toggle(v, label);
            GUI.contentColor = old;
            return r;
        }

        private void DrawPanel()
        {
            GUI.depth = 0;   // 游戏自己有好多小窗口，depth 小的会盖在上面；把面板提到最上层
            // Runs once per open, and cannot make the panel smaller than the screen minus 24 px or
            // place it closer than 8 px to the top-left edge.
            if (!_placed)
            {
                _rect.width = Mathf.Min(_rect.width, Screen.width - 24f);
                _rect.height = Mathf.Min(_rect.height, Screen.height - 24f);
                _rect.x = Mathf.Max(8f, (Screen.width - _rect.width) / 2f);
                _rect.y = Mathf.Max(8f, (Screen.height - _rect.height) / 2f);
                _placed = true;
            }

            // The content colour is restored in finally together with the skin values.
            var savedContentColor = GUI.contentColor;
            // 临时加大字号（GUI.skin 是游戏全程共用的对象，必须还原）
            var lblStyle = GUI.skin.label;   var btnStyle = GUI.skin.button;
            var tgStyle = GUI.skin.toggle;   var txtStyle = GUI.skin.textField;
            var hsStyle = GUI.skin.horizontalSlider;  var thStyle = GUI.skin.horizontalSliderThumb;
            // The original skin values are recorded before any change, and each null style is
            // skipped. The 0 defaults are never written back, because restoring also checks for
            // null.
            int oldLblSize = lblStyle != null ? lblStyle.fontSize : 0;
            int oldBtnSize = btnStyle != null ? btnStyle.fontSize : 0;
            int oldTgSize = tgStyle != null ? tgStyle.fontSize : 0;
            int oldTxtSize = txtStyle != null ? txtStyle.fontSize : 0;
            bool oldWrap = lblStyle != null && lblStyle.wordWrap;
            float oldHsH = hsStyle != null ? hsStyle.fixedHeight : 0f;
            float oldThH = thStyle != null ? thStyle.fixedHeight : 0f;
            float oldThW = thStyle != null ? thStyle.fixedWidth : 0f;
            var oldVs = GUI.skin.verticalScrollbar; float oldVsW = oldVs != null ? oldVs.fixedWidth : 0f;
            // try/finally guarantees the shared skin is restored, including on the early return
            // after the × button and when Body throws.
            try
            {
                if (lblStyle != null) { lblStyle.fontSize = PanelFont; lblStyle.wordWrap = true; }
                if (btnStyle != null) btnStyle.fontSize = PanelFont;
                if (tgStyle != null) tgStyle.fontSize = PanelFont;
                if (txtStyle != null) txtStyle.fontSize = PanelFont;
                if (hsStyle != null) hsStyle.fixedHeight = 18f;       // 进度条本体变细
                if (thStyle != null) { thStyle.fixedHeight = 26f; thStyle.fixedWidth = 22f; }   // 标杆变小
                if (oldVs != null) oldVs.fixedWidth = 18f;            // 滑动条变细

                // When TexProbe is not usable, the panel falls back to a plain GUI.Box that uses
                // the title as its box text.
                if (TexProbe.Usable)
                {
                    DrawGlass(_rect);
                    if (_titleStyle == null)
                    {
                        _titleStyle = new GUIStyle(GUI.skin.label);
                        _titleStyle.fontSize = 18; _titleStyle.richText = true;
                        _titleStyle.alignment = TextAnchor.MiddleLeft;
                    }
                    GUI.contentColor = TextCol;
                    // The title is 76 px narrower than the panel, so it stops before the close
                    // button at xMax-44.
                    GUI.Label(new Rect(_rect.x + 16, _rect.y + 6, _rect.width - 76, 26),
                              I18n.T("杜比全景声 · 7.1.4 影院", "Dolby Atmos - 7.1.4 Theater"), _titleStyle);
                    GUI.contentColor = savedContentColor;
                }
                else GUI.Box(_rect, I18n.T("杜比全景声 · 7.1.4 影院", "Dolby Atmos - 7.1.4 Theater"));
                // On click the panel closes and the method returns before BeginArea, so no layout
                // runs this frame; finally still restores the skin.
                if (Btn(new Rect(_rect.xMax - 44f, _rect.y + 8f, 34f, 26f), "×"))
                {
                    ClosePanel();
                    return;
                }

                // GUILayout positions inside this area are relative to its origin, not to the
                // screen.
                GUILayout.BeginArea(new Rect(_rect.x + 16f, _rect.y + 45f, _rect.width - 32f, _rect.height - 58f));
                // 标题栏（35px）下面才是内容；往右留 16、往下留 45、底下留 13
                // —— 滚动条样式取皮肤自带的，皮肤里没有就用 GUIStyle.none；滚动视图背景用 GUIStyle.none 清掉。
                if (_hbar == null) _hbar = GUI.skin.horizontalScrollbar ?? GUIStyle.none;
                // Cached in statics on the first draw. If the skin has no scrollbar style,
                // GUIStyle.none is used instead.
                if (_vbar == null) _vbar = GUI.skin.verticalScrollbar ?? GUIStyle.none;
                // Neither scrollbar is forced to show; the last style argument removes the scroll
                // view's background.
                _scroll = GUILayout.BeginScrollView(_scroll, false, false, _hbar, _vbar, GUIStyle.none);
                Body();
                GUILayout.EndScrollView();
                GUILayout.EndArea();

                // 标题栏拖拽移动面板：放在 GUILayout.EndArea 之后，
                // 这样拖拽坐标直接用的是「屏幕坐标」（_rect 本身就是屏幕坐标）。
                // 放在区域里面的话，光标位置要再减一次区域原点偏移。
                Event e = Event.current;
                // Only drag events are handled. The grab strip is the top 28 px of the panel,
                // minus the right 40 px where the × sits.
                if (e != null && e.type == EventType.MouseDrag)
                {
                    Rect drag = new Rect(_rect.x, _rect.y, _rect.width - 40f, 28f);
                    if (drag.Contains(e.mousePosition))
                    {
                        // The mouse delta is applied directly; moving the mouse 5 px right moves
                        // the panel 5 px right. e.Use() then consumes the event so no other
                        // control handles the same drag.
                        _rect.x += e.delta.x;
                        _rect.y += e.delta.y;
                        e.Use();
                    }
                }
            }
            finally
            {
                // Puts back every value captured before the try, in the same null-checked way it
                // was changed.
                GUI.contentColor = savedContentColor;
                if (lblStyle != null) { lblStyle.fontSize = oldLblSize; lblStyle.wordWrap = oldWrap; }
                if (btnStyle != null) btnStyle.fontSize = oldBtnSize;
                if (tgStyle != null) tgStyle.fontSize = oldTgSize;
                if (txtStyle != null) txtStyle.fontSize = oldTxtSize;
                if (hsStyle != null) hsStyle.fixedHeight = oldHsH;
                if (thStyle != null) { thStyle.fixedHeight = oldThH; thStyle.fixedWidth = oldThW; }
                if (oldVs != null) oldVs.fixedWidth = oldVsW;
            }
        }

        // ---- 滚动条样式与颜色预览样式（首次绘制时创建，之后复用）----
        private static GUIStyle _hbar;
        private static GUIStyle _vbar;
        /// <summary>
        /// Created on the first preview draw and reused by every later one.
        /// </summary>
        private static GUIStyle _prevStyle;

        /// 颜色预览：按当前颜色真值渲染一行示例（滑动即实时更新）
        private static void PreviewColors()
        {
            // The sample text depends on the current language, so the split point changes when the
            // language is switched.
            string ex = I18n.T("示例歌词 Sample Lyric", "Sample Lyric");
            if (_prevStyle == null)
            {
                _prevStyle = new GUIStyle(GUI.skin.label);
                _prevStyle.fontSize = 22;
                _prevStyle.richText = true;
                _prevStyle.alignment = TextAnchor.MiddleLeft;
                _prevStyle.padding = new RectOffset(4, 4, 2, 2);
            }
            // Splits the sample at 45% of its length. The English "Sample Lyric" has 12
            // characters, so 5.4 rounds to 5 and "Sampl" takes the sung colour. The clamp keeps
            // the split a valid Substring bound.
            int split = Mathf.Clamp(Mathf.RoundToInt(0.45f * ex.Length), 0, ex.Length);
            // 前半截用滚动（已唱）色、后半截用正文色；渐变模式交给 GradBody
            string html;
            // Without a gradient, the sample is wrapped in two rich-text color tags built from the
            // hex strings. With a gradient, GradBody builds the whole markup.
            if (!LyricColors.Grad)
                html = "<color=" + LyricColors.SungHex + ">" + ex.Substring(0, split) + "</color>" +
                       "<color=" + LyricColors.MainHex + ">" + ex.Substring(split) + "</color>";
            else html = LyricColors.GradBody(ex, split);
            var old = GUI.contentColor;
            // contentColor multiplies with the text colour, so it is set to white to show the
            // rich-text colours unaltered.
            GUI.contentColor = Color.white;   // 预览样例自带颜色（HTML/渐变），容器不染色
            try
            {
                Lbl(I18n.T("预览：", "Preview: "), GUILayout.Width(150f));
                GUILayout.Label(html, _prevStyle, GUILayout.Height(34f));
            }
            catch { }   // 预览异常不影响面板
            finally { GUI.contentColor = old; }
        }

        private void Body()
        {
            // The track count is read once at the top and used for the empty-folder message, the
            // play-all button and the track loop.
            int total = RadioLibrary.Files.Count;
            // A snapshot of the current state, used to show the checkbox; a difference from Chk's
            // return value means the user clicked it.
            bool syncOn = RadioSync.IsEnabled;

            Lbl(I18n.T("状态：", "Status: ") + (syncOn ? I18n.T("已启用", "Enabled") : I18n.T("已关闭", "Disabled"))
                + I18n.T("　播放：", "　Playback: ") + (RadioSync.SurroundOn ? I18n.T("开（7.1.4 / ", "ON (7.1.4 / ") + AtmosRig.ChannelCount + I18n.T(" 声道）", " channels)") : I18n.T("关", "OFF")) + "　" + RadioSync.Status);
            // The spatializer line appears only once AtmosRig reports ready.
            if (AtmosRig.Ready)
                Lbl(I18n.T("空间化插件：", "Spatializer: ") + AtmosRig.Spatializer + I18n.T("（无 HRTF 时头顶感由滤波+混响合成）", "(no HRTF: overhead simulated by filter+reverb)"));
            Lbl(I18n.T("音乐目录：", "Music folder: ") + Plugin.MusicDir + "（" + total + I18n.T(" 首）", " tracks)"));

            bool syncToggle = Chk(syncOn, I18n.T(" 启用（F11 也可以切）", " Enable (F11 also toggles)"));
            // The checkbox here mirrors the toggle hotkey in Update; both call SetEnabled.
            if (syncToggle != syncOn) RadioSync.SetEnabled(syncToggle);
            ProgressBar();

            GUILayout.Space(6);
            Lbl(I18n.T("—— 全景声（音源位置可切） ——", "—— Atmos (source position switchable) ——"));
            // ToggleSurround runs only when the checkbox result differs from the current state,
            // that is, on a click.
            if (Chk(RadioSync.SurroundOn, I18n.T(" 播放全景声（F10 也可以切）", " Play Atmos (F10 also toggles)")) != RadioSync.SurroundOn)
                RadioSync.ToggleSurround();
            bool newFollow = Chk(Plugin.FollowPlayer.Value, I18n.T(" 音源跟随玩家（关 = 音箱钉在原地）", " Source follows player (OFF = speakers fixed)"));
            if (newFollow != Plugin.FollowPlayer.Value)
            {
                Plugin.FollowPlayer.Value = newFollow;
                Flash(newFollow ? I18n.T("音源跟随：声音始终围着你", "Follow: sound always around you") : I18n.T("音源固定：音箱留在原地，走远会变小", "Fixed: speakers stay put, fade with distance"));
            }
            // The slider writes Plugin.Radius, and the next line copies it into RadioSync on every
            // Body call so the running playback uses it.
            UiHelpers.Slider(I18n.T("影院半径（米）", "Theater radius (m)"), Plugin.Radius, 1f, 15f, "0.0");
            RadioSync.Radius = Plugin.Radius.Value;
            if (Btn(I18n.T("把影院中心设为我当前位置", "Set theater center to my position")))
            {
                RadioSync.SetCenterHere();
                Flash(I18n.T("影院中心已设在你脚下", "Theater center set at your feet"));
            }

            GUILayout.Space(6);
            Lbl(I18n.T("—— 杜比全景调音 ——", "—— Dolby Atmos tuning ——"));
            UiHelpers.Slider(I18n.T("全景强度 0=普通环绕 / 1=完整 7.1.4", "Atmos mix 0=stereo surround / 1=full 7.1.4"), Plugin.AtmosMix, 0f, 1f, "0.00");
            UiHelpers.Slider(I18n.T("顶置（头顶）声道音量", "Height (overhead) channel volume"), Plugin.HeightGain, 0f, 2f, "0.00");
            UiHelpers.Slider(I18n.T("超低音 LFE 音量", "Subwoofer LFE volume"), Plugin.LfeGain, 0f, 2f, "0.00");
            bool newMoving = Chk(Plugin.MovingObjects.Value, I18n.T(" 动态飞行对象（声音绕着你转）", " Moving objects (sound orbits you)"));
            // The checkbox writes straight to the config entry; it is persisted only when the
            // panel is closed or another option calls SaveConfig.
            if (newMoving != Plugin.MovingObjects.Value) Plugin.MovingObjects.Value = newMoving;
            GUILayout.Space(4);
            UiHelpers.Slider(I18n.T("总音量增益", "Master volume gain"), Plugin.Gain, 0.1f, 2f, "0.00");
            bool newForce = Chk(Plugin.Force2D.Value, I18n.T(" 强制 2D（听不到声音时用来排查）", " Force 2D (for troubleshooting no sound)"));
            if (newForce != Plugin.Force2D.Value) Plugin.Force2D.Value = newForce;

            GUILayout.Space(6);
            // StopAll is called directly, without changing the enabled or surround flags.
            if (Btn(I18n.T("■ 停止播放", "■ Stop"))) RadioSync.StopAll();

            if (Btn(I18n.T("重新扫描音乐目录 / 歌词", "Rescan music folder / lyrics")))
            {
                // Rescanning first rebuilds the file list and drops cached clips. It then clears
                // lyrics and reloads them only if something is playing, and reports the new count
                // rather than the count read at the top.
                RadioLibrary.Scan();
                RadioSync.ResetClips();
                string cur = RadioSync.CurrentPath;
                Lyrics.Clear();
                if (!string.IsNullOrEmpty(cur)) Lyrics.Load(cur);
                Flash(I18n.T("已重新扫描：", "Rescanned: ") + RadioLibrary.Files.Count + I18n.T(" 首", " tracks"));
            }

            GUILayout.Space(8);
            Lbl(I18n.T("—— 点一首歌播放 ——", "—— Click a track to play ——"));

            bool newLoop = Chk(Plugin.ListLoop.Value, I18n.T(" 列表循环（放完自动下一首，最后一首回到开头）", " Loop playlist (auto next, wrap to start)"));
            if (newLoop != Plugin.ListLoop.Value) Plugin.ListLoop.Value = newLoop;
            // Asked on each draw, so the buttons change as soon as this machine starts or stops
            // hosting.
            bool isHost = NetworkServerActive();
            bool local = Plugin.LocalOnly.Value;
            // Starts from index 0. It syncs to peers only when hosting and not local-only;
            // otherwise it plays on this machine only.
            if (total > 0 && Btn(I18n.T("▶ 从第 1 首开始列表循环", "▶ Play playlist from track 1")))
            {
                if (isHost && !local) RadioSync.HostPlay(0);
                else RadioSync.LocalPlay(0);
            }
            bool newLocal = Chk(Plugin.LocalOnly.Value, I18n.T(" 仅本地播放（只有你听得见，不占上行带宽）", " Local only (only you hear, no upload)"));
            if (newLocal != Plugin.LocalOnly.Value) Plugin.LocalOnly.Value = newLocal;
            // Refreshed after the checkbox so the track buttons below use the new setting in the
            // same draw. The play-all button above still used the previous value.
            local = newLocal;
            // Only non-hosts can choose whether to follow the host's playback.
            if (!isHost)
            {
                bool newRecv = Chk(Plugin.RecvHost.Value, I18n.T(" 接收房主的歌（关 = 只本地播放，房主的歌/进度/歌词样式都不理）", " Receive host's music (OFF = local only, ignore host)"));
                if (newRecv != Plugin.RecvHost.Value)
                {
                    Plugin.RecvHost.Value = newRecv;
                    Plugin.SaveConfig();
                    // Turning reception off stops playback only if the current session came from
                    // the host; local playback keeps going.
                    if (!newRecv)
                    {
                        // 关掉就停掉现在正在收的接收会话
                        if (RadioSync.ReceivingHost) RadioSync.StopAll();
                        Flash(I18n.T("只本地播放：房主开播不会打断你", "Local only: host playback won't interrupt you"));
                    }
                    else Flash(I18n.T("接收房主：房主一开播就接管你的播放", "Receive host: host takes over when playing"));
                }
                if (newRecv)
                    Lbl(I18n.T("正在接收房主：你点歌只在本机出声；房主一开播就被接管，歌词摆放和进度都跟房主一致。", "Receiving host: your picks play locally only; host playback takes over, lyrics/progress follow host."));
                else Lbl(I18n.T("只本地播放：房主放他的、你放你的，互不干扰。", "Local only: host plays theirs, you play yours, no interference."));
            }
            else if (local) Lbl(I18n.T("当前「仅本地」：你点歌队友听不到。取消勾选才会同步给队友。", "Currently Local only: teammates can't hear your picks. Uncheck to sync."));
            else Lbl(I18n.T("点了会分块同步给所有装了本插件的队友（他们不需要有音乐文件）。", "Syncs in chunks to all teammates with this mod (they need no music files)."));
            // A host sees peer status, plus send status when it is non-empty. Non-hosts get the
            // seek-permission checkbox instead.
            if (isHost) { Lbl("　" + RadioSync.PeerStatus); string ss = RadioSync.SendStatus; if (!string.IsNullOrEmpty(ss)) Lbl("　" + ss); }
            else
            {
                // 进度调节：打开之后你拖动进度条，就会发消息去请房主一起跳过去；被踢就把这个关了。
                bool newSeek = Chk(Plugin.ClientSeek.Value, I18n.T(" 允许控制进度（拖动会请房主一起跳；被踢就关掉）", " Allow seek (asks host to jump; disable if kicked)"));
                // Saved at once, unlike most checkboxes, which wait for ClosePanel.
                if (newSeek != Plugin.ClientSeek.Value) { Plugin.ClientSeek.Value = newSeek; Plugin.SaveConfig(); }
            }

            bool newFloating = Chk(Plugin.FloatingProgress.Value, I18n.T(" 悬浮显示下发/接收进度（像歌词一样在空中）", " Floating transfer progress (in air like lyrics)"));
            if (newFloating != Plugin.FloatingProgress.Value) { Plugin.FloatingProgress.Value = newFloating; Plugin.SaveConfig(); }

            if (total == 0) Lbl(I18n.T("目录里还没有歌。把 mp3/ogg/wav 放进去，再点「重新扫描」。", "No tracks yet. Put mp3/ogg/wav in the folder, then click Rescan."));
            else
            {
                for (int i = 0; i < total; i++)
                {
                    // The labels are 1-based. A synced host shows "3. name"; otherwise the label
                    // is "(local) 3. name", and the click goes to LocalPlay.
                    if (Btn((isHost && !local ? (i + 1) + ". " : I18n.T("(本地) ", "(local) ") + (i + 1) + ". ") + RadioLibrary.Name(i)))
                    {
                        if (isHost && !local) RadioSync.HostPlay(i);
                        else RadioSync.LocalPlay(i);
                    }
                }
            }
            // 接收端进度条：传输期间显示已收 xx% (a/b KB)
            if (RadioSync.RecvTotal > 0)
            {
                // Percent is computed in float and clamped. For example, 300000 of 1200000 bytes
                // gives 25.
                int p = Mathf.Clamp(Mathf.RoundToInt(RadioSync.RecvBytes * 100f / RadioSync.RecvTotal), 0, 100);
                Lbl(I18n.T("传输进度：", "Transfer: ") + p + "%（" + (RadioSync.RecvBytes / 1024) + "/" + (RadioSync.RecvTotal / 1024) + " KB）");
            }
            if (!string.IsNullOrEmpty(RadioSync.NowPlaying))
                Lbl(I18n.T("正在播放：", "Now playing: ") + RadioSync.NowPlaying + (RadioSync.PlayIndex >= 0 ? "（" + (RadioSync.PlayIndex + 1) + "/" + RadioSync.PlayCount + "）" : ""));

            // —— 悬浮歌词 ——
            GUILayout.Space(6);
            Lbl(I18n.T("—— 悬浮歌词 ——", "—— Floating lyrics ——"));
            // Hosts skip this block, since the host's own style is the one sent to clients.
            if (!NetworkServerActive())   // 自己是房主就不需要跟着别人走
            {
                bool newStyle = Chk(Plugin.FollowHostLyricStyle.Value, I18n.T(" 同步房主的歌词样式（位置/高度/字号/倾斜/左右各一句）", " Follow host lyric style (pos/height/size/tilt/two sides)"));
                if (newStyle != Plugin.FollowHostLyricStyle.Value)
                {
                    Plugin.FollowHostLyricStyle.Value = newStyle;
                    Plugin.SaveConfig();
                    Flash(newStyle ? I18n.T("接收房主时按房主那套摆歌词", "Follow host's lyric layout when receiving") : I18n.T("歌词摆放只用你自己的设置", "Use your own lyric layout"));
                }
                // While the host's style is active, its values are shown here and the layout
                // sliders below have no effect.
                if (LyricStyle.Active)
                    Lbl(I18n.T("　★ 正在用房主的设置：位置 ", "　★ Using host's settings: pos ") + LyricStyle.Y.ToString("0.00") + I18n.T("·高 ", "·height ") + LyricStyle.Height.ToString("0.0") + I18n.T("m·字 ", "m·size ") + LyricStyle.Size.ToString("0") + I18n.T("·倾斜 ", "·tilt ") + LyricStyle.Tilt.ToString("0.00") + (LyricStyle.TwoSides ? I18n.T("·左右各一句", "·two sides") : "") + I18n.T("（下面这些滑条暂时不生效，房主停播就恢复）", "(sliders below inactive until host stops)"));
                else if (Plugin.RecvHost.Value) Lbl(I18n.T("　房主一开播，歌词摆放会自动切成房主那套（颜色仍用你自己的）。", "　When host plays, lyric layout auto-switches to host's (colors stay yours)."));
            }
            Lbl(I18n.T("歌词来源：", "Lyric source: "));
            GUILayout.BeginHorizontal();
            // The button index is the value stored in LyricSource: 0 is the plugin's own playback
            // and 1 is the external player.
            string[] srcNames = { I18n.T("本地（插件自己放）", "Local (mod plays itself)"), I18n.T("网易云播放器", "NetEase Cloud player") };
            for (int i = 0; i < srcNames.Length; i++)
            {
                // The switch logic runs only when a different source is clicked; clicking the
                // selected one does nothing.
                if (Btn((Plugin.LyricSource.Value == i ? "● " : "○ ") + srcNames[i], GUILayout.Width(190f)) && Plugin.LyricSource.Value != i)
                {
                    Plugin.LyricSource.Value = i;
                    Plugin.SaveConfig();
                    // Switching clears external and local lyric state and resets NeteaseLyrics
                    // before starting or stopping the link. Any non-zero source also pauses the
                    // plugin's own playback.
                    Lyrics.ResetExternal();
                    Lyrics.Clear();
                    NeteaseLyrics.Reset();
                    if (i != 0) RadioSync.PauseForExternal();   // 切到外部歌词：停掉插件自己的播放
                    if (i == 1) NeteaseLink.Start();
                    else NeteaseLink.Stop();
                    Plugin.Info(I18n.T("歌词来源 → ", "Lyric source -> ") + srcNames[i]);
                }
            }
            GUILayout.EndHorizontal();

            // The external-player controls and status appear only while that source is selected.
            if (Plugin.LyricSource.Value == 1)
            {
                Lbl(I18n.T("网易云状态：", "NetEase status: ") + (NeteaseLink.Connected
                    ? I18n.T("已连接 · ", "Connected · ") + (string.IsNullOrEmpty(NeteaseLink.Artist) ? "" : NeteaseLink.Artist + " - ") + NeteaseLink.Title
                    : NeteaseLink.Status));

                // 网易云是 CEF Chromium，要带 --remote-debugging-port 才开调试端口——平时没开，
                // 所以要让用户跑一次特殊参数。能帮他重启就自己来，省得他去 cmd 里敲一长串。
                GUILayout.BeginHorizontal();
                if (Btn(I18n.T("重启网易云（开歌词连接）", "Restart NetEase (enable lyric link)"), GUILayout.Width(230f)))
                {
                    // On failure the reason comes back through the out parameter and is logged as
                    // a warning.
                    if (!NeteaseLink.RestartPlayer(out string why)) Plugin.Warn(I18n.T("重启网易云失败：", "NetEase restart failed: ") + why);
                }
                if (Btn(I18n.T("重连", "Reconnect"), GUILayout.Width(90f)))
                    NeteaseLink.Start();
                GUILayout.EndHorizontal();
                bool newAuto = Chk(Plugin.NeteaseAutoLaunch.Value, I18n.T(" 端口没开时自动重启网易云（省得手动跑 cmd）", " Auto-restart NetEase when port closed (no manual cmd)"));
                if (newAuto != Plugin.NeteaseAutoLaunch.Value) Plugin.NeteaseAutoLaunch.Value = newAuto;
                // Refetching resets the fetcher and clears both lyric buffers, so the current
                // track's lyrics are requested again.
                if (NeteaseLink.Connected)
                {
                    string ns = NeteaseLyrics.Status;
                    if (!string.IsNullOrEmpty(ns)) Lbl(I18n.T("歌词：", "Lyrics: ") + ns);
                    if (Btn(I18n.T("重新取这首的歌词", "Refetch this track's lyrics"), GUILayout.Width(180f)))
                    {
                        NeteaseLyrics.Reset();
                        Lyrics.ResetExternal();
                        Lyrics.Clear();
                    }
                }
                // The tip shows only when the port check failed and there is no connection.
                if (!NeteaseLink.PortOk && !NeteaseLink.Connected)
                    Lbl(I18n.T("  提示：网易云要用带调试端口的方式启动才连得上，点上面那个按钮即可。", "  Tip: NetEase must start with debug port; click the button above."));
            }

            bool newLyric = Chk(Plugin.ShowLyric.Value, I18n.T(" 显示悬浮歌词", " Show floating lyrics"));
            if (newLyric != Plugin.ShowLyric.Value) Plugin.ShowLyric.Value = newLyric;
            // Every layout and colour control below is hidden while floating lyrics are off.
            if (newLyric)
            {
                bool newWorld = Chk(Plugin.LyricWorld.Value, I18n.T(" 世界 3D 悬浮（挂在影院中心上方，走近变大、转头会偏出去）", " World 3D (above theater center, grows as you approach, shifts when turning)"));
                if (newWorld != Plugin.LyricWorld.Value) Plugin.LyricWorld.Value = newWorld;
                // World mode shows height, distance, trail, two-sides and tilt controls. Screen
                // mode shows only the vertical position slider.
                if (newWorld)
                {
                    bool newFollowView = Chk(Plugin.LyricFollowView.Value, I18n.T(" 始终在眼前（关 = 钉在影院中心前方，转身/走远就看不见）", " Always in view (OFF = fixed ahead of theater, lost when turning)"));
                    if (newFollowView != Plugin.LyricFollowView.Value) Plugin.LyricFollowView.Value = newFollowView;
                    UiHelpers.Slider(I18n.T("悬浮高度（米）", "Float height (m)"), Plugin.LyricHeight, 0.3f, 12f, "0.0");
                    UiHelpers.Slider(I18n.T("前方距离（米）", "Forward distance (m)"), Plugin.LyricForward, 0f, 10f, "0.0");
                    bool newTrail = Chk(Plugin.LyricTrail.Value, I18n.T(" 跟随生成（走一路留一路，旧的钉在原地）", " Follow & spawn (leaves trail behind)"));
                    if (newTrail != Plugin.LyricTrail.Value) Plugin.LyricTrail.Value = newTrail;
                    // Trail and two-sides are exclusive in the UI: the two-sides option is offered
                    // only while the trail is off.
                    if (newTrail)
                        UiHelpers.SliderInt(I18n.T("同时保留句数", "Lines to keep"), Plugin.LyricTrailCount, 1, 20);
                    else
                    {
                        bool newTwoSides = Chk(Plugin.LyricTwoSides.Value, I18n.T(" 左右各一句（左=当前句，右=下一句）", " Two sides (left=current, right=next)"));
                        if (newTwoSides != Plugin.LyricTwoSides.Value) Plugin.LyricTwoSides.Value = newTwoSides;
                        if (newTwoSides)
                            UiHelpers.Slider(I18n.T("左右间距（米）", "Left/right spacing (m)"), Plugin.LyricSpread, 0.5f, 10f, "0.0");
                    }
                    UiHelpers.Slider(I18n.T("倾斜感（0=贴纸 1=朝你转）", "Tilt (0=flat 1=face you)"), Plugin.LyricTilt, 0f, 1f, "0.00");
                }
                else
                    UiHelpers.Slider(I18n.T("纵向位置 0.15=靠上 0.5=正中 1=贴底", "Vertical pos 0.15=top 0.5=center 1=bottom"), Plugin.LyricY, 0.15f, 0.98f, "0.00");
                // The horizontal offset, font size and beat sliders apply in both world and screen
                // mode.
                UiHelpers.Slider(I18n.T("左右偏移（负=左 / 正=右）", "Horizontal offset (neg=left / pos=right)"), Plugin.LyricOffsetX, -8f, 8f, "0.0");
                UiHelpers.Slider(I18n.T("字号", "Font size"), Plugin.LyricSize, 14f, 40f, "0");
                UiHelpers.Slider(I18n.T("跳动强度（跟鼓点，0=不跳）", "Bounce (follows beat, 0=off)"), Plugin.LyricBeat, 0f, 1f, "0.00");

                // —— 颜色调节（色块选色）+ 实时预览 ——
                Lbl(I18n.T("—— 歌词颜色（点色块）——", "—— Lyric colors (click swatches) ——"));
                UiHelpers.ColorPicker(I18n.T("正文", "Body"), Plugin.LyricColor);
                // The RGB sliders appear only when the preset equals LyricColors.Custom. The same
                // rule applies to the sung and gradient colours.
                if (Plugin.LyricColor.Value == LyricColors.Custom)
                {
                    UiHelpers.Slider(I18n.T("  正文 R", "  Body R"), Plugin.LyricColorR, 0f, 1f, "0.00");
                    UiHelpers.Slider(I18n.T("  正文 G", "  Body G"), Plugin.LyricColorG, 0f, 1f, "0.00");
                    UiHelpers.Slider(I18n.T("  正文 B", "  Body B"), Plugin.LyricColorB, 0f, 1f, "0.00");
                }
                UiHelpers.ColorPicker(I18n.T("滚动（已唱）", "Scrolled (sung)"), Plugin.LyricSungColor);
                if (Plugin.LyricSungColor.Value == LyricColors.Custom)
                {
                    UiHelpers.Slider(I18n.T("  滚动 R", "  Scrolled R"), Plugin.LyricSungR, 0f, 1f, "0.00");
                    UiHelpers.Slider(I18n.T("  滚动 G", "  Scrolled G"), Plugin.LyricSungG, 0f, 1f, "0.00");
                    UiHelpers.Slider(I18n.T("  滚动 B", "  Scrolled B"), Plugin.LyricSungB, 0f, 1f, "0.00");
                }
                // 渐变文字：整句左「正文色」→右「渐变到色」，没唱到的字压暗到 62% 但仍保留渐变
                bool newGrad = Chk(Plugin.LyricGrad.Value, I18n.T(" 渐变文字（整句从左到右渐变）", " Gradient text (left-to-right)"));
                // Saved at once, since PreviewColors and the lyric renderer branch on this flag.
                if (newGrad != Plugin.LyricGrad.Value) { Plugin.LyricGrad.Value = newGrad; Plugin.SaveConfig(); }
                if (newGrad)
                {
                    UiHelpers.ColorPicker(I18n.T("渐变到", "Gradient to"), Plugin.LyricGradColor);
                    if (Plugin.LyricGradColor.Value == LyricColors.Custom)
                    {
                        UiHelpers.Slider(I18n.T("  渐变 R", "  Gradient R"), Plugin.LyricGradR, 0f, 1f, "0.00");
                        UiHelpers.Slider(I18n.T("  渐变 G", "  Gradient G"), Plugin.LyricGradG, 0f, 1f, "0.00");
                        UiHelpers.Slider(I18n.T("  渐变 B", "  Gradient B"), Plugin.LyricGradB, 0f, 1f, "0.00");
                    }
                    Lbl(I18n.T("　左=正文色 → 右=渐变到色；没唱到的字压暗到 62%，仍能看出唱到哪", "　Left=body color -> right=gradient; unsung dimmed to 62%"));
                }
                // Drawn after all colour controls, so it reflects slider changes made in the same
                // draw.
                PreviewColors();   // 颜色预览

                bool newLoose = Chk(Plugin.LyricLoose.Value, I18n.T(" 宽松匹配歌词（忽略「01.」序号，或用目录里唯一那份）", " Loose lyric match (ignore '01.' prefix, or use only file)"));
                if (newLoose != Plugin.LyricLoose.Value) Plugin.LyricLoose.Value = newLoose;

                // —— 自动搜索歌词 ——
                // 放在「歌词」这节里，因为搜索的就是歌词，不应该藏在游戏音量下面
                bool newFetch = Chk(Plugin.AutoFetchLyric.Value, I18n.T(" 自动搜索歌词（没 .lrc 就按歌名+歌手+时长去酷狗找）", " Auto-search lyrics (no .lrc: search by title/artist/duration)"));
                if (newFetch != Plugin.AutoFetchLyric.Value)
                {
                    Plugin.AutoFetchLyric.Value = newFetch;   // 立刻落到 Plugin.AutoFetchLyric（不然本次会话仍按旧值）
                    Plugin.SaveConfig();
                }
                GUILayout.BeginHorizontal();
                if (Btn(I18n.T("立即补全缺失歌词", "Fill missing lyrics now"), GUILayout.Width(170f)))
                {
                    LyricsFetcher.ResetSession();   // 每次手动点都先重置，否则上一轮「试过」记录会让新的队空着
                    // Returns how many tracks were queued; 0 means every track already has a .lrc
                    // file.
                    int q = LyricsFetcher.FillAll();
                    Plugin.Info(q > 0 ? I18n.T("已排入 ", "Queued ") + q + I18n.T(" 首待搜歌词，慢慢跑，日志里会逐首报结果", " tracks for search, results in log") : I18n.T("所有歌都已经有 .lrc 了", "All tracks already have .lrc"));
                }
                if (Btn(I18n.T("重试失败项", "Retry failed"), GUILayout.Width(110f)))
                {
                    LyricsFetcher.ResetSession();
                    Plugin.Info(I18n.T("已清空「试过」记录，下次播放会重新搜", "Cleared 'tried' records; will re-search on next play"));
                }
                GUILayout.EndHorizontal();
                // Shows the queue length while busy; otherwise it shows the last status, if any.
                if (LyricsFetcher.Busy) Lbl(I18n.T("搜索中：", "Searching: ") + LyricsFetcher.Status + I18n.T("（队列 ", "(queue ") + LyricsFetcher.QueueLength + "）");
                else if (!string.IsNullOrEmpty(LyricsFetcher.Status)) Lbl(LyricsFetcher.Status);
                // Shows the line count and only the file name of the lyric source, not its full
                // path.
                if (Lyrics.HasData) Lbl(I18n.T("歌词：", "Lyrics: ") + Lyrics.LineCount + I18n.T(" 句 · ", " lines · ") + Path.GetFileName(Lyrics.Source));
                else Lbl(I18n.T("当前没有歌词 —— 开着上面那个开关，播一遍就会自动补；也可以点「立即补全」。", "No lyrics — enable the option above and play once to auto-fill, or click Fill Now."));
            }

            GUILayout.Space(10);
            Lbl(I18n.T("布局：2 银幕 + 1 中置 + 2 侧环 + 2 后环 + 4 顶置 + 1 超低。顶置声道靠「带通 + 短混响 + 哈斯延迟」做出头顶感（游戏本身没有 HRTF 插件）。「音源跟随玩家」关着时音箱钉在原地，走远会变小；开着则整套跟着你走。同步播放时队友听到的是房主那边的声场，且不需要自己有音乐文件；本地播放则以你自己脚下为中心，谁都能放。", "Layout: 2 screen + 1 center + 2 surround + 2 rear + 4 height + 1 sub. Height uses bandpass+reverb+Haas for overhead (no HRTF in game). Follow OFF = speakers fixed; ON = follows you. Sync: teammates hear host's sound field, no music files needed. Local: centered on you."));

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            // The language switch takes effect on the next draw, since every label is built
            // through I18n.T each call.
            if (Btn(I18n.ButtonLabel, GUILayout.Width(80f))) I18n.Toggle();
            // Closing from inside Body lets the current DrawPanel finish this draw, and its
            // finally block still restores the skin.
            if (Btn(I18n.T("关闭面板", "Close panel"))) ClosePanel();
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
        }

        /// 真正的判据：这台机器上有没有开房间。
        /// 直接问 Mirror：NetworkServer.active 只在你自己开/关房间时才变，断线/重开都会自动刷新。
        private static bool NetworkServerActive()
        {
            // Any exception while reading the flag counts as not hosting, so the UI falls back to
            // client behaviour.
            try { return Mirror.NetworkServer.active; } catch { return false; }
        }

        /// 秒数格式化成 m:ss（负数按 0 处理）
        private static string Fmt(float sec)
        {
            // Truncates instead of rounding: 125.7 gives m=2 and s=5, which prints "2:05", and
            // 59.99 prints "0:59".
            if (sec < 0) sec = 0;
            int m = (int)(sec / 60f);
            int s = (int)(sec - m * 60f);
            return m + ":" + (s < 10 ? "0" : "") + s;
        }

        private void ProgressBar()
        {
            // The bar is hidden for missing or very short durations, anything up to 0.5 s.
            float dur = RadioSync.Duration;
            if (dur <= 0.5f) return;
            // During a drag the bar shows the pending target, so playback updates do not pull the
            // handle back.
            float show = _dragging ? _dragPos : RadioSync.Position;
            GUILayout.Space(4);
            Lbl(I18n.T("进度：", "Progress: ") + Fmt(show) + " / " + Fmt(dur) + (_dragging ? I18n.T("　（拖动中，松手生效）", "　(dragging, applies on release)") : RadioSync.Playing ? "" : I18n.T("　（已暂停/停止）", "　(paused/stopped)")));
            float newPos = GUILayout.HorizontalSlider(show, 0f, dur);
            // A move of more than 0.05 s from the shown value starts drag mode and stores the
            // target.
            if (Mathf.Abs(newPos - show) > 0.05f) { _dragPos = newPos; _dragging = true; }
            if (_dragging)
            {
                // 松手才真正跳，避免拖动时反复重放/重传
                Event e = Event.current;
                // The seek commits when a MouseUp event arrives or the left button is no longer
                // held, whichever this draw sees first. The target is sent once through
                // ClientSeekTo, then drag mode ends.
                if ((e != null && e.type == EventType.MouseUp) || !Input.GetMouseButton(0))
                {
                    RadioSync.ClientSeekTo(_dragPos);
                    _dragging = false;
                    Flash(I18n.T("已跳到 ", "Jumped to ") + Fmt(_dragPos));
                }
            }
        }

    }
}
