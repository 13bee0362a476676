/*
 * Runs the host process twice on a fresh game folder. The first run checks the empty-folder scan
 * and self-checks and that a default config is written. The second checks that an edited value is
 * read back.
 */
using Xunit;

public class LoadTests
{
    [Fact]
    public void HostLoadsPluginWritesConfigAndReadsItBack()
    {
        string game = Path.Combine(Path.GetTempPath(), "bwrm-load-" + Guid.NewGuid().ToString("N"));
        string first = Game.Host(game, "quit\n");
        Assert.Contains("扫描完成：0 首", first);
        Assert.Contains("歌词跳动自检通过", first);
        Assert.Contains("[自检] Texture2D 创建成功", first);
        Assert.Contains("音乐目录是空的", first);
        string cfg = Path.Combine(game, "BepInEx", "config", "britetor.bigwalk.radiomusic.cfg");
        Assert.Contains("全景强度 = 1", File.ReadAllText(cfg));

        // Halving the stored strength must show up as "全景强度=0.5" in the second run's output.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("全景强度 = 1", "全景强度 = 0.5"));
        string second = Game.Host(game, "quit\n");
        Assert.Contains("全景强度=0.5", second);
    }
}
