/*
 * Runs the player drone's main loop as a Unity MonoBehaviour. It handles LiDAR scanning that
 * reveals terrain into an onboard data store, and continuous upload of that data to the base for
 * points while in reception range. It also covers battery and hull state with a timed emergency
 * return, a combat mode that fires pooled laser bolts, and an upgrade shop that scales all of
 * these. Update drives everything each frame in a fixed order: reveal tick, battery, health,
 * autosave, input, link, upload, milestones, firing, bolts, reticle, then beam expiry. Start must
 * build the upgrade table before any derived stat is read, because those properties index _ups
 * directly. Mode and UpgradesOpen are static and publicly readable, and OnDestroy resets them.
 */
using UnityEngine;

namespace LidarGame
{
    public class ScanGame : MonoBehaviour
    {
        /// <summary>
        /// Start pushes this colour to the beam material, the reticle material and the global
        /// _LgFlashColor. At runtime, change it through SetLaserColor so all three stay in step.
        /// </summary>
        [Header("Laser")] public Color laserColor = new Color(0.35f, 1f, 0.55f);
        /// <summary>
        /// Seconds a scan beam line stays visible; the end of Update disables any beam older than
        /// this.
        /// </summary>
        public float laserDisplayTime = 0.09f;
        /// <summary>
        /// Neither is serialized, so other code must assign them. While reveal is null Update
        /// returns at once, and while baseStation is null the drone never links.
        /// </summary>
        [System.NonSerialized] public RevealManager reveal;
        [System.NonSerialized] public Transform baseStation;

        VehicleController _vehicle;
        /// <summary>
        /// Fallback when there is no VehicleController. Otherwise Start replaces it with the
        /// vehicle's initial droneSpeed, which Speed upgrades then multiply.
        /// </summary>
        float _baseDroneSpeed = 55f;
        float _score;
        /// <summary>
        /// Starts at -10 s so the first scan shot passes the interval check immediately;
        /// _lastCombatShot uses the same trick.
        /// </summary>
        float _lastShot = -10f;

        // mode
        public enum DroneMode { Scan, Combat }
        public static bool UpgradesOpen { get; private set; }
        public static DroneMode Mode { get; private set; } = DroneMode.Scan;
        float _lastCombatShot = -10f;

        // (dc, dd, r, speed, storage, link, upload, batterie, cadence tir, puissance, santé)
        const int UP_BEAMS = 0, UP_RATE = 1, UP_RANGE = 2, UP_SPEED = 3, UP_STORAGE = 4, UP_LINK = 5, UP_UPRATE = 6, UP_BATTERY = 7;
        /// <summary>
        /// These indices must match the order of the _ups array built in Start, and the order of
        /// the saved level array read in ApplySave.
        /// </summary>
        const int UP_FIRERATE = 8, UP_LASERPOWER = 9, UP_HEALTH = 10;
        Upgrade[] _ups;
        int _sel;

        const long BytesPerCell = 50_000;
        /// <summary>
        /// A revealed cell adds 50,000 bytes and 50,000 uploaded bytes give one point, so each cell
        /// is worth exactly one point once delivered.
        /// </summary>
        const float PtsPerByte = 1f / 50_000f;     // 1 point = 50 Ko téléversés

        /// <summary>
        /// Bytes held onboard. Fire and ApplySave keep this between 0 and StorageCapacity, and
        /// upload drains it.
        /// </summary>
        long _data;
        bool _linked;
        /// <summary>
        /// Debug toggle, mirrored into the global shader float _LgScan.
        /// </summary>
        bool _scanOn = true;
        /// <summary>
        /// _nextFullWarn spaces the storage-full warning 2 s apart. _delivered accumulates points
        /// since the last link or toast. _nextDeliveryToast keeps delivery toasts at least 4 s
        /// apart.
        /// </summary>
        float _nextFullWarn, _delivered, _nextDeliveryToast;

        // ── batterie + atterrissage d'urgence ──
        const float HealthRegenPerSec = 5f;   // régen lente
        /// <summary>
        /// Seconds that must pass after the last hit before regeneration starts.
        /// </summary>
        const float HealthRegenDelay = 6f;    // non en plein combat
        /// <summary>
        /// _lastHitAt starts at -100 so regeneration is not blocked at game start. TriggerEmergency
        /// overwrites _lossFraction: 0.5 for a flat battery, 1.0 when shot down.
        /// </summary>
        float _battery, _lastHitAt = -100f, _lossFraction = 0.5f;
        /// <summary>
        /// 0 means no warning given, 1 means the 30 % warning was shown, 2 means the 15 % critical
        /// alert was shown. Each fires once until charging above 35 % or an emergency resets the
        /// stage.
        /// </summary>
        int _battWarnStage;
        float _nextCritBeep, _emergencyUntil, _suppressLinkMsg;
        public bool EmergencyLanding { get; private set; }
        /// <summary>
        /// Before Start creates _ups this reports 1 instead of indexing a null array; Health01 does
        /// the same.
        /// </summary>
        public float Battery01 => _ups != null ? Mathf.Clamp01(_battery / BatteryCapacity) : 1f;

        // ── combat ──
        float _health;
        /// <summary>
        /// 100 points plus 40 per Health level, giving 420 at the maximum level 8.
        /// </summary>
        public float MaxHealth => 100f + 40f * (_ups == null ? 0 : _ups[UP_HEALTH].lvl);
        public float Health01 => _ups != null ? Mathf.Clamp01(_health / MaxHealth) : 1f;
        public float LastHitAt => _lastHitAt;

        /// <summary>
        /// Parallel to Milestones: reaching Milestones[k] percent scanned pays MilestoneReward[k]
        /// points. _nextMilestone is the next index to pay.
        /// </summary>
        static readonly int[] MilestoneReward = { 500, 1200, 2500, 5000, 8000, 12000 };
        int _nextMilestone;
        float _nextAutoSave;
        /// <summary>
        /// Measured in unscaled time, so the autosave period ignores time scale.
        /// </summary>
        const float AutoSaveInterval = 150f;
        static readonly float[] Milestones = { 10, 25, 50, 75, 90, 100 };

        string _msg;
        Color _msgColor = Color.white;
        /// <summary>
        /// ShowMsg stores text, colour and an expiry 3 s ahead; the getters below expose them for
        /// display.
        /// </summary>
        float _msgUntil;

