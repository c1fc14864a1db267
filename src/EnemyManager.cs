/*
 * Runs every hostile in the game: it places towers and shielded bosses across the map from a
 * seeded random sequence, then each frame moves drones and bosses, fires enemy bolts and resolves
 * hits in both directions. Init or InitTutorial must run first, because Update does nothing while
 * the reveal manager is unset. Towers produce drones into a queue that joins the main list after
 * the frame's tick. Drones erase revealed ground far from the base. Destroyed enemies are tracked
 * by persist id so a saved session can drop them again. A boss stays shielded until the live tower
 * count of its zone reaches zero.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LidarGame
{
    // Ennemis : tours, drones et boss hostiles, semés sur la carte.
    public class EnemyManager : MonoBehaviour
    {
        /// <summary>
        /// Set by SetupCommon and cleared in OnDestroy only when it still points at this manager.
        /// </summary>
        public static EnemyManager Instance;
        const float TowerHpPerLevel = 80f;
        const float DroneBaseHp = 24f;
        const float DroneHpPerLevel = 12f;
        const float DronePatrolRadius = 1100f;
        const float DroneSpeedBase = 16f;
        const float DetectBase = 200f;
        const float StandoffDist = 110f;
        const float AlertRadius = 340f;
        const float EraseRadius = 46f;
        const float BossBaseHp = 500f;
        const float BossHpPerLevel = 260f;
        static Material _matBossPillar;
        static readonly Color TowerCore = new Color(1.0f, 0.18f, 0.14f);
        static readonly Color DroneCore = new Color(1.0f, 0.22f, 0.16f);
        static readonly Color BossShield = new Color(0.3f, 0.8f, 1f);
        static readonly Color BossVuln = new Color(1f, 0.2f, 0.15f);

        /// <summary>
        /// Size of the fixed enemy bolt pool; SpawnEBolt reuses slots in a ring, so a 97th live
        /// bolt overwrites the oldest-started one.
        /// </summary>
        const int EBoltCount = 96;
        const float EBoltSpeed = 260f;
        const float EBoltLife = 2.2f;
        const float EBoltLen = 10f;
        const float PlayerHitRadius = 6.5f;

        // Prefabs 3D des ennemis ; null → géométrie procédurale de repli.
        public GameObject towerPrefab;
        public GameObject dronePrefab;
        /// <summary>
        /// Parallel arrays indexed by bolt slot: renderer, position, direction, spawn time, damage
        /// and active flag all describe the same bolt.
        /// </summary>
        LineRenderer[] _ebolts;
        Vector3[] _eboltPos, _eboltDir;
        float[] _eboltBirth, _eboltDmg;
        bool[] _eboltActive;
        /// <summary>
        /// Next pool slot to hand out, wrapping modulo EBoltCount.
        /// </summary>
        int _eboltNext;
        Material _eboltMat;
        /// <summary>
        /// Earliest time the drone-erase toast may show again, so repeated erasing does not spam
        /// the player.
        /// </summary>
        float _nextEraseToast;
        public GameObject bossPrefab;
        RevealManager _reveal;
        ScanGame _scan;
        Transform _player;
        Vector3 _basePos;
        Bounds _bounds;
        /// <summary>
        /// Farthest XZ distance from the base to any corner of the map bounds, at least 1, used by
        /// LevelAt to scale difficulty with distance.
        /// </summary>
        float _maxDist = 1f;
        /// <summary>
        /// Next persist id for placed enemies; ids are handed out in placement order, so placement
        /// must repeat exactly for saved ids to match.
        /// </summary>
        int _persistNext;
        AudioSource _audio;
        AudioClip _hitClip, _boomClip;
        /// <summary>
        /// Throttles the proximity hint scan in Update to once every 0.25 s.
        /// </summary>
        float _nextCheck;
        /// <summary>
        /// Once true, the "enemy spotted" toast is never shown again; the tutorial sets it up
        /// front.
        /// </summary>
        bool _hintShown;
        readonly List<Enemy> _enemies = new List<Enemy>();
        /// <summary>
        /// Drones created while _enemies is being iterated wait here and are appended after the
        /// tick loop.
        /// </summary>
        readonly List<Enemy> _spawnQueue = new List<Enemy>();
        /// <summary>
        /// Live tower count per zone key; reaching zero lifts that zone's boss shield.
        /// </summary>
        readonly Dictionary<int, int> _sectorTowers = new Dictionary<int, int>();
        /// <summary>
        /// Last boss registered for each zone; a later boss in the same zone replaces the entry.
        /// </summary>
        readonly Dictionary<int, Boss> _zoneBoss = new Dictionary<int, Boss>();
        /// <summary>
        /// Persist ids of enemies killed this session or loaded as destroyed; read through
        /// IsDestroyed.
        /// </summary>
        readonly HashSet<int> _destroyedIds = new HashSet<int>();

        /// <summary>
        /// Shared lazily created materials for procedural bodies and tower pillars, reused by every
        /// instance.
        /// </summary>
        static Material _matDark, _matSteel, _matPillar;

        public IReadOnlyList<Enemy> Enemies => _enemies;
        public int PersistCount => _persistNext;
        public bool IsDestroyed(int id) => _destroyedIds.Contains(id);
        /// <summary>
        /// Cleared in Update when the target dies or drifts beyond 850 m from the player.
        /// </summary>
        public Enemy LockTarget { get; private set; }

        // Verrou manuel : vise l'ennemi le plus aligné sur le point visé ; un second appui le libère.
        public void ToggleLock(Vector3 from, Vector3 aimDir)
        {
            // A lock already held is released instead of retargeted, so the same input toggles.
            if (LockTarget != null) { LockTarget = null; Sfx.UiMove(); return; }
            // Starting at 0.2 means an enemy must beat that score to be chosen; with none,
            // LockTarget becomes null.
            Enemy best = null; float bestScore = 0.2f;
            for (int i = 0; i < _enemies.Count; i++)
            {
                Enemy e = _enemies[i];
                if (!e.alive) continue;
                Vector3 to = e.pos - from; float d = to.magnitude;
                // Enemies past 700 m are ignored, and near-zero distance is skipped to avoid
                // dividing by zero below.
                if (d > 700f || d < 0.001f) continue;
                float dot = Vector3.Dot(to / d, aimDir);
                // Alignment minus a small distance penalty: an enemy at 200 m with dot 0.9 scores
                // 0.8, while one at 700 m dead ahead scores 0.65, so the closer one wins.
                float score = dot - d * 0.0005f;
                if (dot > 0.2f && score > bestScore) { bestScore = score; best = e; }
            }
            // Also runs when nothing qualified, which leaves no lock.
            LockTarget = best; Sfx.UiMove();
        }

        // Spawne les ennemis selon la carte, SAUF ceux déjà détruits lors d'une session précédente.
        public void Init(TileStreamer streamer, RevealManager reveal, ScanGame scan, Vector3 basePos)
        {
            // Bounds must be set before SetupCommon and Place, since placement and every later
            // clamp read them.
            _bounds = streamer.UnionBounds;
            // Setup runs before Place because BuildTower and BuildBoss need the reveal manager,
            // shader materials and bolt pool in place.
            SetupCommon(reveal, scan, basePos);
            Place(streamer, basePos);
            // The saved destroyed flags are indexed by persist id, so they apply only after Place
            // has handed out ids in the same order as the earlier session.
            bool[] destroyed = SaveSystem.Pending?.destroyed;
            if (destroyed != null) ApplyDestroyed(destroyed);
            Debug.Log($"[LidarGame] {_enemies.Count} ennemis dans la carte ({_destroyedIds.Count} déjà détruits)");
        }

        // Mode Tutoriel : ni placement automatique ni message de détection ; les ennemis sont posés à la main.
        public void InitTutorial(RevealManager reveal, ScanGame scan, Vector3 basePos, Bounds bounds)
        {
            // No Place call here: tutorial enemies come from the public SpawnTowerAt,
            // SpawnDroneNear and SpawnBossAt helpers.
            _bounds = bounds;
            // Marking the hint as shown suppresses the automatic proximity toast.
            _hintShown = true;
            SetupCommon(reveal, scan, basePos);
        }

        /// <summary>
        /// Shared setup for both init paths; each call adds another AudioSource and builds a fresh
        /// bolt pool, so it is meant to run once per manager.
        /// </summary>
        void SetupCommon(RevealManager reveal, ScanGame scan, Vector3 basePos)
        {
            Instance = this;
            _reveal = reveal;
            _scan = scan;
            _player = scan.transform;
            _basePos = basePos;
            // Spatial blend 0 plays enemy sounds as flat 2D audio regardless of enemy position.
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.spatialBlend = 0f;
            _hitClip = MakeHitClip();
            _boomClip = MakeBoomClip();
            // One material shared by every bolt line renderer.
            _eboltMat = new Material(LgShader.Find("LidarGame/UnlitColor"));
            _eboltMat.SetColor("_Color", new Color(1f, 0.5f, 0.12f));
            _ebolts = new LineRenderer[EBoltCount]; _eboltPos = new Vector3[EBoltCount]; _eboltDir = new Vector3[EBoltCount];
            _eboltBirth = new float[EBoltCount]; _eboltDmg = new float[EBoltCount]; _eboltActive = new bool[EBoltCount];
            // All bolt renderers are created up front and kept disabled until SpawnEBolt claims a
            // slot.
            for (int i = 0; i < EBoltCount; i++) { _ebolts[i] = MakeLine("ebolt" + i); _ebolts[i].enabled = false; }
        }
        // Pose une tour au point donné (hors sauvegarde). deployDrones active la production de drones.
        public Tower SpawnTowerAt(Vector3 pos, int level, int zone, bool deployDrones = false)
        {
            // Tower health is linear in level with no base term: level 5 gives 400 hp.
            float hp = TowerHpPerLevel * level;
            var t = new Tower { pos = pos, level = level, maxHp = hp, hp = hp, sectorKey = zone, persistId = -1 };
            _enemies.Add(t);
            // Increments the zone's tower count so OnTowerDown can later lift the zone boss
            // shield.
            _sectorTowers.TryGetValue(zone, out int tc); _sectorTowers[zone] = tc + 1;
            BuildTower(t);
            // BuildTower has just scheduled the first drone 3–8 s out, so this override must come
            // after it to keep the tower idle.
            if (!deployDrones) t.nextSpawn = float.MaxValue;
            return t;
        }
        // Pose un drone libre (sans tour d'attache) au point donné.
        public Drone SpawnDroneNear(Vector3 pos, int level)
        {
            float hp = DroneBaseHp + DroneHpPerLevel * level;
            // Level 4 gives 24 + 48 = 72 hp. With no home tower, its patrol centres on its own
            // position and its death decrements no tower.
            var drone = new Drone { home = null, level = level, maxHp = hp, hp = hp, pos = pos, target = pos, persistId = -1 };
            BuildDrone(drone);
            // Gives the drone a first patrol target right away, so its first tick does not head
            // for its own spawn point.
            RetargetDrone(drone, Time.time);
            _enemies.Add(drone);
            return drone;
        }
        // Pose un boss 45 m au-dessus du point donné (hors sauvegarde). shielded : bouclier tant qu'il reste des tours dans sa zone.
        public Boss SpawnBossAt(Vector3 pos, int level, int zone, bool shielded)
        {
            // Boss health is 500 + 260 per level: level 7 gives 2320 hp.
            float bhp = BossBaseHp + BossHpPerLevel * level;
            // Home stays on the ground point.
            var b = new Boss { zone = zone, level = level, maxHp = bhp, hp = bhp, home = pos, pos = pos + Vector3.up * 45f, target = pos + Vector3.up * 45f, shielded = shielded, persistId = -1 };
            _enemies.Add(b);
            // Registers the boss for its zone so the last tower destroyed there can unshield it.
            _zoneBoss[zone] = b;
            BuildBoss(b);
            return b;
        }


        // Retire du monde les ennemis déjà détruits (sauvegarde) et recale les spawns attendus par tour.
        void ApplyDestroyed(bool[] destroyed)
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = _enemies.Count - 1; i >= 0; i--)
            {
                Enemy e = _enemies[i];
                if (e.persistId >= 0 && e.persistId < destroyed.Length && destroyed[e.persistId])
                {
                    _destroyedIds.Add(e.persistId);
                    // Keeps the zone tower count in step with the removed tower, never dropping
                    // below zero.
                    if (e is Tower t && _sectorTowers.TryGetValue(t.sectorKey, out int c)) _sectorTowers[t.sectorKey] = Mathf.Max(0, c - 1);
                    if (e.coreMat != null) Destroy(e.coreMat);
                    if (e.root != null) Destroy(e.root);
                    _enemies.RemoveAt(i);
                }
            }
            // A second pass runs after all removals, so a boss whose guards were all destroyed in
            // the save starts unshielded and vulnerable-coloured.
            for (int j = 0; j < _enemies.Count; j++)
                if (_enemies[j] is Boss bb && bb.shielded && !(_sectorTowers.TryGetValue(bb.zone, out int tc) && tc > 0))
                { bb.shielded = false; bb.coreBase = BossVuln; if (bb.coreMat != null) bb.coreMat.SetColor("_Color", BossVuln); }
        }

        // Choisit les zones des boss (loin de la base et loin les unes des autres) puis pose tours et boss.
        void Place(TileStreamer streamer, Vector3 basePos)
        {
            var tiles = streamer.All;
            Bounds b = _bounds;
            // The seed mixes the tile count with the rounded map bounds, so the same map yields
            // the same placement sequence and persist ids line up with saved destroyed flags.
            System.Random rng = new System.Random(((((unchecked(0x5B * 31) + tiles.Count) * 31 + Mathf.RoundToInt(b.min.x)) * 31 + Mathf.RoundToInt(b.min.z)) * 31 + Mathf.RoundToInt(b.max.x)) * 31 + Mathf.RoundToInt(b.max.z));
            Vector2 bp = new Vector2(basePos.x, basePos.z);
            // Resets to 1 before taking the maximum over the four XZ corners, which also keeps
            // LevelAt from dividing by zero.
            _maxDist = 1f;
            _maxDist = Mathf.Max(_maxDist, Vector2.Distance(bp, new Vector2(b.min.x, b.min.z)));
            _maxDist = Mathf.Max(_maxDist, Vector2.Distance(bp, new Vector2(b.max.x, b.min.z)));
            _maxDist = Mathf.Max(_maxDist, Vector2.Distance(bp, new Vector2(b.min.x, b.max.z)));
            _maxDist = Mathf.Max(_maxDist, Vector2.Distance(bp, new Vector2(b.max.x, b.max.z)));

            // Zone count is map area in km² divided by 150, clamped to 3–10: a 20 km × 15 km map
            // gives 2, raised to 3; a 40 km × 30 km map gives 8.
            int zones = Mathf.Clamp(Mathf.RoundToInt(b.size.x * b.size.z / 1e6f / 150f), 3, 10);
            // Première zone : la tuile la plus proche entre 1600 et 3200 m de la base ; les suivantes sont choisies loin des précédentes.
            var centers = new List<Bounds>();
            Bounds? nearestInRing = null;
            float fbest = float.MaxValue;
            foreach (var tl in tiles)
            {
                float dx = tl.bounds.center.x - basePos.x, dz = tl.bounds.center.z - basePos.z, d = dx * dx + dz * dz;
                // If no tile centre lies in the 1600–3200 m ring, every zone comes from the random
                // search.
                if (d >= 1600f * 1600f && d <= 3200f * 3200f && d < fbest) { fbest = d; nearestInRing = tl.bounds; }
            }
            if (nearestInRing != null) centers.Add(nearestInRing.Value);
            // Random tiles are tried up to 120 times per wanted zone; the loop can end with fewer
            // zones than asked for when the map is small or crowded.
            for (int att = 0; centers.Count < zones && att < zones * 120; att++)
            {
                Bounds tb = tiles[rng.Next(tiles.Count)].bounds;
                Vector3 c = tb.center;
                float dx = c.x - basePos.x, dz = c.z - basePos.z;
                // Candidate zone centres closer than 1600 m to the base are rejected.
                if (dx * dx + dz * dz < 1600f * 1600f) continue;
                bool far = true;
                foreach (var o in centers)
                {
                    float ddx = o.center.x - c.x, ddz = o.center.z - c.z;
                    // Zone centres must be at least 3500 m apart; one close neighbour rejects the
                    // candidate.
                    if (ddx * ddx + ddz * ddz < 3500f * 3500f) { far = false; break; }
                }
                if (far) centers.Add(tb);
            }
            // Each zone draws 2–4 guard towers on a 120–520 m ring around its centre, clamped 60 m
            // inside the bounds, then its boss.
            for (int k = 0; k < centers.Count; k++)
            {
                Vector3 c = centers[k].center;
                float approxY = centers[k].min.y;
                int guards = 2 + rng.Next(3);   // 2, 3 ou 4 tours alentour
                int added = 0;
                // Each guard gets up to 30 attempts, since AddTower rejects spots near the base or
                // near other towers.
                for (int att = 0; added < guards && att < guards * 30; att++)
                {
                    float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                    float d = Mathf.Lerp(120f, 520f, (float)rng.NextDouble());
                    float x = Mathf.Clamp(c.x + Mathf.Cos(a) * d, b.min.x + 60f, b.max.x - 60f);
                    float z = Mathf.Clamp(c.z + Mathf.Sin(a) * d, b.min.z + 60f, b.max.z - 60f);
                    // Guards use the tile's minimum height as a provisional Y; TickTower later
                    // snaps them to the ground.
                    if (AddTower(x, z, approxY, basePos, k)) added++;
                }
                // Passes the guards actually placed; with zero the boss starts unshielded.
                SpawnBoss(c, approxY, basePos, k, added);
            }
        }

        /// <summary>
        /// Maps distance from the base to a level from 1 to 12: with _maxDist 5000, a tower 2000 m
        /// out gets 1 + round(4.4) = 5.
        /// </summary>
        int LevelAt(float distBase) => Mathf.Clamp(1 + Mathf.RoundToInt(distBase / _maxDist * 11f), 1, 12);

        /// <summary>
        /// Returns whether a tower was placed, so the caller counts only real guards toward the
        /// shield.
        /// </summary>
        bool AddTower(float x, float z, float approxY, Vector3 basePos, int zone)
        {
            float bx = x - basePos.x, bz = z - basePos.z;
            float distBase = Mathf.Sqrt(bx * bx + bz * bz);
            // No towers within 300 m of the base.
            if (distBase < 300f) return false;
            foreach (var e in _enemies)
                if (e is Tower)
                {
                    float dx = e.pos.x - x, dz = e.pos.z - z;
                    // Spacing applies against every existing tower, whatever its zone, with a 220
                    // m minimum.
                    if (dx * dx + dz * dz < 220f * 220f) return false;
                }
            int level = LevelAt(distBase);
            // Placed towers get a persist id, unlike the public SpawnTowerAt helper.
            var t = new Tower { pos = new Vector3(x, approxY, z), level = level, maxHp = TowerHpPerLevel * level, hp = TowerHpPerLevel * level, sectorKey = zone, persistId = _persistNext++ };
            _enemies.Add(t);
            _sectorTowers.TryGetValue(zone, out int c0); _sectorTowers[zone] = c0 + 1;
            BuildTower(t);
            return true;
        }

        // Boss de secteur : un niveau plus fort que les tours alentour, protégé par un bouclier tant qu'elles tiennent.
        void SpawnBoss(Vector3 c, float approxY, Vector3 basePos, int zone, int guardCount)
        {
            float bx = c.x - basePos.x, bz = c.z - basePos.z;
            float distBase = Mathf.Sqrt(bx * bx + bz * bz);
            // The boss is one level above a tower at the same distance, clamped to 2–13.
            int level = Mathf.Clamp(LevelAt(distBase) + 1, 2, 13);
            float bhp = BossBaseHp + BossHpPerLevel * level;
            // The boss floats 55 m above its site; home keeps the ground point that RetargetBoss
            // patrols around.
            var boss = new Boss
            {
                zone = zone, level = level, maxHp = bhp, hp = bhp,
                home = new Vector3(c.x, approxY, c.z), pos = new Vector3(c.x, approxY + 55f, c.z), target = new Vector3(c.x, approxY + 55f, c.z),
                shielded = guardCount > 0, persistId = _persistNext++
            };
            _enemies.Add(boss);
            _zoneBoss[zone] = boss;
            BuildBoss(boss);
        }

        /// <summary>
        /// Per-frame order: prune dead, drop a stale lock, tick each enemy, merge queued drones,
        /// advance bolts, then run the throttled hint scan.
        /// </summary>
        void Update()
        {
            // Stays idle until Init or InitTutorial has set the reveal manager, and while the game
            // is paused.
            if (_reveal == null || PauseMenu.IsPaused) return;
            float now = Time.time, dt = Time.deltaTime;

            // Killed enemies are only flagged by Kill and leave the list here, at the start of the
            // next frame.
            for (int i = _enemies.Count - 1; i >= 0; i--)
                if (!_enemies[i].alive) _enemies.RemoveAt(i);

            Vector3 pp = _player != null ? _player.position : _basePos;
            // Drops the lock on a dead target or one beyond 850 m from the player.
            if (LockTarget != null && (!LockTarget.alive || (LockTarget.pos - pp).sqrMagnitude > 850f * 850f)) LockTarget = null;

            for (int i = 0; i < _enemies.Count; i++)
            {
                Enemy e = _enemies[i];
                // The core turns white during a hit flash and otherwise shows coreBase, so
                // coreBase changes such as a lifted shield appear on the next frame.
                if (e.coreMat) e.coreMat.SetColor("_Color", e.flashUntil > now ? Color.white : e.coreBase);
                switch (e)
                {
                    case Tower t: TickTower(t, now, dt); break;
                    case Boss b: TickBoss(b, pp, now, dt); break;
                    case Drone d: TickDrone(d, pp, now, dt); break;
                }
            }
            // Drones created by TickTower during the loop join here and get their first tick next
            // frame.
            if (_spawnQueue.Count > 0) { _enemies.AddRange(_spawnQueue); _spawnQueue.Clear(); }
            UpdateEBolts(now, pp);

            // The hint scan runs four times a second and stops for good once the toast has shown.
            if (now >= _nextCheck)
            {
                _nextCheck = now + 0.25f;
                // The first enemy within 700 m on the XZ plane triggers the one-time combat-mode
                // toast.
                if (!_hintShown && _player != null)
                {
                    Vector3 pos = _player.position;
                    for (int i = 0; i < _enemies.Count; i++)
                    {
                        float dx = _enemies[i].pos.x - pos.x, dz = _enemies[i].pos.z - pos.z;
                        if (dx * dx + dz * dz < 700f * 700f)
                        {
                            _hintShown = true;
                            _scan.Toast("Ennemi repéré — passe en mode COMBAT (← / touche 2) pour l'attaquer", new Color(1f, 0.5f, 0.4f));
                            break;
                        }
                    }
                }
            }
        }

        void TickTower(Tower t, float now, float dt)
        {
            // la tour se cale sur le sol dès que sa hauteur est connue
            if (!t.grounded)
            {
                // The negative-infinity fallback signals that ground height is not yet known at
                // this spot, so the check repeats every frame until it is.
                float gy = _reveal.GroundHeight(t.pos.x, t.pos.z, float.NegativeInfinity);
                if (!float.IsNegativeInfinity(gy))
                {
                    if (t.root != null && Mathf.Abs(t.pos.y - gy) > 0.3f) t.root.transform.position = new Vector3(t.pos.x, gy, t.pos.z);
                    t.pos.y = gy;
                    t.grounded = true;
                }
            }
            // A tower makes drones only once grounded, and only while below its live-drone cap.
            if (t.grounded && now >= t.nextSpawn && t.liveDrones < t.MaxDrones)
            {
                SpawnDrone(t, now);
                // Spawn interval shrinks with level, floored at 4 s: level 4 waits 9 s and level
                // 12 waits 5 s.
                t.nextSpawn = now + Mathf.Max(4f, 11f - t.level * 0.5f);
            }
        }

        void SpawnDrone(Tower t, float now)
        {
            float a = Random.value * Mathf.PI * 2f;
            float d = 15f + Random.value * 22f;
            // Drones appear 15–37 m from the tower horizontally and 42 m above its base.
            var pos = new Vector3(t.pos.x + Mathf.Cos(a) * d, t.pos.y + 42f, t.pos.z + Mathf.Sin(a) * d);
            float hp = DroneBaseHp + DroneHpPerLevel * t.level;
            var drone = new Drone { home = t, level = t.level, maxHp = hp, hp = hp, pos = pos, target = pos };
            BuildDrone(drone);
            RetargetDrone(drone, now);
            t.liveDrones++;
            // Queued rather than added, because this runs inside Update's loop over _enemies.
            _spawnQueue.Add(drone);
        }

        /// <summary>
        /// A two-state machine: Combat while the player is within detection range and for 3.5 s
        /// after, otherwise Patrol. Both states feed a desired direction and height into the shared
        /// motion code at the end.
        /// </summary>
        void TickDrone(Drone d, Vector3 pp, float now, float dt)
        {
            Vector3 toP = pp - d.pos;
            float dist = toP.magnitude;
            // Detection grows by 30 m per level: level 4 sees 320 m.
            float detect = DetectBase + d.level * 30f;
            // Only the transition into Combat alerts neighbours, so a drone already fighting does
            // not re-alert each frame.
            if (dist < detect)
            {
                if (d.state != DroneState.Combat) AlertNearby(d, now);
                d.state = DroneState.Combat;
                d.lastSeen = now;
            }
            else if (d.state == DroneState.Combat && now - d.lastSeen > 3.5f)
                d.state = DroneState.Patrol;

            // Base speed 16 + 2.6 × level; Combat multiplies it by 1.5.
            float speed = DroneSpeedBase + d.level * 2.6f;
            Vector3 dir;
            float wantY;

            if (d.state == DroneState.Combat)
            {
                Vector3 horiz = new Vector3(toP.x, 0, toP.z);
                float hd = horiz.magnitude;
                Vector3 fwd = hd > 0.01f ? horiz / hd : Vector3.forward;
                Vector3 strafe = new Vector3(-fwd.z, 0, fwd.x);
                // Approaches beyond 130 m, backs off under 90 m, and holds between, keeping
                // roughly the 110 m standoff.
                float approach = hd > StandoffDist + 20f ? 1f : hd < StandoffDist - 20f ? -1f : 0f;
                // The strafe phase includes the drone's X position, so neighbouring drones weave
                // out of step.
                float strafeAmt = Mathf.Sin(now * 0.7f + d.pos.x * 0.05f) * 0.6f;
                dir = (fwd * approach + strafe * strafeAmt).normalized;
                speed *= 1.5f;
                wantY = pp.y + 6f;

                // Fires only when the horizontal distance is inside detection range; the hd <
                // detect test can fail while Combat persists during the 3.5 s grace.
                if (now >= d.nextFire && hd < detect)
                {
                    DroneFire(d, pp, now);
                    // cadence : 0,35 s au plus vite, plus lente à bas niveau
                    d.nextFire = now + Mathf.Max(0.35f, 1.5f - d.level * 0.09f);
                }
            }
            else
            {
                // Targets are compared on the XZ plane only; height is handled separately through
                // wantY.
                Vector3 toT = d.target - d.pos; toT.y = 0;
                // A new patrol point is picked on arrival within 22 m or when the retarget timer
                // expires.
                if (toT.magnitude < 22f || now >= d.retargetAt)
                {
                    RetargetDrone(d, now);
                    toT = d.target - d.pos; toT.y = 0;
                }
                dir = toT.sqrMagnitude > 0.01f ? toT.normalized : Vector3.forward;
                wantY = d.target.y;

                // Efface seulement les zones lointaines de la base — jamais autour du spawn.
                if (now >= d.nextErase)
                {
                    d.nextErase = now + 0.2f;
                    // Erasing is checked every 0.2 s and only beyond 250 m of the base, so the
                    // start area always keeps its reveal.
                    float dbx = d.pos.x - _basePos.x, dbz = d.pos.z - _basePos.z;
                    bool farFromBase = dbx * dbx + dbz * dbz > 250f * 250f;
                    // Unreveal runs only where more than 2% is revealed, and the toast fires only
                    // when something was actually erased.
                    if (farFromBase && _reveal.RevealedFraction(d.pos.x, d.pos.z, EraseRadius) > 0.02f
                        && _reveal.Unreveal(d.pos.x, d.pos.z, EraseRadius) > 0)
                        MaybeEraseToast(d, now);
                }
            }

            // Velocity eases toward the desired velocity at 30 m/s², so turns and state changes
            // are smoothed.
            d.vel = Vector3.MoveTowards(d.vel, dir * speed, 30f * dt);
            d.pos += d.vel * dt;
            float bob = Mathf.Sin(now * 2.3f + d.pos.x * 0.1f) * 1.2f;
            // Height follows the target plus a small bob at up to 22 m/s, independent of
            // horizontal motion.
            d.pos.y = Mathf.MoveTowards(d.pos.y, wantY + bob, 22f * dt);
            // Drones stay at least 20 m inside the map bounds on X and Z.
            d.pos.x = Mathf.Clamp(d.pos.x, _bounds.min.x + 20f, _bounds.max.x - 20f);
            d.pos.z = Mathf.Clamp(d.pos.z, _bounds.min.z + 20f, _bounds.max.z - 20f);
            if (d.root != null)
            {
                d.root.transform.position = d.pos;
                Vector3 hv = new Vector3(d.vel.x, 0, d.vel.z);
                if (hv.sqrMagnitude > 1f) d.root.transform.rotation = Quaternion.Slerp(d.root.transform.rotation, Quaternion.LookRotation(hv), 6f * dt);
            }
        }

        // Boss : patrouille autour de son site ; dès qu'il t'aperçoit, avance, garde ses distances et tire des bolides en éventail.
        void TickBoss(Boss b, Vector3 pp, float now, float dt)
        {
            Vector3 toP = pp - b.pos;
            float dist = toP.magnitude;
            // Boss combat range is 440 + 30 × level: level 7 engages within 650 m. Unlike drones,
            // it drops out of combat at once, with no grace period.
            bool combat = dist < 440f + b.level * 30f;
            float speed = 24f + b.level * 2.6f;
            Vector3 dir; float wantY;
            if (combat)
            {
                Vector3 horiz = new Vector3(toP.x, 0, toP.z);
                float hd = horiz.magnitude;
                Vector3 fwd = hd > 0.01f ? horiz / hd : Vector3.forward;
                Vector3 strafe = new Vector3(-fwd.z, 0, fwd.x);
                // Closes in beyond 140 m and retreats under 90 m, holding between.
                float approach = hd > 140f ? 1f : (hd < 90f ? -1f : 0f);
                dir = (fwd * approach + strafe * (Mathf.Sin(now * 0.6f) * 0.7f)).normalized;
                wantY = pp.y + 10f;    // un peu au-dessus du joueur

                if (now >= b.nextFire)
                {
                    BossFire(b, pp, now);
                    // Volley interval is 1.1 − 0.06 × level, floored at 0.32 s: level 6 fires
                    // every 0.74 s.
                    b.nextFire = now + Mathf.Max(0.32f, 1.1f - b.level * 0.06f);
                }
            }
            else
            {
                Vector3 toT = b.target - b.pos; toT.y = 0;
                // Retargets on arrival within 30 m or when the timer expires.
                if (toT.magnitude < 30f || now >= b.retargetAt)
                {
                    RetargetBoss(b, now);
                    toT = b.target - b.pos; toT.y = 0;
                }
                dir = toT.sqrMagnitude > 0.01f ? toT.normalized : Vector3.forward;
                wantY = b.target.y;
            }

            b.vel = Vector3.MoveTowards(b.vel, dir * speed, 24f * dt);
            b.pos += b.vel * dt;
            float bob = Mathf.Sin(now * 1.8f) * 1.6f;
            b.pos.y = Mathf.MoveTowards(b.pos.y, wantY + bob, 18f * dt);
            b.pos.x = Mathf.Clamp(b.pos.x, _bounds.min.x + 20f, _bounds.max.x - 20f);
            b.pos.z = Mathf.Clamp(b.pos.z, _bounds.min.z + 20f, _bounds.max.z - 20f);
            if (b.root != null)
            {
                b.root.transform.position = b.pos;
                Vector3 hv = new Vector3(b.vel.x, 0, b.vel.z);
                if (hv.sqrMagnitude > 1f) b.root.transform.rotation = Quaternion.Slerp(b.root.transform.rotation, Quaternion.LookRotation(hv), 4f * dt);
            }
        }

        /// <summary>
        /// A patrol point 80–400 m from the boss's home, 40 m inside the bounds, held for 3–6 s.
        /// </summary>
        void RetargetBoss(Boss b, float now)
        {
            // Point de patrouille au hasard autour du site du boss, 55 m au-dessus du sol connu.
            float a = Random.value * Mathf.PI * 2f;
            float d = 80f + Random.value * 320f;
            float x = Mathf.Clamp(b.home.x + Mathf.Cos(a) * d, _bounds.min.x + 40f, _bounds.max.x - 40f);
            float z = Mathf.Clamp(b.home.z + Mathf.Sin(a) * d, _bounds.min.z + 40f, _bounds.max.z - 40f);
            float gy = _reveal.GroundHeightNear(x, z, float.NaN);
            // Where ground height is unknown, the boss keeps its current altitude instead of
            // diving to an unknown level.
            b.target = new Vector3(x, float.IsNaN(gy) ? b.pos.y : gy + 55f, z);
            b.retargetAt = now + Random.Range(3f, 6f);
        }

        /// <summary>
        /// Returns the nearest live boss within 520 m of p in full 3D distance, or null.
        /// </summary>
        public Boss ActiveBoss(Vector3 p)
        {
            Boss best = null;
            float bd = 520f * 520f;
            for (int i = 0; i < _enemies.Count; i++)
            {
                if (!(_enemies[i] is Boss b) || !b.alive) continue;
                float dx = b.pos.x - p.x, dz = b.pos.z - p.z, dy = b.pos.y - p.y;
                float d = dx * dx + dz * dz + dy * dy;
                if (d < bd) { bd = d; best = b; }
            }
            return best;
        }

        // un drone détecté ameute les voisins alentour
        void AlertNearby(Drone src, float now)
        {
            for (int i = 0; i < _enemies.Count; i++)
            {
                // Skips non-drones, the source itself, dead drones and drones already in combat.
                if (!(_enemies[i] is Drone d) || d == src || !d.alive || d.state == DroneState.Combat) continue;
                float dx = d.pos.x - src.pos.x, dz = d.pos.z - src.pos.z, dy = d.pos.y - src.pos.y;
                // Neighbours within 340 m in 3D switch to Combat with a fresh lastSeen, so they
                // stay in combat at least 3.5 s.
                if (dx * dx + dz * dz + dy * dy < AlertRadius * AlertRadius)
                {
                    d.state = DroneState.Combat;
                    d.lastSeen = now;
                }
            }
        }

        /// <summary>
        /// Shows the erase warning only when the drone is within 500 m of the player, and at most
        /// once every 8 s.
        /// </summary>
        void MaybeEraseToast(Drone d, float now)
        {
            if (now < _nextEraseToast || _player == null) return;
            float dx = d.pos.x - _player.position.x, dz = d.pos.z - _player.position.z;
            if (dx * dx + dz * dz > 500f * 500f) return;
            _nextEraseToast = now + 8f;
            _scan.Toast("Relevés effacés par un drone ennemi — reprends la zone", new Color(1f, 0.5f, 0.3f));
        }

        /// <summary>
        /// Samples six points 80–1100 m from the home tower, or from the drone itself when it has
        /// none, clamped 40 m inside the bounds.
        /// </summary>
        void RetargetDrone(Drone d, float now)
        {
            // A drone whose home tower has been destroyed still centres on that tower's last
            // position.
            Vector3 center = d.home != null ? d.home.pos : d.pos;
            // Parmi 6 points au hasard : le plus révélé s'il l'est assez (pour l'effacer), sinon le moins exploré.
            Vector3 leastRevealed = new Vector3(d.pos.x, 0, d.pos.z), mostRevealed = leastRevealed;
            float leastF = float.MaxValue, mostF = -1f;
            for (int i = 0; i < 6; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                float dist = Mathf.Lerp(80f, DronePatrolRadius, Random.value);
                float x = Mathf.Clamp(center.x + Mathf.Cos(a) * dist, _bounds.min.x + 40f, _bounds.max.x - 40f);
                float z = Mathf.Clamp(center.z + Mathf.Sin(a) * dist, _bounds.min.z + 40f, _bounds.max.z - 40f);
                float f = _reveal.RevealedFraction(x, z, 45f);
                if (f < leastF) { leastF = f; leastRevealed = new Vector3(x, 0, z); }
                if (f > mostF) { mostF = f; mostRevealed = new Vector3(x, 0, z); }
            }
            // With samples revealed 0.1, 0.35 and 0.0, the 0.35 point wins because it exceeds 0.2;
            // if the best were 0.15, the least-revealed point would be chosen instead.
            Vector3 target = mostF > 0.2f ? mostRevealed : leastRevealed;
            float gy = _reveal.GroundHeightNear(target.x, target.z, float.NaN);
            // Cruise height is 45 m above known ground, or the current height where ground is
            // unknown.
            target.y = float.IsNaN(gy) ? d.pos.y : gy + 45f;
            d.target = target;
            d.retargetAt = now + Random.Range(4f, 8f);
        }

        // Drone → un bolide visé sur le joueur, légèrement dispersé
        void DroneFire(Drone d, Vector3 pp, float now)
        {
            Vector3 muzzle = d.pos + Vector3.up * 0.2f;
            Vector3 dir = (pp + Vector3.up * 0.5f - muzzle).normalized;     // vise le torse
            // Adds up to ±4° random pitch and yaw so shots scatter around the aim point.
            dir = Quaternion.Euler(Random.Range(-4f, 4f), Random.Range(-4f, 4f), 0f) * dir;
            // Bolt damage is 5 + 3 × level: a level 4 drone hits for 17.
            SpawnEBolt(muzzle, dir, 5f + 3f * d.level, now);
            _audio.pitch = Random.Range(0.8f, 0.95f);
            _audio.PlayOneShot(_hitClip, 0.16f);
        }

        /// <summary>
        /// Fires a symmetric fan of bolts at the player with one boom sound per volley.
        /// </summary>
        void BossFire(Boss b, Vector3 pp, float now)
        {
            Vector3 muzzle = b.pos + Vector3.up * 0.3f;
            Vector3 aim = (pp + Vector3.up * 0.5f - muzzle).normalized;     // vise le torse
            int n = Mathf.Clamp(3 + b.level / 3, 3, 9);     // le boss arrose en éventail, plus large avec le niveau
            float dmg = 12f + 4f * b.level;
            for (int i = 0; i < n; i++)
            {
                float ang = (i - (n - 1) * 0.5f) * 6f;      // 6° d'écart entre deux bolides
                // Each bolt's yaw is its fan angle plus ±2° jitter, with pitch at 0.6 × the angle:
                // level 6 gives 5 bolts at −12, −6, 0, 6 and 12° yaw.
                Vector3 dir = Quaternion.Euler(ang * 0.6f, ang + Random.Range(-2f, 2f), 0f) * aim;
                SpawnEBolt(muzzle, dir, dmg, now);
            }
            _audio.pitch = Random.Range(0.6f, 0.75f);
            _audio.PlayOneShot(_boomClip, 0.3f);
        }

        /// <summary>
        /// Claims the next ring slot whether or not it is still in flight, and collapses the line
        /// onto the muzzle until UpdateEBolts stretches it.
        /// </summary>
        void SpawnEBolt(Vector3 muzzle, Vector3 dir, float dmg, float now)
        {
            // Round-robin reuse makes the overwritten slot the oldest one spawned.
            int i = _eboltNext; _eboltNext = (_eboltNext + 1) % EBoltCount;
            _eboltActive[i] = true; _eboltBirth[i] = now; _eboltPos[i] = muzzle; _eboltDir[i] = dir; _eboltDmg[i] = dmg;
            _ebolts[i].enabled = true; _ebolts[i].SetPosition(0, muzzle); _ebolts[i].SetPosition(1, muzzle);
        }

        /// <summary>
        /// Moves each active bolt in a straight line and retires it after 2.2 s, a range of 260 ×
        /// 2.2 = 572 m, or on hitting the player.
        /// </summary>
        void UpdateEBolts(float now, Vector3 pp)
        {
            if (_ebolts == null) return;
            float dt = Time.deltaTime;
            for (int i = 0; i < _ebolts.Length; i++)
            {
                if (!_eboltActive[i]) continue;
                float age = now - _eboltBirth[i];
                if (age > EBoltLife) { _eboltActive[i] = false; _ebolts[i].enabled = false; continue; }
                Vector3 prev = _eboltPos[i];
                _eboltPos[i] += _eboltDir[i] * (EBoltSpeed * dt);
                // Sweeps the whole step from the previous to the new position against the player
                // point, so a bolt travelling several metres per frame cannot skip past the 6.5 m
                // hit radius.
                if (SegSegDistSqr(prev, _eboltPos[i], pp, pp, out _) <= PlayerHitRadius * PlayerHitRadius)
                { _scan.HitPlayer(_eboltDmg[i]); _eboltActive[i] = false; _ebolts[i].enabled = false; continue; }
                // The visible trail grows from the muzzle until it reaches 10 m, about 0.04 s
                // after launch, so fresh bolts do not draw behind the muzzle.
                float len = Mathf.Min(EBoltSpeed * age, EBoltLen);
                _ebolts[i].SetPosition(1, _eboltPos[i]);
                _ebolts[i].SetPosition(0, _eboltPos[i] - _eboltDir[i] * len);
            }
        }

        /// <summary>
        /// Builds one world-space, two-point line for a bolt, parented under the manager and using
        /// the shared bolt material.
        /// </summary>
        LineRenderer MakeLine(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = _eboltMat;
            lr.startWidth = 0.7f; lr.endWidth = 0.7f;
            lr.numCapVertices = 2;
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        // Segment tir joueur → ennemi touché le plus tôt sur le segment
        public Enemy SegmentHit(Vector3 a, Vector3 b)
        {
            Enemy best = null;
            float bestS = float.MaxValue;
            for (int i = 0; i < _enemies.Count; i++)
            {
                Enemy e = _enemies[i];
                if (!e.alive) continue;
                e.GetCapsule(out Vector3 c1, out Vector3 c2, out float r);
                float d = SegSegDistSqr(a, b, c1, c2, out float s);
                // A smaller s means the hit lies nearer the segment start a, so the first enemy
                // along the shot wins when capsules overlap.
                if (d <= r * r && s < bestS) { bestS = s; best = e; }
            }
            return best;
        }

        /// <summary>
        /// Public entry point for player damage; ignores null and dead enemies, so hits after a
        /// kill do nothing.
        /// </summary>
        public void Damage(Enemy e, float dmg, Vector3 at)
        {
            if (e == null || !e.alive) return;
            // A shielded boss only flashes and plays a higher-pitched tick; its health is
            // untouched.
            if (e is Boss bo && bo.shielded)
            {   // bouclier actif : pas de dégâts
                bo.flashUntil = Time.time + 0.05f;
                _audio.pitch = Random.Range(1.1f, 1.3f);
                _audio.PlayOneShot(_hitClip, 0.2f);
                return;
            }
            e.hp -= dmg;
            e.flashUntil = Time.time + 0.06f;
            _audio.pitch = Random.Range(0.95f, 1.08f);
            _audio.PlayOneShot(_hitClip, 0.32f);
            Rumble.Pulse(0.1f, 0.05f);
            // Hitting a drone rouses its neighbours through AlertNearby.
            if (e is Drone d) AlertNearby(d, Time.time);
            // Health can go below zero on the killing hit; Kill runs once because it clears alive,
            // which the guard above checks.
            if (e.hp <= 0f) Kill(e);
        }

        /// <summary>
        /// Applies every consequence of a death; the enemy stays in _enemies, flagged dead, until
        /// the next Update prunes it.
        /// </summary>
        void Kill(Enemy e)
        {
            // Clearing alive first keeps later Damage, lock, SegmentHit and AlertNearby calls from
            // touching this enemy again.
            e.alive = false;
            bool big = e is Tower || e is Boss;
            _scan.AddScore(e.Reward);
            _scan.Toast(e.DeathToast, e is Boss ? new Color(0.5f, 0.9f, 1f) : new Color(1f, 0.6f, 0.35f));
            _audio.PlayOneShot(_boomClip, e is Boss ? 1f : (big ? 0.85f : 0.4f));
            Rumble.Pulse(big ? 0.7f : 0.25f, big ? 0.4f : 0.15f);
            SpawnBurst(e.BurstWorld(), e.BurstScale);
            if (e.persistId >= 0) _destroyedIds.Add(e.persistId);
            if (e is Boss) Sfx.Milestone();
            // Frees one slot in the home tower's drone cap so it can produce again.
            if (e is Drone d && d.home != null) d.home.liveDrones--;
            if (e is Tower t) OnTowerDown(t);
            if (e.coreMat != null) Destroy(e.coreMat);
            if (e.root != null) Destroy(e.root);
        }

        /// <summary>
        /// Counts the tower down in its zone and lifts that zone's boss shield when the count
        /// reaches zero.
        /// </summary>
        void OnTowerDown(Tower t)
        {
            if (!_sectorTowers.TryGetValue(t.sectorKey, out int c)) return;
            c = Mathf.Max(0, c - 1);
            _sectorTowers[t.sectorKey] = c;
            // The shielded test makes the toast and milestone sound fire only once per boss.
            if (c == 0 && _zoneBoss.TryGetValue(t.sectorKey, out Boss b) && b != null && b.alive && b.shielded)
            {
                b.shielded = false;
                b.coreBase = BossVuln;
                _scan.Toast("Bouclier du boss neutralisé — attaque-le !", new Color(0.5f, 0.9f, 1f));
                Sfx.Milestone();
            }
        }

        // ── construction (géométrie simple) ────────────────────────
        static Material Body(ref Material cache, Color c)
        {
            // The color applies only when the cache is first filled; later calls with another
            // color get the cached material unchanged.
            if (cache == null) { cache = new Material(LgShader.Find("LidarGame/SolidColor")); cache.SetColor("_Color", c); }
            return cache;
        }

        /// <summary>
        /// Builds a cube for procedural enemy bodies, with no collider and no shadows; hits use
        /// GetCapsule, not physics.
        /// </summary>
        static GameObject Box(Transform parent, Vector3 pos, Vector3 scale, Material m)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Destroy is deferred to the end of the frame, so the collider lingers for the rest of
            // this frame.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        static MeshRenderer Sphere(Transform parent, Vector3 pos, float scale, Material m)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = Vector3.one * scale;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        /// <summary>
        /// Keeps the prefab's local rotation and scale and centres it on the enemy root.
        /// </summary>
        static void InstantiateBody(GameObject prefab, Transform root)
        {
            var body = UnityEngine.Object.Instantiate(prefab);
            body.transform.SetParent(root, false);
            body.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Creates the tower root under the manager, schedules its first drone and adds either the
        /// prefab body or procedural parts, plus a red pillar.
        /// </summary>
        void BuildTower(Tower t)
        {
            var go = new GameObject($"enemyTower_Nv{t.level}");
            go.transform.position = t.pos;
            go.transform.SetParent(transform, false);
            t.root = go;
            // First drone is due 3–8 s after building; SpawnTowerAt overwrites this to keep a
            // tower idle.
            t.nextSpawn = Time.time + Random.Range(3f, 8f);
            t.coreBase = TowerCore;

            // With a prefab, coreMat stays null, so Update's hit flash does not recolour the
            // tower.
            if (towerPrefab != null)
            {
                InstantiateBody(towerPrefab, go.transform);
            }
            else
            {
                Material dark = Body(ref _matDark, new Color(0.12f, 0.13f, 0.16f));
                Material steel = Body(ref _matSteel, new Color(0.30f, 0.32f, 0.38f));
                Box(go.transform, new Vector3(0, 1.2f, 0), new Vector3(10f, 2.4f, 10f), dark);
                Box(go.transform, new Vector3(3.4f, 5f, 3.4f), new Vector3(1.2f, 10f, 1.2f), steel);
                Box(go.transform, new Vector3(-3.4f, 5f, 3.4f), new Vector3(1.2f, 10f, 1.2f), steel);
                Box(go.transform, new Vector3(3.4f, 5f, -3.4f), new Vector3(1.2f, 10f, 1.2f), steel);
                Box(go.transform, new Vector3(-3.4f, 5f, -3.4f), new Vector3(1.2f, 10f, 1.2f), steel);
                Box(go.transform, new Vector3(0, 11f, 0), new Vector3(2.6f, 22f, 2.6f), dark);
                Box(go.transform, new Vector3(0, 18.5f, 0), new Vector3(6.5f, 1.4f, 6.5f), steel);
                // Each procedural tower gets its own core material, so flashing one tower leaves
                // the others unchanged; Kill and ApplyDestroyed destroy it.
                t.coreMat = new Material(LgShader.Find("LidarGame/UnlitColor"));
                t.coreMat.SetColor("_Color", TowerCore);
                Sphere(go.transform, new Vector3(0, t.coreH, 0), 3.4f, t.coreMat);
            }

            // faisceau rouge de la tour (pilier lumineux, matériau partagé)
            if (_matPillar == null)
            {
                _matPillar = new Material(LgShader.Find("LidarGame/LightPillar"));
                _matPillar.SetColor("_Color", new Color(1f, 0.28f, 0.22f));
            }
            var pg = new GameObject("towerPillar");
            pg.transform.SetParent(go.transform, false);
            pg.transform.localPosition = new Vector3(0, 1f, 0);
            pg.AddComponent<MeshFilter>().sharedMesh = BaseStation.PillarMesh(10f, 380f);
            var pmr = pg.AddComponent<MeshRenderer>();
            pmr.sharedMaterial = _matPillar;
            pmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pmr.receiveShadows = false;
        }

        /// <summary>
        /// Builds a drone root with either the prefab body or a flat procedural body with four
        /// steel pads and an unlit core sphere.
        /// </summary>
        void BuildDrone(Drone d)
        {
            var go = new GameObject($"enemyDrone_Nv{d.level}");
            go.transform.position = d.pos;
            go.transform.SetParent(transform, false);
            d.root = go;
            d.coreBase = DroneCore;

            if (dronePrefab != null)
            {
                InstantiateBody(dronePrefab, go.transform);
                return;
            }

            Material dark = Body(ref _matDark, new Color(0.12f, 0.13f, 0.16f));
            Material steel = Body(ref _matSteel, new Color(0.30f, 0.32f, 0.38f));
            Box(go.transform, new Vector3(0, 0f, 0), new Vector3(2.4f, 0.6f, 1.6f), dark);
            Box(go.transform, new Vector3(1.1f, 0f, 1.0f), new Vector3(1.1f, 0.22f, 1.1f), steel);
            Box(go.transform, new Vector3(-1.1f, 0f, 1.0f), new Vector3(1.1f, 0.22f, 1.1f), steel);
            Box(go.transform, new Vector3(1.1f, 0f, -1.0f), new Vector3(1.1f, 0.22f, 1.1f), steel);
            Box(go.transform, new Vector3(-1.1f, 0f, -1.0f), new Vector3(1.1f, 0.22f, 1.1f), steel);
            d.coreMat = new Material(LgShader.Find("LidarGame/UnlitColor"));
            d.coreMat.SetColor("_Color", DroneCore);
            Sphere(go.transform, new Vector3(0f, 0.5f, 0f), 1.2f, d.coreMat);
        }

        /// <summary>
        /// Builds a boss root with either the prefab body or procedural geometry, plus a purple
        /// pillar shared by every boss.
        /// </summary>
        void BuildBoss(Boss b)
        {
            var go = new GameObject($"enemyBoss_Nv{b.level}");
            go.transform.position = b.pos;
            go.transform.SetParent(transform, false);
            b.root = go;
            // Core color reflects the shield at build time; ApplyDestroyed and OnTowerDown switch
            // it to the vulnerable red later.
            b.coreBase = b.shielded ? BossShield : BossVuln;

            if (bossPrefab != null)
            {
                InstantiateBody(bossPrefab, go.transform);
            }
            else
            {
                Material dark = Body(ref _matDark, new Color(0.12f, 0.13f, 0.16f));
                Material steel = Body(ref _matSteel, new Color(0.30f, 0.32f, 0.38f));
                Box(go.transform, new Vector3(0, 0f, 0), new Vector3(6f, 1.6f, 4.5f), dark);
                Box(go.transform, new Vector3(2.9f, 0f, 2.3f), new Vector3(2.6f, 0.5f, 2.6f), steel);
                Box(go.transform, new Vector3(-2.9f, 0f, 2.3f), new Vector3(2.6f, 0.5f, 2.6f), steel);
                Box(go.transform, new Vector3(2.9f, 0f, -2.3f), new Vector3(2.6f, 0.5f, 2.6f), steel);
                Box(go.transform, new Vector3(-2.9f, 0f, -2.3f), new Vector3(2.6f, 0.5f, 2.6f), steel);
                Box(go.transform, new Vector3(0f, 1.4f, 0f), new Vector3(3.4f, 1.2f, 3.4f), steel);
                b.coreMat = new Material(LgShader.Find("LidarGame/UnlitColor"));
                b.coreMat.SetColor("_Color", b.coreBase);
                Sphere(go.transform, new Vector3(0f, 2f, 0f), 2.6f, b.coreMat);
            }

            // faisceau violet qui signale le boss
            if (_matBossPillar == null)
            {
                _matBossPillar = new Material(LgShader.Find("LidarGame/LightPillar"));
                _matBossPillar.SetColor("_Color", new Color(0.85f, 0.25f, 1f));
            }
            var pg = new GameObject("bossPillar");
            pg.transform.SetParent(go.transform, false);
            pg.transform.localPosition = new Vector3(0, 2f, 0);
            pg.AddComponent<MeshFilter>().sharedMesh = BaseStation.PillarMesh(12f, 150f);
            var pmr = pg.AddComponent<MeshRenderer>();
            pmr.sharedMaterial = _matBossPillar;
            pmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pmr.receiveShadows = false;
        }

        // gerbe lumineuse à la mort d'un ennemi
        void SpawnBurst(Vector3 at, float scale)
        {
            // The burst is not parented to the manager, so it outlives the destroyed enemy root.
            var go = new GameObject("enemyBurst") { transform = { position = at } };
            // Each burst gets its own material, handed to EnemyBurst through its mat field.
            var mat = new Material(LgShader.Find("LidarGame/LightPillar"));
            go.AddComponent<MeshFilter>().sharedMesh = BaseStation.PillarMesh(10f * scale, 90f * scale);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var b = go.AddComponent<EnemyBurst>();
            b.mat = mat;
        }

        // Distance au carré entre deux segments 3D ; s ∈[0,1] sur le premier segment (p1→p2)
        static float SegSegDistSqr(Vector3 p1, Vector3 p2, Vector3 q1, Vector3 q2, out float sOut)
        {
            // Finds the closest points p1 + s·d1 and q1 + t·d2 by solving for s, clamping both
            // parameters to [0,1] and recomputing s whenever t had to be clamped.
            Vector3 d1 = p2 - p1, d2 = q2 - q1, r = p1 - q1;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            // When both segments are points, the answer is the plain squared distance between
            // them; UpdateEBolts relies on this path working for a zero-length second segment.
            if (a <= 1e-8f && e <= 1e-8f) { sOut = 0f; return r.sqrMagnitude; }
            if (a <= 1e-8f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-8f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float bb = Vector3.Dot(d1, d2);
                    float den = a * e - bb * bb;
                    // Parallel segments give a near-zero denominator, so s is taken as 0 and t
                    // derived from it.
                    s = den > 1e-8f ? Mathf.Clamp01((bb * f - c * e) / den) : 0f;
                    t = (bb * s + f) / e;
                    // When t leaves [0,1], it is pinned to the nearer end and s re-solved against
                    // that endpoint.
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((bb - c) / a); }
                }
            }
            Vector3 c1 = p1 + d1 * s, c2 = q1 + d2 * t;
            sOut = s;
            return (c1 - c2).sqrMagnitude;
        }

        /// <summary>
        /// Synthesises a 0.08 s mono hit sound, 3528 samples at 44.1 kHz, from a tone and noise
        /// under a fast exponential decay; the fixed seed makes the clip identical on every run.
        /// </summary>
        static AudioClip MakeHitClip()
        {
            int n = Mathf.RoundToInt(44100 * 0.08f);
            var s = new float[n];
            var rng = new System.Random(4242);
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                // The frequency term starts at 1120 and falls toward 220 as exp(−30t) decays,
                // giving a short downward chirp.
                double tone = System.Math.Sin(2 * System.Math.PI * (900 * System.Math.Exp(-t * 30) + 220) * t);
                double noise = rng.NextDouble() * 2 - 1;
                s[i] = (float)((tone * 0.7 + noise * 0.3) * System.Math.Exp(-t * 40) * 0.5);
            }
            var clip = AudioClip.Create("enemyHit", n, 1, 44100, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>
        /// Synthesises a 0.6 s mono explosion, 26460 samples, from a falling low tone plus decaying
        /// noise.
        /// </summary>
        static AudioClip MakeBoomClip()
        {
            int n = Mathf.RoundToInt(44100 * 0.6f);
            var s = new float[n];
            var rng = new System.Random(1337);
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                double f = 90 * System.Math.Exp(-t * 3f) + 40;
                // The phase is accumulated per sample because the frequency changes over time,
                // keeping the waveform continuous.
                ph += 2 * System.Math.PI * f / 44100.0;
                double tone = System.Math.Sin(ph);
                double nz = (rng.NextDouble() * 2 - 1) * System.Math.Exp(-t * 9f);
                // A ramp over the first 1/300 s avoids a click at the start, then the whole sound
                // decays as exp(−5t).
                double env = System.Math.Min(t * 300, 1) * System.Math.Exp(-t * 5f);
                s[i] = (float)((tone * 0.7 + nz * 0.5) * env * 0.6);
            }
            var clip = AudioClip.Create("enemyBoom", n, 1, 44100, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>
        /// Another manager that has since taken Instance keeps it.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
