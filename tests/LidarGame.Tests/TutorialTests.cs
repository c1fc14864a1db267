/*
 * Plays the tutorial scene end to end with scripted input. A local TileServer serves a one-map
 * list, and the menu path picks that map and the tutorial. The tests check the ten-step sequence,
 * skipping, pausing and quitting, and that no save file is written while the tutorial runs; saving
 * is enabled once the Game scene loads. Drive is the core loop, fed frame by frame with key sets
 * and mouse moves built by Steer, AimAt, LockOn, FreeFire and Chase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LidarGame.Tests
{
    public class TutorialTests
    {
        [Fact]
        public void TenStepsFromThePlayersActionsThenCommencerLoadsTheGame()
        {
            using var server = new TileServer();
            StartTutorial(server);
            Transform drone = GameObject.Find("Vehicle").transform;
            Assert.Contains("Étape 1 / 10", Game.Screen);
            Assert.Contains("Déplace-toi", Game.Screen);

            // Step 1 completes on moving forward and step 2 on climbing with Space.
            Game.Hold("W", 0.6f);
            NextStep(2);
            Game.Hold("Space", 0.7f);
            NextStep(3);
            // Step 3 wants forward flight while scanning with F; step 4 wants a return to the base
            // station at the current height.
            Drive(() => new[] { "W", "F" }, 3f);
            NextStep(4);
            Vector3 basePos = GameObject.Find("BaseStation").transform.position;
            Drive(() => Steer(drone, basePos, drone.position.y), 10f);
            NextStep(5);
            // Digit2 alone completes step 5.
            Game.Press("Digit2");
            NextStep(6);
            // Single fails unless exactly one tower stands at this step; FreeFire then destroys
            // it.
            FreeFire(drone, EnemyManager.Instance.Enemies.OfType<Tower>().Single());
            NextStep(7);
            var first = EnemyManager.Instance.Enemies.OfType<Drone>().Single();
            LockOn(drone, first);
            Chase(drone, first);
            NextStep(8);
            // Destroying the locked drone clears the lock, and another drone is then present.
            // Locking it completes step 8 and destroying it completes step 9.
            Assert.Null(EnemyManager.Instance.LockTarget);
            var second = EnemyManager.Instance.Enemies.OfType<Drone>().Single();
            LockOn(drone, second);
            NextStep(9);
            Chase(drone, second);
            NextStep(10);
            var guard = EnemyManager.Instance.Enemies.OfType<Tower>().Single();
            var boss = EnemyManager.Instance.Enemies.OfType<Boss>().Single();
            // Cover is 100 m from the base toward the guard tower and 40 m up.
            Vector3 cover = basePos + (guard.pos - basePos).normalized * 100f + Vector3.up * 40f;
            // Each frame aims at a point 11 m above the guard and flies to cover while firing, for
            // up to 20 s until the guard falls. The boss is then locked and fired on from cover
            // for up to 25 s.
            Drive(() => { AimAt(drone, guard.pos + Vector3.up * 11f); return Steer(drone, cover, cover.y).Append("F").ToArray(); }, 20f, () => !guard.alive);
            Game.Run(0.1f);
            LockOn(drone, boss);
            Drive(() => Steer(drone, cover, cover.y).Append("F").ToArray(), 25f);
            Assert.True(Game.RunUntil(() => Game.Screen.Contains("TUTORIEL TERMINÉ"), 2f), Game.Screen);
            Assert.Contains("> COMMENCER", Game.Screen);
            // The tutorial writes no save file; COMMENCER shows the loading screen before the Game
            // scene runs with saving enabled.
            Assert.False(File.Exists(Path.Combine(Game.Data, "lidargame.sav")));
            Game.Click("COMMENCER");
            Assert.Contains("CHARGEMENT DU NUAGE", Game.Screen);
            WaitFor(() => Host.ActiveScene == "Game" && Game.Find<ScanGame>() != null);
            Assert.True(SaveSystem.Enabled);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void SkipAtAnyStepShowsTheLoadingScreenAndLoadsTheGame()
        {
            using var server = new TileServer();
            StartTutorial(server);
            Game.Hold("W", 0.6f);
            NextStep(2);
            // Saving stays disabled while the tutorial runs.
            Assert.False(SaveSystem.Enabled);
            Game.Click("Passer le tutoriel");
            Assert.Contains("CHARGEMENT DU NUAGE", Game.Screen);
            WaitFor(() => Host.ActiveScene == "Game" && Game.Find<ScanGame>() != null);
            // The tutorial object does not survive into the Game scene.
            Assert.Null(Game.Find<Tutorial>());
            Assert.True(SaveSystem.Enabled);
            Assert.False(File.Exists(Path.Combine(Game.Data, "lidargame.sav")));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void EscapePausesTheTutorialAndQuitToMenuWritesNoSave()
        {
            using var server = new TileServer();
            StartTutorial(server);
            Transform drone = GameObject.Find("Vehicle").transform;
            Game.Press("Escape");
            Assert.True(PauseMenu.IsPaused);
            Game.Shows("> Reprendre");
            Vector3 at = drone.position;
            Game.Hold("W", 0.6f);
            Assert.Equal(at, drone.position);
            Assert.Contains("Étape 1 / 10", Game.Screen);
            // While paused, holding W neither moves the drone nor completes step 1.
            Assert.DoesNotContain("Validé", Game.Screen);
            Game.Press("Escape");
            Assert.False(PauseMenu.IsPaused);

            Game.Press("Escape");
            Game.Click("Quitter vers le menu");
            Assert.True(Game.RunUntil(() => Game.Screen.Contains("NOUVEAU JEU"), 0.5f), Game.Screen);
            // Quitting the tutorial to the menu writes no save.
            Assert.False(File.Exists(Path.Combine(Game.Data, "lidargame.sav")));
            Assert.Empty(Host.Errors);
        }

        static void StartTutorial(TileServer server)
        {
            // The tile list returned by PutMap becomes the TileTxt of the single map, Mini, in
            // maps.json, and the menu is started against that URL.
            string tiles = server.PutMap("m", 1, 2, 2000);
            server.Put("maps.json", "{\"maps\":[{\"mapName\":\"Mini\",\"TileTxt\":\"" + tiles + "\"}]}");
            Game.StartToMenu(server.Url("maps.json"));
            Game.Click("NOUVEAU JEU");
            WaitFor("Mini");
            Game.Click("Mini");
            WaitFor("OUI, TUTORIEL");
            Game.Click("OUI, TUTORIEL");
            Game.Run(0.5f);
            // NOUVEAU JEU, then the map, then OUI, TUTORIEL load the scene named tuto.
            Assert.Equal("tuto", Host.ActiveScene);
        }

        static void WaitFor(string text) => WaitFor(() => Game.Screen.Contains(text));

        /// <summary>
        /// On timeout the assertion message is the current screen text.
        /// </summary>
        static void WaitFor(Func<bool> done) => Assert.True(Game.Await(done, 10), Game.Screen);

        // Flies 40 m south of the tower, 30 m up, then aims at its shaft and fires until it falls.
        static void FreeFire(Transform drone, Tower tower)
        {
            Vector3 spot = tower.pos + new Vector3(0f, 30f, -40f);
            // Flies toward the spot for up to 10 s, until within 6 m.
            Drive(() => Steer(drone, spot, spot.y), 10f, () => (drone.position - spot).magnitude < 6f);
            Drive(() => { AimAt(drone, tower.pos + Vector3.up * 11f); return new[] { "F" }; }, 6f, () => !tower.alive);
        }

        // Closes to 25 m of the locked enemy, firing, until it is down.
        static void Chase(Transform drone, Enemy e)
        {
            Drive(() =>
            {
                // The offset is flattened so the standoff point is 25 m from the enemy
                // horizontally, at the enemy's height. With the drone right above it, normalized
                // yields zero and the point is the enemy itself.
                Vector3 away = drone.position - e.pos; away.y = 0f;
                return Steer(drone, e.pos + away.normalized * 25f, e.pos.y).Append("F").ToArray();
            }, 12f, () => !e.alive);
        }

        // Turns the view toward the enemy and presses R (lock on what the camera faces).
        static void LockOn(Transform drone, Enemy e)
        {
            // Thirty frames of aiming let the camera settle on the enemy before R is pressed.
            for (int i = 0; i < 30; i++) { AimAt(drone, e.pos); Host.Step(); }
            Game.Press("R");
            Assert.Same(e, EnemyManager.Instance.LockTarget);
        }

        static void NextStep(int n)
        {
            // Each step must appear within 2 s of the previous one's completion.
            Assert.True(Game.RunUntil(() => Game.Screen.Contains($"Étape {n} / 10"), 2f), Game.Screen);
        }

        // Holds the keys chosen each frame until the current step shows "Validé !" (or until done).
        static void Drive(Func<string[]> keys, float maxSeconds, Func<bool> done = null)
        {
            // Without a done test, the step's "Validé" text ends the loop.
            done ??= () => Game.Screen.Contains("Validé");
            var held = new HashSet<string>();
            // Each pass is one Host.Step counted as 1/60 s, so maxSeconds 10 allows 600 steps.
            for (float t = 0f; t < maxSeconds && !done(); t += 1f / 60f)
            {
                var want = new HashSet<string>(keys());
                // Only changes are sent: keys no longer wanted are released and new ones pressed,
                // so held keys stay held across frames.
                foreach (var k in held.Where(k => !want.Contains(k))) InputHost.Release(k);
                foreach (var k in want.Where(k => !held.Contains(k))) InputHost.Press(k);
                held = want;
                Host.Step();
            }
            // All keys are released and one more step runs before done is checked; failure reports
            // the screen text.
            foreach (var k in held) InputHost.Release(k);
            Host.Step();
            Assert.True(done(), Game.Screen);
        }

        // Movement keys toward a point, judged on where the drone's momentum carries it.
        static string[] Steer(Transform drone, Vector3 to, float y)
        {
            var vel = drone.GetComponent<VehicleController>().Velocity;
            // Aims from where the drone will be in 0.25 s at its current velocity, which damps
            // overshoot.
            Vector3 ahead = drone.position + vel * 0.25f;
            // Only yaw is undone, so local.z is forward and local.x is right along the drone's
            // heading; height is handled separately.
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, drone.eulerAngles.y, 0f)) * (to - ahead);
            var keys = new List<string>();
            // A 2 m dead zone per axis stops the keys from flipping around the target. Example: a
            // target 10 m ahead and 1 m right gives only W.
            if (local.z > 2f) keys.Add("W"); else if (local.z < -2f) keys.Add("S");
            if (local.x > 2f) keys.Add("D"); else if (local.x < -2f) keys.Add("A");
            if (ahead.y < y - 2f) keys.Add("Space"); else if (ahead.y > y + 2f) keys.Add("LeftCtrl");
            return keys.ToArray();
        }

        // Moves the mouse so that the camera's forward, along which shots fly, points from the drone's guns at the point.
        static void AimAt(Transform drone, Vector3 point)
        {
            // The muzzle is taken 1.4 m below and 6 m ahead of the drone.
            Vector3 muzzle = drone.position - drone.up * 1.4f + drone.forward * 6f;
            Vector3 want = (point - muzzle).normalized;
            Vector3 cur = Camera.main.transform.forward;
            // Yaw error is the wrapped difference of headings from atan2(x, z), within ±180°.
            // Pitch error is the difference of the asin of the y components.
            float yawErr = Mathf.DeltaAngle(Mathf.Atan2(cur.x, cur.z) * Mathf.Rad2Deg, Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg);
            float pitchErr = Mathf.Asin(want.y) * Mathf.Rad2Deg - Mathf.Asin(cur.y) * Mathf.Rad2Deg;
            // Errors are converted at 0.18° per mouse unit and clamped to ±200 units per call. For
            // example, a 9° yaw error sends 50 units, while 90° sends only 200 and takes several
            // frames.
            InputHost.MouseDelta(Mathf.Clamp(yawErr / 0.18f, -200f, 200f), Mathf.Clamp(pitchErr / 0.18f, -200f, 200f));
        }
    }
}
