// The game's part: loads the plugin as BepInEx would, creates the main camera and runs frames; commands come from stdin.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        string game = null, listen = null, connect = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--game") game = args[++i];
            else if (args[i] == "--listen") listen = args[++i];
            else if (args[i] == "--connect") connect = args[++i];
        }
        if (game == null)
        {
            Console.Error.WriteLine("usage: GameHost --game DIR [--listen PORT | --connect HOST:PORT]");
            return 2;
        }
        // The commands are the host's own: they are read from a copy of stdin, and fd 0 becomes /dev/null before the
        // plugin loads, so a program the plugin starts (a restarted player) does not take them.
        int fd = fcntl(0, 1030 /* F_DUPFD_CLOEXEC */, 0);
        TextReader input = fd < 0 ? Console.In : new StreamReader(new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(fd, true), FileAccess.Read));
        dup2((int)File.OpenHandle("/dev/null").DangerousGetHandle(), 0);
        Paths.SetGameRoot(game);
        if (listen != null) Mirror.NetworkServer.Listen(int.Parse(listen));
        if (connect != null)
        {
            int c = connect.LastIndexOf(':');
            Mirror.NetworkClient.Connect(connect.Substring(0, c), int.Parse(connect.Substring(c + 1)));
        }

        // As BepInEx does: every BasePlugin with [BepInPlugin] in the plugin assembly is created and loaded.
        var asm = Assembly.Load("BigWalkRadioMusic");
        foreach (var t in asm.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            ((BasePlugin)Activator.CreateInstance(t)).Load();

        var cam = new GameObject("Main Camera").AddComponent<Camera>();
        cam.transform.position = Vector3.zero;

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string l;
            while ((l = input.ReadLine()) != null) lines.Add(l);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        float waitUntil = 0f;
        while (true)
        {
            if (Time.unscaledTime >= waitUntil && lines.TryTake(out string cmd))
            {
                bool go = true;
                try { go = Run(cmd.Trim(), cam, ref waitUntil); }
                catch (Exception e) { Console.WriteLine("  bad command: " + e.Message); }
                if (!go) break;
            }
            else if (lines.IsCompleted && Time.unscaledTime >= waitUntil) break;
            Frames.Step();
            Thread.Sleep(16);
        }
        Frames.Quit();
        return 0;
    }

    [DllImport("libc")] static extern int fcntl(int fd, int cmd, int arg);
    [DllImport("libc")] static extern int dup2(int oldfd, int newfd);

    static bool Run(string cmd, Camera cam, ref float waitUntil)
    {
        if (cmd.Length == 0 || cmd.StartsWith("#")) return true;
        Console.WriteLine("> " + cmd);
        string[] w = cmd.Split(' ', 2);
        string rest = w.Length > 1 ? w[1] : "";
        var inv = CultureInfo.InvariantCulture;
        switch (w[0])
        {
            case "quit": return false;
            case "key": Frames.Press(Enum.Parse<KeyCode>(rest, true)); break;
            case "click": Gui.Click(rest); break;
            case "tap":
                var xy = rest.Split(' ').Select(x => float.Parse(x, inv)).ToArray();
                Gui.Tap(xy[0], xy[1]);
                break;
            case "slide":
                int sp = rest.LastIndexOf(' ');
                Gui.Slide(rest.Substring(0, sp), float.Parse(rest.Substring(sp + 1), inv));
                break;
            case "wait": waitUntil = Time.unscaledTime + float.Parse(rest, inv); break;
            case "screen":
                foreach (var it in Gui.LastPass) Console.WriteLine("  " + it);
                break;
            case "sources":
                foreach (var s in Frames.Sources)
                {
                    var p = s.transform.position;
                    Console.WriteLine($"  {s.name} clip={(s.clip != null ? s.clip.name : "-")} time={s.time:0.00} playing={s.isPlaying} volume={s.volume:0.000} pos={p}");
                }
                break;
            case "move":
                var a = rest.Split(' ').Select(x => float.Parse(x, inv)).ToArray();
                cam.transform.position = new Vector3(a[0], a[1], a[2]);
                cam.transform.eulerAngles = new Vector3(0f, a[3], 0f);
                break;
            default: Console.WriteLine("  unknown command: " + w[0]); break;
        }
        return true;
    }
}
