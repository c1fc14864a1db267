/*
 * Streams point-cloud tiles from binary files so that only the tiles nearest a moving focus point
 * hold a GPU mesh. The constructor reads each tile's header bounds, and Begin then starts a
 * background thread that parses tiles and hands the points to the reveal system. Tick runs on the
 * main thread each frame. It re-ranks tiles by horizontal distance, frees meshes of tiles that
 * fell out of range, queues at most two parses, and uploads at most one parsed result into a
 * pooled mesh. Two reusable point buffers (slots) move between the threads through concurrent
 * queues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace LidarGame {

    /// Streaming LIDAR par tuiles : précharge le secteur entourant le joueur sur un
    /// thread de fond et ne garde en mémoire que les N tuiles les plus proches.
    /// La révélation voit tous les points (secteur global cumulatif).
    public class TileStreamer : IDisposable
    {
        /// <summary>
        /// Only tiles whose parsed points were uploaded into a pooled mesh (state 4).
        /// </summary>
        public IReadOnlyList<StreamedTile> Loaded { get { return _loaded; } }
        public IReadOnlyList<StreamedTile> All    { get { return _all; } }
        public Bounds UnionBounds { get; private set; }
        public int TotalTiles { get { return _all.Count; } }
        /// <summary>
        /// Matches keepN in Recompute, so every kept tile can own a mesh. For example,
        /// MaxCacheTiles 25 gives 29 meshes at most.
        /// </summary>
        int PoolLimit { get { return Mathf.Max(4, MaxCacheTiles) + 4; } }

        /// <summary>
        /// Every use floors this at 4.
        /// </summary>
        public int MaxCacheTiles = 25;
        public bool fastUpload = true;

        // distances² pré-calculées + ordre trié (tuiles proches en premier)
        readonly float[] _dist;
        /// <summary>
        /// Parallel to _dist: Recompute sorts both arrays together, so index i in one matches index
        /// i in the other.
        /// </summary>
        readonly StreamedTile[] _sorted;

        readonly Material _mat;
        MaterialPropertyBlock _mpb;
        readonly Transform _parent;
        RevealManager _reveal;
        /// <summary>
        /// Largest tile point count, clamped to maxPointsPerTile when that is positive. This sizes
        /// every slot buffer, index array and mesh vertex buffer.
        /// </summary>
        readonly int _cap;          // points alloués par mesh
        readonly int _maxPointsPerTile;     // stride max choisi
        /// <summary>
        /// Counts meshes ever created, so AcquireMesh can stop at PoolLimit.
        /// </summary>
        int _createdMeshes;

        readonly List<StreamedTile> _all = new List<StreamedTile>();
        readonly List<StreamedTile> _loaded = new List<StreamedTile>();

        // pool de meshes : non-lisibles, au cap GPU connu ; on en recycle.
        internal class PooledMesh { public Mesh mesh; public GameObject go; public MeshRenderer mr; }
        readonly Stack<PooledMesh> _freeMeshes = new Stack<PooledMesh>();

        /// <summary>
        /// Reusable parse buffer. The worker fills pts and count for tile, and the main thread
        /// uploads it and pushes it back to _freeSlots.
        /// </summary>
        class Slot { public VPoint[] pts; public TileScratch scratch; public StreamedTile tile; public int count; }
        /// <summary>
        /// Main thread to worker: slots claimed for a tile and waiting to be parsed.
        /// </summary>
        readonly ConcurrentQueue<Slot> _toParse = new ConcurrentQueue<Slot>();
        /// <summary>
        /// Worker to main thread: parsed slots, consumed one per Tick.
        /// </summary>
        readonly ConcurrentQueue<Slot> _parsed = new ConcurrentQueue<Slot>();
        readonly ConcurrentStack<Slot> _freeSlots = new ConcurrentStack<Slot>();
        /// <summary>
        /// Identity index list. Point topology draws vertex i with index i, so one shared array
        /// serves every mesh and upload size.
        /// </summary>
        readonly int[] _seqIdx;          // 0..cap-1 (pour le fast upload)
        /// <summary>
        /// Created lazily, and only for the non-fast upload path.
        /// </summary>
        Vector3[] _cvVerts; Color32[] _cvCols;
        readonly AutoResetEvent _wake = new AutoResetEvent(false);
        Thread _worker;
        /// <summary>
        /// Volatile so the worker loop sees Dispose clearing it.
        /// </summary>
        volatile bool _running = true;

        public TileStreamer(string folder, Material mat, Transform parent, int maxPointsPerTile)
        {
            _mat = mat; _parent = parent; _maxPointsPerTile = maxPointsPerTile;
            foreach (string f in Directory.GetFiles(folder, "tile_*.bin"))
            {
                try
                {
                    Bounds b; int tp;
                    // Files whose header cannot be read or that report no points are skipped, and
                    // exceptions from a bad file are swallowed, so one corrupt tile does not stop
                    // loading.
                    if (!BinTile.ReadHeaderBounds(f, out b, out tp) || tp <= 0) continue;
                    _all.Add(new StreamedTile { path = f, bounds = b, totalPoints = tp });
                }
                catch { }
            }
            if (_all.Count == 0) throw new Exception("aucune tuile lisible dans " + folder);

            Vector3 u0 = Vector3.positiveInfinity, u1 = Vector3.negativeInfinity;
            int cap = 1;
            // Starts at ±infinity so the first tile's bounds replace it. cap starts at 1 so a
            // zero-size buffer is never allocated.
            foreach (var t in _all) { u0 = Vector3.Min(u0, t.bounds.min); u1 = Vector3.Max(u1, t.bounds.max); cap = Mathf.Max(cap, t.totalPoints); }
            UnionBounds = new Bounds((u0 + u1) * 0.5f, u1 - u0);
            // Example: tiles of 80000 and 120000 points with maxPointsPerTile 100000 give _cap
            // 100000.
            _cap = maxPointsPerTile > 0 ? Mathf.Min(cap, maxPointsPerTile) : cap;

            _sorted = _all.ToArray();
            _dist = new float[_all.Count];

            _seqIdx = new int[_cap];
            for (int i = 0; i < _cap; i++) _seqIdx[i] = i;

            // Exactly two slots exist, which caps concurrent parses plus pending uploads at two.
            for (int i = 0; i < 2; i++)
                _freeSlots.Push(new Slot { pts = new VPoint[_cap], scratch = new TileScratch() });
        }

        /// Deuxième étape : démarre le thread de chargement.
        public void Begin(RevealManager reveal)
        {
            _reveal = reveal;
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "LidarTileWorker" };
            _worker.Start();
        }

        public StreamedTile NearestTo(Vector3 p)
        {
            StreamedTile best = null; float bd = float.MaxValue;
            foreach (var t in _all)
            {
                // Distance on the XZ plane only, so height differences between tiles are ignored.
                float dx = t.bounds.center.x - p.x, dz = t.bounds.center.z - p.z;
                float d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }

        readonly List<StreamedTile> _desired = new List<StreamedTile>();
        readonly HashSet<StreamedTile> _keep = new HashSet<StreamedTile>();
        float _nextRecompute;
        Vector3 _lastFocus = new Vector3(float.PositiveInfinity, 0, 0);
        static readonly int TileLoadId = Shader.PropertyToID("_TileLoad");

        /// À appeler chaque frame depuis Update : recalcule le cache si besoin,
        /// lance des parses, uploade les résultats prêts.
        public void Tick(Vector3 focus)
        {
            // Does nothing until Begin has started the worker.
            if (_worker == null) return;

            // Re-ranks every half second, or at once when the focus moved more than 150 units
            // (22500 is 150 squared). The initial infinite _lastFocus and zero _nextRecompute
            // force a recompute on the first call.
            if (Time.unscaledTime >= _nextRecompute || (focus - _lastFocus).sqrMagnitude > 22500f)
            {
                _nextRecompute = Time.unscaledTime + 0.5f;
                _lastFocus = focus;
                Recompute(focus);
            }

            // Éviction : tuiles hors rayon libérées en premier (réutilisables pour les nouvelles).
            for (int i = _loaded.Count - 1; i >= 0; i--)
            {
                var t = _loaded[i];
                if (_keep.Contains(t)) continue;
                Free(t);
                _loaded.RemoveAt(i);
            }

            int inflight = 0;
            // States 1 (queued), 2 (parsing) and 3 (parsed, awaiting upload) count as in flight.
            for (int i = 0; i < _all.Count; i++) { int s = _all[i].state; if (s == 1 || s == 2 || s == 3) inflight++; }
            for (int i = 0; i < _desired.Count && inflight < 2; i++)
            {
                var t = _desired[i];
                // Tiles already queued, parsed or uploaded are skipped.
                if (t.state != 0 || t.pooled != null) continue;        // déjà prêt / en route
                // When both slots are busy, no further tile can be queued this frame.
                if (!_freeSlots.TryPop(out Slot s)) break;
                s.tile = t; t.state = 1;
                _toParse.Enqueue(s);
                _wake.Set();
                inflight++;
            }

            // uploader 1 résultat / frame (lecture GPU limitée)
            if (_parsed.TryDequeue(out Slot r))
            {
                var t = r.tile; r.tile = null;
                // A tile that left the keep set while parsing, or that produced no points, is
                // reset to state 0 so a later Tick can queue it again.
                if (t != null && _keep.Contains(t) && r.count > 0)
                {
                    Upload(t, r);
                    // Upload leaves pooled null when the pool is exhausted, so such a tile is not
                    // listed as loaded.
                    if (t.pooled != null) _loaded.Add(t);
                }
                else if (t != null) t.state = 0;       // plus pertinent ou vide
                _freeSlots.Push(r);
            }
        }

        void Recompute(Vector3 focus)
        {
            for (int i = 0; i < _sorted.Length; i++)
            {
                var c = _sorted[i].bounds.center;
                float dx = c.x - focus.x, dz = c.z - focus.z;
                _dist[i] = dx * dx + dz * dz;
            }
            // Sorts keys and items together, nearest first.
            Array.Sort(_dist, _sorted);
            _desired.Clear(); _keep.Clear();
            // want tiles are requested for loading. keepN adds four more that may stay loaded, so
            // tiles near the boundary are not evicted and reloaded as the focus jitters.
            int want = Mathf.Min(_sorted.Length, Mathf.Max(4, MaxCacheTiles));
            int keepN = Mathf.Min(_sorted.Length, want + 4);   // marge avant éviction
            for (int i = 0; i < keepN; i++)
            {
                if (i < want) _desired.Add(_sorted[i]);
                _keep.Add(_sorted[i]);
            }
        }

        void Free(StreamedTile t)
        {
            if (t.pooled != null)
            {
                // The mesh and its object stay alive, hidden, for reuse by another tile.
                t.pooled.mr.enabled = false;
                _freeMeshes.Push(t.pooled);
                t.pooled = null;
            }
            t.loaded = 0; t.visible = 0; t.state = 0;
        }

        PooledMesh AcquireMesh()
        {
            if (_freeMeshes.Count > 0) return _freeMeshes.Pop();
            // Returns null at the cap, and Upload then abandons the result.
            if (_createdMeshes >= PoolLimit) return null;
            _createdMeshes++;
            var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
            if (fastUpload)
            {
                // Position as three floats plus color as four bytes. Upload copies VPoint elements
                // straight into this buffer, so the VPoint layout has to match.
                mesh.SetVertexBufferParams(_cap, new[]
                {
                    new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                    new VertexAttributeDescriptor(VertexAttribute.Color,    VertexAttributeFormat.UNorm8,   4),
                });
                mesh.SetIndexBufferParams(_cap, IndexFormat.UInt32);
                mesh.SetIndexBufferData(_seqIdx, 0, 0, _cap, MeshUpdateFlags.DontRecalculateBounds
                                                            | MeshUpdateFlags.DontValidateIndices);
                mesh.subMeshCount = 1;
                // The submesh starts with zero indices and gets its real count on each upload.
                mesh.SetSubMesh(0, new SubMeshDescriptor(0, 0, MeshTopology.Points),
                                MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices);
            }
            var go = new GameObject("pooledTile");
            go.transform.SetParent(_parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            mr.enabled = false;
            return new PooledMesh { mesh = mesh, go = go, mr = mr };
        }

        void Upload(StreamedTile t, Slot s)
        {
            var pm = AcquireMesh();
            // The tile returns to state 0 and is retried once it is requested again with a free
            // slot.
            if (pm == null) { t.state = 0; return; }   // pool au cap : la prochaine recompute rééssaie

            int n = s.count;
            pm.go.name = Path.GetFileNameWithoutExtension(t.path);
            var pts = s.pts;
            if (fastUpload)
            {
                // Copies only the first n points and shrinks the submesh to n indices, so the
                // buffers allocated at _cap are reused without reallocation.
                pm.mesh.SetVertexBufferData(pts, 0, 0, n, 0, MeshUpdateFlags.DontValidateIndices
                                                             | MeshUpdateFlags.DontRecalculateBounds);
                pm.mesh.SetSubMesh(0, new SubMeshDescriptor(0, n, MeshTopology.Points),
                                   MeshUpdateFlags.DontValidateIndices
                                   | MeshUpdateFlags.DontRecalculateBounds);
            }
            else
            {
                // The slow path splits VPoint into separate position and color arrays, which are
                // reused across uploads.
                if (_cvVerts == null) { _cvVerts = new Vector3[_cap]; _cvCols = new Color32[_cap]; }
                for (int i = 0; i < n; i++)
                {
                    var p = pts[i];
                    _cvVerts[i] = new Vector3(p.x, p.y, p.z);
                    _cvCols[i] = p.c;
                }
                pm.mesh.Clear();
                pm.mesh.indexFormat = IndexFormat.UInt32;
                pm.mesh.SetVertices(_cvVerts, 0, n);
                pm.mesh.SetColors(_cvCols, 0, n);
                pm.mesh.SetIndices(_seqIdx, 0, n, MeshTopology.Points, 0, false);
            }
            // Header bounds stand in for recalculated bounds, which culling depends on.
            pm.mesh.bounds = t.bounds;           // pas de recalcul (= coût GC)
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // Stamps each mesh with the time it was loaded, through the shared property block.
            _mpb.SetFloat(TileLoadId, Time.timeSinceLevelLoad);
            pm.mr.SetPropertyBlock(_mpb);
            pm.mr.enabled = true;

            t.pooled = pm;
            t.loaded = n;
            t.visible = n;
            // State 4 marks the tile as uploaded and excludes it from in-flight counts.
            t.state = 4;
        }

        // ------------------------- worker thread ------------------------------
        void WorkerLoop()
        {
            while (_running)
            {
                if (!_toParse.TryDequeue(out Slot s))
                {
                    // The timeout bounds how long the loop can miss _running becoming false.
                    _wake.WaitOne(200);
                    continue;
                }
                var t = s.tile;
                try
                {
                    t.state = 2;   // lecture disque + dé-delta + boules
                    // State 2 is set before the read so Tick counts the tile as in flight.
                    s.count = BinTile.ParseInto(t.path, _maxPointsPerTile, s.pts, s.scratch, out _);
                    // ingestion gameplay ICI (thread worker), une seule fois par tuile.
                    if (!t.ingested && _reveal != null)
                    {
                        // Runs on the worker before state 3. Because of the ingested flag,
                        // evicting and reloading a tile does not feed its points twice.
                        _reveal.IngestPoints(s.pts, s.count);
                        t.ingested = true;
                    }
                    t.state = 3;   // résultat prêt (la révélation a déjà vu les points)
                }
                catch (Exception e) { Debug.LogWarning("[LidarGame] parse " + Path.GetFileName(t.path) + " : " + e.Message); s.count = 0; t.state = 3; }
                _parsed.Enqueue(s);
            }
        }

        public string Status
        {
            get
            {
                int inflight = 0;
                for (int i = 0; i < _all.Count; i++) { int s = _all[i].state; if (s == 1 || s == 2 || s == 3) inflight++; }
                return inflight > 0
                    ? $"tuiles {_loaded.Count}/{Mathf.Max(4, MaxCacheTiles)} (+{inflight} en chargement)"
                    : $"tuiles {_loaded.Count}/{Mathf.Max(4, MaxCacheTiles)}";
            }
        }

        public void Dispose()
        {
            _running = false;
            _wake.Set();
            // Waits at most 500 ms, then carries on even if the worker has not finished.
            _worker?.Join(500);
            _wake.Dispose();
            // Meshes in use go back to the pool, then every pooled mesh and its object is released.
            foreach (var t in _all) if (t.pooled != null) _freeMeshes.Push(t.pooled);
            foreach (var pm in _freeMeshes) { UnityEngine.Object.Destroy(pm.mesh); UnityEngine.Object.Destroy(pm.go); }
        }
    }
}
