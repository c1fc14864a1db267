/*
 * Covers the scanning game loop: revealing grid cells into drone storage, the scan milestone,
 * uploading data at the base for score, the upgrade shop, battery drain and emergency return,
 * saving and restoring progress, gamepad rumble, touch sticks, and the RevealManager grid itself.
 * The play tests drive a full game through simulated input and time and read results from ScanGame
 * fields and screen text. The RevealManager tests build a 100 × 100 m grid directly from a few
 * points. The shared scoring rule is BytesPerCell: each revealed cell stores that many bytes, and
 * each upload turns that many bytes into one point.
 */
using System;
using System.IO;
using System.Reflection;
using LidarGame;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LidarGame.Tests
{
    public class ScanGameTests
    {
        /// <summary>
        /// Worked example: 20 revealed cells store 1,000,000 bytes, which upload as 20 points; the
        /// 50 Mo storage holds 1,000 cells.
        /// </summary>
        const long BytesPerCell = 50_000;

        [Fact]
        public void HoldingFRevealsCellsIntoStorageUntilItIsFull()
        {
            Game.StartInGame(points: 60000);
            var scan = Game.Find<ScanGame>();
            // Boost plus forward until the drone leaves the base's link, so scanned data stays in
            // storage instead of uploading.
            InputHost.Press("LeftShift");
            InputHost.Press("W");
            Assert.True(Game.RunUntil(() => !scan.Linked, 3f));
            long data0 = scan.Data;
            int cells0 = scan.reveal.revealedCells;
            float percent0 = scan.reveal.PercentScanned;

            Game.Hold("F", 1f);
            Game.Run(0.2f);
            Assert.True(scan.Data > data0);
            // Storage grows by exactly 50,000 bytes per newly revealed cell.
            Assert.Equal(data0 + (scan.reveal.revealedCells - cells0) * BytesPerCell, scan.Data);
            Assert.True(scan.reveal.PercentScanned > percent0);
            Assert.Contains(ScanGame.FmtBytes(scan.Data) + " / 50 Mo", Game.Screen);

            // Seven more seconds of scanning fill the 50,000,000-byte storage; Data stops exactly
            // at the capacity, not above it.
            Game.Hold("F", 7f);
            Game.Run(0.2f);
            Assert.Equal(50_000_000, scan.Data);
            Assert.Contains("50 Mo / 50 Mo", Game.Screen);
            Assert.Contains("Stockage plein — téléversez les données à la base !", Game.Screen);
            // Host.Errors collects errors logged during the run, and none are allowed.
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void ScanMilestonePaysItsRewardOnce()
        {
            // On the small map the drone spawns inside the link, so scanned cells upload as they
            // are revealed.
            StartOnSmallMap();
            var scan = Game.Find<ScanGame>();
            InputHost.Press("E");
            InputHost.Press("F");
            // Crossing 10 % of the zone scanned shows the milestone with its +500 points.
            Assert.True(Game.RunUntil(() => Game.Screen.Contains("JALON : 10 % de la zone scannée — +500 pts"), 4f), Game.Screen);
            InputHost.Release("F");
            InputHost.Release("E");
            float percent = scan.reveal.PercentScanned;
            Assert.InRange(percent, 10f, 25f);
            Game.Run(1f);
            // A second after the keys are released, the score is 500 plus one point per revealed
            // cell. The bonus was paid a single time, and all scanned data has uploaded.
            Assert.Equal(500f + scan.reveal.revealedCells, scan.Score, 0.01f);
        }

        [Fact]
        public void DataCarriedBackToTheBaseUploadsIntoTheScore()
        {
            Game.StartInGame();
            var scan = Game.Find<ScanGame>();
            InputHost.Press("W");
            // W until the link drops; the HUD then reports no connection.
            Assert.True(Game.RunUntil(() => !scan.Linked, 6f));
            Game.Frame();
            Assert.Contains("Pas connecté à la base — hors de la zone de réception", Game.Screen);
            Game.Hold("F", 1.5f);
            InputHost.Release("W");
            Game.Run(1f);
            long data = scan.Data;
            float score = scan.Score;
            // More than 1,000,000 bytes means more than 20 cells are waiting in storage.
            Assert.True(data > 1_000_000, "data " + data);

            InputHost.Press("S");
            // Backing up with S brings the drone back into the link.
            Assert.True(Game.RunUntil(() => scan.Linked, 8f));
            InputHost.Release("S");
            // By the time Linked is seen, exactly 25,000,000 / 60, truncated to 416,666 bytes, has
            // already left storage.
            Assert.Equal(data - (long)(25_000_000.0 / 60), scan.Data);
            Game.Frame();
            Assert.Contains("Connecté à la base — téléversement...", Game.Screen);
            Assert.True(Game.RunUntil(() => scan.Data == 0, 1f));
            Game.Frame();
            // Once storage is empty the score has gained data / 50,000 points, and the message
            // shows the same whole number with a thousands separator.
            Assert.Equal(score + data / (float)BytesPerCell, scan.Score, 0.01f);
            Assert.Contains($"Livraison terminée : +{data / BytesPerCell:n0} pts", Game.Screen);
        }

        [Fact]
        public void ShopBuysAnAffordableUpgradeAndRefusesOtherwise()
        {
            StartOnSmallMap();
            var scan = Game.Find<ScanGame>();
            InputHost.Press("E");
            // Four seconds of scanning on the small map leave between 900 and 2,000 points: enough
            // for a 900-point upgrade but not for a 2,000-point one.
            Game.Hold("F", 4f);
            InputHost.Release("E");
            Game.Run(0.5f);
            float score = scan.Score;
            Assert.True(score >= 900f && score < 2000f, "score " + score);

            Game.Press("Tab");
            string shop = Game.Screen;
            Assert.Contains("AMÉLIORATIONS", shop);
            // The shop lists all 11 upgrades by name.
            Assert.Equal(11, scan.Ups.Length);
            foreach (var u in scan.Ups) Assert.Contains(u.name, shop);
            Assert.Contains("1  ->  2", shop);
            Assert.Contains("2,000 pts", shop);
            // Enter on the first upgrade, priced 2,000, is refused: level and score stay
            // unchanged.
            Game.Press("Enter");
            Assert.Equal(0, scan.Ups[0].lvl);
            Assert.Equal(score, scan.Score);

            // Four steps down select upgrade index 4, the storage one. It costs 900 and takes
            // capacity from 50,000,000 to 100,000,000 bytes, after which its line offers 100 Mo ->
            // 200 Mo for 1,440.
            for (int i = 0; i < 4; i++) Game.Press("DownArrow");
            Game.Press("Enter");
            Assert.Equal(1, scan.Ups[4].lvl);
            Assert.Equal(score - 900f, scan.Score, 0.01f);
            Assert.Equal(100_000_000, scan.StorageCapacity);
            Assert.Contains("100 Mo  ->  200 Mo", Game.Screen);
            Assert.Contains("1,440 pts", Game.Screen);
            Game.Press("Tab");
            Game.Run(0.2f);
            Assert.False(ScanGame.UpgradesOpen);
            Assert.DoesNotContain("AMÉLIORATIONS", Game.Screen);
            // With the shop closed the HUD shows the new capacity.
            Assert.Contains("/ 100 Mo", Game.Screen);

            InputHost.Press("S");
            InputHost.Press("A");
            // S and A leave the link, so the shop is reopened away from the base.
            Assert.True(Game.RunUntil(() => !scan.Linked, 6f));
            Game.Run(1f);
            InputHost.Release("S");
            InputHost.Release("A");
            Game.Press("Tab");
            Vector3 pos = scan.transform.position;
            float battery = scan.Battery01;
            Game.Hold("W", 1f);
            // While the shop is open, flight and battery drain are frozen: a one-second W hold
            // changes neither.
            Assert.Equal(pos, scan.transform.position);
            Assert.Equal(battery, scan.Battery01);
            // Escape closes only the shop, without opening the pause menu, and flight and drain
            // resume.
            Game.Press("Escape");
            Assert.False(ScanGame.UpgradesOpen);
            Assert.False(PauseMenu.IsPaused);
            Game.Hold("W", 0.5f);
            Assert.NotEqual(pos, scan.transform.position);
            Assert.True(scan.Battery01 < battery);
        }

        [Fact]
        public void FlatBatteryLandsTheDroneAndLosesHalfTheData()
        {
            Game.StartInGame();
            var scan = Game.Find<ScanGame>();
            InputHost.Press("W");
            Assert.True(Game.RunUntil(() => !scan.Linked, 6f));
            Game.Hold("F", 1f);
            // Cruise drain is measured over one second of W. Boost drain is measured over one
            // second after a 0.5 s settle with LeftShift added.
            float cruise = scan.Battery01;
            Game.Run(1f);
            cruise -= scan.Battery01;
            InputHost.Press("LeftShift");
            Game.Run(0.5f);
            float boost = scan.Battery01;
            Game.Run(1f);
            boost -= scan.Battery01;
            // A full charge is 300 s: cruise costs 1/300 per second and boost 2.4/300, within
            // 0.0005.
            Assert.Equal(1f / 300f, cruise, 0.0005f);
            Assert.Equal(2.4f / 300f, boost, 0.0005f);

            // Boost drains 2.4 s of charge per second, so 0.2 s takes 0.48 s. 90.2 s ends near
            // 89.7 s, where the low warning shows; 45.2 s ends near 44.7 s, where the critical one
            // shows.
            SetBatterySeconds(scan, 90.2f);
            Game.Run(0.2f);
            Assert.Contains("Batterie faible — pense à rentrer à la base", Game.Screen);
            SetBatterySeconds(scan, 45.2f);
            Game.Run(0.2f);
            Assert.Contains("BATTERIE CRITIQUE — rentre à la base !", Game.Screen);
            InputHost.Release("LeftShift");
            InputHost.Release("W");
            long data = scan.Data;
            float score = scan.Score;
            // 0.1 s of charge runs out within the next 0.2 s, which starts the emergency landing.
            SetBatterySeconds(scan, 0.1f);
            Game.Run(0.2f);
            Assert.True(scan.EmergencyLanding);
            Assert.Contains("BATTERIE À PLAT — rapatriement d'urgence...", Game.Screen);

            Assert.True(Game.RunUntil(() => !scan.EmergencyLanding, 3f));
            Game.Frame();
            // Half the stored bytes are lost, with integer division: 1,000,001 bytes lose 500,000.
            long lost = data / 2;
            Assert.Contains("Drone rapatrié — " + ScanGame.FmtBytes(lost) + " de données perdues dans l'incident", Game.Screen);
            // The drone ends within 1 m of a point 35 m above the base station, linked and at 40 %
            // battery.
            Vector3 above = scan.baseStation.position + Vector3.up * 35f;
            Assert.True(Vector3.Distance(above, scan.transform.position) < 1f, scan.transform.position.ToString());
            Assert.True(scan.Linked);
            Assert.Equal(0.4f, scan.Battery01, 0.01f);
            Game.Run(1f);
            // One second later the remaining half has uploaded, and the battery has gained 1/8 =
            // 0.125 at the base.
            Assert.Equal(score + (data - lost) / (float)BytesPerCell, scan.Score, 0.01f);
            Assert.Equal(0.4f + 1f / 8f, scan.Battery01, 0.01f);
        }

        [Fact]
        public void SaveOnPauseIsOfferedAndRestoredOnTheNextRun()
        {
            StartOnSmallMap();
            var scan = Game.Find<ScanGame>();
            InputHost.Press("E");
            Game.Hold("F", 4f);
            InputHost.Release("E");
            Game.Press("Tab");
            // Two steps down buy upgrade index 2 before flying out.
            for (int i = 0; i < 2; i++) Game.Press("DownArrow");
            Game.Press("Enter");
            Game.Press("Tab");
            Assert.Equal(1, scan.Ups[2].lvl);
            InputHost.Press("S");
            InputHost.Press("A");
            Assert.True(Game.RunUntil(() => !scan.Linked, 6f));
            Game.Run(0.5f);
            InputHost.Release("S");
            InputHost.Release("A");
            Game.Hold("F", 0.5f);
            Game.Run(0.5f);
            Assert.True(scan.Data > 0);

            // Escape pauses and writes lidargame.sav in the data folder, logging the save.
            string log = Game.Log(() => Game.Press("Escape"));
            Assert.Contains("[LidarGame] partie sauvegardee", log);
            Assert.True(File.Exists(Path.Combine(Game.Data, "lidargame.sav")));
            float score = scan.Score;
            long data = scan.Data;
            Vector3 pos = scan.transform.position;
            int cells = scan.reveal.revealedCells;
            Game.Quit();

            // A restart over the kept data offers CONTINUER LA PARTIE as the selected first entry.
            Game.Start(keepData: true);
            Assert.True(Game.RunUntil(() => Game.Screen.Contains("CONTINUER"), 6f));
            Assert.Contains("> CONTINUER LA PARTIE", Game.Screen);
            log = Game.Log(() =>
            {
                Game.Click("CONTINUER LA PARTIE");
                Game.WaitForDrone();
            });
            // The restore log repeats the saved score, truncated to a whole number with a
            // separator, and the stored bytes.
            Assert.Contains($"[LidarGame] progression restauree : score {(long)score:n0}, {ScanGame.FmtBytes(data)} en stockage", log);
            var restored = Game.Find<ScanGame>();
            Assert.Equal(score, restored.Score);
            Assert.Equal(data, restored.Data);
            Assert.Equal(1, restored.Ups[2].lvl);
            Assert.Equal(cells, restored.reveal.revealedCells);
            Assert.Empty(Host.Errors);
            // Score, storage, upgrade level, revealed cells and position (to 0.01 m) all come
            // back.
            Assert.True(Vector3.Distance(pos, restored.transform.position) < 0.01f, restored.transform.position.ToString());
        }

        [Fact]
        public void GamepadRumblesOnScanEventsAndBuzzesOnF9()
        {
            Game.StartInGame();
            InputHost.ConnectGamepad();
            Game.Frame();
            // Connecting a gamepad alone starts no rumble.
            Assert.Equal(Vector2.zero, InputHost.MotorSpeeds);
            InputHost.Press("rightTrigger");
            Game.Frame();
            Game.Frame();
            // Two frames after the right trigger is pressed, the y motor speed is above zero; a
            // second after release both motors are off.
            Assert.True(InputHost.MotorSpeeds.y > 0f, InputHost.MotorSpeeds.ToString());
            InputHost.Release("rightTrigger");
            Game.Run(1f);
            Assert.Equal(Vector2.zero, InputHost.MotorSpeeds);

            // F9 logs a test and runs both motors above 0.9. They are still running at 0.8 s and
            // off by 1.5 s.
            string log = Game.Log(() => Game.Press("F9"));
            Assert.Contains("[Rumble] test F9 : Gamepad", log);
            Assert.True(InputHost.MotorSpeeds.x > 0.9f && InputHost.MotorSpeeds.y > 0.9f, InputHost.MotorSpeeds.ToString());
            Game.Run(0.8f);
            Assert.True(InputHost.MotorSpeeds.x > 0.9f && InputHost.MotorSpeeds.y > 0.9f, InputHost.MotorSpeeds.ToString());
            Game.Run(0.7f);
            Assert.Equal(Vector2.zero, InputHost.MotorSpeeds);

            Game.Press("Escape");
            Game.Click("Paramètres");
            // Steps down at most 40 times until the vibration row is selected showing OUI, then
            // Enter switches it to NON.
            for (int i = 0; i < 40 && !Game.Screen.Contains("Vibrations manette\n> OUI"); i++) Game.Press("DownArrow");
            Game.Press("Enter");
            Assert.Contains("Vibrations manette\n> NON", Game.Screen);
            Game.Press("Escape");
            // The first Escape goes back to the pause menu and the second to play; the trigger
            // then leaves both motors at zero.
            Game.Press("Escape");
            Assert.False(PauseMenu.IsPaused);
            InputHost.Press("rightTrigger");
            Game.Run(0.5f);
            Assert.Equal(Vector2.zero, InputHost.MotorSpeeds);
        }

        [Fact]
        public void TouchSticksFlyTheDroneOnAPhone()
        {
            Game.StartInGame(mobile: true);
            var drone = Game.Find<VehicleController>();
            Vector3 start = drone.transform.position;

            // A touch pressed at x 400, then dragged 130 px up the next frame, flies the drone
            // more than 20 m along +z in one second.
            InputHost.Touch(1, new Vector2(400f, 300f), true);
            Game.Frame();
            InputHost.Touch(1, new Vector2(400f, 430f), true);
            Game.Run(1f);
            Assert.True(drone.transform.position.z - start.z > 20f, drone.transform.position.ToString());
            InputHost.Touch(1, new Vector2(400f, 430f), false);

            float y = drone.transform.position.y;
            // A second touch at x 1500, dragged up the same way, climbs more than 10 m.
            InputHost.Touch(2, new Vector2(1500f, 300f), true);
            Game.Frame();
            InputHost.Touch(2, new Vector2(1500f, 430f), true);
            Game.Run(1f);
            Assert.True(drone.transform.position.y - y > 10f, drone.transform.position.ToString());
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void RevealCountsEachOccupiedCellOnceWithinTheRadius()
        {
            // Bounds centred at (50, 0, 50) with size 100 span x and z from 0 to 100.
            var reveal = new RevealManager(new Bounds(new Vector3(50f, 0f, 50f), new Vector3(100f, 10f, 100f)));
            reveal.IngestPoints(new[]
            {
                new VPoint { x = 52f, y = 3f, z = 52f },
                new VPoint { x = 53f, y = 7f, z = 54f },
                new VPoint { x = 62f, y = 4f, z = 52f },
                new VPoint { x = 90f, y = 1f, z = 90f },
            }, 4);
            // The first two points fall in one cell, so four points occupy three cells.
            Assert.Equal(3, reveal.totalOccupied);
            // A 10 m reveal at (55, 55) covers the cells of the first two points and of (62, 52)
            // but not of (90, 90). Repeating it counts nothing, since each cell is revealed once.
            Assert.Equal(2, reveal.Reveal(55f, 55f, 10f, 1f));
            Assert.Equal(0, reveal.Reveal(55f, 55f, 10f, 2f));
            // 2 of 3 occupied cells gives 66.67 %; revealing the last one reaches 100 %.
            Assert.Equal(200f / 3f, reveal.PercentScanned, 0.001f);
            Assert.Equal(1, reveal.Reveal(90f, 90f, 4f, 3f));
            Assert.Equal(100f, reveal.PercentScanned);
            reveal.Dispose();
        }

        [Theory]
        [InlineData(52f, 52f, 7f)]
        [InlineData(57f, 52f, -1f)]
        [InlineData(150f, 52f, -1f)]
        public void GroundHeightIsTheHighestPointOfTheCell(float x, float z, float expected)
        {
            var reveal = new RevealManager(new Bounds(new Vector3(50f, 0f, 50f), new Vector3(100f, 10f, 100f)));
            // Both points share one cell, whose height is the larger y, 7. (57, 52) lies in an
            // empty cell and (150, 52) outside the bounds, so both return the fallback -1.
            reveal.IngestPoints(new[] { new VPoint { x = 51f, y = 3f, z = 51f }, new VPoint { x = 54f, y = 7f, z = 54f } }, 2);
            Assert.Equal(expected, reveal.GroundHeight(x, z, -1f));
            reveal.Dispose();
        }

        [Fact]
        public void GroundHeightNearAveragesTheClosestRingWithPoints()
        {
            var reveal = new RevealManager(new Bounds(new Vector3(50f, 0f, 50f), new Vector3(100f, 10f, 100f)));
            reveal.IngestPoints(new[]
            {
                new VPoint { x = 42f, y = 4f, z = 52f },
                new VPoint { x = 62f, y = 8f, z = 52f },
                new VPoint { x = 52f, y = 100f, z = 72f },
            }, 3);
            // The own cell of (52, 52) is empty. The points 10 m away on either side along x are
            // nearer than the 100 m high one 20 m away along z, so only they are averaged: (4 + 8)
            // / 2 = 6. Near (2, 97) nothing is found and the fallback -1 returns.
            Assert.Equal(6f, reveal.GroundHeightNear(52f, 52f, -1f));
            Assert.Equal(-1f, reveal.GroundHeightNear(2f, 97f, -1f));
            reveal.Dispose();
        }

        [Fact]
        public void RevealGridRoundTripsThroughTheSaveAndRefusesAnotherZone()
        {
            var bounds = new Bounds(new Vector3(50f, 0f, 50f), new Vector3(100f, 10f, 100f));
            var pts = new[] { new VPoint { x = 12f, y = 1f, z = 12f }, new VPoint { x = 33f, y = 2f, z = 71f }, new VPoint { x = 88f, y = 3f, z = 8f } };
            var saved = new RevealManager(bounds);
            saved.IngestPoints(pts, 3);
            // Only the cell at (33, 71) is revealed before the grid is written.
            saved.Reveal(33f, 71f, 3f, 1f);
            var ms = new MemoryStream();
            saved.WriteTo(new BinaryWriter(ms));
            saved.Dispose();

            var loaded = new RevealManager(bounds);
            Assert.True(loaded.ReadFrom(new BinaryReader(new MemoryStream(ms.ToArray()))));
            Assert.Equal(3, loaded.totalOccupied);
            Assert.Equal(1, loaded.revealedCells);
            // The loaded grid treats that cell as already revealed and still finds the unrevealed
            // cell at (12, 12).
            Assert.Equal(0, loaded.Reveal(33f, 71f, 3f, 2f));
            Assert.Equal(1, loaded.Reveal(12f, 12f, 3f, 2f));
            loaded.Dispose();

            var other = new RevealManager(new Bounds(new Vector3(60f, 0f, 50f), new Vector3(100f, 10f, 100f)));
            // Bounds shifted 10 m along x make ReadFrom refuse the data and leave the grid empty.
            Assert.False(other.ReadFrom(new BinaryReader(new MemoryStream(ms.ToArray()))));
            Assert.Equal(0, other.totalOccupied);
            other.Dispose();
        }

        [Fact]
        public void SaveOfAnotherMapIsIgnored()
        {
            Game.StartInGame();
            Game.Quit();
            Assert.True(File.Exists(Path.Combine(Game.Data, "lidargame.sav")));
            // Deleting the baked tiles and installing a 100 m map with 2,000 points gives the next
            // game different tiles from the saved one.
            Directory.Delete(Path.Combine(Game.Data, "baked_tiles"), true);

            string log = Game.Log(() =>
            {
                Game.Start(keepData: true);
                Game.InstallMap(points: 2000, size: 100f);
                UnityEngine.SceneManagement.SceneManager.LoadScene("Game");
                Game.WaitForDrone();
            });
            // Loading the Game scene then ignores the save and restores nothing.
            Assert.Contains("[LidarGame] sauvegarde d'une autre zone (tuiles differentes) -> ignoree", log);
            Assert.DoesNotContain("progression restauree", log);
        }

        // 3 × 3 tiles of 100 m, nearly every 5 m cell occupied; the drone spawns over the middle tile.
        static void StartOnSmallMap() => Game.StartInGame(points: 2000, size: 100f);

        // A full charge lasts 300 s of flight, so the battery is set close to each threshold.
        static void SetBatterySeconds(ScanGame scan, float seconds) =>
            typeof(ScanGame).GetField("_battery", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scan, seconds);
    }
}
