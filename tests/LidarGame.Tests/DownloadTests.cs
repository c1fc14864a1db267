/*
 * Runs the game's new-game flow end to end against a local TileServer. Each test publishes a JSON
 * manifest of maps and their per-map tile catalogues, starts the program to its main menu, and
 * clicks through the map list. It then checks the install page's text, the files left in
 * baked_tiles, the server's hit counts and the stored "lg_map" preference. The helpers at the
 * bottom rebuild the same tile bytes the server holds, list installed tiles in a fixed order and
 * fetch a catalogue over HTTP for comparison. Game.StartToMenu creates a new temp data folder on
 * each call, so file checks see only what that run wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using UnityEngine;
using Xunit;

namespace LidarGame.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Several tests wait for this prompt to know the download has ended and the flow has moved
        /// on.
        /// </summary>
        const string TutorialQuestion = "Veux-tu suivre le tutoriel ?";

        /// <summary>
        /// Both paths are recomputed on each access because Game.Data changes on every Start; a
        /// cached value would point at the previous run's folder.
        /// </summary>
        static string TilesDir => Path.Combine(Game.Data, "baked_tiles");
        /// <summary>
        /// The tests treat this file as proof of a finished install and check that it is absent
        /// after a failed or cancelled download.
        /// </summary>
        static string Marker => Path.Combine(TilesDir, "download_complete.txt");

        [Fact]
        public void NewGameDownloadsTheChosenMapThenAsksForTheTutorial()
        {
            // PutMap("a", 2) serves a 2 × 2 grid, so 4 tiles; that count drives every "4 tuiles"
            // and "[i/4]" check below.
            using var server = new TileServer();
            string catalog = server.PutMap("a", 2);
            server.Put("maps.json", Manifest(("Zone A", catalog)));
            Game.StartToMenu(server.Url("maps.json"));
            // A stale save is written before NEW GAME, and the test expects starting a new game to
            // delete it.
            string save = Path.Combine(Game.Data, "lidargame.sav");
            File.WriteAllText(save, "old");

            Game.Click("NOUVEAU JEU");
            // The map list loads off the frame loop, so Await steps frames until the entry
            // appears; the screen text is the failure message.
            Assert.True(Game.Await(() => Game.Screen.Contains("Zone A")), Game.Screen);
            Assert.Contains("CHOISIR UNE CARTE", Game.Screen);
            Game.Click("Zone A");

            Assert.True(Game.Await(() => Game.Screen.Contains("TERMINÉ")), Game.Screen);
            string page = Game.Screen;
            Assert.False(File.Exists(save));
            Assert.Contains("INSTALLATION DES DONNÉES LIDAR", page);
            Assert.Contains("> connexion : " + catalog, page);
            Assert.Contains("> 4 tuiles au catalogue", page);
            // The page shows one progress line per tile, with the counter padded to the width seen
            // here.
            for (int i = 1; i <= 4; i++) Assert.Contains($"[   {i}/4] + tile_", page);
            Assert.Contains("+ TERMINÉ — 4 tuiles, ", page);
            Assert.Contains("4 / 4 tuiles", page);
            Assert.Contains("100.0 %", page);
            // Byte counts and speed depend on timing, so only the shape of the statistics line is
            // matched, not its numbers.
            Assert.Matches(@"[\d.]+ (Ko|Mo) reçus   ·   [\d.]+ (Ko|Mo)/s   ·   reste ~", page);

            Assert.True(Game.Await(() => Game.Screen.Contains(TutorialQuestion)), Game.Screen);
            string ask = Game.Screen;
            Assert.Contains("> OUI, TUTORIEL", ask);
            Assert.Contains("NON, JOUER", ask);
            Assert.Contains("RETOUR", ask);
            Assert.DoesNotContain("INSTALLATION", ask);
            // TileFiles sorts names ordinally, which makes this x-major order of the 2 × 2 grid
            // the expected order.
            Assert.Equal(new[] { "tile_0_0.bin", "tile_0_1.bin", "tile_1_0.bin", "tile_1_1.bin" }, TileFiles());
            Assert.True(File.Exists(Marker));
            // The catalogue must be stored unchanged as catalog.txt, byte for byte what the server
            // serves.
            Assert.Equal(Fetch(server, "a/tiles.txt"), File.ReadAllText(Path.Combine(TilesDir, "catalog.txt")));
            Assert.Equal("Zone A", PlayerPrefs.GetString("lg_map", ""));
            Assert.Empty(Host.Errors);
        }

        /// <summary>
        /// Each row pairs a manifest body, or the sentinel "no url" or "server stopped", with text
        /// the map page must show. The last row is a bare top-level array using the same keys, and
        /// its map name must still be listed.
        /// </summary>
        [Theory]
        [InlineData("no url", "Aucune URL de cartes configurée")]
        [InlineData("server stopped", "Cartes inaccessibles : ")]
        [InlineData("not json {", "JSON des cartes invalide")]
        [InlineData("{\"maps\":[]}", "Aucune carte dans le catalogue")]
        [InlineData("[{\"mapName\":\"Carte brute\",\"TileTxt\":\"http://127.0.0.1/t.txt\"}]", "Carte brute")]
        public void MapPageShowsWhatTheManifestGivesAndReturnsToTheMenu(string body, string shown)
        {
            using var server = new TileServer();
            server.Put("maps.json", body);
            // The "no url" row starts the game with an empty manifest URL.
            string url = body == "no url" ? "" : server.Url("maps.json");
            if (body == "server stopped")
            {
                // A second server is started and disposed at once, so the game gets a loopback URL
                // whose listener is closed: the request fails to connect rather than answering
                // 404.
                var stopped = new TileServer();
                url = stopped.Url("maps.json");
                stopped.Dispose();
            }
            Game.StartToMenu(url);

            Game.Click("NOUVEAU JEU");
            Assert.True(Game.Await(() => Game.Screen.Contains(shown)), Game.Screen);
            Assert.Contains("CHOISIR UNE CARTE", Game.Screen);
            // The loading text must be gone once the result or the error is shown.
            Assert.DoesNotContain("Chargement des cartes", Game.Screen);

            // RETOUR must leave the map page and bring back the menu with NOUVEAU JEU prefixed by
            // "> ".
            Game.Click("RETOUR");
            Assert.DoesNotContain("CHOISIR UNE CARTE", Game.Screen);
            Assert.Contains("> NOUVEAU JEU", Game.Screen);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void ChoosingTheInstalledMapAgainSkipsTheDownload()
        {
            using var server = new TileServer();
            // Zone A is 2 × 2 = 4 tiles and Zone B is 1 tile, so the two maps can be told apart by
            // their tile counts.
            server.Put("maps.json", Manifest(("Zone A", server.PutMap("a", 2)), ("Zone B", server.PutMap("b", 1))));
            Game.StartToMenu(server.Url("maps.json"));
            // InstallMap(2) lays down the same 4 tiles plus the marker, and lg_map names Zone A,
            // so only A is listed as installed.
            Game.InstallMap(2);
            PlayerPrefs.SetString("lg_map", "Zone A");

            Game.Click("NOUVEAU JEU");
            Assert.True(Game.Await(() => Game.Screen.Contains("Zone B")), Game.Screen);
            Assert.Contains("Zone A   · installée", Game.Screen);
            Assert.DoesNotContain("Zone B   · installée", Game.Screen);
            Game.Click("Zone A");

            // There is no Await here: the prompt must appear within the one frame Click steps,
            // because no download runs.
            Assert.Contains(TutorialQuestion, Game.Screen);
            // A's catalogue was never requested, which proves the download was skipped.
            Assert.False(server.Hits.ContainsKey("a/tiles.txt"));
            Assert.Equal(4, TileFiles().Length);
        }

        [Fact]
        public void RestartedDownloadSkipsTheTilesAlreadyThere()
        {
            using var server = new TileServer();
            string catalog = server.PutMap("a", 2);
            server.Put("maps.json", Manifest(("Zone A", catalog)));
            Game.StartToMenu(server.Url("maps.json"));
            // This sets up a half-finished install: the matching catalogue, two complete tiles, a
            // 10-byte .part for the third tile, and no trace of tile_1_1.
            Directory.CreateDirectory(TilesDir);
            File.WriteAllText(Path.Combine(TilesDir, "catalog.txt"), Fetch(server, "a/tiles.txt"));
            File.WriteAllBytes(Path.Combine(TilesDir, "tile_0_0.bin"), Tile(0, 0));
            File.WriteAllBytes(Path.Combine(TilesDir, "tile_0_1.bin"), Tile(0, 1));
            File.WriteAllBytes(Path.Combine(TilesDir, "tile_1_0.bin.part"), new byte[10]);

            ChooseAndAwaitEnd("Zone A");

            Assert.Contains("> 2 tuiles déjà présentes (reprise)", Game.Screen);
            Assert.DoesNotContain("nouvelle zone", Game.Screen);
            // Complete tiles are not requested again.
            Assert.False(server.Hits.ContainsKey("a/tile_0_0.bin"));
            Assert.False(server.Hits.ContainsKey("a/tile_0_1.bin"));
            // The tile that only had a .part is fetched exactly once, and the result equals the
            // generated bytes, so the partial file was not kept.
            Assert.Equal(1, server.Hits["a/tile_1_0.bin"]);
            Assert.Equal(Tile(1, 0), File.ReadAllBytes(Path.Combine(TilesDir, "tile_1_0.bin")));
            // The "tile_*" pattern would also match tile_1_0.bin.part, so a count of 4 also shows
            // that no .part file remains.
            Assert.Equal(4, TileFiles().Length);
            Assert.True(File.Exists(Marker));
        }

        /// <summary>
        /// With true, the previous install finished, with a marker and a stored map name. With
        /// false, the install of another catalogue was interrupted.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnotherCatalogueWipesTheOldTilesFirst(bool oldInstallFinished)
        {
            using var server = new TileServer();
            server.Put("maps.json", Manifest(("Zone A", server.PutMap("a", 2))));
            Game.StartToMenu(server.Url("maps.json"));
            Directory.CreateDirectory(TilesDir);
            // This catalogue differs from the one served, so the install belongs to a different
            // zone.
            File.WriteAllText(Path.Combine(TilesDir, "catalog.txt"), "http://127.0.0.1/old/tile_7_7.bin\n");
            File.WriteAllBytes(Path.Combine(TilesDir, "tile_7_7.bin"), new byte[100]);
            // tile_0_0.bin has a new tile's name but the wrong content; the check below proves it
            // is replaced, not kept as a resumed tile.
            File.WriteAllBytes(Path.Combine(TilesDir, "tile_0_0.bin"), new byte[100]);
            if (oldInstallFinished)
            {
                File.WriteAllText(Marker, "ok");
                PlayerPrefs.SetString("lg_map", "Ancienne");
            }

            ChooseAndAwaitEnd("Zone A");

            // The "nouvelle zone" notice is checked only when the old install was left unfinished.
            if (!oldInstallFinished) Assert.Contains("> nouvelle zone détectée — suppression des anciennes tuiles...", Game.Screen);
            Assert.DoesNotContain("reprise", Game.Screen);
            // The old tile_7_7.bin must be gone, leaving exactly the new 4 tiles.
            Assert.Equal(new[] { "tile_0_0.bin", "tile_0_1.bin", "tile_1_0.bin", "tile_1_1.bin" }, TileFiles());
            Assert.Equal(Tile(0, 0), File.ReadAllBytes(Path.Combine(TilesDir, "tile_0_0.bin")));
            Assert.Equal(Fetch(server, "a/tiles.txt"), File.ReadAllText(Path.Combine(TilesDir, "catalog.txt")));
            Assert.True(Game.Await(() => Game.Screen.Contains(TutorialQuestion)), Game.Screen);
            Assert.Equal("Zone A", PlayerPrefs.GetString("lg_map", ""));
        }

        [Fact]
        public void MissingTileIsTriedThreeTimesThenRetryResumes()
        {
            using var server = new TileServer();
            server.Put("maps.json", Manifest(("Zone A", server.PutMap("a", 2))));
            // The missing tile's bytes are built locally before removal so the same bytes can be
            // served again for the retry.
            byte[] missing = Tile(1, 1);
            server.Remove("a/tile_1_1.bin");
            Game.StartToMenu(server.Url("maps.json"));
            Game.Click("NOUVEAU JEU");
            Assert.True(Game.Await(() => Game.Screen.Contains("Zone A")), Game.Screen);
            Game.Click("Zone A");

            Assert.True(Game.Await(() => Game.Screen.Contains("x 1 tuiles en échec — cliquez RÉESSAYER")), Game.Screen);
            string page = Game.Screen;
            // Each of the three attempts is logged with the server's status line and its attempt
            // number.
            for (int i = 1; i <= 3; i++) Assert.Contains($"x tile_1_1.bin : HTTP/1.1 404 Not Found (essai {i}/3)", page);
            // The counter reaches 4 / 4 even though one tile failed.
            Assert.Contains("4 / 4 tuiles", page);
            Assert.Contains("RÉESSAYER", page);
            // Exactly three requests were made, and no fourth was made before the user clicks.
            Assert.Equal(3, server.Hits["a/tile_1_1.bin"]);
            Assert.False(File.Exists(Marker));
            // The three good tiles are kept, and no partial file is left for the failed one.
            Assert.Equal(3, TileFiles().Length);
            Assert.Empty(Directory.GetFiles(TilesDir, "*.part"));

            // Once the tile is served again, RÉESSAYER must finish the install and move on to the
            // tutorial prompt.
            server.Put("a/tile_1_1.bin", missing);
            Game.Click("RÉESSAYER");
            Assert.True(Game.Await(() => Game.Screen.Contains("TERMINÉ")), Game.Screen);
            Assert.True(Game.Await(() => Game.Screen.Contains(TutorialQuestion)), Game.Screen);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void CancelStopsTheDownloadWithoutMarkerAndReturnsToTheMapList()
        {
            using var server = new TileServer();
            server.Put("maps.json", Manifest(("Zone A", server.PutMap("a", 2))));
            server.Remove("a/tile_1_1.bin");
            Game.StartToMenu(server.Url("maps.json"));
            Game.Click("NOUVEAU JEU");
            Assert.True(Game.Await(() => Game.Screen.Contains("Zone A")), Game.Screen);
            Game.Click("Zone A");
            // The test waits for the first failed attempt so the cancel lands while retries are
            // still pending.
            Assert.True(Game.Await(() => Game.Screen.Contains("(essai 1/3)")), Game.Screen);

            Game.Click("ANNULER");
            Assert.True(Game.Await(() => Game.Screen.Contains("CHOISIR UNE CARTE") && Game.Screen.Contains("Zone A")), Game.Screen);
            Assert.DoesNotContain("INSTALLATION", Game.Screen);
            // Running 3 more seconds leaves time for the retries; a hit count still at 1 shows
            // they were abandoned.
            Game.Run(3f);
            Assert.Equal(1, server.Hits["a/tile_1_1.bin"]);
            Assert.False(File.Exists(Marker));
            // A cancelled install must not record a chosen map.
            Assert.Equal("", PlayerPrefs.GetString("lg_map", ""));
            Assert.DoesNotContain(TutorialQuestion, Game.Screen);
            Assert.Empty(Host.Errors);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ContinueLoadsTheGameOnlyWhenTilesAreInstalled(bool tiles)
        {
            using var server = new TileServer();
            // The served map and the installed one both use 3 × 3 tiles of 2000 points, so A shows
            // as installed and no download starts.
            server.Put("maps.json", Manifest(("Zone A", server.PutMap("a", 3, points: 2000))));
            Game.StartToMenu(server.Url("maps.json"));
            Game.InstallMap(3, points: 2000);
            PlayerPrefs.SetString("lg_map", "Zone A");
            Game.Click("NOUVEAU JEU");
            Assert.True(Game.Await(() => Game.Screen.Contains("installée")), Game.Screen);
            Game.Click("Zone A");
            // Skipping the tutorial enters the game, so that Quit writes the save checked next.
            Game.Click("NON, JOUER");
            Game.WaitForDrone();
            Game.Run(0.5f);
            Game.Quit();
            Assert.True(File.Exists(Path.Combine(Game.Data, "lidargame.sav")));
            if (!tiles) Directory.Delete(TilesDir, true);
            // keepData reuses the same data folder, so the save survives. No manifest URL is
            // passed, which is why the map page reports "Aucune URL".
            Game.StartToMenu(keepData: true);

            Game.Click("CONTINUER LA PARTIE");
            // One frame after the click is enough for the chosen screen to show.
            Game.Frame();
            if (tiles)
            {
                Assert.Contains("CHARGEMENT", Game.Screen);
                Assert.DoesNotContain("CHOISIR UNE CARTE", Game.Screen);
                // The game scene must become active within one second of stepped frames (60
                // steps).
                Assert.True(Game.RunUntil(() => Host.ActiveScene == "Game", 1f));
            }
            else
            {
                Assert.Contains("CHOISIR UNE CARTE", Game.Screen);
                Assert.Contains("Aucune URL de cartes configurée", Game.Screen);
                Assert.Equal("Menu", Host.ActiveScene);
            }
            Assert.Empty(Host.Errors);
        }

        static void ChooseAndAwaitEnd(string map)
        {
            Game.Click("NOUVEAU JEU");
            Assert.True(Game.Await(() => Game.Screen.Contains(map)), Game.Screen);
            Game.Click(map);
            Assert.True(Game.Await(() => Game.Screen.Contains("TERMINÉ")), Game.Screen);
        }

        /// <summary>
        /// Uses the same arguments as PutMap's defaults (version 2, 1000 m tiles, 4000 points, seed
        /// x*31+y), so the bytes equal the tile the server serves.
        /// </summary>
        static byte[] Tile(int x, int y) => Tiles.Make(2, x * 1000f, y * 1000f, 1000f, 4000, x * 31 + y);

        static string Fetch(TileServer server, string path)
        {
            using var client = new HttpClient();
            // This is a real HTTP request, so it also adds to server.Hits for that path.
            return client.GetStringAsync(server.Url(path)).Result;
        }

        static string[] TileFiles() =>
            Directory.GetFiles(TilesDir, "tile_*").Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Builds {"maps":[{"mapName":…,"TileTxt":…},…]}. Names and URLs are inserted without
        /// escaping, so they must not contain quotes or backslashes.
        /// </summary>
        static string Manifest(params (string name, string tiles)[] maps) =>
            "{\"maps\":[" + string.Join(",", maps.Select(m => $"{{\"mapName\":\"{m.name}\",\"TileTxt\":\"{m.tiles}\"}}")) + "]}";
    }
}