        public float Score => _score;
        public long Data => _data;
        public bool Linked => _linked;
        public Upgrade[] Ups => _ups;
        /// <summary>
        /// The setter clamps to a valid index, and does nothing before _ups exists. The menu keys
        /// in Update wrap around instead of clamping.
        /// </summary>
        public int Sel { get => _sel; set { if (_ups != null) _sel = Mathf.Clamp(value, 0, _ups.Length - 1); } }
        public string Msg => _msg;
        public Color MsgColor => _msgColor;
        public float MsgUntil => _msgUntil;

        /// <summary>
        /// 0.24 s at level 0, 0.24 × 0.82³ ≈ 0.132 s at level 3. At level 8 the formula gives ≈
        /// 0.049 s, so levels 8 and 9 both sit on the 0.05 s floor.
        /// </summary>
        float FireInterval => Mathf.Max(0.05f, 0.24f * Mathf.Pow(0.82f, _ups[UP_RATE].lvl));
        /// <summary>
        /// 22 m at level 0, up 9 m per level. Level 7 reaches exactly 85 m, and level 8 (94 m) is
        /// capped to 85.
        /// </summary>
        float Radius => Mathf.Min(85f, 22f + 9f * _ups[UP_RANGE].lvl);
        int Beams => 1 + _ups[UP_BEAMS].lvl;
        float SpeedMult => 1f + 0.25f * _ups[UP_SPEED].lvl;               // +25 % / niveau
        /// <summary>
        /// Doubles per level by left shift: level 12 gives 50 MB × 4096 = 204.8 GB, well within a
        /// long.
        /// </summary>
        public long StorageCapacity => 50_000_000L << _ups[UP_STORAGE].lvl; // 50 Mo, ++ ×2
        public float ReceptionRange => 150f + 90f * _ups[UP_LINK].lvl; // 150 m, ++ 90 m
        /// <summary>
        /// Units are seconds at 1 drain per second: 300 s at level 0, 300 × 1.8 = 540 s at level 2.
        /// </summary>
        public float BatteryCapacity => 300f * (1f + 0.4f * _ups[UP_BATTERY].lvl); // 5 min, ++40 %
        /// <summary>
        /// 25 MB/s at level 0 and ×1.6 per level: level 2 gives 64 MB/s.
        /// </summary>
        double UploadRate => 25_000_000.0 * System.Math.Pow(1.6, _ups[UP_UPRATE].lvl); // ×1.6 / niveau
        /// <summary>
        /// At the maximum level 9 this is 0.3 × 0.82⁹ ≈ 0.0503 s, just above the 0.05 s floor.
        /// </summary>
        float CombatFireInterval => Mathf.Max(0.05f, 0.3f * Mathf.Pow(0.82f, _ups[UP_FIRERATE].lvl));
        float BoltDamage => 12f + 6f * _ups[UP_LASERPOWER].lvl; // 12 → 72 dég. au niveau max
        bool StorageFull => _data >= StorageCapacity;

        // ── rendu / audio ──
        LineRenderer[] _beams;
        float[] _beamBirth;
        Transform _reticle;
        Material _reticleMat, _beamMat;
        Mesh _retMesh;
        Vector3[] _retVerts;
        AudioSource _audio, _uiAudio, _loop;
        AudioClip[] _ticks;
        AudioClip _beepClip, _beepCritClip, _powerDownClip, _damageClip;

        Camera _cam;
        /// <summary>
        /// Re-fetches Camera.main whenever the cached camera is destroyed or disabled, so camera
        /// swaps are followed. It can still return null.
        /// </summary>
        Camera Cam
        {
            get
            {
                if (_cam == null || !_cam.isActiveAndEnabled) _cam = Camera.main;
                return _cam;
            }
        }

