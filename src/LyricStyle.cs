using UnityEngine;

namespace BigWalkRadioMusic;

/// <summary>
/// 歌词外观的唯一登记位：LyricOverlay / LyricColors / RadioSync / RadioUI 都从这里读。
/// 跟随房主（Active）时每一项都取房主最新的样式包，否则取本机自己的配置。
/// </summary>
internal static class LyricStyle
{
    /// <summary>房主样式包：RadioSync 的 Style 消息写出 / 读回的就是这些字段。</summary>
    internal sealed class Snapshot
    {
        internal bool Show, World, TwoSides, Trail, FollowView, Grad;
        internal int TrailCount;
        internal float Y, Size, Height, Forward, Spread, Tilt, OffsetX;
        internal Color Main, Sung, GradTo;

        /// <summary>开关位：Show=1 World=2 TwoSides=4 Trail=8 FollowView=16 Grad=32（和 RadioSync 拆包顺序一致）。</summary>
        internal int Bits => (Show ? 1 : 0) | (World ? 2 : 0) | (TwoSides ? 4 : 0) | (Trail ? 8 : 0)
                             | (FollowView ? 16 : 0) | (Grad ? 32 : 0);

        /// <summary>上线的任何一项变了，哈希就变（按线上精度：颜色 8 位）。</summary>
        internal int Hash()
        {
            var h = new System.HashCode();
            h.Add(Bits); h.Add(TrailCount);
            h.Add(Y); h.Add(Size); h.Add(Height); h.Add(Forward); h.Add(Spread); h.Add(Tilt); h.Add(OffsetX);
            h.Add(LyricColors.Hex(Main)); h.Add(LyricColors.Hex(Sung)); h.Add(LyricColors.Hex(GradTo));
            return h.ToHashCode();
        }
    }

    private static Snapshot _host;
    private static bool _active;

    /// <summary>正在用房主的样式。</summary>
    internal static bool Active => _active && _host != null;

    internal static bool Show => Active ? _host.Show : Mine.Show;
    internal static bool World => Active ? _host.World : Mine.World;
    internal static bool TwoSides => Active ? _host.TwoSides : Mine.TwoSides;
    internal static bool Trail => Active ? _host.Trail : Mine.Trail;
    internal static bool FollowView => Active ? _host.FollowView : Mine.FollowView;
    internal static int TrailCount => Active ? _host.TrailCount : Mine.TrailCount;
    internal static float Y => Active ? _host.Y : Mine.Y;
    internal static float Size => Active ? _host.Size : Mine.Size;
    internal static float Height => Active ? _host.Height : Mine.Height;
    internal static float Forward => Active ? _host.Forward : Mine.Forward;
    internal static float Spread => Active ? _host.Spread : Mine.Spread;
    internal static float Tilt => Active ? _host.Tilt : Mine.Tilt;
    internal static float OffsetX => Active ? _host.OffsetX : Mine.OffsetX;
    internal static Color MainCol => Active ? _host.Main : Mine.Main;
    internal static Color SungCol => Active ? _host.Sung : Mine.Sung;
    internal static bool GradOn => Active ? _host.Grad : Mine.Grad;
    internal static Color GradToCol => Active ? _host.GradTo : Mine.GradTo;

    /// <summary>本机自己的配置（配置项还没绑定时取各自的默认值）。</summary>
    private static class Mine
    {
        internal static bool Show => Plugin.ShowLyric == null || Plugin.ShowLyric.Value;
        internal static bool World => Plugin.LyricWorld == null || Plugin.LyricWorld.Value;
        internal static bool TwoSides => Plugin.LyricTwoSides != null && Plugin.LyricTwoSides.Value;
        internal static bool Trail => Plugin.LyricTrail != null && Plugin.LyricTrail.Value;
        internal static bool FollowView => Plugin.LyricFollowView != null && Plugin.LyricFollowView.Value;
        // 同时保留句数：取整，1 ~ 20
        internal static int TrailCount => Mathf.Clamp(Mathf.RoundToInt(Plugin.LyricTrailCount != null ? Plugin.LyricTrailCount.Value : 6f), 1, 20);
        internal static float Y => Plugin.LyricY != null ? Plugin.LyricY.Value : 0.80f;
        internal static float Size => Plugin.LyricSize != null ? Plugin.LyricSize.Value : 26f;
        internal static float Height => Plugin.LyricHeight != null ? Plugin.LyricHeight.Value : 2.0f;
        internal static float Forward => Plugin.LyricForward != null ? Plugin.LyricForward.Value : 3.0f;
        internal static float Spread => Plugin.LyricSpread != null ? Plugin.LyricSpread.Value : 3.2f;
        internal static float Tilt => Plugin.LyricTilt != null ? Plugin.LyricTilt.Value : 1.0f;
        internal static float OffsetX => Plugin.LyricOffsetX != null ? Plugin.LyricOffsetX.Value : 0f;
        internal static bool Grad => Plugin.LyricGrad != null && Plugin.LyricGrad.Value;
        internal static Color Main => Col(Plugin.LyricColor, Plugin.LyricColorR, Plugin.LyricColorG, Plugin.LyricColorB, 0);
        internal static Color Sung => Col(Plugin.LyricSungColor, Plugin.LyricSungR, Plugin.LyricSungG, Plugin.LyricSungB, 1);
        internal static Color GradTo => Col(Plugin.LyricGradColor, Plugin.LyricGradR, Plugin.LyricGradG, Plugin.LyricGradB, 3);

        private static Color Col(BepInEx.Configuration.ConfigEntry<int> idx, BepInEx.Configuration.ConfigEntry<float> r,
                                 BepInEx.Configuration.ConfigEntry<float> g, BepInEx.Configuration.ConfigEntry<float> b, int def)
        {
            return LyricColors.Resolve(idx != null ? idx.Value : def,
                r != null ? r.Value : 1f, g != null ? g.Value : 1f, b != null ? b.Value : 1f);
        }
    }

    /// <summary>房主端：把本机自己的设置打成样式包。</summary>
    internal static Snapshot TakeHost()
    {
        return new Snapshot
        {
            Show = Mine.Show, World = Mine.World, TwoSides = Mine.TwoSides, Trail = Mine.Trail,
            FollowView = Mine.FollowView, Grad = Mine.Grad, TrailCount = Mine.TrailCount,
            Y = Mine.Y, Size = Mine.Size, Height = Mine.Height, Forward = Mine.Forward,
            Spread = Mine.Spread, Tilt = Mine.Tilt, OffsetX = Mine.OffsetX,
            Main = Mine.Main, Sung = Mine.Sung, GradTo = Mine.GradTo,
        };
    }

    /// <summary>客户端：留住房主最新的样式包。</summary>
    internal static void FromHost(Snapshot s)
    {
        if (s != null) _host = s;
    }

    /// <summary>接收房主的歌时每帧调用：握着房主样式包、且「跟随房主的歌词样式」「接收房主的歌」都开着才生效。</summary>
    internal static void Tick()
    {
        _active = _host != null
                  && Plugin.FollowHostLyricStyle != null && Plugin.FollowHostLyricStyle.Value
                  && Plugin.RecvHost != null && Plugin.RecvHost.Value;
    }

    /// <summary>丢掉房主样式包；正在用时记一行，说明回到了本机设置及原因。</summary>
    internal static void Reset(string why)
    {
        bool was = Active;
        _host = null;
        _active = false;
        if (was) SyncTrace.W("[歌词样式] 已恢复本机自己的歌词设置（" + why + "）");
    }
}
