/*
 * Copies an executable embedded as a manifest resource into a per-user local application data
 * folder and hands out its path. Ensure does its work once per process: it finds the resource by
 * name suffix and reuses an existing file whose length matches the resource's. Otherwise it writes
 * a .tmp copy and moves it into place. Later calls return the cached path, or null after a
 * failure, until Discard deletes the file and clears the cached state.
 */
using System;
using System.IO;
using System.Reflection;

namespace BigWalkRadioMusic;

/// <summary>
/// 桥接程序宿主：把嵌进 DLL 的 PeakNeteaseBridge.exe 释放到
/// %LOCALAPPDATA%\BigWalkRadioMusic\bridge\ 再用。释放按长度做完整性校验，已是最新时直接复用（启动更快）。
/// </summary>
internal static class BridgeHost
{
    /// <summary>
    /// Only failure paths set this, so a later success leaves the old message in place.
    /// </summary>
    internal static string LastError => _err;

    /// <summary>确保桥接 exe 已释放；返回绝对路径，失败返回 null（原因见 <see cref="LastError"/>）。</summary>
    internal static string Ensure()
    {
        // _tried is set before any work, so a failed extraction is not retried until Discard
        // resets it.
        if (_tried) return _exe;
        _tried = true;
        try
        {
            Assembly asm = typeof(BridgeHost).Assembly;
            string res = null;
            foreach (string n in asm.GetManifestResourceNames())
                if (n.EndsWith(FileName, StringComparison.OrdinalIgnoreCase)) { res = n; break; }
            if (res == null)
            {
                _err = "DLL 里没有嵌入桥接程序（构建时漏了 Native\\PeakNeteaseBridge.exe）";
                Plugin.Warn("[网易云] " + _err);
                return null;
            }

            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BigWalkRadioMusic", "bridge");
            string path = Path.Combine(dir, FileName);

            // 已释放且大小一致就直接用
            long want = -1;
            using (Stream s = asm.GetManifestResourceStream(res))
                if (s != null) { try { want = s.Length; } catch { } }
            bool intact = false;
            // If the resource length could not be read, want stays -1, the size comparison is
            // skipped, and any existing file is accepted.
            try { var fi = new FileInfo(path); intact = fi.Exists && (want <= 0 || fi.Length == want); } catch { }
            if (intact) { _exe = path; return _exe; }

            Directory.CreateDirectory(dir);
            // Writing to .tmp first keeps a partly written copy away from the final path.
            string tmp = path + ".tmp";
            using (Stream src = asm.GetManifestResourceStream(res))
            {
                if (src == null) { _err = "读取嵌入资源失败"; return null; }
                using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) dst.Write(buf, 0, n);
                }
            }
            // 替换旧 exe（删不掉时下面的移动会失败，按释放失败处理）
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            // File.Move throws if the old file is still there, for example when it could not be
            // deleted, and the catch then records the failure.
            File.Move(tmp, path);
            _exe = path;
            // kb holds whole megabytes by integer division, so a resource under 1 MB adds no size
            // to the log line.
            long kb = want > 0 ? want / (1024 * 1024) : 0;
            Plugin.Info($"[网易云] 桥接程序已释放到 {path}" + (kb > 0 ? $"（{kb} MB）" : ""));
        }
        catch (Exception e)
        {
            _err = e.GetBaseException().Message;
            Plugin.Warn("[网易云] 释放桥接程序失败：" + _err);
            _exe = null;
        }
        return _exe;
    }

    /// <summary>删掉释放的 exe 并允许下次重新释放。</summary>
    internal static void Discard()
    {
        // Calls Ensure to learn the path; if nothing was extracted yet, this extracts first. The
        // flags are reset afterwards whether or not the delete succeeded.
        try { string p = Ensure(); if (!string.IsNullOrEmpty(p) && File.Exists(p)) File.Delete(p); } catch { }
        _tried = false; _exe = null;
    }

    private const string FileName = "PeakNeteaseBridge.exe";
    private static string _exe;
    private static bool _tried;
    private static string _err = "";
}
