// The small host that Unity's player would be: the build's scenes, the fixed-step frame loop,
// and the console that drives the devices for a person (or the stepping entry for tests).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Host
    {
        static readonly List<(string name, Action build)> s_scenes = new List<(string, Action)>();
        static string s_pendingScene;
        // The console's finger: its id, whether it is down, where it is, and where it slides after the frame it lands in.
        static int s_touchId;
        static bool s_touching;
        static Vector2 s_touchAt;
        static Vector2? s_slideTo;

        public static void RegisterScene(string name, Action build)
        {
            s_scenes.RemoveAll(s => s.name == name);
            s_scenes.Add((name, build));
        }

        internal static void RequestScene(string name) { s_pendingScene = name; }

        // Calls the game's [RuntimeInitializeOnLoadMethod] methods around the first scene's load.
        public static void Boot(Assembly game, string firstScene)
        {
            RunInitializers(game, false);
            LoadNow(firstScene);
            RunInitializers(game, true);
        }

        static void RunInitializers(Assembly game, bool afterScene)
        {
            foreach (var t in game.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    // Every load type other than AfterSceneLoad runs in this single pass before
                    // the scene, in the order reflection lists the methods; Unity runs
                    // SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen and
                    // BeforeSceneLoad as separate steps in that order.
                    if (a == null || (a.loadType == RuntimeInitializeLoadType.AfterSceneLoad) != afterScene) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Lifecycle.Report(e.InnerException ?? e); }
                }
        }

        static void LoadNow(string name)
        {
            int index = s_scenes.FindIndex(s => s.name == name);
            if (index < 0)
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            Lifecycle.DestroyScene(false);
            Lifecycle.DeferAwake = true;
            try { s_scenes[index].build(); }
            catch (Exception e) { Lifecycle.Report(e); }
            finally { Lifecycle.DeferAwake = false; }
            Lifecycle.FlushDeferred();
            Time.LevelLoadTime = Time.time;
            SceneManager.Loaded(name);
        }

        // One frame of 1/60 s.
        public static void Step()
        {
            InputHost.BeginFrame();
            Time.Advance();
            Lifecycle.RunStarts();
            Lifecycle.Broadcast(m => m.Update);
            Lifecycle.RunCoroutines();
            Lifecycle.Broadcast(m => m.LateUpdate);
            Lifecycle.Broadcast(m => m.OnGUI);
            Lifecycle.EndOfFrame();
            if (s_pendingScene != null)
            {
                var name = s_pendingScene;
                s_pendingScene = null;
                LoadNow(name);
            }
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames && !Application.QuitRequested; i++) Step();
        }

        public static void RunSeconds(float seconds) => Step(Frames(seconds));

        static int Frames(float seconds) => Math.Max(1, (int)Math.Round(seconds / Time.Step));

        public static string ActiveScene => SceneManager.GetActiveScene().name;
        public static bool QuitRequested => Application.QuitRequested;
        public static IReadOnlyList<Exception> Errors => Lifecycle.Errors;

        // Sends OnApplicationQuit, tears every object down and writes PlayerPrefs, as the player does on quit.
        public static void Shutdown()
        {
            Lifecycle.Broadcast(m => m.OnApplicationQuit, false);
            Lifecycle.DestroyScene(true);
            PlayerPrefs.Save();
        }

        // A new session for tests: no objects, time at zero, devices and prefs as on a fresh start.
        public static void Reset()
        {
            Lifecycle.DestroyScene(true);
            Lifecycle.Errors.Clear();
            s_pendingScene = null;
            Time.Reset();
            Application.QuitRequested = false;
            Application.isFocused = true;
            Application.targetFrameRate = -1;
            Screen.fullScreen = true;
            QualitySettings.vSyncCount = 1;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            AudioListener.volume = 1f;
            AudioListener.pause = false;
            InputHost.Reset();
            PlayerPrefs.Reload();
        }

        // Runs the loop in real time, reading one command a line; returns the exit code.
        public static int RunConsole(TextReader input)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string l;
                while ((l = input.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            double next = 0;
            int busy = 0;
            string held = null;
            while (!Application.QuitRequested)
            {
                if (busy == 0 && held != null) { InputHost.Release(held); held = null; }
                if (busy == 0 && s_touching) { InputHost.Touch(s_touchId, s_touchAt, false); s_touching = false; }
                while (busy == 0 && !Application.QuitRequested)
                {
                    if (!lines.TryTake(out var line))
                    {
                        if (lines.IsCompleted) Application.Quit();
                        break;
                    }
                    busy = Command(line.Trim(), ref held);
                }
                if (Application.QuitRequested) break;
                Step();
                if (busy > 0) busy--;
                if (s_slideTo is Vector2 to) { s_touchAt = to; s_slideTo = null; InputHost.Touch(s_touchId, to, true); }

                // Pacing uses targetFrameRate, or 60 when it is not positive, and never looks at
                // QualitySettings.vSyncCount; Unity's desktop player ignores targetFrameRate while
                // vSyncCount is above zero and, at -1, does not cap at 60.
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                next += 1000.0 / fps;
                double wait = next - clock.Elapsed.TotalMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                else if (wait < -250) next = clock.Elapsed.TotalMilliseconds;
            }
            Shutdown();
            return 0;
        }

        // Carries out one console command; returns how many frames it lasts.
        static int Command(string line, ref string held)
        {
            if (line.Length == 0 || line.StartsWith("#")) return 0;
            int sp = line.IndexOf(' ');
            string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "press":
                case "hold":
                    if (args.Length == 0 || !InputHost.Press(args[0])) { Console.WriteLine($"? unknown control: {rest}"); return 0; }
                    held = args[0];
                    return verb == "press" ? 1 : Frames(args.Length > 1 ? ParseFloat(args[1]) : 0.1f);
                case "wait":
                    return Frames(args.Length > 0 ? ParseFloat(args[0]) : 1f);
                case "click":
                    if (!UiDebug.Click(rest)) Console.WriteLine($"? no visible button: {rest}");
                    return 1;
                case "screen":
                    Console.WriteLine("----- screen -----");
                    Console.Write(UiDebug.Screen());
                    Console.WriteLine("------------------");
                    return 0;
                case "pad":
                    InputHost.ConnectGamepad();
                    return 1;
                case "touch":
                    return Touch(args, line);
                case "mouse":
                    if (args.Length >= 2) InputHost.MouseDelta(ParseFloat(args[0]), ParseFloat(args[1]));
                    return 1;
                case "focus":
                    Application.SetFocus(rest.ToLowerInvariant() != "off");
                    return 1;
                case "quit":
                    Application.Quit();
                    return 0;
                default:
                    Console.WriteLine($"? unknown command: {line}");
                    return 0;
            }
        }

        // touch X Y [X2 Y2] [SECONDS]: one finger lands, slides in the next frame, stays down, then lifts.
        static int Touch(string[] args, string line)
        {
            var v = new float[args.Length];
            bool ok = args.Length >= 2 && args.Length <= 5;
            for (int i = 0; ok && i < args.Length; i++) ok = TryParseFloat(args[i], out v[i]);
            if (!ok) { Console.WriteLine($"? touch X Y [X2 Y2] [SECONDS]: {line}"); return 0; }
            s_touchAt = new Vector2(v[0], v[1]);
            if (!InputHost.Touch(++s_touchId, s_touchAt, true)) { Console.WriteLine("? no touchscreen (LIDAFLOW_MOBILE=1)"); return 0; }
            s_touching = true;
            s_slideTo = args.Length >= 4 ? new Vector2(v[2], v[3]) : (Vector2?)null;
            return Frames(args.Length % 2 == 1 ? v[args.Length - 1] : 0.1f);
        }

        static bool TryParseFloat(string s, out float f) =>
            float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out f);

        static float ParseFloat(string s) => TryParseFloat(s, out var f) ? f : 0f;
    }
}
