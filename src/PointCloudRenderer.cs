/*
 * Loads the scanned point-cloud world and, every frame, splits a global point budget among the
 * loaded tiles. Start resolves the tile folder and builds a TileStreamer on a worker task while
 * the coroutine polls it. It then creates the RevealManager from the streamer's union bounds, sets
 * shader globals, loads saved reveal state, starts streaming and spawns the vehicle, HUDs and
 * lighting. Update re-centres streaming, adapts pointBudget to measured FPS and calls Distribute,
 * which weights each visible tile by inverse squared camera distance. Update does nothing until
 * Start has assigned _streamer.
 */
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace LidarGame
{
    /// <summary>
    /// Point cloud renderer with streaming: 1km1km tiles are loaded around the vehicle
    /// (Minecraft-style) and unloaded far away. Budget distributed camera-proximity-first.
    /// </summary>
    public class PointCloudRenderer : MonoBehaviour
    {
        /// <summary>Dossier des tuiles bakees (dev). En build : StreamingAssets/baked_tiles.</summary>
        [Tooltip("Dossier des tuiles bakees (dev). En build : StreamingAssets/baked_tiles.")]
        public string bakedFolder = @"D:\LidarGame\baked_tiles";
        
        /// <summary>
        /// Zero or negative is replaced in Start by 55 on mobile or 90 elsewhere; the auto-quality
        /// loop compares smoothed FPS against this value.
        /// </summary>
        [Tooltip("0 = auto (90 desktop, 55 mobile)")]
        public float targetFPS;

        /// <summary>
        /// Read once in Start and passed to the TileStreamer constructor as its per-tile cap; on
        /// mobile a value of zero or less becomes 1,200,000.
        /// </summary>
        [Header("Chargement")]
        [Tooltip("0 = tous les points de chaque tuile, sinon cap par tuile")]
        public int maxPointsPerTile;

        /// <summary>Nb max de tuiles (1 km²) chargees autour du vehicule. ~80 Mo VRAM/tuile.</summary>
        [Header("Streaming (facon Minecraft)")]
        [Tooltip("Nb max de tuiles (1 km²) chargees autour du vehicule. ~80 Mo VRAM/tuile.")]
        public int MaxCacheTiles = 25;

        /// <summary>Upload rapide (memcpy). Decocher UNIQUEMENT si les tuiles restent noires.</summary>
        [Tooltip("Upload rapide (memcpy). Decocher UNIQUEMENT si les tuiles restent noires.")]
        public bool fastUpload = true;

        /// <summary>
        /// Total points shared per frame among visible tiles. Mobile caps it at 2,000,000 in Start;
        /// afterwards autoQuality scales it and clamps it to [minBudget, maxBudget].
        /// </summary>
        [Header("Budget de points (LOD dynamique)")]
        public int pointBudget = 6_000_000;
        /// <summary>
        /// When false the budget stays fixed, apart from the clamp it is never reached.
        /// </summary>
        public bool autoQuality = true;
        /// <summary>
        /// Raised to at least 1,000,000 on non-mobile platforms once the streamer has started.
        /// </summary>
        public int minBudget = 250_000;
        /// <summary>
        /// Capped at 6,000,000 on mobile in Start.
        /// </summary>
        public int maxBudget = 40_000_000;

        /// <summary>
        /// Pushed to the shared material every frame, so inspector changes apply live.
        /// </summary>
        [Header("Rendu")]
        [Range(1f, 20f)] public float pointSizePx = 2f;
        /// <summary>
        /// Only used off mobile: vSyncCount 0 with targetFrameRate -1 leaves the frame rate
        /// uncapped.
        /// </summary>
        public bool disableVSyncDesktop = true;

        /// <summary>Teinte du nuage (duotone sur l'intensite). Blanc = defaut (gris).</summary>
        [Tooltip("Teinte du nuage (duotone sur l'intensite). Blanc = defaut (gris).")]
        public Color pointCloudTint = Color.white;

        /// <summary>Theme de rendu : 0 blanc, 1 altitude carto, 2 altitude viridis, 3 thermique, 4 vision nocturne, 5 crepuscule</summary>
        [Tooltip("Theme de rendu : 0 blanc, 1 altitude carto, 2 altitude viridis, 3 thermique, 4 vision nocturne, 5 crepuscule")]
        [Range(0, 5)] public int pointTheme = 3;

        /// <summary>Ligne de stats en haut (FPS / points / tuiles). Reglable dans le menu pause.</summary>
        [Header("Interface")]
        [Tooltip("Ligne de stats en haut (FPS / points / tuiles). Reglable dans le menu pause.")]
        public bool showStats = true;

        /// <summary>Minimap circulaire (zones scannees / manquantes). N ou croix haut : zoom.</summary>
        [Tooltip("Minimap circulaire (zones scannees / manquantes). N ou croix haut : zoom.")]
        public bool showMinimap = true;

        /// <summary>
        /// When off, no vehicle exists and streaming follows the main camera instead.
        /// </summary>
        [Header("Vehicule")]
        public bool spawnVehicle = true;

        /// <summary>
        /// Handed to EnemyManager only when scanMode is on and a new vehicle is built; a
        /// VehicleController already in the scene skips that setup.
        /// </summary>
        [Header("Ennemis (prefabs optionnels ; vide = generation procedurale)")]
        public GameObject enemyTowerPrefab;
        public GameObject enemyDronePrefab;
        public GameObject enemyBossPrefab;

        /// <summary>Monde noir + laser revelateur. Decocher = tout visible (viewer).</summary>
        [Header("Gameplay scan")]
        [Tooltip("Monde noir + laser revelateur. Decocher = tout visible (viewer).")]
        public bool scanMode = true;

        /// <summary>
        /// Copied into ScanGame once at spawn; later edits here do not reach it.
        /// </summary>
        public Color laserColor = new Color(0.35f, 1f, 0.55f);
        public float laserDisplayTime = 0.09f;
        /// <summary>
        /// Assigned to VehicleController.droneSkinPrefab of a newly created vehicle.
        /// </summary>
        [Tooltip("Prefab optionnel pour le skin du drone. Vide = drone procedural par defaut.")]
        public GameObject dronePrefab;
        /// <summary>
        /// Passed to BaseStation.Spawn, which places the base beside the spawn point.
        /// </summary>
        [Tooltip("Prefab optionnel pour la base de reception des donnees. Vide = base procedurale par defaut.")]
        public GameObject basePrefab;

        /// <summary>
        /// Billboard material shared with the streamer and AnomalyManager; created in Start and
        /// destroyed in OnDestroy.
        /// </summary>
        Material _mat;
        RevealManager _reveal;
        TileStreamer _streamer;
        /// <summary>
        /// Null until SpawnVehicle runs, and when spawnVehicle is off; Update then streams around
        /// the camera.
        /// </summary>
        Transform _vehicle;
        string _hud = "";

        /// <summary>
        /// Scratch arrays indexed like _streamer.Loaded: per-tile weight and frustum visibility.
        /// They only grow and are reused across frames.
        /// </summary>
        float[] _w;
        bool[] _vis;
        /// <summary>
        /// Unscaled time of the next auto-quality evaluation.
        /// </summary>
        float _nextCheck;
        /// <summary>
        /// Counts of consecutive evaluations below or above the FPS thresholds.
        /// </summary>
        int _goodStreak, _badStreak;
        /// <summary>
        /// Sum of visible points after the last Distribute, shown in the HUD.
        /// </summary>
        long _drawn;
        float _fps;
        float _nextHud;

        // ---------------------------------------------------------- init
        IEnumerator Start()
        {
            // Mobile gets lower budgets, a tile cap and at most 9 cached tiles before any of them
            // is handed to the streamer.
            bool mobile = Application.isMobilePlatform;
            if (targetFPS <= 0f) targetFPS = mobile ? 55f : 90f;
            if (mobile)
            {
                pointBudget = Mathf.Min(pointBudget, 2_000_000);
                maxBudget = Mathf.Min(maxBudget, 6_000_000);
                if (maxPointsPerTile <= 0) maxPointsPerTile = 1_200_000;
                MaxCacheTiles = Mathf.Min(MaxCacheTiles, 9);
                Application.targetFrameRate = 60;
            }
            else if (disableVSyncDesktop)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
            }

            // The material exists before the folder check, so OnDestroy can release it even when
            // Start stops early.
            _mat = new Material(LgShader.Find("LidarGame/PointsBillboard"));

            // Order: bakedFolder, then StreamingAssets, then persistentDataPath; null ends Start
            // with nothing loaded.
            string folder = ResolveFolder();
            if (folder == null) { Debug.LogError("[LidarGame] aucune tuile trouvee (ni bakedFolder, ni StreamingAssets/baked_tiles)"); yield break; }
            Debug.Log("[LidarGame] dossier tuiles : " + folder);

            // Scan le dossier hors thread principal (stalls cause des crashs Vulkan Android)
            var parent = transform; var mat = _mat; int cap = maxPointsPerTile; int maxCache = MaxCacheTiles; bool fast = fastUpload;
            // The worker reads only locals copied on the main thread. An exception is caught into
            // buildErr and logged after the task completes, which ends Start.
            TileStreamer built = null; System.Exception buildErr = null;
            var task = Task.Run(() => { try { built = new TileStreamer(folder, mat, parent, cap) { MaxCacheTiles = maxCache, fastUpload = fast }; } catch (System.Exception e) { buildErr = e; } });
            while (!task.IsCompleted) yield return null;
            if (buildErr != null) { Debug.LogError("[LidarGame] " + buildErr.Message); yield break; }
            _streamer = built;

            // Must follow the streamer build because the reveal grid spans UnionBounds; the
            // constructor also publishes itself as RevealManager.Instance.
            _reveal = new RevealManager(_streamer.UnionBounds);
            Shader.SetGlobalFloat("_LgScan", scanMode ? 1f : 0f);
            Shader.SetGlobalColor("_LgThemeTint", pointCloudTint);
            SetTheme(pointTheme);
            // plage d'altitude globale (ancrage des palettes carto/viridis)
            {
                var b = _streamer.UnionBounds;
                // Packs the lowest Y and the reciprocal height so shaders can normalise altitude:
                // bounds from Y 20 to 120 give (20, 0.01). Max with 1 keeps flat worlds from
                // dividing by zero.
                Shader.SetGlobalVector("_LgAltRange", new Vector4(b.min.y, 1f / Mathf.Max(b.size.y, 1f), 0f, 0f));
            }
            yield return null;

            // Saved reveal state is loaded before Begin hands _reveal to the streamer.
            SaveSystem.LoadInto(_reveal);
            yield return null;

            _streamer.Begin(_reveal);
            new WorldBarrier(_streamer.All, transform);
            if (!mobile) minBudget = Mathf.Max(minBudget, 1_000_000);
            // The first quality evaluation waits 3 s after loading.
            _nextCheck = Time.unscaledTime + 3f;
            Debug.Log($"[LidarGame] {_streamer.TotalTiles} tuiles au catalogue, cache {MaxCacheTiles}, " +
                      $"budget {pointBudget:n0}, cible {targetFPS:0} FPS.");

            if (spawnVehicle) SpawnVehicle();

            // HUD compteur (overlay Screen Space Overlay, disponible tout de suite)
            gameObject.AddComponent<MinimapHUD>().Init(_streamer, this);
            // The HUDs and ambiance are only added once the world is built; an early yield break
            // leaves none of them.
            gameObject.AddComponent<GameHud>();

            // Soleil direct + lumiere ambiante : rien que de l'eclairage baked.
            gameObject.AddComponent<WorldAmbiance>().Init(_streamer.UnionBounds);
        }

        /// <summary>
        /// Returns the first existing folder among the three candidates, or null if none exists.
        /// </summary>
        string ResolveFolder()
        {
            if (!string.IsNullOrEmpty(bakedFolder) && Directory.Exists(bakedFolder)) return bakedFolder;
            var sa = Path.Combine(Application.streamingAssetsPath, "baked_tiles");
            if (Directory.Exists(sa)) return sa;
            var pd = Path.Combine(Application.persistentDataPath, "baked_tiles");
            return Directory.Exists(pd) ? pd : null;
        }

        /// <summary>Change le theme de rendu (0 blanc, 1 altitude carto, 2 altitude viridis, 3 thermique, 4 vision nocturne, 5 crepuscule).</summary>
        public void SetTheme(int t)
        {
            // Out-of-range themes are clamped, e.g. SetTheme(9) selects 5.
            pointTheme = Mathf.Clamp(t, 0, 5);
            Shader.SetGlobalFloat("_LgTheme", pointTheme);
        }

        /// <summary>Change la teinte du nuage (couleur hors lasers/scan).</summary>
        public void SetTint(Color c)
        {
            // Updates the field and the global together so the inspector value matches what
            // shaders read.
            pointCloudTint = c;
            Shader.SetGlobalColor("_LgThemeTint", c);
        }

        /// <summary>
        /// Reuses a VehicleController already in the scene and only adds a DroneTrail. That early
        /// return skips ScanGame, base station, anomalies, enemies and camera setup.
        /// </summary>
        void SpawnVehicle()
        {
            if (FindAnyObjectByType<VehicleController>() is VehicleController existing)
            {
                _vehicle = existing.transform;
                if (existing.GetComponent<DroneTrail>() == null) existing.gameObject.AddComponent<DroneTrail>();
                return;
            }
            // The default spawn is 60 m above the top of the tile nearest the world centre.
            Vector3 worldCenter = _streamer.UnionBounds.center;
            var tile = _streamer.NearestTo(worldCenter);
            Vector3 spawn = new Vector3(tile.bounds.center.x, tile.bounds.max.y + 60f, tile.bounds.center.z);
            // A pending save with a drone overrides position and yaw only; tile and spawn are
            // still derived for the base station.
            var save = SaveSystem.Pending;
            var go = new GameObject("Vehicle");
            if (save != null && save.hasDrone)
            {
                // position/orientation restaurees : le script reprend l'etat exact
                go.transform.position = save.pos;
                go.transform.rotation = Quaternion.Euler(0f, save.yaw, 0f);
            }
            else
            {
                go.transform.position = spawn;
            }
            var vc = go.AddComponent<VehicleController>();
            vc.droneSkinPrefab = dronePrefab;
            go.AddComponent<DroneTrail>();
            if (scanMode)
            {
                var game = go.AddComponent<ScanGame>();
                game.reveal = _reveal;
                game.laserColor = laserColor;
                game.laserDisplayTime = laserDisplayTime;
                // The base sits 60 m along X and Z from the default spawn at the tile's top
                // height, even when the drone position was restored from a save.
                Vector3 bp = new Vector3(spawn.x + 60f, tile.bounds.max.y, spawn.z + 60f);
                game.baseStation = BaseStation.Spawn(basePrefab, bp).transform;
                gameObject.AddComponent<AnomalyManager>().Init(_streamer, _reveal, _mat, game, bp);
                var em = gameObject.AddComponent<EnemyManager>();
                em.towerPrefab = enemyTowerPrefab;
                em.dronePrefab = enemyDronePrefab;
                em.bossPrefab = enemyBossPrefab;
                em.Init(_streamer, _reveal, game, bp);
            }
            _vehicle = go.transform;

            // Any FreeCamera is disabled and a ChaseCamera follows the new vehicle, with clip
            // planes widened for the large world.
            var cam = Camera.main;
            if (cam != null)
            {
                // Desactive le FreeCamera d'empreinte s'il est encore present
                var fly = cam.GetComponent<FreeCamera>();
                if (fly != null) fly.enabled = false;

                var chase = cam.GetComponent<ChaseCamera>();
                if (chase == null) chase = cam.gameObject.AddComponent<ChaseCamera>();
                chase.target = go.transform;
                cam.nearClipPlane = 0.5f;
                cam.farClipPlane = 8000f;
            }
            else
            {
                Debug.LogWarning("[LidarGame] Camera.main introuvable au spawn du vehicule (ChaseCamera non configuree)");
            }
            Debug.Log($"[LidarGame] vehicule spawn a {go.transform.position}");
        }

        // ---------------------------------------------------------- update
        void Update()
        {
            // Nothing runs until Start has built the streamer; a missing main camera also skips
            // the frame.
            if (_streamer == null) return;
            var cam = Camera.main;
            if (cam == null) return;

            _mat.SetFloat("_PointSize", pointSizePx);
            // Copied each frame so cache-size edits reach the streamer; Tick then streams around
            // the vehicle or, without one, the camera.
            _streamer.MaxCacheTiles = MaxCacheTiles;
            // Streaming centre sur le vehicule (tient aussi en vue plan)
            _streamer.Tick(_vehicle != null ? _vehicle.position : cam.transform.position);

            // The floor of 1e-5 s avoids division by zero and caps the reading at 100,000 FPS.
            _fps = 1f / Mathf.Max(Time.smoothDeltaTime, 1e-5f);
            // While paused or unfocused the next check is pushed 1 s ahead, so these frames
            // neither change the budget nor build streaks.
            if (PauseMenu.IsPaused || !Application.isFocused)
            {
                // pas d'ajustement qualite, ni accumulation de streaks
                _nextCheck = Time.unscaledTime + 1f;
            }
            else if (autoQuality && Time.unscaledTime >= _nextCheck)
            {
                // Evaluations run every 0.5 s of unscaled time.
                _nextCheck = Time.unscaledTime + 0.5f;
                // With target 90, below 81 counts as bad; two bad checks in a row scale the budget
                // by 0.9. Above 97.2 counts as good; two good checks scale it by 1.15. Readings
                // between 81 and 97.2 reset only the bad streak.
                if (_fps < targetFPS * 0.9f)
                {
                    _goodStreak = 0;
                    if (++_badStreak >= 2) { pointBudget = (int)(pointBudget * 0.9f); _badStreak = 0; }
                }
                else
                {
                    _badStreak = 0;
                    if (_fps > targetFPS * 1.08f && ++_goodStreak >= 2)
                    { pointBudget = (int)(pointBudget * 1.15f); _goodStreak = 0; }
                }
                // The clamp also applies when the budget has not changed, so a raised minBudget
                // takes effect at the next check.
                pointBudget = Mathf.Clamp(pointBudget, minBudget, maxBudget);
            }

            // Runs every unpaused or paused frame, using whatever budget is current.
            Distribute(cam);

            if (Time.unscaledTime >= _nextHud)
            {
                // HUD text is rebuilt four times per second.
                _nextHud = Time.unscaledTime + 0.25f;
                _hud = $"{_fps:0} FPS · {_drawn / 1e6f:0.0} M pts · budget {pointBudget / 1e6f:0.0} M · {_streamer.Status}";
            }
        }

        /// <summary>Ponderation camera-proximity-first sur les tuiles chargees.</summary>
        void Distribute(Camera cam)
        {
            // No loaded tiles means nothing is drawn.
            var list = _streamer.Loaded;
            int n = list.Count;
            if (n == 0) { _drawn = 0; return; }
            // The arrays get headroom of MaxCacheTiles + 8 so they rarely need to be reallocated.
            if (_w == null || _w.Length < n)
            {
                _w = new float[Mathf.Max(n, MaxCacheTiles + 8)];
                _vis = new bool[_w.Length];
            }

            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            Vector3 camP = cam.transform.position;
            float totalW = 0f;
            for (int i = 0; i < n; i++)
            {
                // Tiles outside the frustum get weight 0 and are skipped below, so their visible
                // count is left unchanged and excluded from _drawn.
                _vis[i] = GeometryUtility.TestPlanesAABB(planes, list[i].bounds);
                _w[i] = 0f;
                if (!_vis[i]) continue;
                float d2 = list[i].bounds.SqrDistance(camP);
                // Distances under 50 m count as 50 m, so a camera inside a tile gives 1/2500
                // rather than infinity. A tile at 200 m gets a quarter of the weight of one at 100
                // m.
                _w[i] = 1f / Mathf.Max(d2, 2500f);
                totalW += _w[i];
            }
            // Weights are positive for any visible tile, so this only triggers when no tile is in
            // view.
            if (totalW <= 0f) { _drawn = 0; return; }

            // Pass 1 : plafonne a ses points, recupere le surplus
            float tooMuch = 0f; long spare = 0;
            // Each share is budget × weight / total. Tiles whose share exceeds their loaded points
            // add the excess to spare; the others add their weight to tooMuch.
            for (int i = 0; i < n; i++)
            {
                if (!_vis[i]) continue;
                long share = (long)(pointBudget * (_w[i] / totalW));
                if (share >= list[i].loaded) spare += share - list[i].loaded;
                else tooMuch += _w[i];
            }
            // Pass 2 : reserve aux tuiles qui peuvent consommer plus
            long drawn = 0;
            // Spare is split among the capped-out tiles by weight, with one round only. Example:
            // budget 1,000,000, weights 3:1, loaded 500,000 and 900,000. Shares are 750,000 and
            // 250,000; the first is clipped to 500,000, and the second gets 250,000 + 250,000 =
            // 500,000.
            for (int i = 0; i < n; i++)
            {
                if (!_vis[i]) continue;
                long share = (long)(pointBudget * (_w[i] / totalW));
                int target = share >= list[i].loaded
                    ? list[i].loaded
                    : (int)System.Math.Min(share + (tooMuch > 0f ? (long)(spare * (_w[i] / tooMuch)) : 0), list[i].loaded);
                // SetVisible runs only when the target switches between zero and non-zero, or
                // differs from the current count by more than 10%. With cur 400,000, targets from
                // 360,000 to 440,000 are ignored.
                int cur = list[i].visible;
                // hysteresis : pas de rewrite si < 10%
                if (((target == 0) != (cur == 0)) || Mathf.Abs(target - cur) * 10 > cur)
                    list[i].SetVisible(target);
                // Sums the counts actually kept, which hysteresis can leave off target.
                drawn += list[i].visible;
            }
            _drawn = drawn;
        }

        /// <summary>
        /// Refreshed four times per second by Update; empty before the first refresh.
        /// </summary>
        public string HudText => _hud;
        /// <summary>
        /// False until Start finishes and the streamer has at least one tile loaded.
        /// </summary>
        public bool WorldReady => _streamer != null && _streamer.Loaded.Count > 0;

        /// <summary>
        /// Resets the global scan flag and the barrier singleton so later scenes do not inherit
        /// them, then releases the streamer, reveal state and material.
        /// </summary>
        void OnDestroy()
        {
            Shader.SetGlobalFloat("_LgScan", 0f);
            WorldBarrier.Instance = null;
            _streamer?.Dispose();
            _streamer = null;
            _reveal?.Dispose();
            _reveal = null;
            if (_mat != null) Destroy(_mat);
        }
    }
}
