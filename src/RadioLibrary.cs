/*
 * Keeps the sorted list of playable files from the plugin's music folder, plus helpers to name and
 * fingerprint tracks. Scan rebuilds Files in place by collecting top-level .mp3, .ogg and .wav
 * files and sorting them ignoring case, so an index taken before a rescan may point at a different
 * track afterwards. Name turns an index into a display name. HashOf folds a file name and length
 * into an int.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BigWalkRadioMusic
{
    /// <summary>音乐目录扫描。只认插件自己的目录 —— 不借用游戏自带的音乐。</summary>
    internal static class RadioLibrary
    {
        internal static readonly List<string> Files = new List<string>();

        /// <summary>
        /// Creates the folder on every read and ignores failures, so the path is returned even if
        /// the folder could not be made.
        /// </summary>
        internal static string CacheDir
        {
            get
            {
                string d = Path.Combine(BepInEx.Paths.CachePath, "BigWalkRadioMusic");
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }

        internal static void Scan()
        {
            // Matches are gathered in a local list and added only after sorting, so an exception
            // anywhere leaves Files empty rather than half filled.
            Files.Clear();
            try
            {
                string dir = Plugin.MusicDir;
                Directory.CreateDirectory(dir);
                var found = new List<string>();
                foreach (var f in Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly))
                {
                    // Lower-casing lets ".MP3" or ".Ogg" match as well.
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".mp3" || ext == ".ogg" || ext == ".wav") found.Add(f);
                }
                found.Sort(StringComparer.OrdinalIgnoreCase);
                Files.AddRange(found);
            }
            catch (Exception e)
            {
                Plugin.Warn("扫描失败：" + e.GetBaseException().Message);
            }
            Plugin.Info("扫描完成：" + Files.Count + " 首");
        }

        /// <summary>
        /// Returns an empty string for an out-of-range index or when the path cannot be parsed.
        /// </summary>
        internal static string Name(int i)
        {
            if (i < 0 || i >= Files.Count) return "";
            try { return Path.GetFileNameWithoutExtension(Files[i]); }
            catch { return ""; }
        }

        /// <summary>
        /// 曲目指纹：文件名 + 文件长度（不读文件内容、不算 MD5 —— 曲目一大就卡）。
        /// 曲目必须是房主和所有队友目录里【同名同大小】的文件，否则对不上号。
        /// </summary>
        internal static int HashOf(string fileName, long length)
        {
            // Folds each character of "name|length" as h * 31 + c, starting at 23, and lets int
            // overflow wrap. For example, "a|5" gives 810, then 25234, then 782307. A null name
            // counts as empty, and case differences change the result.
            int h = 23;
            string key = (fileName ?? "") + "|" + length;
            for (int i = 0; i < key.Length; i++) h = h * 31 + key[i];
            return h;
        }
    }
}
