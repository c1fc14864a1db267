/*
 * Runs the game in-process for tests. Game restarts the program with its launch-time statics, its
 * environment variables and a temp data folder, then steps frames through Host, reads and clicks
 * the UI through UiDebug and presses controls through InputHost. TileServer serves an in-memory
 * file table on a free loopback port and counts every request per path. Tiles writes deterministic
 * tiles in the version-2 quantised layout or the version-3 Morton-coded deflated layout. Test
 * parallelisation is turned off because statics, environment variables and Console.Out are shared
 * by the whole process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LidarGame.Tests
{
    /// <summary>Starts the game as the program does, in a fresh data folder, and drives it frame by frame.</summary>
    static class Game
    {
        /// <summary>
        /// Holds the current run's temp folder; it is null until the first Start.
        /// </summary>
        public static string Data { get; private set; }

        /// <summary>A new run of the program: no objects, the game's statics as at launch, the start's scenes; mobile as LIDAFLOW_MOBILE=1.</summary>
        public static void Start(string manifestUrl = "", bool keepData = false, bool mobile = false)
        {
            // Setting the variable to null removes it, so a desktop run does not inherit mobile
            // mode from a previous test.
            Environment.SetEnvironmentVariable("LIDAFLOW_MOBILE", mobile ? "1" : null);
            // Host and statics are reset before Program.Start, so the program starts from launch
            // state.
            Host.Reset();
            ResetStatics();
            // keepData reuses the last folder, but a new folder is still created when no run has
            // happened yet.
            if (!keepData || Data == null)
                Data = Directory.CreateTempSubdirectory("lidaflow-test-").FullName;
            Environment.SetEnvironmentVariable("LIDAFLOW_DATA", Data);
            Environment.SetEnvironmentVariable("LIDAFLOW_MANIFEST_URL", manifestUrl);
            Program.Start();
        }

        /// <summary>Starts and lets the splash end by itself, so the main menu shows.</summary>
        public static void StartToMenu(string manifestUrl = "", bool keepData = false)
        {
            Start(manifestUrl, keepData);
            // The limit is 6 s of stepped frames. The result is not checked, so a menu that never
            // shows surfaces as the next Click failing with the screen text.
            RunUntil(() => Screen.Contains("NOUVEAU JEU") || Screen.Contains("CONTINUER"), 6f);
        }

        /// <summary>A map of n × n tiles of the given size, installed as a finished download would leave it.</summary>
        public static void InstallMap(int n = 3, int version = 2, int points = 20000, float size = 1000f)
        {
            string dir = Path.Combine(Data, "baked_tiles");
            Directory.CreateDirectory(dir);
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                    File.WriteAllBytes(Path.Combine(dir, $"tile_{x}_{y}.bin"), Tiles.Make(version, x * size, y * size, size, points, x * 31 + y));
            File.WriteAllText(Path.Combine(dir, "download_complete.txt"), "ok");
        }

        /// <summary>A new run straight into the "Game" scene on an installed map, once the drone is ready.</summary>
        public static void StartInGame(int n = 3, int version = 2, int points = 20000, float size = 1000f, bool keepData = false, bool mobile = false)
        {
            Start(keepData: keepData, mobile: mobile);
            // With keepData the tiles installed by the earlier run are reused instead of written
            // again.
            if (!keepData) InstallMap(n, version, points, size);
            UnityEngine.SceneManagement.SceneManager.LoadScene("Game");
            WaitForDrone();
            Run(0.5f);
        }

        /// <summary>Steps until the drone's ScanGame is ready.</summary>
        public static void WaitForDrone() =>
            Assert.True(Await(() => Find<ScanGame>()?.Ups != null, 10), "no ScanGame\n" + Screen);

        /// <summary>Steps frames at the player's pace (60 a second) until done: downloads and tile parsing run off the frame loop.</summary>
        public static bool Await(Func<bool> done, double wallSeconds = 5)
        {
            // Frame k may not start before k/60 s of wall time, which gives background threads
            // real time to work. For example, frame 30 is due at 500 ms; if 420 ms have passed,
            // the loop sleeps 80 ms, and if it is late it steps on at once.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int frame = 1; clock.Elapsed.TotalSeconds < wallSeconds; frame++)
            {
                if (done()) return true;
                Host.Step();
                int ahead = (int)(frame * 1000.0 / 60.0 - clock.Elapsed.TotalMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
            // A last check after the timeout catches work that finished during the final frame.
            return done();
        }

        /// <summary>Ends the run as the player does on quit (OnApplicationQuit, PlayerPrefs written).</summary>
        public static void Quit() => Host.Shutdown();

        // The game's static fields as they stand when the program is loaded, put back on each start.
        static readonly List<(FieldInfo field, object value)> s_initialStatics = new List<(FieldInfo, object)>();

        /// <summary>
        /// Runs once when the test assembly loads, before any test. Static constructors are run
        /// first so the snapshot holds initialised values. Open generic types are skipped because
        /// they cannot be initialised or read. Const and readonly fields are skipped because
        /// SetValue cannot restore them.
        /// </summary>
        [ModuleInitializer]
        internal static void SnapshotStatics()
        {
            foreach (var t in typeof(Program).Assembly.GetTypes())
            {
                if (t.ContainsGenericParameters) continue;
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral && !f.IsInitOnly) s_initialStatics.Add((f, f.GetValue(null)));
            }
        }

        static void ResetStatics()
        {
            foreach (var (field, value) in s_initialStatics) field.SetValue(null, value);
        }

        public static void Run(float seconds) => Host.RunSeconds(seconds);
        public static void Frame() => Host.Step();

        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            // The limit is counted in stepped frames of 1/60 s, not wall time, so 6f means 360
            // steps however long they take.
            for (float t = 0f; t < maxSeconds; t += 1f / 60f)
            {
                if (done()) return true;
                Host.Step();
            }
            return done();
        }

        /// <summary>
        /// The control is held for one frame, then released and stepped again, so the game sees
        /// both the press and the release.
        /// </summary>
        public static void Press(string control)
        {
            Assert.True(InputHost.Press(control), "unknown control " + control);
            Host.Step();
            InputHost.Release(control);
            Host.Step();
        }

        public static void Hold(string control, float seconds)
        {
            Assert.True(InputHost.Press(control), "unknown control " + control);
            Host.RunSeconds(seconds);
            InputHost.Release(control);
            Host.Step();
        }

        public static void Click(string text)
        {
            Assert.True(UiDebug.Click(text), "no visible button " + text + "\n" + Screen);
            Host.Step();
        }

        public static string Screen => UiDebug.Screen();

        public static void Shows(string text) => Assert.True(Screen.Contains(text), "not on screen: " + text + "\n" + Screen);

        /// <summary>What the game prints on standard output while run runs (it is still printed).</summary>
        public static string Log(Action run)
        {
            // Output goes to a synchronized writer because background threads may print during
            // run. The original writer is restored in finally, then receives the captured text.
            var was = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(sw));
            try { run(); }
            finally { Console.SetOut(was); }
            was.Write(sw.ToString());
            return sw.ToString();
        }

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();
    }

    /// <summary>The map server for tests: serves the files it is given on 127.0.0.1.</summary>
    sealed class TileServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly ConcurrentDictionary<string, byte[]> _files = new ConcurrentDictionary<string, byte[]>();
        public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
        public string Root { get; }

        public TileServer()
        {
            // Binding to port 0 makes the OS pick a free port; the probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            // The thread is a background thread, so it does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url(string path) => Root + path;
        /// <summary>
        /// Concurrent dictionaries are used because the test thread calls Put and Remove while
        /// Serve reads on its own thread.
        /// </summary>
        public void Put(string path, byte[] data) => _files[path] = data;
        public void Put(string path, string text) => _files[path] = Encoding.UTF8.GetBytes(text);
        public void Remove(string path) => _files.TryRemove(path, out _);

        /// <summary>A map of n × n tiles of 1 km, and its catalogue; returns the tiles.txt URL.</summary>
        public string PutMap(string name, int n, int version = 2, int points = 4000)
        {
            var sb = new StringBuilder();
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                {
                    string file = $"{name}/tile_{x}_{y}.bin";
                    Put(file, Tiles.Make(version, x * 1000f, y * 1000f, 1000f, points, x * 31 + y));
                    sb.Append(Url(file)).Append('\n');
                }
            Put(name + "/tiles.txt", sb.ToString());
            return Url(name + "/tiles.txt");
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once the listener is stopped, and that ends the thread.
                try { ctx = _listener.GetContext(); }
                catch { return; }
                string path = ctx.Request.Url.AbsolutePath.TrimStart('/');
                // The hit is counted before the lookup, so 404 answers are counted too; retry
                // tests rely on this.
                Hits.AddOrUpdate(path, 1, (_, c) => c + 1);
                try
                {
                    if (_files.TryGetValue(path, out var data))
                    {
                        ctx.Response.ContentLength64 = data.Length;
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }

    /// <summary>Writes small tiles in the .bin format that VerticalBinLoader reads (versions 2 and 3).</summary>
    static class Tiles
    {
        /// <summary>
        /// A smooth height field between 95 and 145 (120 ± 15 ± 10), so quantised heights have a
        /// known spread.
        /// </summary>
        public static float Height(float x, float y) => 120f + 15f * MathF.Sin(x * 0.004f) + 10f * MathF.Cos(y * 0.003f);

        public static byte[] Make(int version, float x0, float y0, float size, int count, int seed)
        {
            var rng = new System.Random(seed);
            var xs = new float[count]; var ys = new float[count]; var zs = new float[count];
            float zMin = float.MaxValue, zMax = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                xs[i] = x0 + (float)rng.NextDouble() * size;
                ys[i] = y0 + (float)rng.NextDouble() * size;
                zs[i] = Height(xs[i], ys[i]);
                zMin = Math.Min(zMin, zs[i]); zMax = Math.Max(zMax, zs[i]);
            }
            // This keeps the height range at least 1, so the quantisation below never divides by
            // zero when all heights are equal.
            zMax = Math.Max(zMax, zMin + 1f);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Header: magic, version and point count, then the minimum and maximum corners of the
            // bounding box as floats.
            w.Write(Encoding.ASCII.GetBytes("LTIL"));
            w.Write(version);
            w.Write(count);
            w.Write(x0); w.Write(y0); w.Write(zMin);
            w.Write(x0 + size); w.Write(y0 + size); w.Write(zMax);
            if (version == 2)
            {
                for (int i = 0; i < count; i++)
                {
                    // Each axis is quantised to a ushort over the box (see Q), followed by a
                    // random intensity in the high byte. The random generator continues after the
                    // positions, so the same seed gives the same bytes.
                    w.Write(Q(xs[i], x0, size)); w.Write(Q(ys[i], y0, size)); w.Write(Q(zs[i], zMin, zMax - zMin));
                    w.Write((ushort)(rng.Next(256) << 8));
                }
            }
            else
            {
                // One level: Morton codes (x even bits, y odd bits, 13 bits each), 14-bit heights,
                // intensities, each as deltas in byte planes, raw deflate.
                var codes = new uint[count]; var hs = new ushort[count];
                for (int i = 0; i < count; i++)
                {
                    // Positions go onto a 13-bit grid from 0 to 8191.
                    uint qx = (uint)Math.Round((xs[i] - x0) / size * 8191f);
                    uint qy = (uint)Math.Round((ys[i] - y0) / size * 8191f);
                    codes[i] = Spread(qx) | (Spread(qy) << 1);
                    hs[i] = (ushort)Math.Round((zs[i] - zMin) / (zMax - zMin) * 16383f);
                }
                var order = new int[count];
                for (int i = 0; i < count; i++) order[i] = i;
                // A copy of the codes is sorted with order as the items, so order lists point
                // indices in Morton order while codes stays indexed by point.
                Array.Sort((uint[])codes.Clone(), order);
                var raw = new byte[count * 7];
                uint pc = 0; ushort ph = 0; byte pi = 0;
                for (int k = 0; k < count; k++)
                {
                    int i = order[k];
                    // Deltas are taken from the previous point in sorted order, starting from 0,
                    // and wrap as unsigned values.
                    uint dc = codes[i] - pc; ushort dh = (ushort)(hs[i] - ph); byte inten = (byte)rng.Next(256); byte di = (byte)(inten - pi);
                    pc = codes[i]; ph = hs[i]; pi = inten;
                    // Byte planes: plane b holds byte b of every code delta. Four code planes, two
                    // height planes and one intensity plane make 7 bytes per point.
                    for (int b = 0; b < 4; b++) raw[b * count + k] = (byte)(dc >> (8 * b));
                    raw[4 * count + k] = (byte)dh; raw[5 * count + k] = (byte)(dh >> 8);
                    raw[6 * count + k] = di;
                }
                var packed = new MemoryStream();
                // leaveOpen keeps packed usable after the deflate stream is disposed, and
                // disposing it writes the final block.
                using (var d = new DeflateStream(packed, CompressionLevel.Fastest, true)) d.Write(raw, 0, raw.Length);
                // The section holds a level count of 1, then the point count and the compressed
                // length before the data.
                w.Write(1);
                w.Write(count); w.Write((int)packed.Length);
                w.Write(packed.ToArray());
            }
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// The value is scaled to 0..65535 and clamped so that rounding at the box edges cannot
        /// overflow. For example, v = min + range/2 gives 32767.
        /// </summary>
        static ushort Q(float v, float min, float range) => (ushort)Math.Clamp((v - min) / range * 65535f, 0f, 65535f);

        /// <summary>
        /// Spreads the low 13 bits so that bit i moves to bit 2i. For example, 5 (bits 0 and 2)
        /// becomes bits 0 and 4, which is 17.
        /// </summary>
        static uint Spread(uint v)
        {
            v &= 0x1fff;
            v = (v | (v << 8)) & 0x00ff00ff;
            v = (v | (v << 4)) & 0x0f0f0f0f;
            v = (v | (v << 2)) & 0x33333333;
            v = (v | (v << 1)) & 0x55555555;
            return v;
        }
    }
}
