// Test helpers: one in-process game (plugin loaded as the host loads it), frame running, made-up audio files, and the host as a process.
using System.Diagnostics;
using System.Text;
using BepInEx;
using BigWalkRadioMusic;
using UnityEngine;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "bwrm-tests-" + Environment.ProcessId);
    public static Camera Cam;

    static Game()
    {
        _ = Service.Server;   // every web request of the plugin goes to the lyric-service stand-in
        // BridgeHost extracts under LocalApplicationData: keep it in this run's folder (it must exist)
        Directory.CreateDirectory(Path.Combine(Root, "xdg"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "xdg"));
        Paths.SetGameRoot(Root);
        new Plugin().Load();
        Plugin.ListLoop.Value = false;   // the list-loop test turns it on; elsewhere a finished track just ends
        Plugin.AutoFetchLyric.Value = false;   // the lyric-search tests turn it on
        Cam = new GameObject("Main Camera").AddComponent<Camera>();
    }

    public static string MusicDir => Plugin.MusicDir;
    public static string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

    public static void Frame() { Frames.Step(); Thread.Sleep(5); }

    public static void Run(float seconds)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds) Frame();
    }

    public static bool Until(Func<bool> cond, float timeout = 10f)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < timeout) { if (cond()) return true; Frame(); }
        return cond();
    }

    public static void Key(KeyCode k) { Frames.Press(k); Frame(); Frame(); }

    /// <summary>The next button/toggle with this text is clicked, as the host's `click`.</summary>
    public static void Click(string text) { Gui.Click(text); Frame(); Frame(); }

    public static void Slide(string label, float v) { Gui.Slide(label, v); Frame(); Frame(); }

    public static bool PanelOpen => Screen.Contains("7.1.4 影院") || Screen.Contains("7.1.4 Theater");
    public static void OpenPanel() { Frame(); if (!PanelOpen) Key(KeyCode.F9); }
    public static void ClosePanel() { Frame(); if (PanelOpen) Key(KeyCode.F9); }

    /// <summary>Puts a file in the music folder (WAV made here, or a copy of tests/data) and rescans from the panel.</summary>
    public static void Track(string name, float seconds = 4f, bool thumps = false, bool silent = false)
    {
        string dst = Path.Combine(MusicDir, name);
        string data = Path.Combine(AppContext.BaseDirectory, "data", "tone3" + Path.GetExtension(name));
        if (name.EndsWith(".wav")) Wav(dst, seconds, thumps, silent); else File.Copy(data, dst, true);
        OpenPanel();
        Click("重新扫描音乐目录");
    }

    public static void Lrc(string name, string text) => File.WriteAllText(Path.Combine(MusicDir, name), text);

    /// <summary>Clicks the panel's button for a track and waits until it plays.</summary>
    public static void Play(string stem)
    {
        OpenPanel();
        Click(". " + stem);
        Assert.True(Until(() => RadioSync.NowPlaying == stem && AtmosRig.Playing), "not playing: " + stem);
    }

    public static AudioSource Src(string id) => Frames.Sources.First(s => s.name == "BigWalkAtmos_" + id);

    /// <summary>Text drawn in the last GUI pass.</summary>
    public static string Screen => string.Join("\n", Gui.LastPass.Select(i => i.Text));

    /// <summary>A mono 16-bit PCM WAV: a tone, with an optional decaying low thump every half second.</summary>
    public static void Wav(string path, float seconds, bool thumps = false, bool silent = false)
    {
        int rate = 22050, n = (int)(rate * seconds);
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / rate, v = silent ? 0 : 0.2 * Math.Sin(2 * Math.PI * 440 * t);
            if (thumps && !silent) v += 0.7 * Math.Exp(-(t % 0.5) * 8) * Math.Sin(2 * Math.PI * 80 * t);
            w.Write((short)(v * 30000));
        }
    }

    public static string RepoRoot
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "BigWalkRadioMusic.sln"))) d = d.Parent;
            return d.FullName;
        }
    }

    /// <summary>Start info for example/GameHost (built beside the tests) on a game folder, stdin and stdout redirected.</summary>
    public static ProcessStartInfo HostStart(string game, string extraArgs)
    {
        string cfg = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
        string dll = Path.Combine(RepoRoot, "example", "GameHost", "bin", cfg, "net10.0", "GameHost.dll");
        return new ProcessStartInfo("dotnet", $"\"{dll}\" --game \"{game}\" {extraArgs}")
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
    }

    /// <summary>Runs example/GameHost with the given stdin lines and returns what it printed.</summary>
    public static string Host(string game, string stdin, string extraArgs = "", int timeoutMs = 60000)
    {
        using var p = Process.Start(HostStart(game, extraArgs));
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        if (!p.WaitForExit(timeoutMs)) p.Kill(true);
        return output.Result;
    }
}
