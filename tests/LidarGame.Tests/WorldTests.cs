/*
 * End-to-end tests start the game, install a tiled point-cloud map, load the "Game" scene and
 * check the screen text, the log and the scene objects. Lower-level tests write tile files byte by
 * byte with Tiles.Make and call BinTile, TileStreamer and WorldBarrier directly. InGame loads a
 * map and waits for WorldReady, Stream ticks a streamer until its tile set settles, TileFile
 * writes bytes to a fresh temp file, and LoadedTiles lists the tile meshes currently shown. Most
 * tests finish by requiring Host.Errors to be empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LidarGame.Tests
{
    public class WorldTests
    {
        [Fact]
        public void NonJouerShowsTheLoadingScreenThenBuildsTheStreamedWorldAroundTheDrone()
        {
            // PutMap builds a 3 × 3 grid here; the log check for 9 catalogued tiles depends on
            // that size.
            using var server = new TileServer();
            string tiles = server.PutMap("m", 3, points: 3000);
            // The catalogue entry "Colline" points at the tile location PutMap returned, so the
            // menu lists exactly that one map.
            server.Put("maps.json", "{\"maps\":[{\"mapName\":\"Colline\",\"TileTxt\":\"" + tiles + "\"}]}");
            // Game.Log captures the log written during the action; its lines are checked after the
            // lambda returns.
            string log = Game.Log(() =>
            {
                Game.StartToMenu(server.Url("maps.json"));
                Game.Click("NOUVEAU JEU");
                Assert.True(Game.Await(() => Game.Screen.Contains("Colline")), Game.Screen);
                Game.Click("Colline");
                Assert.True(Game.Await(() => Game.Screen.Contains("NON, JOUER")), Game.Screen);
                Game.Click("NON, JOUER");
                // The loading screen must be up right after the click, before the scene has
                // switched.
                Assert.Contains("CHARGEMENT DU NUAGE", Game.Screen);
                Assert.Contains("> initialisation du moteur de rendu", Game.Screen);

                // The scene switch must happen within one second of game time.
                Assert.True(Game.RunUntil(() => Host.ActiveScene == "Game", 1f));
                // The loading screen must then stay for at least 0.8 + 0.4 = 1.2 s of unscaled
                // time after the scene became active, even though the world is already ready.
                float loaded = Time.unscaledTime;
                var pcr = Game.Find<PointCloudRenderer>();
                Assert.True(Game.Await(() => !Game.Screen.Contains("CHARGEMENT")), Game.Screen);
                Assert.True(pcr.WorldReady);
                Assert.True(Time.unscaledTime - loaded >= 0.8f + 0.4f);
            });

            Assert.Contains("[LidarGame] dossier tuiles : " + Path.Combine(Game.Data, "baked_tiles"), log);
            Assert.Contains("[LidarGame] RevealManager cree : grille", log);
            // 9 tiles is the 3 × 3 grid; 25 is the default cache size, also shown later as "tuiles
            // 9/25".
            Assert.Contains("[LidarGame] 9 tuiles au catalogue, cache 25", log);
            // 12 walls is one per outer tile edge of the 3 × 3 grid, three per side; the L-shaped
            // map below gives 8 by the same count.
            Assert.Contains("[LidarGame] barriere de monde : 12 parois", log);
            // x = 1500 is the middle of the 0–3000 m span that the barrier test relies on.
            Assert.Contains("[LidarGame] vehicule spawn a (1500.00,", log);
            Assert.Contains("[LidarGame] ScanGame pret, reveal=ok, base=ok", log);

            var drone = Game.Find<VehicleController>();
            Assert.NotNull(drone.GetComponent<ScanGame>());
            Assert.NotNull(drone.GetComponent<DroneTrail>());
            Assert.NotNull(BaseStation.Instance);
            Assert.NotNull(Game.Find<AnomalyManager>());
            Assert.NotNull(Game.Find<EnemyManager>());
            Assert.NotNull(Game.Find<MinimapHUD>());
            Assert.NotNull(Game.Find<GameHud>());
            Assert.NotNull(WorldAmbiance.Instance);
            Assert.NotNull(WorldBarrier.Instance);
            // With a vehicle, the chase camera follows the drone and the free camera stays off;
            // the no-vehicle test checks the reverse.
            Assert.Same(drone.transform, Camera.main.GetComponent<ChaseCamera>().target);
            Assert.False(Camera.main.GetComponent<FreeCamera>().enabled);

            // Starting HUD: score 0, 0 Ko of the 50 Mo data store, battery and integrity full, and
            // no FPS line until stats are switched on.
            string hud = Game.Screen;
            Assert.Contains("\n  0\n", hud);
            Assert.Contains("0 Ko / 50 Mo", hud);
            Assert.Contains("BATTERIE\n  100 %", hud);
            Assert.Contains("INTÉGRITÉ\n  100 %", hud);
            Assert.Contains("LIAISON", hud);
            Assert.Contains("MODE SCAN", hud);
            Assert.DoesNotContain("FPS", hud);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void StatsTurnedOnInThePauseSettingsShowFpsPointsBudgetAndTiles()
        {
            InGame();
            Assert.DoesNotContain("FPS ·", Game.Screen);
            Game.Press("Escape");
            Game.Click("Paramètres");
            // The "> " marker shows the selected row; the loop presses down at most 30 times until
            // it sits on the stats row, which must start at NON.
            for (int i = 0; i < 30 && !Game.Screen.Contains("Stats (FPS / tuiles / budget)\n> "); i++)
                Game.Press("DownArrow");
            Assert.Contains("Stats (FPS / tuiles / budget)\n> NON", Game.Screen);
            Game.Press("Enter");
            Assert.Contains("Stats (FPS / tuiles / budget)\n> OUI", Game.Screen);
            // The first Escape leaves the settings and the second closes the pause menu.
            Game.Press("Escape");
            Game.Press("Escape");
            Game.Run(0.5f);
            // The test host runs at exactly 60 FPS, and all 9 tiles are loaded out of the 25-tile
            // cache.
            Assert.Matches(@"\n  60 FPS · \d+\.\d M pts · budget \d+\.\d M · tuiles 9/25\n", Game.Screen);
            Assert.Empty(Host.Errors);
        }

        /// <summary>
        /// Each row gives the held controls and the expected unit motion on the right, up, forward
        /// and turn axes; pad rows connect a gamepad first.
        /// </summary>
        [Theory]
        [InlineData(false, new[] { "W" }, 0, 0, 1, 0)]
        [InlineData(false, new[] { "Z" }, 0, 0, 1, 0)]
        [InlineData(false, new[] { "A" }, -1, 0, 0, 0)]
        [InlineData(false, new[] { "Space" }, 0, 1, 0, 0)]
        [InlineData(false, new[] { "LeftCtrl" }, 0, -1, 0, 0)]
        [InlineData(false, new[] { "E" }, 0, 0, 0, 1)]
        [InlineData(false, new[] { "LeftShift", "W" }, 0, 0, 3, 0)]
        [InlineData(true, new[] { "leftStick/up" }, 0, 0, 1, 0)]
        [InlineData(true, new[] { "rightShoulder" }, 0, 1, 0, 0)]
        [InlineData(true, new[] { "rightStick/right" }, 0, 0, 0, 1)]
        [InlineData(true, new[] { "leftTrigger", "leftStick/up" }, 0, 0, 3, 0)]
        public void HeldControlsFlyTheDroneAndTheChaseCameraFollows(bool pad, string[] controls, int right, int up, int forward, int turn)
        {
            InGame();
            if (pad) InputHost.ConnectGamepad();
            var drone = Game.Find<VehicleController>().transform;
            Vector3 p0 = drone.position;
            float yaw0 = drone.eulerAngles.y;
            // Press returns false for a control name it cannot resolve, and that name becomes the
            // failure message.
            foreach (var c in controls) Assert.True(InputHost.Press(c), c);
            Game.Run(1f);
            foreach (var c in controls) InputHost.Release(c);
            Vector3 d = drone.position - p0;
            float turned = Mathf.DeltaAngle(yaw0, drone.eulerAngles.y);

            // Full speed is 55 m/s (climb 70 %), eased in at 4/s: about 41 m in the first second.
            Assert.InRange(d.x, right * 41f - 5f, right * 41f + 5f);
            // 29 m is 70 % of the 41 m first-second distance.
            Assert.InRange(d.y, up * 29f - 4f, up * 29f + 4f);
            // Boost rows (LeftShift on keyboard, leftTrigger on pad) expect three times the
            // distance, about 123 m.
            Assert.InRange(d.z, forward * 41f - 5f, forward * 41f + 5f);
            // A held turn gives about 110° of yaw in one second.
            Assert.InRange(turned, turn * 110f - 3f, turn * 110f + 3f);
            Game.Run(0.5f);
            // After another half second the camera has caught up to within 10–30 m of the drone.
            Assert.InRange(Vector3.Distance(Camera.main.transform.position, drone.position), 10f, 30f);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void MouseMotionOrbitsTheChaseCameraAroundTheDrone()
        {
            InGame();
            var drone = Game.Find<VehicleController>().transform;
            var cam = Camera.main.transform;
            Game.Run(1f);
            // Once settled, the camera sits straight behind the drone along +z, so the bearing
            // from camera to drone is 0°.
            Assert.Equal(0f, Mathf.Atan2(drone.position.x - cam.position.x, drone.position.z - cam.position.z) * Mathf.Rad2Deg, 0.5f);
            InputHost.MouseDelta(100f, 0f);
            Game.Run(2f);
            float after = Mathf.Atan2(drone.position.x - cam.position.x, drone.position.z - cam.position.z) * Mathf.Rad2Deg;
            // A 100-unit horizontal mouse move orbits the camera by 18°, that is 0.18° per unit,
            // and the camera yaw turns with it so it keeps facing the drone.
            Assert.Equal(18f, after, 0.5f);
            Assert.Equal(18f, cam.eulerAngles.y, 0.5f);
        }

        [Fact]
        public void TheWorldBarrierStopsTheDroneAtTheMapEdgeAndTheHudTellsTheDistanceToTheBase()
        {
            InGame();
            var drone = Game.Find<VehicleController>().transform;
            InputHost.Press("LeftShift");
            // Boosting west for 12 s would carry the drone well past x = 0, so the final position
            // shows where the barrier stops it.
            Game.Hold("A", 12f);
            InputHost.Release("LeftShift");
            // The drone halts 5 m inside the west edge, while z stays near the 1500 m spawn.
            Assert.InRange(drone.position.x, 5f, 5.01f);
            Assert.InRange(drone.position.z, 1490f, 1510f);
            Game.Run(0.3f);
            Vector3 toBase = drone.position - BaseStation.Instance.transform.position;
            // The distance to the base is measured in the horizontal plane only, then rounded to
            // whole metres by the "0" format.
            toBase.y = 0f;
            Assert.Contains($"BASE · {toBase.magnitude:0} m", Game.Screen);
        }

        [Fact]
        public void TilesLoadAndUnloadAroundTheDroneAsItFlies()
        {
            // A 4 × 4 grid of 1000 m tiles makes room for a start tile and a far corner tile that
            // cannot both be loaded with a 4-tile cache.
            InGame(4, 2000);
            var pcr = Game.Find<PointCloudRenderer>();
            var drone = Game.Find<VehicleController>().transform;
            pcr.MaxCacheTiles = 4;
            pcr.showStats = true;
            Game.Run(1f);
            int cx = Mathf.FloorToInt(drone.position.x / 1000f), cz = Mathf.FloorToInt(drone.position.z / 1000f);
            // The far corner is taken on the opposite side of the grid on each axis: column 3 when
            // the start column is 0 or 1, otherwise column 0, and the same for rows.
            string start = $"tile_{cx}_{cz}", farCorner = $"tile_{(cx < 2 ? 3 : 0)}_{(cz < 2 ? 3 : 0)}";
            Assert.Contains(start, LoadedTiles());
            Assert.DoesNotContain(farCorner, LoadedTiles());
            Assert.Contains($"tuiles {LoadedTiles().Length}/4", Game.Screen);

            // Boost diagonally toward that far corner: east if the drone starts in the west half,
            // north if it starts in the south half.
            foreach (var key in new[] { "LeftShift", cx < 2 ? "D" : "A", cz < 2 ? "W" : "S" }) InputHost.Press(key);
            Game.Run(14f);
            InputHost.ReleaseAll();
            Game.Run(1f);
            var loaded = LoadedTiles();
            Assert.Contains(farCorner, loaded);
            Assert.DoesNotContain(start, loaded);
            // The loaded count may exceed MaxCacheTiles, and the HUD shows the actual count over
            // 4.
            Assert.InRange(loaded.Length, 4, 8);
            Assert.Contains($"tuiles {loaded.Length}/4", Game.Screen);
            Assert.Empty(Host.Errors);
        }

        /// <summary>
        /// The host runs at 60 FPS, so a 50 FPS target leaves room to raise the budget, a 90 FPS
        /// target forces it down, and with auto quality off it must not move.
        /// </summary>
        [Theory]
        [InlineData(true, 50f, 1)]
        [InlineData(true, 90f, -1)]
        [InlineData(false, 90f, 0)]
        public void AutoQualityMovesThePointBudgetWithTheMeasuredFps(bool auto, float targetFps, int direction)
        {
            InGame();
            var pcr = Game.Find<PointCloudRenderer>();
            pcr.autoQuality = auto;
            pcr.targetFPS = targetFps;
            int before = pcr.pointBudget;
            Game.Run(4f);
            Assert.Equal(direction, Math.Sign(pcr.pointBudget - before));
        }

        [Fact]
        public void WithoutVehicleTheFreeCameraFliesTheView()
        {
            InGame(set: pcr => pcr.spawnVehicle = false);
            Assert.Null(Game.Find<VehicleController>());
            var fly = Camera.main.GetComponent<FreeCamera>();
            Assert.True(fly.enabled);
            var cam = Camera.main.transform;

            // Without the right mouse button held, mouse motion must not turn the view.
            InputHost.MouseDelta(200f, 0f);
            Game.Frame();
            Assert.Equal(0f, cam.eulerAngles.y, 0.01f);
            InputHost.Press("rightButton");
            InputHost.MouseDelta(200f, 0f);
            Game.Frame();
            InputHost.Release("rightButton");
            // 200 units with the button held turn the view by 30°, that is 0.15° per unit.
            Assert.Equal(30f, cam.eulerAngles.y, 0.01f);

            Vector3 p0 = cam.position;
            Game.Hold("W", 1f);
            Vector3 moved = cam.position - p0;
            // Holding W for one second moves about 300 m, give or take 10 m, straight along the
            // camera's forward.
            Assert.Equal(300f, moved.magnitude, 10f);
            Assert.True(Vector3.Angle(moved, cam.forward) < 1f);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void WithScanModeOffTheWholeCloudShowsAndNoScanGameIsMade()
        {
            InGame(set: pcr => pcr.scanMode = false);
            Assert.NotNull(Game.Find<VehicleController>());
            Assert.Null(Game.Find<ScanGame>());
            Game.Hold("W", 0.5f);
            Assert.Empty(Host.Errors);
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void BinTileReadsTheBoundsAndPointsOfBothVersions(int version)
        {
            // This tile covers x 2000–3000 and z 1000–2000 and holds 500 points.
            string file = TileFile(Tiles.Make(version, 2000f, 1000f, 1000f, 500, 7));
            Assert.True(BinTile.ReadHeaderBounds(file, out var bounds, out int n));
            Assert.Equal(500, n);
            Assert.Equal((2000f, 3000f, 1000f, 2000f), (bounds.min.x, bounds.max.x, bounds.min.z, bounds.max.z));
            // Heights must lie within 95–145 m and span at least 1 m.
            Assert.InRange(bounds.min.y, 95f, bounds.max.y - 1f);
            Assert.InRange(bounds.max.y, bounds.min.y + 1f, 145f);

            // Each case is (point cap, destination length, expected count): a cap of 0 reads all
            // 500 points, a cap of 120 stops at 120, and a 50-slot destination stops at 50.
            foreach (var (max, dst, expected) in new[] { (0, 500, 500), (120, 500, 120), (0, 50, 50) })
            {
                var pts = new VPoint[dst];
                Assert.Equal(expected, BinTile.ParseInto(file, max, pts, new TileScratch(), out var parsed));
                Assert.Equal(bounds, parsed);
                foreach (var p in pts.Take(expected))
                {
                    // Every parsed point lies within 0.1 m of the header bounds (squared distance
                    // below 0.01) and on the Tiles.Height surface to within 0.5 m.
                    Assert.True(bounds.SqrDistance(new Vector3(p.x, p.y, p.z)) < 0.01f, $"{p.x} {p.y} {p.z} {bounds}");
                    Assert.Equal(Tiles.Height(p.x, p.z), p.y, 0.5f);
                }
            }
        }

        /// <summary>
        /// Row 1 cuts a v2 file to a 36-byte header plus 100 whole 8-byte points and 5 stray bytes,
        /// so ParseInto returns 100. Row 2 keeps a readable v3 header but truncates the rest. Row 3
        /// leaves too little for a header. Row 4 overwrites the version field at byte 4 with 4.
        /// </summary>
        [Theory]
        [InlineData(2, "cut", 36 + 100 * 8 + 5, true, "100")]
        [InlineData(3, "cut", 36 + 4 + 8 + 40, true, "fichier tronque")]
        [InlineData(2, "cut", 20, false, "format invalide")]
        [InlineData(2, "version", 4, false, "version 4 inconnue")]
        public void BinTileCopesWithTruncatedFilesAndRejectsBadMagicOrVersion(int version, string fault, int value, bool headerReads, string result)
        {
            byte[] data = Tiles.Make(version, 0f, 0f, 1000f, 500, 3);
            if (fault == "cut") Array.Resize(ref data, value);
            if (fault == "version") BitConverter.GetBytes(value).CopyTo(data, 4);
            string file = TileFile(data);

            Assert.Equal(headerReads, BinTile.ReadHeaderBounds(file, out _, out _));
            var pts = new VPoint[500];
            // A numeric result is the expected point count; any other result is text that the
            // thrown message must contain.
            if (int.TryParse(result, out int count))
                Assert.Equal(count, BinTile.ParseInto(file, 0, pts, new TileScratch(), out _));
            else
                Assert.Contains(result, Assert.ThrowsAny<Exception>(() => BinTile.ParseInto(file, 0, pts, new TileScratch(), out _)).Message);
        }

        [Fact]
        public void TileStreamerCataloguesOnlyReadableTilesAndFailsWithNone()
        {
            string dir = Directory.CreateTempSubdirectory("lidaflow-tiles-").FullName;
            byte[] bad = Tiles.Make(2, 0f, 0f, 1000f, 10, 1);
            // Each of the first three files is unusable: one has a broken first byte, one has zero
            // points, and one is 10 zero bytes. With only these, the constructor must throw.
            bad[0] = (byte)'X';
            File.WriteAllBytes(Path.Combine(dir, "tile_0_0.bin"), bad);
            File.WriteAllBytes(Path.Combine(dir, "tile_1_0.bin"), Tiles.Make(2, 1000f, 0f, 1000f, 0, 2));
            File.WriteAllBytes(Path.Combine(dir, "tile_2_0.bin"), new byte[10]);
            var err = Assert.ThrowsAny<Exception>(() => new TileStreamer(dir, null, null, 0));
            Assert.Contains("aucune tuile lisible", err.Message);

            File.WriteAllBytes(Path.Combine(dir, "tile_3_0.bin"), Tiles.Make(3, 3000f, 0f, 1000f, 10, 3));
            File.WriteAllBytes(Path.Combine(dir, "tile_3_1.bin"), Tiles.Make(2, 3000f, 1000f, 1000f, 10, 4));
            var streamer = new TileStreamer(dir, null, null, 0);
            // Only the two valid tiles are catalogued, and the union bounds come from them alone:
            // x starts at 3000 and z ends at 2000.
            Assert.Equal(2, streamer.TotalTiles);
            Assert.Equal(3000f, streamer.UnionBounds.min.x);
            Assert.Equal(2000f, streamer.UnionBounds.max.z);
        }

        [Fact]
        public void TileStreamerLoadsTheNearestTilesKeepsAMarginAndEvictsTheRest()
        {
            Game.Start();
            string dir = Directory.CreateTempSubdirectory("lidaflow-tiles-").FullName;
            for (int x = 0; x < 4; x++)
                for (int z = 0; z < 4; z++)
                    File.WriteAllBytes(Path.Combine(dir, $"tile_{x}_{z}.bin"), Tiles.Make(2, x * 1000f, z * 1000f, 1000f, 200, x * 4 + z));
            var streamer = new TileStreamer(dir, new Material(Shader.Find("LidarGame/PointsBillboard")), new GameObject("PointCloud").transform, 0) { MaxCacheTiles = 4 };
            streamer.Begin(null);
            try
            {
                // Focused on tile (0,0), the streamer loads the four nearest tiles, filling the
                // 4-tile cache.
                Assert.Equal("tile_0_0 tile_0_1 tile_1_0 tile_1_1", Stream(streamer, 0, 0, 4));
                // Moving to (1,0) adds tile_2_0 but keeps all four earlier tiles, so five are
                // loaded against a cache of 4.
                Assert.Equal("tile_0_0 tile_0_1 tile_1_0 tile_1_1 tile_2_0", Stream(streamer, 1, 0, 5));
                // At the far corner (3,3), everything from the first corner is evicted and only
                // the 2 × 2 block around (3,3) remains.
                Assert.Equal("tile_2_2 tile_2_3 tile_3_2 tile_3_3", Stream(streamer, 3, 3, 4));
                Assert.Equal("tuiles 4/4", streamer.Status);
            }
            finally { streamer.Dispose(); }
        }

        [Theory]
        [InlineData(1_000_000)]
        [InlineData(6000)]
        public void ThePointBudgetIsSplitNearestFirstOverTheTilesInView(int budget)
        {
            InGame(3, 3000);
            var pcr = Game.Find<PointCloudRenderer>();
            pcr.autoQuality = false;
            pcr.pointBudget = budget;
            Game.Run(1f);
            // The streamer is held in the renderer's private _streamer field and read by
            // reflection.
            var streamer = (TileStreamer)typeof(PointCloudRenderer).GetField("_streamer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pcr);
            var planes = GeometryUtility.CalculateFrustumPlanes(Camera.main);
            var inView = streamer.Loaded.Where(t => GeometryUtility.TestPlanesAABB(planes, t.bounds)).ToList();
            var under = streamer.NearestTo(Game.Find<VehicleController>().transform.position);
            Assert.Equal(9, streamer.Loaded.Count);
            Assert.InRange(inView.Count, 2, 8);
            Assert.Contains(under, inView);
            Assert.Equal(under.loaded, under.visible);
            // 9 × 3000 is every loaded point, so a budget of 1,000,000 shows every in-view tile in
            // full. A budget of 6000 must be split to within 10 %, with the tile under the drone
            // shown in full and each other in-view tile shown only in part.
            if (budget >= 9 * 3000)
                Assert.All(inView, t => Assert.Equal(t.loaded, t.visible));
            else
            {
                Assert.InRange(inView.Sum(t => t.visible), budget * 0.9f, budget * 1.1f);
                Assert.All(inView.Where(t => t != under), t => Assert.InRange(t.visible, 1, t.loaded - 1));
            }
        }

        /// <summary>
        /// Rows are old x/z, new x/z and expected x/z. Map edges clamp 5 m inside, and the diagonal
        /// into the missing (1,1) tile is refused on both axes, though either axis alone would land
        /// in a present tile. A drone already outside the map at x = -50 keeps its move. The height
        /// always passes through unchanged.
        /// </summary>
        [Theory]
        [InlineData(500f, 500f, 600f, 700f, 600f, 700f)]
        [InlineData(500f, 500f, -20f, 520f, 5f, 520f)]
        [InlineData(500f, 500f, 480f, -30f, 480f, 5f)]
        [InlineData(995f, 995f, 1010f, 1010f, 995f, 995f)]
        [InlineData(-50f, 500f, -60f, 510f, -60f, 510f)]
        public void TheWorldBarrierClampsMovesIntoMissingTilesAndLetsTheOtherAxisSlide(float ox, float oz, float nx, float nz, float ex, float ez)
        {
            Game.Start();
            string log = Game.Log(() => new WorldBarrier(LShapedMap(), new GameObject("PointCloud").transform));
            Assert.Contains("[LidarGame] barriere de monde : 8 parois", log);
            Vector3 got = WorldBarrier.Instance.Clamp(new Vector3(ox, 200f, oz), new Vector3(nx, 210f, nz));
            Assert.Equal(new Vector3(ex, 210f, ez), got);
        }

        /// <summary>
        /// Three 1000 m tiles, each 100–140 m high, form an L; tile (1,1) is absent.
        /// </summary>
        static StreamedTile[] LShapedMap() => new[] { (0, 0), (1, 0), (0, 1) }
            .Select(c => new StreamedTile { bounds = new Bounds(new Vector3(c.Item1 * 1000f + 500f, 120f, c.Item2 * 1000f + 500f), new Vector3(1000f, 40f, 1000f)), totalPoints = 10 })
            .ToArray();

        /// <summary>
        /// Runs Tick and a frame until the loaded count equals the expected count and the status no
        /// longer says "chargement", failing after 3 s with the current status.
        /// </summary>
        static string Stream(TileStreamer streamer, int x, int z, int count)
        {
            var focus = new Vector3(x * 1000f + 500f, 200f, z * 1000f + 500f);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (streamer.Loaded.Count != count || streamer.Status.Contains("chargement"))
            {
                Assert.True(clock.Elapsed.TotalSeconds < 3, streamer.Status);
                streamer.Tick(focus);
                Game.Frame();
                System.Threading.Thread.Sleep(1);
            }
            // Sixty more ticks give any late load or eviction time to happen before the sorted
            // tile names are returned.
            for (int i = 0; i < 60; i++) { streamer.Tick(focus); Game.Frame(); }
            return string.Join(" ", streamer.Loaded.Select(t => Path.GetFileNameWithoutExtension(t.path)).OrderBy(n => n));
        }

        static string TileFile(byte[] data)
        {
            // Each call writes to a new temp directory, so tests never share a tile file.
            string file = Path.Combine(Directory.CreateTempSubdirectory("lidaflow-tile-").FullName, "tile_0_0.bin");
            File.WriteAllBytes(file, data);
            return file;
        }

        /// <summary>
        /// Defaults to a 3 × 3 grid of 4000-point tiles.
        /// </summary>
        static void InGame(int n = 3, int points = 4000, Action<PointCloudRenderer> set = null)
        {
            Game.Start();
            Game.InstallMap(n, points: points);
            // The set callback runs from sceneLoaded, so a changed setting such as spawnVehicle or
            // scanMode is already in place when the world is built. It is unsubscribed in the
            // finally block so later scene loads are not affected.
            void Set(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m) => set?.Invoke(Game.Find<PointCloudRenderer>());
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Set;
            try
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene("Game");
                Assert.True(Game.Await(() => Game.Find<PointCloudRenderer>()?.WorldReady == true), "world not ready\n" + Game.Screen);
            }
            finally { UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Set; }
            // Half a second more lets the camera and HUD settle before the test starts.
            Game.Run(0.5f);
        }

        /// <summary>
        /// Only enabled renderers named "tile_" are counted, so tile meshes that are disabled are
        /// left out of the list.
        /// </summary>
        static string[] LoadedTiles() =>
            Game.Find<PointCloudRenderer>().GetComponentsInChildren<MeshRenderer>()
                .Where(r => r.enabled && r.name.StartsWith("tile_")).Select(r => r.name).OrderBy(n => n).ToArray();
    }
}
