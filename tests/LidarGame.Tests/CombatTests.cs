/*
 * End-to-end combat tests: each one starts a game through the Game harness, places enemies with
 * EnemyManager, presses keys or gamepad controls through Game and InputHost, advances simulated
 * time, then checks on-screen text and game state. The static helpers read and move the ScanGame
 * transform, so targets are placed relative to where the drone is and which way it faces. Two
 * tests press Escape, quit and re-enter with keepData set, to check what carries over into the
 * next game. Most effects and messages appear only after frames have run, so each test keeps the
 * order press, run, assert.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LidarGame;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LidarGame.Tests
{
    public class CombatTests
    {
        /// <summary>
        /// Looked up again on every access, so it follows the ScanGame of the game currently
        /// running, including after a quit and re-entry.
        /// </summary>
        static ScanGame Scan => Game.Find<ScanGame>();
        static Transform Drone => Scan.transform;

        /// <summary>
        /// Drops the vertical part before normalizing, so a drone pitched up or down still yields a
        /// level heading.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.normalized; }
        /// <summary>
        /// A point the given distance in front of the drone along its level heading, at the drone's
        /// own height; OnGround then drops a point to the terrain height that Tiles gives.
        /// </summary>
        static Vector3 Ahead(float metres) => Drone.position + Flat(Drone.forward) * metres;
        static Vector3 OnGround(Vector3 p) => new Vector3(p.x, Tiles.Height(p.x, p.z), p.z);

        /// <summary>
        /// Steps east by 5 m, up to 200 times (1 km), until reveal reports a real ground height
        /// instead of the negative-infinity fallback passed in. If none is found, p has already
        /// moved 1000 m east by the time the loop ends, and that shifted point is placed on the
        /// terrain anyway.
        /// </summary>
        static Vector3 OnKnownGround(Vector3 p)
        {
            for (int i = 0; i < 200; i++, p.x += 5f)
                if (!float.IsNegativeInfinity(Scan.reveal.GroundHeight(p.x, p.z, float.NegativeInfinity))) return OnGround(p);
            return OnGround(p);
        }

        static void EnterGame(int n, int points = 3000, bool keepData = false) => Game.StartInGame(n, 2, points, keepData: keepData);

        /// <summary>
        /// Holds F while frames run, until the condition holds or the time runs out. After the
        /// release one more frame runs, so firing has stopped before the caller's next step.
        /// </summary>
        static void HoldFireUntil(System.Func<bool> done, float seconds)
        {
            InputHost.Press("F");
            Game.RunUntil(done, seconds);
            InputHost.Release("F");
            Game.Frame();
        }

        /// <summary>
        /// Reads the private list through reflection and each entry's public pos field; if either
        /// field is renamed, GetField returns null and the call throws.
        /// </summary>
        static List<Vector3> AnomalyPositions()
        {
            var list = (IList)typeof(AnomalyManager).GetField("_list", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AnomalyManager.Instance);
            return list.Cast<object>().Select(a => (Vector3)a.GetType().GetField("pos").GetValue(a)).ToList();
        }

        [Fact]
        public void LockAndFireInCombatModeDestroysATower()
        {
            EnterGame(3);
            var em = EnemyManager.Instance;
            Assert.Empty(em.Enemies);
            var tower = em.SpawnTowerAt(OnGround(Ahead(160f)), 1, 0);
            Game.Run(0.3f);
            // Level 1 gives "Nv 1"; Digit2 switches to combat mode, which removes the reticle, and
            // Digit1 at the end brings it back.
            Game.Shows("Nv 1");
            Assert.NotNull(GameObject.Find("reticle"));

            Game.Press("Digit2");
            Game.Shows("Mode COMBAT — tir laser");
            Assert.Null(GameObject.Find("reticle"));
            Game.Press("R");
            Assert.Same(tower, em.LockTarget);
            float score = Scan.Score;
            // Four seconds of simulated firing at most; the assertion message reports the hp left
            // if the tower survives.
            HoldFireUntil(() => !tower.alive, 4f);
            Game.Run(0.1f);

            Assert.False(tower.alive, "tower left at " + tower.hp);
            Game.Shows("Tour ennemie détruite (Nv 1) — +400 pts");
            Assert.Equal(score + 400f, Scan.Score);
            Assert.NotNull(Game.Find<EnemyBurst>());
            Game.Press("Digit1");
            Game.Shows("Mode SCAN — relevé LiDAR");
            Assert.NotNull(GameObject.Find("reticle"));
        }

        [Fact]
        public void BossStaysShieldedUntilItsLastTowerFalls()
        {
            EnterGame(3);
            var em = EnemyManager.Instance;
            // Forward rotated a quarter turn about the vertical: for forward (0, 0, 1) this gives
            // (1, 0, 0), so the guarding tower stands 250 m to the drone's right.
            var right = new Vector3(Drone.forward.z, 0f, -Drone.forward.x).normalized;
            var tower = em.SpawnTowerAt(Drone.position + right * 250f, 1, 3);
            var boss = em.SpawnBossAt(Ahead(120f) + Vector3.down * 45f, 1, 3, true);
            Game.Frame();
            Game.Shows("BOSS  ·  Nv 1");
            Game.Shows("BOUCLIER ACTIF — détruis les tours du bastion");

            Game.Press("Digit2");
            Game.Press("R");
            Assert.Same(boss, em.LockTarget);
            // A bolt reaching the boss sets flashUntil, yet hp stays at maxHp while the tower
            // stands.
            HoldFireUntil(() => boss.flashUntil > 0f, 2f);
            Assert.True(boss.flashUntil > 0f, "no bolt reached the boss");
            Assert.Equal(boss.maxHp, boss.hp);

            // Damage equal to the tower's remaining hp kills it outright; this also lifts the boss
            // shield.
            em.Damage(tower, tower.hp, tower.pos);
            Game.Run(0.1f);
            Assert.False(boss.shielded);
            Game.Shows("Bouclier du boss neutralisé — attaque-le !");
            Game.Shows("VULNÉRABLE");
            HoldFireUntil(() => boss.hp < boss.maxHp, 2f);
            Assert.True(boss.hp < boss.maxHp);
        }

        [Fact]
        public void EnemyFireWearsTheHullWhichRegeneratesAndAtZeroSendsTheDroneHomeWithoutItsData()
        {
            EnterGame(3, 20000);
            var scan = Scan;
            Drone.position = scan.baseStation.position + new Vector3(-400f, 80f, -400f);
            // Firing for 0.6 s gathers some scan data, which is later lost when the hull is
            // destroyed.
            Game.Hold("F", 0.6f);
            Assert.True(scan.Data > 0);

            var em = EnemyManager.Instance;
            var tower = em.SpawnTowerAt(OnKnownGround(Ahead(150f)), 3, 0, deployDrones: true);
            Assert.True(Game.Await(() => em.Enemies.OfType<Drone>().Any(d => d.home == tower), 10), "the tower deployed no drone");
            Assert.True(Game.Await(() => scan.Health01 < 1f, 10), "the enemy drone never hit the hull");
            // Killing every enemy stops the hits. The hull is measured 0.5 s later and must be
            // unchanged 4.5 s after that, then higher 2 s later still.
            foreach (var e in em.Enemies.ToList()) em.Damage(e, e.hp, e.pos);
            Game.Run(0.5f);
            float hurt = scan.Health01;
            Game.Run(4.5f);
            Assert.Equal(hurt, scan.Health01);
            Game.Run(2f);
            Assert.True(scan.Health01 > hurt);

            long data = scan.Data;
            // A hit far beyond the hull's strength brings the drone down; 3.1 s later the data is
            // gone, the hull is full and the link is restored.
            scan.HitPlayer(1000f);
            Game.Run(0.1f);
            Game.Shows("APPAREIL ABATTU — rapatriement d'urgence, données perdues");
            Game.Run(3f);
            Assert.Equal(0, scan.Data);
            Assert.Equal(1f, scan.Health01);
            Assert.True(scan.Linked);
            Game.Shows("Drone rapatrié — " + ScanGame.FmtBytes(data) + " de données perdues dans l'incident");
            // A small hit just after the return lowers the hull, but the test expects it back at
            // full one frame later.
            scan.HitPlayer(30f);
            Assert.True(scan.Health01 < 1f);
            Game.Frame();
            Assert.Equal(1f, scan.Health01);
        }

        [Fact]
        public void ScanningAnAnomalyResolvesItWithABeaconAndItStaysResolvedAfterContinue()
        {
            EnterGame(3, 20000);
            var am = AnomalyManager.Instance;
            Vector3 a = AnomalyPositions()[0];
            float ground = Scan.reveal.GroundHeightNear(a.x, a.z, 0f);
            // Identity rotation faces +z, so a drone 47 m south of the anomaly and 40 m above the
            // ground near it faces the anomaly.
            Drone.rotation = Quaternion.identity;
            Drone.position = new Vector3(a.x, ground + 40f, a.z - 47f);
            Game.Run(0.5f);
            Game.Shows("Signature inconnue détectée — scanne la zone pour la résoudre");

            HoldFireUntil(() => am.ResolvedCount == 1, 3f);
            Assert.Equal(1, am.ResolvedCount);
            Assert.Matches("ANOMALIE RÉSOLUE : .+ — \\+[0-9  ,.]+ pts", Game.Screen);
            Assert.NotNull(Game.Find<AnomalyBeacon>());
            Game.Run(0.2f);
            Game.Shows($"ANOMALIES 1/{am.Total}");

            // Quits and re-enters with keepData; the resolved anomaly must still count. am is the
            // previous instance and is used here only for Total.
            Game.Press("Escape");
            Game.Quit();
            EnterGame(3, keepData: true);
            Assert.Equal(1, AnomalyManager.Instance.ResolvedCount);
            Assert.True(AnomalyManager.Instance.IsResolved(0));
            Game.Shows($"ANOMALIES 1/{am.Total}");
        }

        [Fact]
        public void HudHintsFollowTheLastDeviceAndTheMinimapZoomsWithNOrDpadUp()
        {
            EnterGame(3);
            // Keyboard hints show first. N widens the minimap from 2.8 km to 7 km, and dpad up on
            // a newly connected gamepad widens it to 16 km. Each device switches the hints to its
            // own set, and dpad left changes mode just as Digit2 does.
            Assert.NotNull(GameObject.Find("HintsKb"));
            Assert.Null(GameObject.Find("HintsPad"));
            Game.Shows("Ø 2.8 km");
            Game.Press("N");
            Game.Run(0.5f);
            Game.Shows("Ø 7 km");

            InputHost.ConnectGamepad();
            Game.Press("dpad/up");
            Game.Run(0.5f);
            Game.Shows("Ø 16 km");
            Assert.NotNull(GameObject.Find("HintsPad"));
            Assert.Null(GameObject.Find("HintsKb"));
            Game.Press("dpad/left");
            Game.Shows("Mode COMBAT — tir laser");

            Game.Press("W");
            Assert.NotNull(GameObject.Find("HintsKb"));
            Assert.Null(GameObject.Find("HintsPad"));
        }

        [Fact]
        public void SegmentHitReturnsTheFirstLiveEnemyOnTheShot()
        {
            EnterGame(3);
            var em = EnemyManager.Instance;
            // Two drones on the same line, 100 m and 200 m along +z from the segment's start; the
            // segment runs 0.5 m above their spawn height.
            var near = em.SpawnDroneNear(new Vector3(1000f, 300f, 1100f), 1);
            var far = em.SpawnDroneNear(new Vector3(1000f, 300f, 1200f), 1);
            Vector3 from = new Vector3(1000f, 300.5f, 1000f), to = new Vector3(1000f, 300.5f, 1300f);

            Assert.Same(near, em.SegmentHit(from, to));
            // Reversing the segment makes the far drone the first hit, so the result depends on
            // direction.
            Assert.Same(far, em.SegmentHit(to, from));
            // A 3 m sideways offset hits nothing while 2.5 m still hits the near drone. A segment
            // ending 10 m short of the near drone hits nothing, so only the segment's length is
            // tested, not an endless ray.
            Assert.Null(em.SegmentHit(from + Vector3.right * 3f, to + Vector3.right * 3f));
            Assert.Same(near, em.SegmentHit(from + Vector3.right * 2.5f, to + Vector3.right * 2.5f));
            Assert.Null(em.SegmentHit(from, from + Vector3.forward * 90f));
            near.alive = false;
            Assert.Same(far, em.SegmentHit(from, to));
        }

        [Fact]
        public void DamageLowersHealthKillsOnceAndSparesAShieldedBoss()
        {
            EnterGame(3);
            var em = EnemyManager.Instance;
            var scan = Scan;
            var tower = em.SpawnTowerAt(new Vector3(800f, 0f, 800f), 2, 5);
            float score = scan.Score;

            // Damage of 100 leaves 60, so this level 2 tower is expected to start at 160 hp.
            em.Damage(tower, 100f, tower.pos);
            Assert.Equal(60f, tower.hp);
            Assert.True(tower.alive);
            em.Damage(tower, 60f, tower.pos);
            Assert.False(tower.alive);
            // A hit on a dead tower must not add score again: the total stays at +800, paid once.
            em.Damage(tower, 60f, tower.pos);
            Assert.Equal(score + 800f, scan.Score);
            Game.Run(0.1f);
            Assert.DoesNotContain(tower, em.Enemies);
            Game.Shows("Tour ennemie détruite (Nv 2) — +800 pts");
        }

        /// <summary>
        /// Pairs of cosine to the aim and distance. In the first case, cos 0.85 at 100 m beats cos
        /// 0.90 at 400 m. In the second, neither a drone dead ahead at 710 m nor one at cos 0.30
        /// and 300 m is locked; in the third, a drone behind the aim is never chosen.
        /// </summary>
        [Theory]
        [InlineData(new[] { 0.90f, 400f, 0.85f, 100f }, 1)]
        [InlineData(new[] { 1.00f, 710f, 0.30f, 300f }, -1)]
        [InlineData(new[] { -0.50f, 50f }, -1)]
        public void LockTakesTheBestAlignedEnemyWithADistancePenalty(float[] cosAndDist, int expected)
        {
            EnterGame(3);
            var em = EnemyManager.Instance;
            Vector3 from = new Vector3(1500f, 400f, 1500f), aim = Vector3.forward;
            var drones = new List<Drone>();
            for (int i = 0; i < cosAndDist.Length; i += 2)
            {
                // With c = 0.85, s = √(1 − 0.7225) ≈ 0.527, so the drone sits at from + (52.7, 0,
                // 85) for distance 100.
                float c = cosAndDist[i], s = Mathf.Sqrt(1f - c * c);
                drones.Add(em.SpawnDroneNear(from + new Vector3(s, 0f, c) * cosAndDist[i + 1], 1));
            }

            em.ToggleLock(from, aim);
            Assert.Same(expected < 0 ? null : drones[expected], em.LockTarget);
            // A second toggle must leave no target: it releases a lock, and where none was found
            // it finds none again.
            em.ToggleLock(from, aim);
            Assert.Null(em.LockTarget);
        }

        [Fact]
        public void TheSaveKeepsDestroyedTowersAndTheUnshieldedBossOfAClearedZone()
        {
            EnterGame(4, 1500);
            var em = EnemyManager.Instance;
            int placed = em.PersistCount;
            // Sector 0's towers are its guards; while any stands, zone 0's boss must be shielded.
            var guards = em.Enemies.OfType<Tower>().Where(t => t.sectorKey == 0).ToList();
            Assert.NotEmpty(guards);
            Assert.True(em.Enemies.OfType<Boss>().Single(b => b.zone == 0).shielded);
            var ids = guards.Select(t => t.persistId).ToList();
            foreach (var t in guards) em.Damage(t, t.hp, t.pos);
            Game.Frame();
            int left = em.Enemies.Count;

            Game.Press("Escape");
            Game.Quit();
            EnterGame(4, keepData: true);
            em = EnemyManager.Instance;
            // After reloading, the persisted count and the enemy count match the state before
            // quitting. The killed towers stay destroyed and are not respawned, and zone 0's boss
            // stays unshielded. Every other boss whose zone still has towers must stay shielded.
            Assert.Equal(placed, em.PersistCount);
            Assert.Equal(left, em.Enemies.Count);
            Assert.All(ids, id => Assert.True(em.IsDestroyed(id)));
            Assert.DoesNotContain(em.Enemies, e => ids.Contains(e.persistId));
            Assert.False(em.Enemies.OfType<Boss>().Single(b => b.zone == 0).shielded);
            Assert.All(em.Enemies.OfType<Boss>().Where(b => b.zone != 0 && em.Enemies.OfType<Tower>().Any(t => t.sectorKey == b.zone)), b => Assert.True(b.shielded));
        }
    }
}
