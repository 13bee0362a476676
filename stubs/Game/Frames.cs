// Stand-in for Unity's player loop: one call runs one frame (clock, input, network, Update, audio time, OnGUI); Quit sends OnApplicationQuit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public static class Frames
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly List<KeyCode> _queued = new List<KeyCode>();
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>That key is down for the next frame.</summary>
        public static void Press(KeyCode k) { lock (_queued) _queued.Add(k); }

        public static void Step()
        {
            float now = (float)Clock.Elapsed.TotalSeconds;
            Time.unscaledDeltaTime = Math.Max(0f, now - Time.unscaledTime);
            Time.unscaledTime = now;
            Input.down.Clear();
            lock (_queued) { Input.down.UnionWith(_queued); _queued.Clear(); }

            Mirror.NetworkLoop.Update();
            foreach (var src in GameObject.All<AudioSource>()) src.Advance(Time.unscaledDeltaTime);
            Call("Update");
            Gui.BeginPass();
            Event.current = new Event();
            Call("OnGUI");
            Gui.EndPass();
        }

        public static void Quit() => Call("OnApplicationQuit");

        /// <summary>Calls a message method on every live MonoBehaviour, found by reflection as Unity does.</summary>
        private static void Call(string message)
        {
            foreach (var mb in GameObject.All<MonoBehaviour>())
            {
                if (!mb.enabled) continue;
                var m = mb.GetType().GetMethod(message, Any, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { Console.WriteLine($"[Unity] {message} threw: {e.InnerException?.Message}"); }
            }
        }

        /// <summary>Every live AudioSource (stand-in only, for the host's `sources`).</summary>
        public static IEnumerable<AudioSource> Sources => GameObject.All<AudioSource>();
    }
}
