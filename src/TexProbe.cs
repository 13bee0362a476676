/*
 * Builds a 4x4 white texture and four quarter-circle corner masks, then tints them through
 * GUI.color to draw filled and rounded rectangles with GUI.DrawTexture. Create builds the
 * textures, and DrawOnce tries one test draw and records the outcome in _state, which Usable and
 * Failed expose. Fill and Round call EnsureAlive first, which calls Create again when the textures
 * are gone, at most four times. Round composes a middle band, two side bands and four corner
 * masks, and RoundStroke stacks two Round calls.
 */
using System;
using UnityEngine;

namespace BigWalkRadioMusic
{
    // Texture2D 的 IL2CPP 互操作探针（这版把 Texture2D 作为参数传给 GUI.DrawTexture）。
    //
    // 这个类被设计成一次性自检：创建 + 试画一帧；成功/失败各报一次，
    // 绝不让报错刷屏，也绝不影响用户可见的任何功能。
    internal static class TexProbe
    {
        // 圆角半径（px）
        internal const int CornerSize = 22;

        private static Texture2D _tex;

        // 四个角的 1/4 圆遮罩（纯白、只有弧线内侧有 alpha）。
        private static Texture2D[] _corner;

        // 0=未创建 1=确认能用 2=失败
        private static int _state;
        /// <summary>
        /// Counts the rebuilds done by EnsureAlive; it is never reset.
        /// </summary>
        private static int _rebuilt;

        internal static bool Usable { get { return _state == 1; } }
        internal static bool Failed { get { return _state == 2; } }

        internal static void Create()
        {
            try
            {
                var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                var w = new Color(1f, 1f, 1f, 1f);
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 4; x++)
                        t.SetPixel(x, y, w);
                t.Apply(false, false);
                _tex = t;
                BuildCorners();
                Plugin.Info("[自检] Texture2D 创建成功（4x4 + 4 个圆角遮罩 "
                    + CornerSize + "x" + CornerSize + "），准备试画一帧");
            }
            catch (Exception e)
            {
                // Create never sets _state to 1; only DrawOnce does that, after a real draw
                // succeeds.
                _state = 2;
                Plugin.Warn("[自检] Texture2D 创建失败：" + e.GetBaseException().Message);
            }
        }

        // 生成四个角遮罩：左上 / 右上 / 左下 / 右下 各一张。
        // 遮罩图里只有离圆心不到半径的部分有 alpha，其余全透明。
        // 圆心取在遮罩自身的角上，所以这个遮罩不依赖矩形尺寸。
        private static void BuildCorners()
        {
            int N = CornerSize;
            _corner = new Texture2D[4];
            var centers = new[] {
                new Vector2(N, N),     // 0 左上
                new Vector2(0, N),     // 1 右上
                new Vector2(N, 0),     // 2 左下
                new Vector2(0, 0),     // 3 右下
            };
            for (int i = 0; i < 4; i++)
            {
                var t = new Texture2D(N, N, TextureFormat.RGBA32, false);
                float cx = centers[i].x, cy = centers[i].y;
                for (int j = 0; j < N; j++)
                    for (int k = 0; k < N; k++)
                    {
                        // 像素中心坐标 = 整数 + 0.5
                        float dx = k + 0.5f - cx;
                        float dy = j + 0.5f - cy;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        // 弧边按距离做半像素抗锯齿
                        float a = Mathf.Clamp01(N - 0.5f - d);
                        // Texture2D 左下角是贴图原点 —— 数组里的 j 是从上往下算的，翻一行
                        t.SetPixel(k, N - 1 - j, new Color(1f, 1f, 1f, a));
                    }
                t.Apply(false, false);
                _corner[i] = t;
            }
        }

        // 每帧用前先确认贴图还在：对象已失效（Unity 的 null 检查）就当场重建。
        // 重建次数有上限，绝不会在这上面打转。
        private static void EnsureAlive()
        {
            bool ok = _tex != null && _corner != null;
            if ((object)_tex == null || !ok)
            {
                // This passes while _rebuilt is 0 to 3, so at most four rebuilds happen. After
                // that, callers return early if the texture is gone.
                if (_rebuilt <= 3) // 防异常情况下刷爆日志
                {
                    _rebuilt++;
                    Plugin.Warn("[绘制] 白纹理/圆角遮罩已失效，重建第 " + _rebuilt + " 次");
                    Create();
                }
            }
        }