        void Start()
        {
            _vehicle = GetComponent<VehicleController>();
            // Speed upgrades are applied as _baseDroneSpeed × SpeedMult, so this must capture the
            // unupgraded speed before ApplySave changes droneSpeed.
            if (_vehicle != null) _baseDroneSpeed = _vehicle.droneSpeed;
            // AudioSource sur l'objet lui-même pour ne pas perdre les sons à la mort du rayon
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.spatialBlend = 0f;
            Rumble.Init();

            _ticks = new AudioClip[4];
            // Four deterministic variants from seeds 1234, 1311, 1388 and 1465. Fire picks one at
            // random per shot.
            for (int i = 0; i < _ticks.Length; i++) _ticks[i] = MakeTickClip(1234 + i * 77);
            // UI / alertes sur une source dédiée : insensible à la remise à zéro du pitch de tir
            _uiAudio = gameObject.AddComponent<AudioSource>();
            _uiAudio.spatialBlend = 0f;
            _beepClip = MakeBeepClip(660, 520);
            _beepCritClip = MakeBeepClip(990, 790);
            _powerDownClip = MakePowerDownClip();
            _damageClip = MakeDamageClip();
            // The upload hum loops permanently at volume 0, and Update fades it in only while data
            // is being uploaded.
            _loop = gameObject.AddComponent<AudioSource>();
            _loop.clip = Sfx.MakeUploadLoop();
            _loop.loop = true;
            _loop.volume = 0f;
            _loop.spatialBlend = 0f;
            _loop.Play();

            // Array order must match the UP_ constants. Each effect lambda repeats the formula of
            // the matching stat property for menu display, so changing a formula means changing
            // both. cost is the price of the next level.
            _ups = new[]
            {
                new Upgrade { name = "Nombre de lasers", cost = 2000,  growth = 2.3f, max = 6,
                              effect = l => $"{1 + l}" },
                new Upgrade { name = "Cadence du scanner", cost = 750,  growth = 1.9f, max = 9,
                              effect = l => $"{1f / Mathf.Max(0.05f, 0.24f * Mathf.Pow(0.82f, l)):0.0}/s" },
                new Upgrade { name = "Portée du scan", cost = 650,  growth = 1.8f, max = 8,
                              effect = l => $"{Mathf.Min(85f, 22f + 9f * l):0} m" },
                new Upgrade { name = "Vitesse du drone", cost = 1000, growth = 1.75f, max = 8,
                              effect = l => $"{_baseDroneSpeed * (1f + 0.25f * l):0} m/s" },
                new Upgrade { name = "Stockage de données", cost = 900,  growth = 1.6f, max = 12,
                              effect = l => FmtBytes(50_000_000L << l) },
                new Upgrade { name = "Distance de réception", cost = 750,  growth = 2.0f, max = 12,
                              effect = l => $"{150f + 90f * l:0} m" },
                new Upgrade { name = "Vitesse de téléversement", cost = 900,  growth = 1.6f, max = 18,
                              effect = l => FmtBytes((long)(25_000_000.0 * System.Math.Pow(1.6, l))) + "/s" },
                new Upgrade { name = "Autonomie de vol", cost = 1000, growth = 1.75f, max = 8,
                              effect = l => $"{300f * (1f + 0.4f * l) / 60f:0.0} min" },
                new Upgrade { name = "Fréquence de tir", cost = 800, growth = 1.9f, max = 9,
                              effect = l => $"{1f / Mathf.Max(0.05f, 0.3f * Mathf.Pow(0.82f, l)):0.0}/s" },
                new Upgrade { name = "Puissance des lasers", cost = 1000, growth = 1.8f, max = 10,
                              effect = l => $"{12 + 6 * l} dég." },
                new Upgrade { name = "Intégrité de la coque", cost = 900, growth = 1.7f, max = 8,
                              effect = l => $"{100 + 40 * l} PV" },
            };

            _beamMat = MakeMat(laserColor);
            Shader.SetGlobalColor("_LgFlashColor", laserColor);
            // Eight beam lines cover the maximum of 7 simultaneous beams, which is 1 + level 6.
            _beams = new LineRenderer[8];
            _beamBirth = new float[8];
            for (int i = 0; i < _beams.Length; i++)
            {
                // Width 0.5 at the drone end, widening to 1.4 at the ground end.
                _beams[i] = MakeLine("beam" + i, _beamMat, 0.5f, 1.4f, 2);
                _beams[i].enabled = false;
            }

            _reticleMat = new Material(LgShader.Find("LidarGame/Reticle"));
            _reticleMat.SetColor("_Color", laserColor);
            var r = new GameObject("reticle");
            // A 32 × 32 grid, whose vertex heights Update rewrites every frame to drape the
            // reticle over the terrain.
            _retMesh = GridMesh(32, out _retVerts);
            r.AddComponent<MeshFilter>().sharedMesh = _retMesh;
            var rr = r.AddComponent<MeshRenderer>();
            rr.sharedMaterial = _reticleMat;
            rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rr.receiveShadows = false;
            _reticle = r.transform;
            // Follows the static Mode, which may still be Combat when this component starts.
            _reticle.gameObject.SetActive(Mode == DroneMode.Scan);

            // Combat : laser rouge balistique simulé — pool de traceurs précréés,
            // réutilisés à tour de rôle
            _boltMat = MakeMat(new Color(1f, 0.16f, 0.12f));
            // Fixed pool of BoltCount tracer lines, reused in round-robin order by FireCombat.
            _bolts = new LineRenderer[BoltCount];
            _boltPos = new Vector3[BoltCount];
            _boltDir = new Vector3[BoltCount];
            _boltBirth = new float[BoltCount];
            _boltActive = new bool[BoltCount];
            for (int i = 0; i < BoltCount; i++)
            {
                _bolts[i] = MakeLine("bolt" + i, _boltMat, 0.9f, 0.9f, 2);
                _bolts[i].numCapVertices = 2;
                _bolts[i].enabled = false;
            }
            _laserClip = MakeLaserClip();

            // The base station receives the current reception range here, in ApplySave, and again
            // whenever Link is bought.
            if (BaseStation.Instance != null) BaseStation.Instance.SetRange(ReceptionRange);

            // Sauvegarde : capture des coûts de base + application du fichier chargé
            foreach (var u in _ups) u.baseCost = u.cost;
            ApplySave();
            // Battery and health are filled only after ApplySave, so capacity and maximum reflect
            // the restored upgrade levels.
            _battery = BatteryCapacity;
            _health = MaxHealth;
            _nextAutoSave = Time.unscaledTime + AutoSaveInterval;
            // une partie reprise ne redéclenche pas des jalons déjà franchis
            float ps = reveal != null ? reveal.PercentScanned : 0f;
            while (_nextMilestone < Milestones.Length && ps >= Milestones[_nextMilestone]) _nextMilestone++;

            Debug.Log($"[LidarGame] ScanGame pret, reveal={(reveal != null ? "ok" : "NUL")}, base={(baseStation != null ? "ok" : "NULLE")}");
        }

        void ApplySave()
        {
            // The pending save is consumed once and cleared, so a later call does nothing.
            var s = SaveSystem.Pending;
            if (s == null) return;
            SaveSystem.Pending = null;
            // Bounded by both lengths: a shorter save leaves the remaining upgrades at level 0,
            // and extra saved entries are ignored.
            for (int i = 0; i < _ups.Length && i < s.lvls.Length; i++)
            {
                var u = _ups[i];
                u.lvl = Mathf.Clamp(s.lvls[i], 0, u.max);
                // Price recomputed from the base cost: range at level 2 costs round(650 × 1.8²) =
                // 2106.
                u.cost = Mathf.RoundToInt(u.baseCost * Mathf.Pow(u.growth, u.lvl));
            }
            _score = s.score;
            // Clamped to the capacity of the storage level restored just above.
            _data = System.Math.Min(s.data, StorageCapacity);
            if (_vehicle != null) _vehicle.droneSpeed = _baseDroneSpeed * SpeedMult;
            if (BaseStation.Instance != null) BaseStation.Instance.SetRange(ReceptionRange);
            Debug.Log($"[LidarGame] progression restauree : score {(long)_score:n0}, {FmtBytes(_data)} en stockage");
        }

        /// <summary>
        /// Saves progress on quit, in addition to the periodic autosave in Update.
        /// </summary>
        void OnApplicationQuit() => SaveSystem.SaveNow(this);

        public void SetLaserColor(Color c)
        {
            laserColor = c;
            if (_beamMat != null) _beamMat.SetColor("_Color", c);
            if (_reticleMat != null) _reticleMat.SetColor("_Color", c);
            Shader.SetGlobalColor("_LgFlashColor", c);
        }

