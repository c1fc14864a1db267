using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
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
            using var server = new TileServer();
            string tiles = server.PutMap("m", 3, points: 3000);
            server.Put("maps.json", "{\"maps\":[{\"mapName\":\"Colline\",\"TileTxt\":\"" + tiles + "\"}]}");
            string log = Logged(() =>
            {
                Game.StartToMenu(server.Url("maps.json"));
                Game.Click("NOUVEAU JEU");
                Assert.True(Served(() => Game.Screen.Contains("Colline")), Game.Screen);
                Game.Click("Colline");
                Assert.True(Served(() => Game.Screen.Contains("NON, JOUER")), Game.Screen);
                Game.Click("NON, JOUER");
                Assert.Contains("CHARGEMENT DU NUAGE", Game.Screen);
                Assert.Contains("> initialisation du moteur de rendu", Game.Screen);

                Assert.True(Game.RunUntil(() => Host.ActiveScene == "Game", 1f));
                float loaded = Time.unscaledTime;
                var pcr = Game.Find<PointCloudRenderer>();
                Assert.True(Game.RunUntil(() => !Game.Screen.Contains("CHARGEMENT"), 5f), Game.Screen);
                Assert.True(pcr.WorldReady);
                Assert.True(Time.unscaledTime - loaded > 0.8f + 0.45f - 0.05f);
            });

            Assert.Contains("[LidarGame] dossier tuiles : " + Path.Combine(Game.Data, "baked_tiles"), log);
            Assert.Contains("[LidarGame] RevealManager cree : grille", log);
            Assert.Contains("[LidarGame] 9 tuiles au catalogue, cache 25", log);
            Assert.Contains("[LidarGame] barriere de monde : 12 parois", log);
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
            Assert.Same(drone.transform, Camera.main.GetComponent<ChaseCamera>().target);
            Assert.False(Camera.main.GetComponent<FreeCamera>().enabled);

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

        static bool Served(Func<bool> done)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > 5) return false;
                System.Threading.Thread.Sleep(2);
                Game.Frame();
            }
            return true;
        }

        static string Logged(Action run)
        {
            var was = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(sw));
            try { run(); }
            finally { Console.SetOut(was); }
            return sw.ToString();
        }
    }
}