        // ---- 自己实现的几类图形：纯矩形/圆角矩形，都走 GUI.DrawTexture。 ----
        internal static void Fill(Rect r, Color c)
        {
            EnsureAlive();
            if (_tex == null) return;
            var prev = GUI.color;
            try
            {
                // Alpha is clamped to 0..1, and the finally restores GUI.color so later GUI calls
                // are not tinted.
                GUI.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(c.a));
                GUI.DrawTexture(r, _tex);
            }
            catch { /* 失败只在 DrawOnce 里打一次自检日志*/ }
            finally { GUI.color = prev; }
        }

        // 圆角矩形：中横块 + 左右两个竖块 + 四个角遮罩拼成。
        internal static void Round(Rect r, Color c, int rad)
        {
            EnsureAlive();
            if (_tex == null) return;
            if (rad <= 1) { Fill(r, c); return; }
            // 半径不能超过最短边的一半，否则圆角区域会互相重叠、矩形翻面
            int maxR = Mathf.FloorToInt(Mathf.Min(r.width, r.height) * 0.5f);
            // Example: a 100x30 rect with rad 22 gives maxR 15, so rad becomes 15. The middle band
            // is then 70 wide, and the side bands are 30-30=0 high.
            rad = Mathf.Clamp(rad, 1, Mathf.Max(1, maxR));
            if (rad <= 1) { Fill(r, c); return; }

            // The pieces tile the rect without overlap. The middle band spans the full height
            // between the corner columns, and the side bands fill the space between the corners.
            Fill(new Rect(r.x + rad, r.y, r.width - rad * 2f, r.height), c);        // 中横块
            Fill(new Rect(r.x, r.y + rad, rad, r.height - rad * 2f), c);          // 左竖块
            Fill(new Rect(r.xMax - rad, r.y + rad, rad, r.height - rad * 2f), c);  // 右竖块
            // 四个角遮罩
            Corner(0, new Rect(r.x, r.y, rad, rad), c);
            Corner(1, new Rect(r.xMax - rad, r.y, rad, rad), c);
            Corner(2, new Rect(r.x, r.yMax - rad, rad, rad), c);
            Corner(3, new Rect(r.xMax - rad, r.yMax - rad, rad, rad), c);
        }

        // 一张角遮罩（没有遮罩时画方块兜底）。遮罩只含弧线内侧那一面不透明，
        // GUI.color 负责着色和透明度。
        private static void Corner(int k, Rect r, Color c)
        {
            // Indexes follow Round's order: 0 top-left, 1 top-right, 2 bottom-left, 3
            // bottom-right. A missing mask falls back to a square Fill.
            var tex = (_corner != null && k < _corner.Length) ? _corner[k] : null;
            if (tex == null) { Fill(r, c); return; }
            var prev = GUI.color;
            try
            {
                GUI.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(c.a));
                // The true argument turns on alpha blending, so the mask's transparent outer part
                // lets whatever lies beneath show through.
                GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true);
            }
            catch { /* 已在 DrawOnce 做过一次自检 */ }
            finally { GUI.color = prev; }
        }

        // 圆角描边：先画外轮廓（rim 色），再在内缩一圈的范围里填 fill 色，中间露出 rim。
        internal static void RoundStroke(Rect r, Color rim, Color fill, int rad, float thickness)
        {
            Round(r, rim, rad);
            float t = Mathf.Max(1f, thickness);
            // The inner radius shrinks by the rounded thickness so the rim stays roughly even. For
            // example, rad 10 with thickness 2 gives an inner rect inset 2px per side with rad 8.
            Round(new Rect(r.x + t, r.y + t, r.width - t * 2f, r.height - t * 2f), fill, Mathf.Max(1, rad - Mathf.RoundToInt(t)));
        }

        // 一次性自检（试画一个 4x4 小块）：确认创建出来的图能直接交给 GUI.DrawTexture。
        // 成功/失败各打一条。
        internal static void DrawOnce()
        {
            // Once _state is 1 or 2 this returns at once, so the test draw and its log line happen
            // at most once.
            if (_state != 0 || _tex == null) return;
            try
            {
                GUI.DrawTexture(new Rect(0, 0, 4, 4), _tex);
                _state = 1;
                Plugin.Info("[自检] GUI.DrawTexture 正常返回 —— 面板底色/圆角可以画了");
            }
            catch (Exception e)
            {
                _state = 2;
                Plugin.Warn("[自检] GUI.DrawTexture 失败：" + e.GetBaseException().Message);
            }
        }
    }
}
