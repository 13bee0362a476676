/*
 * Appends timestamped diagnostic lines to a dedicated file under the BepInEx root. W also echoes
 * each line to Plugin.Info, while Only writes to the file alone. Each call to Only opens the file
 * in append mode and closes it again, so no handle stays open between records. The first write
 * exception sets a shared flag that silences every later file write.
 */
using System;
using System.Text;
using BepInEx;

namespace BigWalkRadioMusic
{
    // 排查“部分玩家进得来、部分进不来”用的专用诊断日志：
    //   BepInEx/BigWalkRadioMusic-sync.log
    // 设计原则（尽量简单可靠）：
    //   1) 只在关键节点写记录（成功/失败都写），不写每帧 —— 日志本身不能拖慢游戏，
    //      否则会改变时序、制造新的 bug。
    //   2) 写法极简：追加写入 + 任何异常静默吞掉绝不外抛。
    //   3) 路径用 BepInEx.Paths.BepInExRootPath。
    //   4) 一写失败立刻把自己关掉，之后全部变成空调用，确保绝不二次崩溃。
    internal static class SyncTrace
    {
        /// <summary>
        /// Cached after the first successful Combine. If Combine throws, it stays null, Only
        /// returns without writing, and the next call tries again.
        /// </summary>
        private static string _path;
        private static bool _dead;

        internal static string LogPath
        {
            get
            {
                try
                {
                    if (_path == null)
                        _path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,
                                                       "BigWalkRadioMusic-sync.log");
                }
                catch { /* ignore */ }
                return _path;
            }
        }

        // 既进 Player.log 又进专用文件
        internal static void W(string msg)
        {
            Plugin.Info(msg);
            Only(msg);
        }

        // 只进专用文件 —— 量大、只是“为了自检”的记录必须用这个，
        // 否则会把 Player.log 刷爆，连带拖慢游戏。
        internal static void Only(string msg)
        {
            if (_dead) return;
            try
            {
                string path = LogPath;
                if (string.IsNullOrEmpty(path)) return;
                // The line holds month-day and millisecond time, two spaces, then the message and
                // a newline; there is no year.
                string line = DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + "  " + msg + Environment.NewLine;
                // 显式共享模式：就算别的进程打开了它，也不会因为锁被拒而丢记录
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Append,
                                                         System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                using (var sw = new System.IO.StreamWriter(fs, new UTF8Encoding(false)))
                {
                    sw.Write(line); // 自带换行，无需 AutoFlush（否则每行一次磁盘写）
                    sw.Flush();
                }
            }
            catch
            {
                // Once this is set, every later Only call returns at its first line, while W still
                // reaches Plugin.Info.
                _dead = true;
            }
        }
    }
}
