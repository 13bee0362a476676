// Test helpers: one in-process game (plugin loaded as the host loads it), frame running, made-up audio files, and the host as a process.
using System.Diagnostics;
using System.Text;
using BepInEx;
using BigWalkRadioMusic;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "bwrm-tests-" + Environment.ProcessId);
    public static Camera Cam;

    static Game()
    {
        Paths.SetGameRoot(Root);
        new Plugin().Load();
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

    /// <summary>Text drawn in the last GUI pass.</summary>
    public static string Screen => string.Join("\n", Gui.LastPass.Select(i => i.Text));

    /// <summary>A mono 16-bit PCM WAV: a tone, with an optional low thump every half second.</summary>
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
            if (thumps && !silent && t % 0.5 < 0.12) v += 0.7 * Math.Sin(2 * Math.PI * 80 * t);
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

    /// <summary>Runs example/GameHost with the given stdin lines and returns what it printed.</summary>
    public static string Host(string game, string stdin, string extraArgs = "", int timeoutMs = 60000)
    {
        string cfg = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
        string dll = Path.Combine(RepoRoot, "example", "GameHost", "bin", cfg, "net10.0", "GameHost.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" --game \"{game}\" {extraArgs}")
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
        using var p = Process.Start(psi);
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        if (!p.WaitForExit(timeoutMs)) p.Kill(true);
        return output.Result;
    }
}
