/*
 * Scatters a fixed set of hidden point-cloud landmarks over the streamed map, builds each one's
 * mesh only once the ground around it has been reconstructed, and awards score once enough of its
 * footprint is revealed. Init must run first: it stores the collaborators, synthesizes both audio
 * clips, seeds and places the anomaly list from the map's tile count and bounds, then restores
 * resolved flags from a pending save. Update polls every 0.25 s: it places anomalies within 1500
 * m, tracks the nearest unresolved one for distance-scaled pings, and resolves any placed one
 * whose revealed fraction reaches 0.7. Resolving spawns an AnomalyBeacon, which fades out and
 * destroys itself and its own material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LidarGame
{
    /// <summary>
    /// Phénomènes mystérieux générés de façon procédurale : des objets 3D
    /// entièrement dessinés, faits exclusivement de points LiDAR.
    /// Ils sont déterministes (graine dérivée de la carte). On ne pose le
    /// mesh qu'une fois un scan du terrain environnant effectué : le monde
    /// est construit au fur & à mesure. En bonus, un ping + une vibration
    /// signalent leur présence dans un rayon de 400 m.
    /// </summary>
    public class AnomalyManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Init and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        public static AnomalyManager Instance;

        /// <summary>
        /// Pings and the first-detection toast fire only inside this horizontal distance, which
        /// also scales the ping rate and volume.
        /// </summary>
        private const float DetectRange = 400f;
        /// <summary>
        /// Share of the footprint, within the anomaly's radius, that RevealManager must report as
        /// revealed before the anomaly resolves.
        /// </summary>
        private const float ResolveNeed = 0.7f;
        private static readonly string[] Names =
            { "Cercle de mégalithes", "Tumulus ancien", "Géoglyphe", "Épave d'aéronef", "Monolithe" };
        /// <summary>
        /// Indexed by kind, in step with Names and Reward. The radius drives both the
        /// revealed-fraction test and the ground-grid extent, which adds a 14 m margin.
        /// </summary>
        private static readonly float[] Radii = { 16f, 20f, 24f, 22f, 10f };
        // 0 Mégalithes · 1 Tumulus · 2 Géoglyphe · 3 Épave · 4 Monolithe
        private static readonly int[] Reward = { 800, 800, 2000, 2000, 5000 };

        /// <summary>
        /// Per-anomaly state; pos.y stays 0 until TryPlace sets it from the reconstructed ground.
        /// </summary>
        private class Anomaly
        {
            public Vector3 pos;
            public int kind;
            /// <summary>
            /// Drawn from the placement RNG and used to reseed BuildMesh, so each shape's random
            /// draws repeat for the same map.
            /// </summary>
            public int seed;
            public float radius;
            public bool placed;    // mesh construit (après 1er scan)
            public bool resolved;
            public bool signaled;  // toast d'apparition déjà montré
        }

        /// <summary>
        /// Order is fixed by the placement RNG; the save array and IsResolved index into it by
        /// position.
        /// </summary>
        private readonly List<Anomaly> _list = new List<Anomaly>();

        private RevealManager _reveal;
        private Material _mat;
        private Transform _player;
        private ScanGame _scan;
        private AudioSource _audio;
        private AudioClip _pingClip, _chimeClip;
        private float _nextPing;
        private float _nextCheck;
        /// <summary>
        /// Refreshed on each 0.25 s check. It stays null when every anomaly is resolved, and then
        /// _nearestDist becomes the square root of float.MaxValue, far beyond DetectRange.
        /// </summary>
        private Anomaly _nearest;
        private float _nearestDist = float.MaxValue;
        private int _resolvedCount;

        public int Total => _list.Count;
        public int ResolvedCount => _resolvedCount;
        /// <summary>
        /// No bounds check: an index outside 0..Total-1 makes the List indexer throw.
        /// </summary>
        public bool IsResolved(int i) => _list[i].resolved;

        public void Init(TileStreamer streamer, RevealManager reveal,
                         Material mat, ScanGame scan, Vector3 basePos)
        {
            Instance = this;
            _reveal = reveal;
            _mat = mat;
            _scan = scan;
            _player = scan.transform;
            // spatialBlend 0 plays the clips as 2D, so the ping volume depends only on the
            // explicit volume argument.
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.spatialBlend = 0;
            _pingClip = MakePingClip();
            _chimeClip = MakeChimeClip();

            // Placement must come before the save restore, which matches saved flags to anomalies
            // by index and count.
            Place(streamer, basePos);

            // État restauré depuis la sauvegarde : les anomalies déjà
            // résolues redeviennent sereines.
            bool[] saved = SaveSystem.Pending?.anomalies;
            // A save whose count differs from this map's anomaly count is ignored whole; restored
            // anomalies count as resolved but award no score.
            if (saved != null && saved.Length == _list.Count)
            {
                for (int i = 0; i < saved.Length; i++)
                    if (saved[i]) { _list[i].resolved = true; _resolvedCount++; }
            }
            Debug.Log($"[LidarGame] {_list.Count} anomalies dans la carte ({_resolvedCount} deja resolues)");
        }

        /// <summary>
        /// Hashes the tile count and rounded bounds corners into one seed, so the same map always
        /// yields the same positions, kinds and seeds.
        /// </summary>
        private void Place(TileStreamer streamer, Vector3 basePos)
        {
            var tiles = streamer.All;
            var bounds = streamer.UnionBounds;
            // unchecked lets the repeated multiply-by-31 wrap on overflow instead of throwing in a
            // checked context.
            var rng = new System.Random(unchecked(((((17 * 31 + tiles.Count) * 31
                + Mathf.RoundToInt(bounds.min.x)) * 31 + Mathf.RoundToInt(bounds.min.z)) * 31
                + Mathf.RoundToInt(bounds.max.x)) * 31 + Mathf.RoundToInt(bounds.max.z)));

            // Aims for one anomaly per 25 km², clamped to 8–40. A 10×10 km map gives 100/25 = 4,
            // raised to 8; a 50×50 km map gives 2500/25 = 100, capped at 40.
            int target = Mathf.Clamp(Mathf.RoundToInt(bounds.size.x * bounds.size.z / 1000000f / 25f), 8, 40);
            // Rejected candidates still use up attempts, so a small or crowded map can end with
            // fewer than target anomalies.
            for (int attempts = 0; _list.Count < target && attempts < target * 60; attempts++)
            {
                var ti = tiles[rng.Next(tiles.Count)];
                // Keeps candidates 80 m inside their tile's edges.
                float x = Mathf.Lerp(ti.bounds.min.x + 80, ti.bounds.max.x - 80, (float)rng.NextDouble());
                float z = Mathf.Lerp(ti.bounds.min.z + 80, ti.bounds.max.z - 80, (float)rng.NextDouble());

                // Pas sur la station de base ni trop près d'une autre.
                if ((x - basePos.x) * (x - basePos.x) + (z - basePos.z) * (z - basePos.z) < 600f * 600f)
                    continue;
                bool tooClose = false;
                foreach (var a in _list)
                {
                    float dx = a.pos.x - x, dz = a.pos.z - z;
                    // Enforces at least 900 m between anomaly centres.
                    if (dx * dx + dz * dz < 900f * 900f) { tooClose = true; break; }
                }
                if (tooClose) continue;

                // The first accepted anomaly is always a monolith. Each later one has a 30 %
                // chance of geoglyph or wreck (2 or 3) and is otherwise megaliths or tumulus (0 or
                // 1).
                int kind = _list.Count == 0 ? 4
                         : rng.NextDouble() < 0.3 ? 2 + rng.Next(2)   // géoglyphe / épave
                         : rng.Next(2);                               // mégalithes / tumulus
                _list.Add(new Anomaly { pos = new Vector3(x, 0, z), kind = kind, seed = rng.Next(),
                                        radius = Radii[kind] });
            }
        }

        private void Update()
        {
            // Does nothing until Init has set its references, and nothing while the game is
            // paused.
            if (_reveal == null || _player == null || PauseMenu.IsPaused) return;
            float now = Time.time;

            if (now >= _nextCheck)
            {
                // Throttles the scan over all anomalies to four times a second; pings are timed
                // separately below.
                _nextCheck = now + 0.25f;
                Vector3 p = _player.position;
                _nearest = null;
                float nearestSqr = float.MaxValue;
                for (int i = 0; i < _list.Count; i++)
                {
                    var a = _list[i];
                    // Uses horizontal squared distance because pos.y is 0 before placement, and to
                    // avoid a square root per anomaly.
                    float dSqr = (a.pos.x - p.x) * (a.pos.x - p.x) + (a.pos.z - p.z) * (a.pos.z - p.z);
                    // Runs for resolved anomalies too, so ones restored from a save still appear.
                    // It is retried on each check until the ground grid has enough scanned data.
                    if (!a.placed && dSqr < 1500f * 1500f)
                        TryPlace(a);
                    // Resolved anomalies are excluded from both the nearest search and resolution.
                    if (a.resolved) continue;
                    if (dSqr < nearestSqr) { nearestSqr = dSqr; _nearest = a; }
                    // Requires placement so the mesh exists before scoring. The 800 m gate limits
                    // how many RevealedFraction queries run.
                    if (a.placed && dSqr < 800f * 800f && _reveal.RevealedFraction(a.pos.x, a.pos.z, a.radius) >= ResolveNeed)
                        Resolve(a);
                }
                _nearestDist = Mathf.Sqrt(nearestSqr);
            }

            if (_nearest != null && !_nearest.resolved && _nearestDist < DetectRange && now >= _nextPing)
            {
                // t runs from 0 at the edge of range to 1 on top. At 100 m, t = 0.75, so the next
                // ping comes in 2.4 − 1.85×0.75 ≈ 1.01 s at volume 0.25 + 0.35×0.75 ≈ 0.51.
                float t = 1f - _nearestDist / DetectRange;
                // intervalle des pings : de 2.4 s (loin) à 0.55 s (proche)
                _nextPing = now + Mathf.Lerp(2.4f, 0.55f, t);
                _audio.PlayOneShot(_pingClip, Mathf.Lerp(0.25f, 0.6f, t));
                // The toast and rumble fire once per anomaly; signaled is neither saved nor
                // restored in this class.
                if (!_nearest.signaled)
                {
                    _nearest.signaled = true;
                    _scan.Toast("Signature inconnue détectée — scanne la zone pour la résoudre",
                                new Color(0.75f, 0.55f, 1f));
                    Rumble.Pulse(0.2f, 0.3f);
                }
            }
        }

        /// <summary>
        /// Callers check resolved first, so each anomaly adds its kind's reward and increments the
        /// count once.
        /// </summary>
        private void Resolve(Anomaly a)
        {
            a.resolved = true;
            _resolvedCount++;
            int bonus = Reward[a.kind];
            _scan.AddScore(bonus);
            // The n0 format adds thousands separators from the current culture.
            _scan.Toast($"ANOMALIE RÉSOLUE : {Names[a.kind]} — +{bonus:n0} pts", UiKit.Gold);
            _audio.PlayOneShot(_chimeClip, 0.8f);
            Rumble.Pulse(0.6f, 0.5f);
            SpawnBeacon(a.pos);
        }

        private void SpawnBeacon(Vector3 at)
        {
            var go = new GameObject("anomalyBeacon") { transform = { position = at } };
            // Each beacon gets its own material instance; AnomalyBeacon takes ownership and
            // destroys it.
            var mat = new Material(LgShader.Find("LidarGame/LightPillar"));
            go.AddComponent<MeshFilter>().sharedMesh = BaseStation.PillarMesh(11f, 330f);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.AddComponent<AnomalyBeacon>().mat = mat;
        }

        // ---------- Génération d'un objet (déterministe par graine) ----------
        // Tout est posé en points, sur la reconstruction réelle du terrain :
        // les formes suivent le relief comme si on les avait scannées.

        private void TryPlace(Anomaly a)
        {
            // Empreinte réellement scannée + marge assez large pour les formes
            // les plus étendues (tumulus ≈ 20 m, géoglyphe ≈ 24 m).
            var grid = GroundGrid.TryBuild(_reveal, a.pos.x, a.pos.z, a.radius + 14f);
            // Leaves placed false, so the next 0.25 s check in Update tries again.
            if (grid == null) return; // terrain pas encore scanné — on réessaiera
            a.pos.y = grid.Sample(a.pos.x, a.pos.z);
            BuildMesh(a, grid);
            // Set only after the mesh exists, so a failed grid build never leaves an anomaly
            // marked placed without geometry.
            a.placed = true;
        }

        private void BuildMesh(Anomaly a, GroundGrid g)
        {
            // Reseeding from the stored seed makes the generator's random draws independent of
            // when placement happens.
            var rng = new System.Random(a.seed);
            var pts = new List<Vector3>(8192);
            var cols = new List<Color32>(8192);
            switch (a.kind)
            {
                case 0: GenMegaliths(rng, pts, cols, a.pos, g); break;
                case 1: GenTumulus(rng, pts, cols, a.pos, g); break;
                case 2: GenGeoglyph(rng, pts, cols, a.pos, g); break;
                case 3: GenWreck(rng, pts, cols, a.pos, g); break;
                default: GenMonolith(rng, pts, cols, a.pos, g); break;
            }
            var mesh = new Mesh();
            mesh.SetVertices(pts);
            mesh.SetColors(cols);
            // Identity index buffer: each vertex is drawn as one point.
            var idx = new int[pts.Count];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            // Bounds calculation is skipped here and done once, explicitly, on the next line.
            mesh.SetIndices(idx, MeshTopology.Points, 0, false);
            mesh.RecalculateBounds();

            var go = new GameObject("anomaly_" + Names[a.kind]);
            go.transform.SetParent(transform, false); // pas de Tiler : persiste avec le monde
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Keeps pts and cols in lockstep; each point gets an opaque gray of value c.
        /// </summary>
        private static void Emit(List<Vector3> pts, List<Color32> cols, Vector3 p, byte c)
        {
            pts.Add(p);
            cols.Add(new Color32(c, c, c, 255));
        }

        // Gris aléatoire dans [lo, lo + spread).
        private static byte Shade(System.Random rng, int lo, int spread) => (byte)(lo + rng.Next(spread));

        // Répartit des points sur la surface d'une boîte orientée (lacet en
        // degrés), proportionnellement à l'aire de chaque face.
        private static void ScatterBox(System.Random rng, List<Vector3> pts, List<Color32> cols,
                                       Vector3 center, Vector3 size, float yawDeg, int count,
                                       int lo, int spread)
        {
            // Each face is picked with probability proportional to its area. For a 2×1×1 box, aYZ
            // = 1 and aXZ = aXY = 2, so each X face gets 10 % of the points and each Y or Z face
            // 20 %.
            float cy = Mathf.Cos(yawDeg * Mathf.Deg2Rad), sy = Mathf.Sin(yawDeg * Mathf.Deg2Rad);
            float aYZ = size.y * size.z, aXZ = size.x * size.z, aXY = size.x * size.y;
            float total = 2f * (aYZ + aXZ + aXY);
            for (int i = 0; i < count; i++)
            {
                float pick = (float)rng.NextDouble() * total;
                float u = (float)rng.NextDouble() - 0.5f;
                float v = (float)rng.NextDouble() - 0.5f;
                Vector3 lp;
                if (pick < aYZ) lp = new Vector3(0.5f, u, v);            // +X
                else if (pick < 2 * aYZ) lp = new Vector3(-0.5f, u, v);  // -X
                else if (pick < 2 * aYZ + aXZ) lp = new Vector3(u, 0.5f, v); // +Y
                else if (pick < 2 * aYZ + 2 * aXZ) lp = new Vector3(u, -0.5f, v); // -Y
                else if (pick < 2 * aYZ + 2 * aXZ + aXY) lp = new Vector3(u, v, 0.5f); // +Z
                else lp = new Vector3(u, v, -0.5f); // -Z
                // u and v lie in [−0.5, 0.5), so scaling puts the point on a unit box stretched to
                // size around the origin.
                lp = Vector3.Scale(lp, size);
                // Rotates about Y by the yaw, then moves to the centre.
                lp = new Vector3(lp.x * cy - lp.z * sy, lp.y, lp.x * sy + lp.z * cy) + center;
                Emit(pts, cols, lp, Shade(rng, lo, spread));
            }
        }

        private static void GenMegaliths(System.Random rng, List<Vector3> pts, List<Color32> cols,
                                         Vector3 at, GroundGrid g)
        {
            // Rings of 8–11 stones on a 10–13 m radius, evenly spaced with up to 0.15 rad of
            // angular jitter each.
            int count = 8 + rng.Next(4);
            float R = 10f + (float)rng.NextDouble() * 3f;
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count + (float)rng.NextDouble() * 0.15f;
                float h = 2.6f + (float)rng.NextDouble() * 1.8f;
                float x = at.x + Mathf.Cos(a) * R, z = at.z + Mathf.Sin(a) * R;
                // Centring at ground plus h/2 puts each stone's base on the sampled ground.
                Vector3 c = new Vector3(x, g.Sample(x, z) + h * 0.5f, z);
                // Stones face roughly along the ring tangent with −20..19° of jitter; point count
                // scales with height, from 338 points at 2.6 m to 572 at 4.4 m.
                ScatterBox(rng, pts, cols, c, new Vector3(1.4f, h, 0.9f),
                           a * Mathf.Rad2Deg + rng.Next(-20, 20), (int)(h * 130), 195, 45);
            }
            // Dalle au centre du cercle
            ScatterBox(rng, pts, cols, new Vector3(at.x, g.Sample(at.x, at.z) + 0.35f, at.z),
                       new Vector3(3.4f, 0.7f, 2.3f), rng.Next(360), 550, 195, 45);
        }

        private static void GenTumulus(System.Random rng, List<Vector3> pts, List<Color32> cols,
                                       Vector3 at, GroundGrid g)
        {
            float R = 13f + (float)rng.NextDouble() * 4f;
            float H = 4f + (float)rng.NextDouble() * 2f;
            // Dôme tronqué : couches horizontales dont le rayon décroît.
            for (int i = 0; i < 4200; i++)
            {
                float t = (float)rng.NextDouble();
                // Height t×H at radius R×√(1−t²) traces a quarter-ellipse profile. For t = 0.6 the
                // point sits at 0.8 R, 0.6 H above the ground.
                float rLocal = R * Mathf.Sqrt(1f - t * t);
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float jitter = ((float)rng.NextDouble() - 0.5f) * 0.7f;
                float x = at.x + Mathf.Cos(a) * (rLocal + jitter);
                float z = at.z + Mathf.Sin(a) * (rLocal + jitter);
                Emit(pts, cols, new Vector3(x, g.Sample(x, z) + t * H, z), Shade(rng, 175, 50));
            }
            // Anneau exhaussé autour de la colline
            for (int i = 0; i < 900; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                // The ring sits 4 m beyond the mound, ±0.7 m; at most about 21.7 m from the
                // centre, inside the grid's 34 m extent.
                float rr = R + 4f + ((float)rng.NextDouble() - 0.5f) * 1.4f;
                float x = at.x + Mathf.Cos(a) * rr, z = at.z + Mathf.Sin(a) * rr;
                Emit(pts, cols, new Vector3(x, g.Sample(x, z) + 0.25f, z), Shade(rng, 200, 40));
            }
        }

        private static void GenGeoglyph(System.Random rng, List<Vector3> pts, List<Color32> cols,
                                        Vector3 at, GroundGrid g)
        {
            // Spirale d'Archimède de 3.2 tours, légèrement surélevée au-dessus
            // du sol.
            float R = 19f + (float)rng.NextDouble() * 5f;
            // Points are spaced evenly along the spiral by index rather than at random; only the
            // radial jitter and height are random.
            for (int i = 0; i < 5200; i++)
            {
                // Dividing by 5199 makes the last point reach u = 1, the full radius R.
                float u = i / 5199f;
                float ang = u * 3.2f * Mathf.PI * 2f;
                float baseR = 1.5f + u * (R - 1.5f);
                float jitter = ((float)rng.NextDouble() - 0.5f) * 0.9f;
                float x = at.x + Mathf.Cos(ang) * (baseR + jitter);
                float z = at.z + Mathf.Sin(ang) * (baseR + jitter);
                Emit(pts, cols, new Vector3(x, g.Sample(x, z) + 0.35f + (float)rng.NextDouble() * 0.3f, z),
                     Shade(rng, 210, 45));
            }
        }

        private static void GenWreck(System.Random rng, List<Vector3> pts, List<Color32> cols,
                                     Vector3 at, GroundGrid g)
        {
            // Fuselage : tube de points le long de l'axe X local, effilé à une
            // extrémité, + aile et dérive ; le tout suit la pente locale et est
            // orienté selon le lacet de l'épave.
            float yaw = rng.Next(360) * Mathf.Deg2Rad;
            float cy = Mathf.Cos(yaw), sy = Mathf.Sin(yaw);
            // Samples ground once at the centre and fits a plane; every hull part follows this
            // plane rather than per-point ground, so the rigid fuselage is not bent.
            float g0 = g.Sample(at.x, at.z);
            // Central differences over ±10 m give the slope in metres of rise per metre.
            float gx = (g.Sample(at.x + 10f, at.z) - g.Sample(at.x - 10f, at.z)) / 20f;
            float gz = (g.Sample(at.x, at.z + 10f) - g.Sample(at.x, at.z - 10f)) / 20f;
            // Maps local wreck coordinates to world: yaw rotation as in ScatterBox, then height
            // from the fitted plane plus the local y.
            Vector3 W(Vector3 s)
            {
                float wx = s.x * cy - s.z * sy, wz = s.x * sy + s.z * cy;
                return new Vector3(at.x + wx, g0 + wx * gx + wz * gz + s.y, at.z + wz);
            }
            // Coque : 3600 pts sur des cercles dans le plan local YZ, répartis
            // le long du fuselage (longueur 22 m).
            for (int i = 0; i < 3600; i++)
            {
                float len = ((float)rng.NextDouble() - 0.5f) * 22f;
                // Full 1.7 m radius up to len ≈ 4.84, tapering linearly to a point at len = +11.
                // At len = 8, f = 3/6.16 ≈ 0.49, so the radius is about 0.83 m.
                float f = Mathf.Clamp01((11f - len) / (11f * 0.56f));
                float rad = 1.7f * Mathf.Min(1f, f);
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                Vector3 local = new Vector3(len, 1.7f + Mathf.Sin(a) * rad, Mathf.Cos(a) * rad);
                Emit(pts, cols, W(local), Shade(rng, 190, 55));
            }
            // Attached wing on the +Z side, swept 18° relative to the fuselage.
            ScatterBox(rng, pts, cols, W(new Vector3(-1.0f, 1.4f, 6.5f)),
                       new Vector3(3.2f, 0.28f, 11f), yaw * Mathf.Rad2Deg - 18f, 1300, 190, 55);
            // Dérive verticale
            ScatterBox(rng, pts, cols, W(new Vector3(-9.24f, 3.2f, 0f)),
                       new Vector3(2.6f, 3.2f, 0.3f), yaw * Mathf.Rad2Deg, 700, 190, 55);
            // Aile cassée posée plus loin
            float ox = at.x + 3f * cy + 10f * sy, oz = at.z + 3f * sy - 10f * cy;
            ScatterBox(rng, pts, cols, new Vector3(ox, g.Sample(ox, oz) + 0.35f, oz),
                       new Vector3(3.2f, 0.28f, 10f), rng.Next(360), 1200, 190, 55);
            // Débris épars
            for (int i = 0; i < 500; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                // Debris lies in a 4–18 m annulus around the centre.
                float rr = 4f + (float)rng.NextDouble() * 14f;
                float x = at.x + Mathf.Cos(a) * rr, z = at.z + Mathf.Sin(a) * rr;
                Emit(pts, cols, new Vector3(x, g.Sample(x, z) + 0.2f + (float)rng.NextDouble() * 0.5f, z),
                     Shade(rng, 170, 60));
            }
        }

        private static void GenMonolith(System.Random rng, List<Vector3> pts, List<Color32> cols,
                                        Vector3 at, GroundGrid g)
        {
            // Parallélépipède mince posé sur le relief local
            ScatterBox(rng, pts, cols, new Vector3(at.x, g.Sample(at.x, at.z) + 6f, at.z),
                       new Vector3(2.2f, 12f, 2.2f), rng.Next(360), 5200, 255, 1);
        }

        // ---------- Audio procédural ----------

        private static AudioClip MakePingClip()
        {
            int samples = 22050;
            var data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                // This is sampled at 44100 Hz over 22050 samples, so the clip lasts 0.5 s. The
                // first sine term is 1150 Hz and the second 1730 Hz.
                double t = i / 44100.0;
                double s = Math.Sin(2 * Math.PI * 1150 * t) * Math.Exp(-t * 10.0) * 0.5
                         + Math.Sin(2 * Math.PI * 1730 * t) * Math.Exp(-t * 14.0) * 0.15;
                // The 400/s ramp reaches full level after 2.5 ms, so the clip starts without a
                // click.
                data[i] = (float)(s * Math.Min(t * 400, 1.0));
            }
            var clip = AudioClip.Create("ping", samples, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioClip MakeChimeClip()
        {
            int samples = 57329; // 1.30 s
            var data = new float[samples];
            double[] freqs = { 523.25, 659.25, 783.99 }; // do-mi-sol
            for (int n = 0; n < freqs.Length; n++)
            {
                // Notes start 5733 samples (0.13 s) apart and are summed into one buffer; three
                // 0.22 peaks stay below 1.0.
                int start = (int)(n * 0.13 * 44100);
                for (int i = start; i < samples; i++)
                {
                    double t = (i - start) / 44100.0;
                    double env = Math.Exp(-t * 3.2);
                    // A 300/s attack ramp (about 3.3 ms) per note, then an exponential decay.
                    data[i] += (float)(Math.Sin(2 * Math.PI * freqs[n] * t) * env * 0.22 * Math.Min(t * 300, 1.0));
                }
            }
            var clip = AudioClip.Create("chime", samples, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Empreinte scannée : hauteur du sol RECONSTITUÉ fournie par
        /// le gestionnaire de révélation ; les cases non encore scannées
        /// prennent la hauteur minimale relevée.</summary>
        private class GroundGrid
        {
            private const float STEP = 5f;
            private float[] _h;
            private int _n;
            private float _x0, _z0;

            /// <summary>
            /// Returns null until at least a quarter of the cells have data. A 16 m radius gives
            /// ext 30, so n = 12 + 1 = 13, 169 cells, and at least 42 must be revealed.
            /// </summary>
            public static GroundGrid TryBuild(RevealManager rm, float cx, float cz, float ext)
            {
                int n = Mathf.CeilToInt(ext * 2f / STEP) + 1;
                float x0 = cx - ext, z0 = cz - ext;
                var raw = new float[n * n];
                int reveal = 0;
                float min = float.PositiveInfinity;
                for (int j = 0; j < n; j++)
                    for (int i = 0; i < n; i++)
                    {
                        // Negative infinity is the fallback that marks a cell as not yet scanned.
                        float h = rm.GroundHeight(x0 + i * STEP, z0 + j * STEP, float.NegativeInfinity);
                        raw[j * n + i] = h;
                        if (!float.IsNegativeInfinity(h)) { reveal++; if (h < min) min = h; }
                    }
                if (reveal < n * n / 4) return null; // pas encore scanné
                for (int i = 0; i < raw.Length; i++)
                    if (float.IsNegativeInfinity(raw[i])) raw[i] = min;

                // Min local 3×3 : sur une pente, poser une forme au milieu ne
                // l'enfonce pas sous un appui décalé d'un pas de grille.
                var g = new GroundGrid { _n = n, _x0 = x0, _z0 = z0, _h = new float[n * n] };
                // A 3×3 minimum with clamped edges: each cell takes the lowest height among its
                // neighbours.
                for (int j = 0; j < n; j++)
                    for (int i = 0; i < n; i++)
                    {
                        float m = raw[j * n + i];
                        for (int dj = -1; dj <= 1; dj++)
                            for (int di = -1; di <= 1; di++)
                            {
                                int ii = Mathf.Clamp(i + di, 0, n - 1), jj = Mathf.Clamp(j + dj, 0, n - 1);
                                float v = raw[jj * n + ii];
                                if (v < m) m = v;
                            }
                        g._h[j * n + i] = m;
                    }
                return g;
            }

            public float Sample(float x, float z)
            {
                // Clamping to n − 1.001 keeps i + 1 and j + 1 inside the grid; points outside the
                // footprint take edge heights.
                float fx = Mathf.Clamp((x - _x0) / STEP, 0, _n - 1.001f);
                float fz = Mathf.Clamp((z - _z0) / STEP, 0, _n - 1.001f);
                int i = (int)fx, j = (int)fz;
                float tx = fx - i, tz = fz - j;
                float a = _h[j * _n + i], b = _h[j * _n + i + 1];
                float c = _h[(j + 1) * _n + i], d = _h[(j + 1) * _n + i + 1];
                // Bilinear interpolation. At x = x0 + 7.5, fx = 1.5, so i = 1 and tx = 0.5,
                // halfway between cells 1 and 2.
                return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), tz);
            }
        }
    }

    /// <summary>Pilier lumineux vertical (shader de pilier de la station de
    /// base), qui se resserre puis s'éteint au bout de 14 secondes.</summary>
    public class AnomalyBeacon : MonoBehaviour
    {
        /// <summary>
        /// Set by SpawnBeacon; the beacon owns it and destroys it in OnDestroy.
        /// </summary>
        [System.NonSerialized] public Material mat;
        private const float Life = 14f;
        private static readonly Color Gold = new Color(1f, 0.78f, 0.3f);
        private float _t;

        private void Update()
        {
            _t += Time.deltaTime;
            // u rises from 0 toward 1; at 1 s, e⁻⁵ ≈ 0.007, so u ≈ 0.993.
            float u = 1f - Mathf.Exp(-_t * 5.0f);          // géométrie : saturée dès ~1 s
            // k stays 1 until 10 s, then falls linearly to 0 at 14 s.
            float k = Mathf.Clamp01((Life - _t) / 4f);     // luminance : extinction en fin de vie
            // Width starts at 5.5× and narrows to 1×; height is left unchanged.
            float scale = Mathf.Lerp(5.5f, 1f, u);
            transform.localScale = new Vector3(scale, 1f, scale);
            // La luminance part de 2.6 × et redescend à 1 × à mesure que le
            // pilier se resserre.
            float bright = Mathf.Lerp(2.6f, 1f, u);
            if (mat != null) mat.SetColor("_Color", Gold * (bright * k));
            // Destroys itself at Life, once k has already reached 0.
            if (_t >= Life) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The beacon owns its material instance, so destroying it here keeps one material from
            // lingering per resolved anomaly.
            if (mat != null) Destroy(mat);
        }
    }
}