        // ---------- utilitaires de construction ----------
        static Mesh GridMesh(int n, out Vector3[] verts)
        {
            // (n+1)² vertices, 1089 for n = 32. They lie in a unit square centred on the origin in
            // the XZ plane at y = 0; the transform scale sets the size and Update writes the
            // heights.
            verts = new Vector3[(n + 1) * (n + 1)];
            var uvs = new Vector2[verts.Length];
            for (int j = 0, k = 0; j <= n; j++)
                for (int i = 0; i <= n; i++, k++)
                {
                    float u = i / (float)n, v = j / (float)n;
                    verts[k] = new Vector3(u - 0.5f, 0f, v - 0.5f);
                    uvs[k] = new Vector2(u, v);
                }
            // Two triangles per cell, 2048 triangles and 6144 indices for n = 32. Vertex a is the
            // cell corner, a+1 the next column and a+n+1 the next row.
            var tris = new int[n * n * 6];
            for (int j = 0, t = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int a = j * (n + 1) + i;
                    tris[t++] = a; tris[t++] = a + n + 1; tris[t++] = a + 1;
                    tris[t++] = a + 1; tris[t++] = a + n + 1; tris[t++] = a + n + 2;
                }
            // bornes élargies : le réticule déformé sur le relief ne doit jamais être écarté du rendu
            return new Mesh { vertices = verts, uv = uvs, triangles = tris,
                              bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 1200f, 1.2f)) };
        }

        static Material MakeMat(Color c)
        {
            // Each call creates a new Material, so beams and bolts get separate materials that can
            // be recoloured independently.
            var m = new Material(LgShader.Find("LidarGame/UnlitColor"));
            m.SetColor("_Color", c);
            return m;
        }

        /// <summary>
        /// Creates a root GameObject that is not parented to the drone, which is why OnDestroy
        /// destroys these explicitly. Positions are given in world space.
        /// </summary>
        static LineRenderer MakeLine(string name, Material m, float w0, float w1, int count)
        {
            var go = new GameObject(name);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = m;
            lr.startWidth = w0; lr.endWidth = w1; lr.positionCount = count;
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>
        /// Puts the scan centre ahead of the drone on its horizontal heading, farther when higher.
        /// At 100 m above ground it is 100 × 0.55 + 25 = 80 m ahead. The nearest it can be is 30.5
        /// m, at 10 m or lower, and it reaches 500 m at about 864 m altitude. A vertical forward
        /// vector falls back to world forward.
        /// </summary>
        void Aim(out Vector3 center, out Vector3 fwdH)
        {
            Vector3 o = transform.position;
            Vector3 f = transform.forward; f.y = 0f;       // axe de visée projeté au sol
            fwdH = f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
            float g = reveal.GroundHeightNear(o.x, o.z, o.y - 100f);
            float dist = Mathf.Clamp((Mathf.Max(o.y - g, 10f)) * 0.55f + 25f, 25f, 500f);
            center = o + fwdH * dist;
        }

        void Update()
        {
            // Nothing advances while paused or before reveal is assigned, and that includes
            // battery drain and autosave.
            if (reveal == null || PauseMenu.IsPaused) return;
            float now = Time.time;
            reveal.Tick(now);
            UpdateBattery(now);
            UpdateHealth(now);
            // Uses unscaled time, matching the interval set in Start.
            if (Time.unscaledTime >= _nextAutoSave)
            {
                _nextAutoSave = Time.unscaledTime + AutoSaveInterval;
                SaveSystem.SaveNow(this);
            }

            if (InputShim.DebugRevealPressed)
            {
                _scanOn = !_scanOn;
                Shader.SetGlobalFloat("_LgScan", _scanOn ? 1f : 0f);
            }

            // ---- changement de mode ----
            if (InputShim.ModeCombatPressed) SetMode(DroneMode.Combat);
            else if (InputShim.ModeScanPressed) SetMode(DroneMode.Scan);
            // The lock request uses the camera's view direction when a camera exists, otherwise
            // the drone's forward.
            if (InputShim.LockPressed && EnemyManager.Instance != null)
                EnemyManager.Instance.ToggleLock(transform.position, Cam != null ? Cam.transform.forward : transform.forward);

            // ---- upgrades ----
            if (InputShim.UpgradesPressed) { UpgradesOpen = !UpgradesOpen; Sfx.UiMove(); }
            else if (UpgradesOpen && InputShim.BackPressed) { UpgradesOpen = false; Sfx.UiMove(); }
            if (UpgradesOpen)
            {
                // Wraps around: with 11 upgrades, moving up from index 0 selects index 10.
                if (InputShim.MenuUpPressed) { _sel = (_sel + _ups.Length - 1) % _ups.Length; Sfx.UiMove(); }
                if (InputShim.MenuDownPressed) { _sel = (_sel + 1) % _ups.Length; Sfx.UiMove(); }
                // achat de l'amélioration sélectionnée
                if (InputShim.MenuValidatePressed) Buy(_sel);
            }

            // ---- connexion à la base (portée configurable) ----
            bool near = false;
            // Horizontal distance only, because y is zeroed, so altitude does not affect
            // reception.
            if (baseStation != null)
            {
                var d = transform.position - baseStation.position; d.y = 0f;
                near = d.magnitude <= ReceptionRange;
            }
            // Acts only on a change of link state, so messages and sounds fire once per connect or
            // disconnect.
            if (near != _linked)
            {
                _linked = near;
                if (BaseStation.Instance != null) BaseStation.Instance.SetLinked(near);
                if (near)
                {
                    // Restarts the delivery tally, so the completion toast counts only what was
                    // uploaded during this visit.
                    _delivered = 0f; _nextDeliveryToast = 0f;
                    // pas de message parasite juste après un rapatriement d'urgence
                    if (now >= _suppressLinkMsg) ShowMsg("Connecté à la base — téléversement...", new Color(0.3f, 0.9f, 1f));
                    Sfx.Link();
                    Rumble.Pulse(0.75f, 0.15f);
                }
                else { ShowMsg("Pas connecté à la base — hors de la zone de réception", new Color(1f, 0.6f, 0.2f)); Sfx.Unlink(); }
            }

            // ---- téléversement continu : rien ne se perd, points toutes les 50 Ko ----
            if (_linked && _data > 0)
            {
                // Bytes sent this frame, truncated to a whole number. At level 0 and 60 fps that
                // is about 416,666 bytes, ≈ 8.3 points per frame.
                long tr = (long)(UploadRate * Time.deltaTime);
                long up = System.Math.Min(_data, tr);
                _data -= up;
                _score += up * PtsPerByte;
                _delivered += up * PtsPerByte;
                // Toasts only when the store is emptied, at least one point was delivered and 4 s
                // have passed since the previous toast.
                if (_data == 0 && _delivered >= 1f && now >= _nextDeliveryToast)
                {
                    ShowMsg($"Livraison terminée : +{(long)_delivered:n0} pts", new Color(1f, 0.82f, 0.35f));
                    Rumble.Pulse(0.5f, 0.25f);
                    _delivered = 0f; _nextDeliveryToast = now + 4f;
                }
            }

            // son de transport continu (montée en puissance, coupe rapide)
            float uploadVol = _linked && _data > 0 ? 0.3f : 0f;
            // Rises at 2.5 per second, taking about 0.12 s to reach 0.3, and falls at 5 per
            // second, about 0.06 s.
            _loop.volume = Mathf.MoveTowards(_loop.volume, uploadVol, Time.deltaTime * (uploadVol > 0.01f ? 2.5f : 5f));

            // ---- jalons de scan ----
            if (_nextMilestone < Milestones.Length && reveal.PercentScanned >= Milestones[_nextMilestone])
            {
                int reward = MilestoneReward[_nextMilestone];
                _score += reward;
                ShowMsg($"JALON : {Milestones[_nextMilestone]:0} % de la zone scannée — +{reward:n0} pts", new Color(1f, 0.82f, 0.35f));
                Sfx.Milestone();
                Rumble.Pulse(0.4f, 0.4f);
                _nextMilestone++;
            }

            // ---- tir ----
            if (!UpgradesOpen && !EmergencyLanding && InputShim.FireHeld)
            {
                if (Mode == DroneMode.Scan)
                {
                    // _lastShot is updated only inside Fire. With storage full this check passes
                    // every frame, and only _nextFullWarn limits the warning to once every 2 s.
                    if (now - _lastShot >= FireInterval)
                    {
                        if (StorageFull)
                        {
                            if (now >= _nextFullWarn)
                            {
                                ShowMsg("Stockage plein — téléversez les données à la base !", new Color(1f, 0.35f, 0.3f));
                                _nextFullWarn = now + 2f;
                            }
                        }
                        else Fire(now);
                    }
                }
                else if (now - _lastCombatShot >= CombatFireInterval) FireCombat(now);
            }

            // Runs every frame in either mode, so bolts already in flight keep moving and hitting
            // after switching back to Scan.
            UpdateBolts(now);

            // ---- réticule en mode Scan (mode Combat : viseur libre, le réticule LiDAR est masqué) ----
            if (Mode == DroneMode.Scan)
            {
                Aim(out Vector3 center, out _);
                float ground = reveal.GroundHeightNear(center.x, center.z, center.y - 100f);
                const float lift = 1.5f;       // marge contre le z-fighting du terrain
                float cy = ground + lift;
                _reticle.position = new Vector3(center.x, cy, center.z);
                // 2.17 × Radius is about 1.085 × the scan diameter of 2 × Radius.
                float diameter = Radius * 2.17f;      // ≈ 1.08 × le diamètre de scan
                _reticle.localScale = new Vector3(diameter, 1f, diameter);

                // offsets = terrain réel − centre, bornés à ±150 m
                for (int i = 0; i < _retVerts.Length; i++)
                {
                    // World position of each grid vertex. The height is sampled there and stored
                    // relative to the reticle centre. Because the y scale is 1, these offsets are
                    // in metres.
                    float wx = center.x + _retVerts[i].x * diameter;
                    float wz = center.z + _retVerts[i].z * diameter;
                    float yy = reveal.GroundHeight(wx, wz, cy - lift) + lift;
                    _retVerts[i].y = Mathf.Clamp(yy - cy, -150f, 150f);
                }
                // Keeping the enlarged bounds from GridMesh avoids recalculation on every frame.
                _retMesh.SetVertices(_retVerts, 0, _retVerts.Length, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
            }

            // ---- extinction des faisceaux ----
            for (int i = 0; i < _beams.Length; i++)
                if (_beams[i].enabled && now - _beamBirth[i] > laserDisplayTime) _beams[i].enabled = false;
        }

        // ---------- gameplay ----------
        void UpdateBattery(float now)
        {
            // The modes are checked in order: emergency landing, then charging while linked, then
            // frozen while the upgrade menu is open, then normal drain with warnings. Each earlier
            // mode returns before the later ones run.
            float dtime = Time.deltaTime;

            if (EmergencyLanding)
            {
                Vector3 pos = transform.position;
                // Negative infinity means no ground height is known, so the drone keeps falling.
                float ground = reveal.GroundHeightNear(pos.x, pos.z, float.NegativeInfinity);
                // moteurs coupés → chute rapide jusqu'au sol
                if (float.IsNegativeInfinity(ground) || pos.y > ground + 2.5f)
                    transform.position = pos + Vector3.down * 16f * dtime;

                // After the 2.8 s sequence the drone is restored and moved 35 m above the base. If
                // there is no base it stays where it landed.
                if (now >= _emergencyUntil)
                {
                    EmergencyLanding = false;
                    // Truncated to whole bytes. A flat battery with 80 MB loses 40 MB, and being
                    // shot down (fraction 1.0) loses all data.
                    long lost = (long)(_data * _lossFraction);
                    _data -= lost;
                    _battery = BatteryCapacity * 0.4f;
                    _health = MaxHealth;
                    _battWarnStage = 0;
                    if (_vehicle != null) _vehicle.ResetMotion();
                    if (baseStation != null)
                        transform.position = baseStation.position + Vector3.up * 35f;  // rapatrié au-dessus de la base
                    // Prevents the link that is re-established above the base from showing the
                    // connected message for 4 s.
                    _suppressLinkMsg = now + 4f;   // sinon le lien rétabli déclenche le toast « Connecté »
                    ShowMsg(lost > 0 ? "Drone rapatrié — " + FmtBytes(lost) + " de données perdues dans l'incident"
                                     : "Drone rapatrié à la base", new Color(1f, 0.6f, 0.2f));
                    Rumble.Pulse(0.6f, 0.2f);
                }
                return;
            }

            // en charge à la base : 0 → pleine en 8 s
            if (_linked)
            {
                // Adds BatteryCapacity/8 per second, so an empty battery fills in 8 s at any
                // level; at level 0 that is 37.5 units per second.
                _battery = Mathf.Min(BatteryCapacity, _battery + BatteryCapacity * dtime / 8f);
                if (Battery01 > 0.35f) _battWarnStage = 0;    // réarme au-dessus de 35 %
                return;
            }
            // menu des améliorations ouvert : la batterie ne bouge pas
            if (UpgradesOpen) return;

            // Normal flight drains 1 unit per second, so 300 s at level 0. Boosting drains 2.4, so
            // 125 s. Moving below 6 m/s drains 0.5, so 600 s.
            float drain = 1f;
            if (_vehicle != null)
            {
                if (_vehicle.Boosting) drain = 2.4f;
                else if (_vehicle.Velocity.magnitude < 6f) drain = 0.5f;
            }
            _battery = Mathf.Max(0f, _battery - drain * dtime);

            // alertes sur source dédiée (UI) : insensible à la remise de pitch du tir
            float bat01 = Battery01;
            if (_battWarnStage < 1 && bat01 <= 0.30f)   // bien avant le seuil 15 %
            {
                _battWarnStage = 1;
                ShowMsg("Batterie faible — pense à rentrer à la base", new Color(1f, 0.72f, 0.25f));
                _uiAudio.PlayOneShot(_beepClip, 0.55f);
                Rumble.Pulse(0.25f, 0.2f);
            }
            if (_battWarnStage < 2 && bat01 <= 0.15f)
            {
                _battWarnStage = 2;
                ShowMsg("BATTERIE CRITIQUE — rentre à la base !", new Color(1f, 0.36f, 0.3f));
                _uiAudio.PlayOneShot(_beepCritClip, 0.7f);
                Rumble.Pulse(0.5f, 0.35f);
                _nextCritBeep = now + 4f;
            }
            // Below 10 % a quieter critical beep repeats every 4 s until the battery is empty.
            if (bat01 <= 0.10f && bat01 > 0f && now >= _nextCritBeep)
            {
                _nextCritBeep = now + 4f;
                _uiAudio.PlayOneShot(_beepCritClip, 0.45f);
            }

            if (_battery <= 0f) TriggerEmergency(0.5f, "BATTERIE À PLAT — rapatriement d'urgence...");
        }

        /// <summary>
        /// Ignored while an emergency is already running, so the first cause sets the data loss
        /// fraction.
        /// </summary>
        void TriggerEmergency(float lossFraction, string msg)
        {
            if (EmergencyLanding) return;
            EmergencyLanding = true;
            _emergencyUntil = Time.time + 2.8f;
            _lossFraction = lossFraction;
            ShowMsg(msg, new Color(1f, 0.36f, 0.3f));
            _uiAudio.PlayOneShot(_powerDownClip, 0.85f);
            Rumble.Pulse(0.9f, 0.6f);
        }

        // ========== SANTÉ / COMBAT ==========
        public void HitPlayer(float dmg)
        {
            // pas de dégâts pendant un rapatriement
            if (EmergencyLanding || dmg <= 0f || PauseMenu.IsPaused) return;
            // Health floors at 0. For example, 30 damage at 25 health ends at 0 and starts the
            // emergency with full data loss.
            _health = Mathf.Max(0f, _health - dmg);
            _lastHitAt = Time.time;
            _uiAudio.PlayOneShot(_damageClip, 0.5f);
            Rumble.Pulse(0.35f, 0.12f);
            if (_health <= 0f) TriggerEmergency(1.0f, "APPAREIL ABATTU — rapatriement d'urgence, données perdues");
        }

        void UpdateHealth(float now)
        {
            // No regeneration during an emergency; the emergency end restores full health itself.
            if (EmergencyLanding) return;
            if (_linked) { _health = MaxHealth; return; }
            // Regenerates 5 points per second once 6 s have passed without a hit: 50 missing
            // points take 10 s.
            if (now - _lastHitAt > HealthRegenDelay && _health < MaxHealth)
                _health = Mathf.Min(MaxHealth, _health + HealthRegenPerSec * Time.deltaTime);
        }

        public void Fire(float now)
        {
            Aim(out Vector3 center, out Vector3 fwdH);
            // Horizontal right-hand perpendicular of the aim heading, along which the beam centres
            // are spread.
            Vector3 right = new Vector3(fwdH.z, 0f, -fwdH.x);
            int n = Beams;
            float r = Radius;
            // With 3 beams and radius 22, spacing is 30.8, so the offsets are -30.8, 0 and +30.8.
            // That spacing is 0.7 of the 44 m diameter, so the discs overlap.
            float spacing = r * 1.4f;   // centres espacés de 0.7 × le diamètre → chevauchement

            // The beam start point, 8 m ahead of and 1.5 m below the drone.
            Vector3 origin = transform.position + transform.forward * 8f - transform.up * 1.5f;

            int bi = 0;
            int totalNew = 0;
            for (int b = 0; b < n; b++)
            {
                float offset = n == 1 ? 0f : Mathf.Lerp(-spacing * (n - 1) * 0.5f, spacing * (n - 1) * 0.5f, b / (float)(n - 1));
                Vector3 p = center + right * offset;
                float gy = reveal.GroundHeightNear(p.x, p.z, transform.position.y - 150f);  // poteau ancré au sol

                // The value returned by Reveal is added as cells worth BytesPerCell each. Bytes
                // beyond StorageCapacity are dropped.
                int rev = reveal.Reveal(p.x, p.z, r, now);
                totalNew += rev;
                _data = System.Math.Min(_data + rev * BytesPerCell, StorageCapacity);

                while (bi < _beams.Length && _beams[bi].enabled) bi++;
                // When all eight lines are busy the beam is not drawn, but its reveal above still
                // counts.
                if (bi < _beams.Length)
                {
                    _beams[bi].SetPosition(0, origin);
                    _beams[bi].SetPosition(1, new Vector3(p.x, gy, p.z));
                    _beams[bi].enabled = true;
                    _beamBirth[bi] = now;
                    bi++;
                }
            }

            _lastShot = now;
            _audio.pitch = Random.Range(0.93f, 1.07f);
            // 0.6 at the base rate. At the 0.05 s floor it falls to 0.6 × √(0.05/0.24) ≈ 0.27. A
            // shot that revealed nothing is multiplied by 0.45 again.
            float tickVol = 0.6f * Mathf.Sqrt(FireInterval / 0.24f);   // suit la cadence : 0.6 au niveau 0, moins en montée
            if (totalNew == 0) tickVol *= 0.45f;                       // rien de neuf révélé : plus discret
            _audio.PlayOneShot(_ticks[Random.Range(0, _ticks.Length)], tickVol);
            if (totalNew > 0)
            {
                // Rumble strength scales with newly revealed cells, saturating at 300.
                float s = Mathf.Clamp01(totalNew / 300f);
                Rumble.Pulse(s * 0.3f, Mathf.Lerp(0.12f, 0.55f, s));
            }
        }

        // ---------- mode Combat : tir laser balistique ----------
        void SetMode(DroneMode m)
        {
            // Setting the current mode again is a no-op, so no sound or message.
            if (Mode == m) return;
            Mode = m;
            Sfx.UiMove();
            if (m == DroneMode.Combat)
            {
                if (_reticle != null) _reticle.gameObject.SetActive(false);
                ShowMsg("Mode COMBAT — tir laser", new Color(1f, 0.42f, 0.36f));
                Rumble.Pulse(0.35f, 0.12f);
            }
            else
            {
                if (_reticle != null) _reticle.gameObject.SetActive(true);
                ShowMsg("Mode SCAN — relevé LiDAR", new Color(0.4f, 0.85f, 1f));
                Rumble.Pulse(0.2f, 0.1f);
            }
        }

        /// <summary>
        /// At the fastest combat interval of ≈ 0.0503 s and a 1.4 s life, about 28 bolts are alive
        /// at once. The round-robin index therefore reaches a slot whose bolt has already expired.
        /// </summary>
        const int BoltCount = 48;
        /// <summary>
        /// Speed × life gives a maximum reach of 728 m. BoltLen is the drawn tracer length.
        /// </summary>
        const float BoltSpeed = 520f, BoltLife = 1.4f, BoltLen = 14f;
        LineRenderer[] _bolts;
        Vector3[] _boltPos, _boltDir;
        float[] _boltBirth;
        bool[] _boltActive;
        int _boltNext, _boltCannon;  // canons alternés
        Material _boltMat;
        AudioClip _laserClip;

        void FireCombat(float now)
        {
            _lastCombatShot = now;
            Camera cam = Cam;
            // Alternates between the left and right muzzles by flipping _boltCannon between 0 and
            // 1.
            float side = _boltCannon == 0 ? -1.3f : 1.3f;  // canons gauche/droite sous le fuselage
            _boltCannon ^= 1;
            Vector3 muzzle = transform.position - transform.up * 1.4f + transform.right * side + transform.forward * 6f;
            // auto-verrouillage : tire droit sur la cible verrouillée
            Enemy tgt = EnemyManager.Instance != null ? EnemyManager.Instance.LockTarget : null;
            // If the locked target is alive, aims 1 m above its position; otherwise fires along
            // the camera view, or the drone forward when there is no camera.
            Vector3 dir = (tgt != null && tgt.alive)
                ? (tgt.pos + Vector3.up * 1f - muzzle).normalized
                : (cam != null ? cam.transform.forward : transform.forward);

            int i = _boltNext;
            _boltNext = (_boltNext + 1) % BoltCount;
            _boltActive[i] = true;
            _boltBirth[i] = now;
            _boltDir[i] = dir;
            _boltPos[i] = muzzle;
            _bolts[i].enabled = true;
            // Both ends start at the muzzle; UpdateBolts stretches the line on later frames.
            _bolts[i].SetPosition(0, muzzle);
            _bolts[i].SetPosition(1, muzzle);

            _audio.pitch = Random.Range(0.95f, 1.06f);
            _audio.PlayOneShot(_laserClip, 0.45f);
            Rumble.Pulse(0.16f, 0.05f);
        }

        void UpdateBolts(float now)
        {
            if (_bolts == null) return;
            float dt = Time.deltaTime;
            EnemyManager em = EnemyManager.Instance;
            for (int i = 0; i < _bolts.Length; i++)
            {
                if (!_boltActive[i]) continue;
                float age = now - _boltBirth[i];
                if (age > BoltLife)
                {
                    _boltActive[i] = false;
                    _bolts[i].enabled = false;
                    continue;
                }
                // Position is computed from the birth time rather than accumulated, so a
                // frame-time hitch does not change where a bolt is.
                float dist = BoltSpeed * age;
                Vector3 head = _boltPos[i] + _boltDir[i] * dist;
                if (em != null)
                {
                    // The tail is this frame's head minus one frame of travel, so the tested
                    // segment covers all the ground swept since the last frame. At 520 m/s that is
                    // about 8.7 m per frame at 60 fps.
                    Vector3 tail = _boltPos[i] + _boltDir[i] * Mathf.Max(0f, dist - BoltSpeed * dt);
                    Enemy hit = em.SegmentHit(tail, head);
                    if (hit != null)
                    {
                        // A hit deals the current BoltDamage, read at impact rather than at
                        // firing, and removes the bolt.
                        em.Damage(hit, BoltDamage, head);
                        _boltActive[i] = false;
                        _bolts[i].enabled = false;
                        continue;
                    }
                }
                _bolts[i].SetPosition(1, head);
                // The drawn tracer trails up to 14 m behind the head, and is shorter during the
                // first 14 m of flight.
                _bolts[i].SetPosition(0, _boltPos[i] + _boltDir[i] * Mathf.Max(0f, dist - BoltLen));
            }
        }

        public void Buy(int i)
        {
            var u = _ups[i];
            // A purchase is refused at the maximum level or when the score is below the price.
            if (u.lvl >= u.max || _score < u.cost) { Sfx.UiDeny(); return; }
            Sfx.Buy();
            _score -= u.cost;
            u.lvl++;
            // The price compounds from the rounded previous price, for example 750 then 1425 then
            // 2708 for scan rate.
            u.cost = Mathf.RoundToInt(u.cost * u.growth);
            if (i == UP_SPEED && _vehicle != null)
                _vehicle.droneSpeed = _baseDroneSpeed * SpeedMult;
            if (i == UP_LINK && BaseStation.Instance != null)
                BaseStation.Instance.SetRange(ReceptionRange);
            // Adds 40, which equals the increase in MaxHealth, so the purchase does not change the
            // amount of missing health.
            if (i == UP_HEALTH)      // la nouvelle coque se répare à l'achat
                _health = Mathf.Min(MaxHealth, _health + 40f);
        }

        void ShowMsg(string m, Color c) { _msg = m; _msgColor = c; _msgUntil = Time.time + 3f; }
        public void Toast(string m, Color c) => ShowMsg(m, c);
        public void AddScore(float pts) => _score += pts;

        /// <summary>
        /// Decimal units: 204,800,000,000 gives "204.8 Go", 1,500,000 gives "1.5 Mo" and 4,000
        /// gives "4 Ko".
        /// </summary>
        public static string FmtBytes(long b)
        {
            if (b >= 1_000_000_000) return $"{b / 1e9:0.##} Go";
            if (b >= 1_000_000) return $"{b / 1e6:0.#} Mo";
            return $"{b / 1e3:0} Ko";
        }

        // ---------- scène / sons procéduraux ----------
        static AudioClip MakeTickClip(int seed)
        {
            // 3969 samples at 44.1 kHz is 90 ms. A two-pole resonator tuned to f0 rings after
            // short noise bursts. The result is mixed with a decaying low sine at fJ and
            // normalised to a peak of 0.5.
            const int n = 3969;   // ~90 ms
            var rng = new System.Random(seed);
            // résonateur digital : filtre passe-bande centré sur une fréquence aléatoire
            double f0 = 1700 + 900 * rng.NextDouble();    // 1.7–2.6 kHz, jamais deux fois pareil
            double fJ = 140 + 50 * rng.NextDouble();      // thump basse
            // Coefficients for y = x + 2r·cos(w)·y₁ − r²·y₂. r just below 1 sets how long the
            // resonance rings.
            double w = 2 * System.Math.PI * f0 / 44100, rr = System.Math.Exp(-System.Math.PI * f0 / (44100.0 * 12));
            double b1 = 2 * rr * System.Math.Cos(w), b2 = -rr * rr;
            var x = new double[n];
            double y1 = 0, y2 = 0, peak = 1e-9;
            // A second noise burst starts 22 to 34 ms in, at a random point per seed.
            int gateLen = (int)((0.022 + 0.012 * rng.NextDouble()) * 44100);  // fin de tonalité aléatoire
            for (int i = 0; i < n; i++)
            {
                // Excitation: the first 88 samples (about 2 ms) are full-level noise, 55 samples
                // at gateLen are half-level noise, and all other samples are silent.
                double src = (i < 88 ? rng.NextDouble() * 2 - 1 : (i >= gateLen && i < gateLen + 55 ? (rng.NextDouble() * 2 - 1) * 0.5 : 0));
                double v = src + b1 * y1 + b2 * y2;
                y2 = y1; y1 = v;
                x[i] = v;
                peak = System.Math.Max(peak, System.Math.Abs(v));
            }
            var data = new float[n];
            double ph = 0;
            float mx = 1e-6f;
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                ph += 2 * System.Math.PI * fJ / 44100;
                double sub = System.Math.Sin(ph) * System.Math.Exp(-t * 60);
                // The resonator output is divided by its own peak before mixing, so every seed
                // gives the same balance against the sub tone.
                data[i] = (float)((x[i] / peak * 0.7 + sub * 0.5) * System.Math.Exp(-t * 40));
                mx = Mathf.Max(mx, Mathf.Abs(data[i]));
            }
            for (int i = 0; i < n; i++) data[i] *= 0.5f / mx;
            var clip = AudioClip.Create("tick" + seed, n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        static AudioClip MakeBeepClip(double f1, double f2)
        {
            // 11466 samples is 0.26 s: the first tone plays for 0 to 80 ms, then there is silence
            // until 120 ms, then the second tone plays with its own decay.
            const int n = 11466;
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0, s = 0;
                if (t < 0.08) s = System.Math.Sin(2 * System.Math.PI * f1 * t) * System.Math.Exp(-t * 30);
                else if (t >= 0.12) s = System.Math.Sin(2 * System.Math.PI * f2 * (t - 0.12)) * System.Math.Exp(-(t - 0.12) * 25);
                d[i] = (float)(s * 0.4);
            }
            var clip = AudioClip.Create($"beep{(int)f1}", n, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }

        static AudioClip MakePowerDownClip()
        {
            // A frequency sweep from 710 Hz decaying toward 90 Hz. Phase is accumulated sample by
            // sample so the changing frequency does not produce clicks.
            const int n = 39690;   // ~0.9 s descendant
            var d = new float[n];
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                double f = 620 * System.Math.Exp(-t * 2.2) + 90;
                ph += 2 * System.Math.PI * f / 44100;
                // A linear attack over 25 ms, followed by an exponential decay.
                double env = System.Math.Min(t * 40, 1) * System.Math.Exp(-t * 3.5);
                d[i] = (float)(System.Math.Sin(ph) * env * 0.5);
            }
            var clip = AudioClip.Create("powerdown", n, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }

        static AudioClip MakeDamageClip()
        {
            const int n = 6174;   // ~0.14 s impact sec
            var d = new float[n];
            // The fixed seed makes the noise, and so the hit sound, identical on every run.
            var rng = new System.Random(9001);
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                // A tone falling from 330 Hz toward 70 Hz, mixed with noise, after a 2.5 ms
                // attack.
                double tone = System.Math.Sin(2 * System.Math.PI * (260 * System.Math.Exp(-t * 18) + 70) * t);
                double noise = rng.NextDouble() * 2 - 1;
                double env = System.Math.Min(t * 400, 1) * System.Math.Exp(-t * 22);
                d[i] = (float)((tone * 0.6 + noise * 0.4) * env * 0.5);
            }
            var clip = AudioClip.Create("playerHit", n, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }

        static AudioClip MakeLaserClip()
        {
            const int n = 7938;   // ~0.18 s
            var d = new float[n];
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                // Sweeps from 1580 Hz down toward 180 Hz. The partial at 2.01 × the phase adds a
                // slightly detuned second harmonic.
                double f = 1400 * System.Math.Exp(-t * 26) + 180;
                ph += 2 * System.Math.PI * f / 44100;
                double env = System.Math.Min(t * 500, 1) * System.Math.Exp(-t * 16);
                double s = System.Math.Sin(ph) + 0.3 * System.Math.Sin(ph * 2.01);
                d[i] = (float)(s * env * 0.4);
            }
            var clip = AudioClip.Create("laserBolt", n, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }

        void OnDestroy()
        {
            // The statics outlive this component, so they are reset to avoid carrying an open menu
            // or combat mode into the next game.
            UpgradesOpen = false;
            Mode = DroneMode.Scan;
            // Beams, bolts and the reticle are separate root objects, so destroying this
            // component's GameObject would leave them behind.
            if (_beams != null)
                foreach (var b in _beams) if (b != null) Destroy(b.gameObject);
            if (_bolts != null)
                foreach (var b in _bolts) if (b != null) Destroy(b.gameObject);
            if (_reticle != null) Destroy(_reticle.gameObject);
        }
    }
}
