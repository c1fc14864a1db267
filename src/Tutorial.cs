/*
 * Builds a self-contained tutorial level at startup and walks the player through an ordered list
 * of objectives. The level has a procedural point-cloud terrain, a base station, a player drone
 * carrying ScanGame, and an EnemyManager set up for the tutorial. Each step pairs banner text with
 * an optional enter action, which records a baseline or spawns an enemy, and a done predicate that
 * Update polls every frame. After a predicate passes, the banner shows a validation message and,
 * after a short real-time delay, the next step begins; after the last step a finish panel appears.
 * The skip button and the finish button both call Launch, which turns saving back on and loads the
 * game scene behind a loading screen.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LidarGame
{
    /// <summary>
    /// Step-by-step tutorial on a generated terrain: one objective visible on a HUD banner
    /// at a time, validated by the player's own actions, ending with enemy fights before
    /// launching the Game scene.
    /// </summary>
    public class Tutorial : MonoBehaviour
    {
        /// <summary>Scene launched at the end of the tutorial (added to Build Settings).</summary>
        [Tooltip("Nom de la scène de jeu (Build Settings) lancée à la fin du tutoriel")]
        public string gameScene = "Game";

        // Drone skin: should be the same prefab as PointCloudRenderer.dronePrefab, otherwise the default skin is used.
        [Tooltip("MÊME prefab de drone que PointCloudRenderer.dronePrefab (sinon skin par défaut). Optionnel.")]
        public GameObject dronePrefab;

        // Optional enemy prefabs (leave empty to use the procedural generators).
        [Header("Ennemis (prefabs optionnels ; vide = generation procedurale)")]
        public GameObject enemyTowerPrefab;
        public GameObject enemyDronePrefab;
        public GameObject enemyBossPrefab;

        /// <summary>
        /// Created in BuildArena and shared with ScanGame and EnemyManager; it answers
        /// ground-height queries and counts revealed cells, and it is disposed in OnDestroy.
        /// </summary>
        RevealManager _reveal;
        /// <summary>
        /// Materials created at runtime rather than loaded as assets, so OnDestroy destroys them
        /// explicitly.
        /// </summary>
        Material _skyMat;
        Material _gridMat;
        Material _ptMat;
        Camera _cam;
        Transform _drone;
        ScanGame _scan;
        EnemyManager _em;
        /// <summary>
        /// Ground-level position of the base station, also passed to EnemyManager.InitTutorial.
        /// </summary>
        Vector3 _basePos;

        readonly List<Step> _steps = new List<Step>();
        float _doneAt = -1f; // time of the current step's validation, -1 while pending

        // UI
        Canvas _canvas;
        TMP_Text _stepText, _progText;
        Image _barBg;
        GameObject _finishPanel;
        Button _startBtn;
        /// <summary>
        /// Set once by Launch; it stops Update from advancing steps and blocks a second launch.
        /// </summary>
        bool _leaving;

        // step state
        int _si;
        /// <summary>
        /// Baselines recorded by each step's enter action so its done predicate measures progress
        /// made only since that step began.
        /// </summary>
        Vector3 _p0;
        float _y0;
        int _cells0;
        float _score0;
        Tower _tTower;
        /// <summary>
        /// The lock-on step overwrites this with a second drone, so the step after it waits for
        /// that second drone, not the first one.
        /// </summary>
        Drone _tDrone;
        Boss _tBoss;

        void Start()
        {
            // Resets time scale, audio pause and cursor state in case an earlier scene left the
            // game paused or the cursor locked.
            Time.timeScale = 1f;
            AudioListener.pause = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            SaveSystem.Enabled = false; // the tutorial must never overwrite the player's real save

            // Reset this object's transform so everything built under it sits at the world origin.
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;

            // Order matters here. SetupCamera adds the ChaseCamera that the code fetches below,
            // BuildArena creates _reveal before SpawnBaseAndDrone queries ground height, and
            // BuildUi creates the banner before EnterStep(0) writes into it.
            EnsureEventSystem();
            SetupCamera();
            BuildArena(out var arenaMinY, out var arenaMaxY);
            SpawnBaseAndDrone();

            var chase = _cam.GetComponent<ChaseCamera>();
            chase.target = _drone;

            _em = gameObject.AddComponent<EnemyManager>();
            _em.towerPrefab = enemyTowerPrefab;
            _em.dronePrefab = enemyDronePrefab;
            _em.bossPrefab = enemyBossPrefab;
            // The enemy area is centred on the terrain's actual mid-height. Heights fall within 12
            // ± 9 (3..21), so the centre lies near 12 and the 120-unit-tall box reaches about 60
            // units above and below it, which is wider than the 560-unit reveal area.
            var arenaBounds = new Bounds(new Vector3(0, (arenaMinY + arenaMaxY) * 0.5f, 0), new Vector3(600, 120, 600));
            _em.InitTutorial(_reveal, _scan, _basePos, arenaBounds);

            // The same HUD as a real run.
            gameObject.AddComponent<GameHud>();

            // Steps must exist before the UI is filled and step 0 entered; enter actions run only
            // when their step is entered, not here.
            BuildSteps();
            BuildUi();
            EnterStep(0);
        }

        void Update()
        {
            // The step loop freezes once the finish panel is showing or a launch has begun.
            if (_leaving || _finishPanel.activeSelf) return;
            var cur = _steps[_si];
            // This is a two-phase wait. While _doneAt is negative the done predicate is polled
            // each frame; once it passes, _doneAt records the time and the banner turns green. A
            // step with a null predicate would never validate.
            if (_doneAt < 0f)
            {
                if (cur.done != null && cur.done())
                {
                    _doneAt = Time.unscaledTime;
                    _stepText.text = "<b>Validé !</b>";
                    _barBg.color = BarDone;
                    Sfx.Buy();
                }
            }
            else if (Time.unscaledTime - _doneAt > 1.1f)
            {
                // The delay uses unscaled time, so it still elapses if the time scale changes.
                // Example: validated at t=20.0, the next step is entered on the first frame after
                // t=21.1. After the last step, Finish shows the panel, which the early return
                // above then respects.
                if (_si + 1 >= _steps.Count) Finish();
                else EnterStep(_si + 1);
            }
        }

        // ---------------------------------------------------------------- steps

        void Add(string text, System.Action enter, System.Func<bool> done)
        {
            // Steps run in the order they are added; enter and done may each be null.
            _steps.Add(new Step { text = text, enter = enter, done = done });
        }

        /// <summary>
        /// Spawn points sit on the terrain surface at (x, z) via the reveal manager's height
        /// lookup.
        /// </summary>
        Vector3 GroundPoint(float x, float z) { return new Vector3(x, _reveal.GroundHeight(x, z, 12f), z); }

        /// <summary>
        /// Predicates compare against baselines captured on entry. Example for the first step:
        /// moving 9 units on x and 9 on z gives a horizontal distance of about 12.7, which is more
        /// than 12, so the step passes; altitude is ignored.
        /// </summary>
        void BuildSteps()
        {
            // Movement
            Add("Déplace-toi : <b>ZQSD</b> ou <b>stick gauche</b>.",
                () => _p0 = _drone.position,
                () => new Vector2(_drone.position.x - _p0.x, _drone.position.z - _p0.z).magnitude > 12f);
            // Abs means either climbing or descending by more than 10 units passes.
            Add("Prends de l'altitude : <b>Espace</b> / <b>Ctrl</b> (ou <b>R1</b> / <b>L1</b>).",
                () => _y0 = _drone.position.y,
                () => Mathf.Abs(_drone.position.y - _y0) > 10f);
            // Needs more than 120 cells revealed since the step began, not in total.
            Add("Scanne le sol : maintiens <b>F</b> / <b>clic</b> / <b>R2</b>. Le nuage de points se révèle.",
                () => _cells0 = _reveal.revealedCells,
                () => _reveal.revealedCells - _cells0 > 120);
            // Passes when the score rises by more than 0.5 above its value on entry, which the
            // text ties to delivering data at the base.
            Add("Livre tes données : rejoins la <b>zone cyan de la base</b> pour les téléverser.",
                () => _score0 = _scan.Score,
                () => _scan.Score > _score0 + 0.5f);
            // There is no enter action, so this step validates on the first frame if the drone is
            // already in combat mode.
            Add("Passe en mode <b>COMBAT</b> : <b>flèche gauche</b> (manette) ou touche <b>2</b>.", null,
                () => ScanGame.Mode == ScanGame.DroneMode.Combat);

            // Enemies
            Add("Une <b>TOUR</b> ennemie est devant toi (au nord). Détruis-la au laser.",
                () => _tTower = _em.SpawnTowerAt(GroundPoint(0f, 140f), 1, 10, false),
                () => _tTower != null && !_tTower.alive);

            // Drone spawn points are raised 45 units above the ground sample.
            Add("Un <b>DRONE</b> ennemi patrouille. Abats-le — bouge pour esquiver ses tirs.",
                () => _tDrone = _em.SpawnDroneNear(GroundPoint(30f, 130f) + Vector3.up * 45f, 1),
                () => _tDrone != null && !_tDrone.alive);
            // Spawns a fresh drone for the lock-on; validation only needs any lock target to be
            // set, not this drone in particular.
            Add("<b>VERROUILLE</b> une cible : <b>R</b> / <b>R3</b> (clic du stick droit). Le drone lui fait face.",
                () => _tDrone = _em.SpawnDroneNear(GroundPoint(-30f, 135f) + Vector3.up * 45f, 1),
                () => _em.LockTarget != null);
            // Validates on the death of the drone spawned by the lock-on step.
            Add("Verrouillé, tes tirs la <b>visent tout seuls</b> : abats ce drone.", null,
                () => _tDrone != null && !_tDrone.alive);

            // Boss: spawned with its own tower, validated once the boss is down.
            Add("Un <b>BOSS</b> ! Invulnérable tant que sa <b>tour</b> tient : rase-la, puis achève-le.",
                () => {
                    // The tower and the boss are spawned together. Only the boss's alive flag
                    // decides the step; the tower's state is not checked.
                    _tTower = _em.SpawnTowerAt(GroundPoint(55f, 175f), 1, 20, false);
                    _tBoss = _em.SpawnBossAt(GroundPoint(20f, 185f), 1, 20, true);
                    // Sets maxHp and hp to the same value, so the boss starts at full health of
                    // 220.
                    _tBoss.maxHp = _tBoss.hp = 220f;
                },
                () => _tBoss != null && !_tBoss.alive);
        }

        void EnterStep(int i)
        {
            // Resets the validation timer and the green banner colour, then shows the text and the
            // 1-based progress ("Étape 3 / 10" for index 2 of ten steps) before running the enter
            // action.
            _si = Mathf.Clamp(i, 0, _steps.Count - 1);
            _doneAt = -1f;
            _barBg.color = BarNormal;
            var s = _steps[_si];
            _stepText.text = s.text;
            _progText.text = string.Format("Étape {0} / {1}", _si + 1, _steps.Count);
            if (s.enter != null) s.enter();
            // Clears any selected UI element, so a button such as skip does not stay focused while
            // the player plays.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        void Finish()
        {
            _finishPanel.SetActive(true);
            // Selecting the start button lets keyboard or gamepad submit launch the game without a
            // mouse.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(_startBtn.gameObject);
        }

        void Launch()
        {
            // The _leaving guard stops repeated clicks from starting several scene loads. Saving
            // is turned back on before leaving, because Start turned it off for the tutorial.
            if (_leaving) return;
            _leaving = true;
            SaveSystem.Enabled = true;
            StartCoroutine(LaunchRoutine());
        }

        IEnumerator LaunchRoutine()
        {
            LoadingScreen.Show();
            // Waits two frames so the loading screen can appear before the scene load begins.
            yield return null;
            yield return null;
            SceneManager.LoadScene(gameScene);
        }

        // ---------------------------------------------------------------- arena

        void BuildArena(out float minY, out float maxY)
        {
            // The reveal area covers the generated grid, which spans about -250..247.5 on x and z
            // (±0.36 jitter), and heights of 3..21 within 15 ± 40.
            var arenaBounds = new Bounds(new Vector3(0, 15, 0), new Vector3(560, 80, 560));
            _reveal = new RevealManager(arenaBounds);

            // scanner state so the reveal + points-renderer shader work (neutral theme)
            Shader.SetGlobalFloat("_LgScan", 1f);
            Shader.SetGlobalFloat("_LgTheme", 0f);
            Shader.SetGlobalColor("_LgThemeTint", Color.white);
            Shader.SetGlobalColor("_LgFlashColor", new Color(0.35f, 1f, 0.55f));
            Shader.SetGlobalVector("_LgFogParams", Vector4.zero); // courtyard : pas de fog
            // gently rolling ground as a point grid
            const int n = 200;
            var pts = new VPoint[n * n];
            var verts = new Vector3[n * n];
            var cols = new Color32[n * n];
            minY = float.MaxValue; maxY = float.MinValue;
            int idx = 0;
            for (int r = 0; r < n; r++)
                for (int cc = 0; cc < n; cc++)
                {
                    // Small deterministic jitter breaks up the regular grid pattern.
                    float x = -250f + cc * 2.5f + (((cc * 7 + r * 13) % 5) - 2) * 0.18f;
                    float z = -250f + r * 2.5f + (((cc * 11 + r * 5) % 5) - 2) * 0.18f;
                    // Height is 12 plus a ±6 and a ±3 wave, so y stays within 3..21.
                    float y = 6f * Mathf.Sin(x * 0.03f) * Mathf.Cos(z * 0.028f)
                              + 3f * Mathf.Sin(x * 0.09f + z * 0.06f) + 12f;
                    // Greyscale brightness grows with height. For y=12: 120+48=168; the 3..21
                    // range gives 132..204, inside the 60..235 clamp.
                    byte gshade = (byte)Mathf.Clamp(120 + y * 4f, 60, 235);
                    verts[idx] = new Vector3(x, y, z);
                    cols[idx] = new Color32(gshade, gshade, gshade, 255);
                    pts[idx] = new VPoint { x = x, y = y, z = z, c = cols[idx] };
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                    idx++;
                }
            // Hands the grid to the reveal manager; GroundHeight queries later in Start depend on
            // this.
            _reveal.IngestPoints(pts, n * n);
            // Stores the minimum height and the reciprocal of the height span. Max(..., 1) avoids
            // dividing by zero on flat terrain.
            Shader.SetGlobalVector("_LgAltRange", new Vector4(minY, 1f / Mathf.Max(maxY - minY, 1f), 0, 0));

            var gmesh = new Mesh { indexFormat = IndexFormat.UInt32 };
            gmesh.SetVertices(verts); gmesh.SetColors(cols);
            var gidx = new int[n * n]; for (int i = 0; i < n * n; i++) gidx[i] = i;
            // Each vertex is drawn as one point primitive (index i is vertex i); bounds are
            // recalculated on the next line.
            gmesh.SetIndices(gidx, MeshTopology.Points, 0, false);
            gmesh.RecalculateBounds();
            _ptMat = new Material(LgShader.Find("LidarGame/PointsBillboard"));
            _ptMat.SetFloat("_PointSize", 4f);
            var groundGo = new GameObject("TutoGround");
            // Parented under this object, which Start moved to the origin, so the ground keeps the
            // world coordinates it was generated with.
            groundGo.transform.SetParent(transform, false);
            groundGo.AddComponent<MeshFilter>().sharedMesh = gmesh;
            var gmr = groundGo.AddComponent<MeshRenderer>();
            gmr.sharedMaterial = _ptMat;
            gmr.shadowCastingMode = ShadowCastingMode.Off;
            gmr.receiveShadows = false;
        }

        void SpawnBaseAndDrone()
        {
            // The base sits on the ground at (-170, -150), about 227 units horizontally from where
            // the drone spawns.
            _basePos = new Vector3(-170f, _reveal.GroundHeight(-170f, -150f, 12f), -150f);
            var baseGo = BaseStation.Spawn(null, _basePos);

            var droneGo = new GameObject("Vehicle");
            // The drone starts 28 units above the ground at the origin; ScanGame gets the shared
            // reveal manager and the base transform for scanning and delivery.
            droneGo.transform.position = new Vector3(0, _reveal.GroundHeight(0, 0, 12f) + 28f, 0);
            var ctrl = droneGo.AddComponent<VehicleController>();
            ctrl.droneSkinPrefab = dronePrefab;
            droneGo.AddComponent<DroneTrail>();
            _scan = droneGo.AddComponent<ScanGame>();
            _scan.reveal = _reveal;
            _scan.baseStation = baseGo.transform;
            _drone = droneGo.transform;
        }

        void SetupCamera()
        {
            // Reuses the scene's main camera when there is one; otherwise it creates one tagged
            // MainCamera along with an AudioListener.
            _cam = Camera.main;
            if (_cam == null)
            {
                var go = new GameObject("Main Camera") { tag = "MainCamera" };
                _cam = go.AddComponent<Camera>();
                go.AddComponent<AudioListener>();
            }
            _cam.clearFlags = CameraClearFlags.Skybox;
            _cam.allowHDR = true;
            _cam.nearClipPlane = 0.5f;
            _cam.farClipPlane = 9000f;

            _skyMat = new Material(LgShader.Find("LidarGame/Skybox"));
            RenderSettings.skybox = _skyMat;

            var chase = _cam.GetComponent<ChaseCamera>();
            if (chase == null) chase = _cam.gameObject.AddComponent<ChaseCamera>();

            var fx = _cam.GetComponent<CameraPostFx>();
            if (fx == null) fx = _cam.gameObject.AddComponent<CameraPostFx>();
            // Post effects follow a player preference and default to on (1) when the key is
            // absent.
            fx.enabled = PlayerPrefs.GetInt("lg_postfx", 1) != 0;
        }

        // ---------------------------------------------------------------- UI

        static readonly Color BarNormal = new Color(0.10f, 0.13f, 0.20f, 0.92f);
        /// <summary>
        /// Banner background colours: EnterStep sets the normal one and Update sets this one on
        /// validation.
        /// </summary>
        static readonly Color BarDone = new Color(0.14f, 0.40f, 0.24f, 0.95f);

        void BuildUi()
        {
            var go = new GameObject("TutorialCanvas");
            go.transform.SetParent(transform, false);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 60;
            var scaler = go.AddComponent<CanvasScaler>();
            // Scales from a 1920x1080 reference and weights width and height equally, so the
            // layout values below are in reference pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            scaler.dynamicPixelsPerUnit = 4f;
            go.AddComponent<GraphicRaycaster>();

            var safe = HudSafeArea.Attach(go.transform);

            // --- step banner (bottom center) ---
            var bar = UiKit.Panel(safe, "StepBar", BarNormal, 14);
            var brt = bar.rectTransform;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 0f);
            brt.pivot = new Vector2(0.5f, 0f);
            brt.anchoredPosition = new Vector2(0, 106);
            brt.sizeDelta = new Vector2(820, 96);
            _barBg = brt.GetComponent<Image>();

            _progText = UiKit.Label(brt, "", 15, UiKit.Accent, FontStyle.Bold, TextAnchor.UpperLeft);
            var prt = (RectTransform)_progText.transform;
            prt.anchorMin = new Vector2(0, 1); prt.anchorMax = new Vector2(1, 1); prt.pivot = new Vector2(0, 1);
            // The progress label takes a 20-unit strip near the banner's top edge.
            prt.offsetMin = new Vector2(20, -26); prt.offsetMax = new Vector2(-20, -6);

            _stepText = UiKit.Label(brt, "", 19, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleCenter);
            _stepText.enableWordWrapping = true;
            var srt = (RectTransform)_stepText.transform;
            srt.anchorMin = Vector2.zero; srt.anchorMax = Vector2.one;
            // The step text fills the banner but leaves 24 units at the top, so it does not
            // overlap the progress label.
            srt.offsetMin = new Vector2(24, 8); srt.offsetMax = new Vector2(-24, -24);

            // --- skip button ---
            var skipBtn = MakeButton(safe, "Passer le tutoriel", Launch, false);
            var srt2 = (RectTransform)skipBtn.transform;
            srt2.anchorMin = srt2.anchorMax = new Vector2(1, 1);
            srt2.pivot = new Vector2(1, 1);
            srt2.anchoredPosition = new Vector2(-18, -14);
            srt2.sizeDelta = new Vector2(230, 42);
            skipBtn.GetComponentInChildren<TMP_Text>().fontSize = 15f;

            // --- finish panel (hidden until the last step validates) ---
            BuildFinishPanel(safe);
        }

        void BuildFinishPanel(RectTransform safe)
        {
            var panel = UiKit.Panel(safe, "Finish", UiKit.Bg, 18);
            var prt = panel.rectTransform;
            prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
            prt.pivot = new Vector2(0.5f, 0.5f);
            prt.anchoredPosition = new Vector2(0, -20);
            prt.sizeDelta = new Vector2(600, 300);
            // Makes the panel background receive raycasts, so clicks on it do not reach the UI
            // underneath.
            prt.GetComponent<Image>().raycastTarget = true;
            _finishPanel = prt.gameObject;

            var title = UiKit.Label(prt, "TUTORIEL TERMINÉ", 28, UiKit.TextMain, FontStyle.Bold, TextAnchor.UpperCenter);
            var trt = (RectTransform)title.transform;
            trt.anchorMin = new Vector2(0, 1); trt.anchorMax = new Vector2(1, 1); trt.pivot = new Vector2(0.5f, 1);
            trt.offsetMin = new Vector2(0, -70); trt.offsetMax = new Vector2(0, -22);

            var sub = UiKit.Label(prt, "Tu connais les bases. Prêt à décoller ?", 19, UiKit.TextDim, FontStyle.Normal, TextAnchor.UpperCenter);
            var srt = (RectTransform)sub.transform;
            srt.anchorMin = new Vector2(0, 1); srt.anchorMax = new Vector2(1, 1); srt.pivot = new Vector2(0.5f, 1);
            srt.offsetMin = new Vector2(24, -132); srt.offsetMax = new Vector2(-24, -84);

            _startBtn = MakeButton(prt, "COMMENCER", Launch, true);
            var brt = (RectTransform)_startBtn.transform;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 0f);
            brt.pivot = new Vector2(0.5f, 0f);
            brt.anchoredPosition = new Vector2(0, 28);
            brt.sizeDelta = new Vector2(300, 58);

            // Built visible for layout, then hidden until Finish shows it.
            _finishPanel.SetActive(false);
        }

        Button MakeButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick, bool primary)
        {
            var go = UiKit.NewRect("Btn " + label, parent);
            go.sizeDelta = new Vector2(220, 50);
            var img = go.gameObject.AddComponent<Image>();
            img.sprite = UiKit.Rounded(12);
            img.type = Image.Type.Sliced;
            // A white base colour lets the button's tint colours show unaltered.
            img.color = Color.white;
            var btn = go.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            var col = btn.colors;
            // The primary style uses blue tints; the secondary style uses dark tints that match
            // the banner.
            if (primary)
            {
                col.normalColor = new Color(0.13f, 0.32f, 0.55f);
                col.highlightedColor = new Color(0.20f, 0.46f, 0.78f);
                col.selectedColor = new Color(0.22f, 0.50f, 0.85f);
                col.pressedColor = new Color(0.09f, 0.22f, 0.40f);
                col.fadeDuration = 0.08f;
            }
            else
            {
                col.normalColor = new Color(0.12f, 0.15f, 0.22f, 0.92f);
                col.highlightedColor = new Color(0.22f, 0.30f, 0.44f);
                col.selectedColor = new Color(0.26f, 0.36f, 0.55f);
                col.pressedColor = new Color(0.08f, 0.10f, 0.15f);
                col.fadeDuration = 0.08f;
            }
            btn.colors = col;
            btn.onClick.AddListener(onClick);
            var t = UiKit.Label(go, label, 20, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleCenter);
            UiKit.Fill((RectTransform)t.transform);
            return btn;
        }

        void EnsureEventSystem()
        {
            if (Object.FindAnyObjectByType<EventSystem>() != null) return; // touch nothing that already exists
            var go = new GameObject("EventSystem", typeof(EventSystem)); // only created when genuinely missing
            // Uses the Input System's UI module so menus respond to the new Input System devices.
            go.AddComponent<InputSystemUIInputModule>();
        }

        // ---------------------------------------------------------------- cleanup

        void OnDestroy()
        {
            // Frees what Start created at runtime: the reveal manager's resources and the runtime
            // materials.
            if (_reveal != null) _reveal.Dispose();
            if (_skyMat != null) Destroy(_skyMat);
            if (_gridMat != null) Destroy(_gridMat);
            if (_ptMat != null) Destroy(_ptMat);
        }

        /// <summary>
        /// One tutorial objective: banner text, an optional action run on entry, and the predicate
        /// Update polls to validate it.
        /// </summary>
        class Step
        {
            public string text;
            public System.Action enter;
            public System.Func<bool> done;
        }
    }
}
