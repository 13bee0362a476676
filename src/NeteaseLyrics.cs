using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace BigWalkRadioMusic;

/// <summary>
/// 网易云来源的歌词补取：桥接那一行没带歌词时，按歌曲 id 去网页歌词接口取一份。
/// 一次只发一个请求；取到的、正在取的、取失败的都不重复取，直到 Reset。
/// </summary>
internal static class NeteaseLyrics
{
    private const string Api = "https://music.163.com/api/song/lyric?id=";
    private const float Timeout = 10f;

    private static readonly Dictionary<string, List<KeyValuePair<float, string>>> _held = new Dictionary<string, List<KeyValuePair<float, string>>>();
    private static readonly HashSet<string> _failed = new HashSet<string>();
    private static readonly List<string> _queue = new List<string>();
    private static UnityWebRequest _web;
    private static string _cur;
    private static float _deadline;

    internal static string Status { get; private set; } = "";

    /// <summary>排一首歌的歌词请求（已有 / 在排 / 失败过的不排）。</summary>
    internal static void Want(string songKey)
    {
        if (string.IsNullOrEmpty(songKey) || _held.ContainsKey(songKey) || _failed.Contains(songKey)
            || songKey == _cur || _queue.Contains(songKey)) return;
        _queue.Add(songKey);
    }

    internal static List<KeyValuePair<float, string>> LinesOf(string songKey)
    {
        if (string.IsNullOrEmpty(songKey)) return null;
        return _held.TryGetValue(songKey, out var l) ? l : null;
    }

    /// <summary>每帧推进：收完上一个请求再发下一个。</summary>
    internal static void Tick()
    {
        if (_web != null)
        {
            if (!_web.isDone)
            {
                if (Time.unscaledTime > _deadline) Done(null, I18n.T("取歌词超时", "Lyric request timed out"));
                return;
            }
            if (_web.result != UnityWebRequest.Result.Success) { Done(null, I18n.T("取歌词失败：", "Lyric request failed: ") + _web.error); return; }
            var root = MiniJson.Parse(_web.downloadHandler != null ? _web.downloadHandler.text : "");
            var lines = Lyrics.TimedLines(MiniJson.Str(MiniJson.Dict(MiniJson.Get(root, "lrc")), "lyric"));
            if (lines.Count == 0) Done(null, I18n.T("这首在网易云上没有歌词", "No lyrics for this track on NetEase"));
            else Done(lines, I18n.T("已从网易云取到 ", "Fetched from NetEase: ") + lines.Count + I18n.T(" 句", " lines"));
            return;
        }
        if (_queue.Count == 0) return;
        _cur = _queue[0];
        _queue.RemoveAt(0);
        try
        {
            _web = UnityWebRequest.Get(Api + Uri.EscapeDataString(_cur) + "&lv=1");
            _web.timeout = (int)Timeout;
            _web.SendWebRequest();
            _deadline = Time.unscaledTime + Timeout;
            Status = I18n.T("正在从网易云取歌词…", "Fetching lyrics from NetEase…");
        }
        catch (Exception e) { Done(null, I18n.T("取歌词失败：", "Lyric request failed: ") + e.GetBaseException().Message); }
    }

    private static void Done(List<KeyValuePair<float, string>> lines, string status)
    {
        if (lines != null) _held[_cur] = lines;
        else _failed.Add(_cur);
        Status = status;
        Plugin.Info("[网易云] " + status + "（id " + _cur + "）");
        try { _web?.Dispose(); } catch { }
        _web = null;
        _cur = null;
    }

    /// <summary>全部丢掉：取到的、失败记录、排队和在途请求。</summary>
    internal static void Reset()
    {
        try { _web?.Dispose(); } catch { }
        _web = null;
        _cur = null;
        _held.Clear();
        _failed.Clear();
        _queue.Clear();
        Status = "";
    }
}
