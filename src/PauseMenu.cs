/*
 * Builds the in-game pause overlay entirely in code and drives pausing, a settings page and the
 * saving and restoring of player settings. Start finds the panel, builds a main page (resume,
 * settings, quit) and an empty settings page under it, then hides it. Update turns InputShim
 * presses into Pause, Resume or a page switch; Pause freezes time and audio, saves the game and
 * shows the main page. Opening settings rebuilds every row from the live renderer, camera, scan
 * and minimap found by Resolve; each row callback applies its change and writes a PlayerPrefs key
 * that TryApplySaved reads back once those objects exist. LateUpdate scrolls the list to follow
 * gamepad and keyboard selection.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using TMPro;

namespace LidarGame
{
    /// <summary>Pause : Echap / Start. Panneau glass a coins arrondis, boutons anti-alias. Le jeu s'arrete (timeScale 0)
    /// mais la map lidar reste visible. Parametres : graphismes / laser / camera / audio / interface + sauvegarde.</summary>
    [DefaultExecutionOrder(-100)]   // avant les HUD, pour bloquer le toggle carte dans leur Update de la meme frame
    public class PauseMenu : MonoBehaviour
    {
        /// <summary>
        /// Static, so it keeps its value across scene loads; Start, Resume, QuitToMenu and
        /// OnDestroy each set it back to false so a destroyed or reloaded menu never leaves it
        /// stuck at true.
        /// </summary>
        public static bool IsPaused { get; private set; }

        /// <summary>
        /// Loaded by QuitToMenu through SceneManager.LoadScene, so it must match a scene name in
        /// the build list.
        /// </summary>
        [Tooltip("Nom de la scene du menu principal (dans les Build Settings)")]
        public string menuScene = "Menu";
        /// <summary>
        /// When left empty, Start looks for a direct child named "PauseMenu"; without one the
        /// component disables itself.
        /// </summary>
        [Tooltip("Panel affiche/cache. Vide = enfant nomme 'PauseMenu'.")]
        public GameObject panel;

        /// <summary>
        /// Scene objects found lazily by Resolve; any of them may stay null, and every row or apply
        /// step that uses one checks it first.
        /// </summary>
        private PointCloudRenderer _pcr; private ChaseCamera _cam; private ScanGame _scan; private MinimapHUD _map;
        private RectTransform _box, _viewport, _settingsContent;
        private GameObject _pageMain, _pageSettings;
        private ScrollRect _sr;
        private GameObject _firstMain, _firstSettings;
        private Button _backBtn;
        /// <summary>
        /// Last selected object seen by LateUpdate, so scrolling is recomputed only when the
        /// selection changes.
        /// </summary>
        private GameObject _lastSel;
        /// <summary>
        /// Scroll target in content units and whether LateUpdate is still easing toward it.
        /// </summary>
        private float _targetScroll;
        private bool _autoScroll;
        /// <summary>
        /// Set once by TryApplySaved and never cleared, so saved settings are pushed to the scene
        /// only once per menu instance.
        /// </summary>
        private bool _applied;
        /// <summary>
        /// Unscaled time at Start; TryApplySaved measures its 3 second wait from here.
        /// </summary>
        private float _born;
        private TMP_FontAsset _font;
        /// <summary>
        /// Prefix for every settings key; GetB("vsync") reads "lg_vsync", which is the same key
        /// checked directly with HasKey.
        /// </summary>
        private const string PrefPrefix = "lg_";

        /// <summary>
        /// Order matters: the cycle row passes the index of the shown name straight to SetTheme and
        /// stores that index as "lg_theme".
        /// </summary>
        private static readonly string[] ThemeNames = { "Blanc (intensité)", "Altitude (carto)", "Altitude (viridis)", "Thermique", "Vision nocturne", "Crépuscule (altitude)" };
        /// <summary>
        /// Swatches shown by the laser row; TryApplySaved uses entry 5 as the laser colour when no
        /// "lg_lzr" channels are stored.
        /// </summary>
        private static readonly Color[] LaserColors = {
            new Color(0.35f, 1f, 0.55f), new Color(1f, 0.25f, 0.25f), new Color(0.25f, 0.55f, 1f), new Color(1f, 0.85f, 0.2f),
            new Color(1f, 0.45f, 0.85f), new Color(0.65f, 0.3f, 1f), new Color(1f, 0.55f, 0.15f), new Color(0.2f, 1f, 1f),
            new Color(1f, 1f, 1f), new Color(1f, 0.15f, 0.55f)
        };

        /// <summary>
        /// Disabling the component here stops Update and LateUpdate, so without a panel the game
        /// can never be paused by this menu.
        /// </summary>
        void Start()
        {
            if (panel == null) { var t = transform.Find("PauseMenu"); if (t != null) panel = t.gameObject; }
            if (panel == null) { Debug.LogError("[LidarGame] PauseMenu : panel 'PauseMenu' introuvable sous le Canvas"); enabled = false; return; }
            var scaler = GetComponentInParent<CanvasScaler>();
            if (scaler != null) scaler.dynamicPixelsPerUnit = 4f;          // texte plus net
            _font = UiKit.MainFontAsset;
            // Recorded before BuildSkeleton so the 3 second grace window in TryApplySaved starts
            // when the menu does.
            _born = Time.unscaledTime;
            BuildSkeleton();
            panel.SetActive(false);
            // Reset here as well, since the static may still hold true from a previous scene.
            IsPaused = false;
        }

        /// <summary>
        /// Undoes every global that Pause changes, because timeScale, AudioListener.pause and the
        /// static flag outlive this object.
        /// </summary>
        void OnDestroy() { IsPaused = false; Time.timeScale = 1f; AudioListener.pause = false; }

        void Update()
        {
            // Retried each frame until it succeeds, because the renderer and camera may appear
            // after this Start has run.
            if (!_applied) TryApplySaved();
            if (!IsPaused)
            {
                // Pause is refused while the upgrade screen is open, so the two overlays are never
                // stacked.
                if (!ScanGame.UpgradesOpen && InputShim.PausePressed) Pause();
                return;
            }
            // UI active : la manette passe par l'EventSystem ; clavier/souris = nous
            if (InputShim.BackPressed)
            {
                // Back from the settings page only returns to the main page; a second Back then
                // resumes.
                if (_pageSettings.activeSelf) ShowMain(); else Resume();
            }
            else if (InputShim.StartPressed) Resume();
        }

        /// <summary>
        /// Finds each scene object only while its field is still null, so repeated calls are cheap
        /// once everything exists.
        /// </summary>
        void Resolve()
        {
            if (_pcr == null) _pcr = FindFirstObjectByType<PointCloudRenderer>();
            if (_cam == null) _cam = FindFirstObjectByType<ChaseCamera>();
            if (_scan == null) _scan = FindFirstObjectByType<ScanGame>();
            if (_map == null) _map = FindFirstObjectByType<MinimapHUD>();
        }

        public void Pause()
        {
            // Resolve runs first so the save below receives the current ScanGame rather than a
            // stale or unset reference.
            Resolve();
            SaveSystem.SaveNow(_scan);                     // n'importe ou, a tout moment
            IsPaused = true;
            // Scaled time stops, but LateUpdate and TryApplySaved use unscaled time, so the menu
            // keeps animating and timing.
            Time.timeScale = 0f;
            AudioListener.pause = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            panel.SetActive(true);
            // Always opens on the main page with "Reprendre" selected, whatever page was showing
            // at the last resume.
            ShowMain();
        }

        public void Resume()
        {
            IsPaused = false;
            Time.timeScale = 1f;
            AudioListener.pause = false;
            panel.SetActive(false);
            // Row callbacks only set PlayerPrefs values in memory; this Save writes them to disk
            // on leaving the pause.
            PlayerPrefs.Save();
            // The cursor is relocked only if a ChaseCamera was found by an earlier Resolve and
            // asks for a locked cursor; otherwise it stays free.
            if (_cam != null && _cam.lockCursor) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        }

        void QuitToMenu()
        {
            // Resolve is needed here too, since QuitToMenu can be reached before any other path
            // has filled _scan.
            Resolve();
            SaveSystem.SaveNow(_scan);
            PlayerPrefs.Save();
            IsPaused = false;
            Time.timeScale = 1f;                           // indispensable avant de changer de scene
            AudioListener.pause = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            SceneManager.LoadScene(menuScene);
        }

        /// <summary>
        /// Switching back does not rebuild anything; the settings rows stay until the next
        /// ShowSettings destroys them.
        /// </summary>
        void ShowMain()
        {
            _pageSettings.SetActive(false);
            _pageMain.SetActive(true);
            Select(_firstMain);
        }

        /// <summary>
        /// Each visit rebuilds the rows, so values changed elsewhere (fullscreen, minimap size) are
        /// shown as they currently are.
        /// </summary>
        void ShowSettings()
        {
            Resolve();
            _pageMain.SetActive(false);
            _pageSettings.SetActive(true);
            RebuildSettings();
            // Resets scrolling to the top and clears the tracking state, so the first selection on
            // the new page triggers a fresh scroll computation.
            _settingsContent.anchoredPosition = Vector2.zero;
            _lastSel = null; _targetScroll = 0f; _autoScroll = false;
            if (_sr != null) _sr.velocity = Vector2.zero;
            // Falls back to the back button when no renderer was found, because _firstSettings is
            // only set by the renderer's first row.
            Select(_firstSettings != null ? _firstSettings : _backBtn.gameObject);
        }

        /// <summary>
        /// With no EventSystem in the scene nothing gets selected and gamepad navigation has no
        /// starting point.
        /// </summary>
        static void Select(GameObject go)
        {
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(go);
        }

        // ------------- persistence -------------
        static bool GetB(string k, bool def) => PlayerPrefs.GetInt(PrefPrefix + k, def ? 1 : 0) != 0;
        /// <summary>
        /// Bools are stored as ints 1 or 0; any non-zero stored value reads back as true.
        /// </summary>
        static void SetB(string k, bool v) => PlayerPrefs.SetInt(PrefPrefix + k, v ? 1 : 0);
        /// <summary>
        /// A colour is stored as three float keys, so "lzr" becomes "lg_lzr_r", "lg_lzr_g" and
        /// "lg_lzr_b"; alpha is not stored and reads back as 1.
        /// </summary>
        static Color GetColor(string k, Color def) => new Color(
            PlayerPrefs.GetFloat(PrefPrefix + k + "_r", def.r), PlayerPrefs.GetFloat(PrefPrefix + k + "_g", def.g), PlayerPrefs.GetFloat(PrefPrefix + k + "_b", def.b));
        /// <summary>
        /// Must write the same three suffixes that GetColor reads.
        /// </summary>
        static void SetColor(string k, Color c) { PlayerPrefs.SetFloat(PrefPrefix + k + "_r", c.r); PlayerPrefs.SetFloat(PrefPrefix + k + "_g", c.g); PlayerPrefs.SetFloat(PrefPrefix + k + "_b", c.b); }

        /// <summary>
        /// Pushes every stored setting onto the scene objects; when a key is missing the object's
        /// current value is kept, except where a fixed default is given.
        /// </summary>
        void TryApplySaved()
        {
            // Resolve runs each attempt, so objects that appear late are picked up before the wait
            // below runs out.
            Resolve();
            // While the renderer or camera is still missing, application is retried every frame
            // for up to 3 unscaled seconds after the menu starts, and for as long as the renderer
            // is still building its world (the camera comes with it). After that, whatever exists
            // is configured once and the rest keeps its defaults. _applied is never reset.
            if (_pcr == null || _cam == null) { if (Time.unscaledTime - _born < 3f || (_pcr != null && !_pcr.WorldReady)) return; }
            // From here on the method will not run again, even if the camera or renderer shows up
            // later.
            _applied = true;
            if (_pcr != null)
            {
                _pcr.autoQuality = GetB("autoq", _pcr.autoQuality);
                // These keys are spelled out in full, and they must match the setter keys in
                // RebuildSettings and PrefPrefix + name for the GetB/SetB ones ("lg_autoq", "lg_stats"…).
                _pcr.targetFPS = PlayerPrefs.GetFloat("lg_tfps", _pcr.targetFPS);
                _pcr.pointBudget = PlayerPrefs.GetInt("lg_budget", _pcr.pointBudget);
                _pcr.pointSizePx = PlayerPrefs.GetFloat("lg_ptsize", _pcr.pointSizePx);
                _pcr.MaxCacheTiles = PlayerPrefs.GetInt("lg_cache", _pcr.MaxCacheTiles);
                // Unlike its neighbours, the stats overlay defaults to hidden when no key exists,
                // whatever the renderer had.
                _pcr.showStats = GetB("stats", false);
                _pcr.showMinimap = GetB("minimap", _pcr.showMinimap);
                _pcr.SetTint(GetColor("tint", _pcr.pointCloudTint));
                // With no stored theme, index 3 is applied, the fourth entry of ThemeNames as the
                // cycle row counts them.
                _pcr.SetTheme(PlayerPrefs.GetInt("lg_theme", 3));
            }
            if (_cam != null)
            {
                _cam.sensitivity = PlayerPrefs.GetFloat("lg_sensi", _cam.sensitivity);
                _cam.padPitchSpeed = PlayerPrefs.GetFloat("lg_padsensi", _cam.padPitchSpeed);
                _cam.invertY = GetB("invy", _cam.invertY);
            }
            // The default is the sixth palette swatch, so ColorPresetRow can match it and ring it
            // on a fresh install.
            if (_scan != null) _scan.SetLaserColor(GetColor("lzr", LaserColors[5]));
            var cam = Camera.main;
            // Camera.main is looked up here and again in RebuildSettings rather than cached, so
            // the current main camera is the one changed.
            if (cam != null) cam.fieldOfView = PlayerPrefs.GetFloat("lg_fov", cam.fieldOfView);
            // Volume falls back to 0.5, not the listener's current value, when nothing is stored.
            AudioListener.volume = PlayerPrefs.GetFloat("lg_vol", 0.5f);
            // VSync is only touched once the player has toggled it, so the project's quality
            // setting stands until then.
            if (PlayerPrefs.HasKey("lg_vsync")) QualitySettings.vSyncCount = GetB("vsync", false) ? 1 : 0;
        }

        // ------------- construction -------------
        void BuildSkeleton()
        {
            // panneau glass a coins arrondis, centre, hauteur pleine, largeur fixe : le menu ne grossit pas avec les parametres
            _box = NewRect("Box", panel.transform);
            // Anchors at 6% and 94% of the parent height with a zero height delta give a box that
            // spans 88% of the screen height and is 760 units wide.
            _box.anchorMin = new Vector2(0.5f, 0.06f); _box.anchorMax = new Vector2(0.5f, 0.94f);
            _box.pivot = new Vector2(0.5f, 0.5f); _box.sizeDelta = new Vector2(760f, 0f); _box.anchoredPosition = Vector2.zero;
            var bImg = _box.gameObject.AddComponent<Image>(); bImg.sprite = UiKit.Rounded(18); bImg.type = Image.Type.Sliced; bImg.color = UiKit.Bg;

            // --- Page principale ---
            _pageMain = NewRect("PageMain", _box).gameObject; Fill((RectTransform)_pageMain.transform);
            // The main page stacks its title and buttons vertically, centred; 170 units of side
            // padding narrow the buttons to about 420 units inside the 760-unit box.
            var vl = _pageMain.AddComponent<VerticalLayoutGroup>();
            vl.padding = new RectOffset(170, 170, 30, 30); vl.spacing = 16f; vl.childAlignment = TextAnchor.MiddleCenter;
            vl.childControlWidth = true; vl.childControlHeight = false; vl.childForceExpandWidth = true; vl.childForceExpandHeight = false;
            // Height is set explicitly because the layout group controls width but not height of
            // its children.
            var title = MakeText(_pageMain.transform, "PAUSE", 44, FontStyle.Bold, TextAnchor.MiddleCenter); ((RectTransform)title.transform).sizeDelta = new Vector2(0f, 90f);
            // Kept so ShowMain can hand the first selection to the resume button.
            _firstMain = MakeButton(_pageMain.transform, "Reprendre", Resume, 58f).gameObject;
            MakeButton(_pageMain.transform, "Paramètres", ShowSettings, 58f);
            MakeButton(_pageMain.transform, "Quitter vers le menu", QuitToMenu, 58f);

            // --- Page parametres ---
            _pageSettings = NewRect("PageSettings", _box).gameObject; Fill((RectTransform)_pageSettings.transform);
            var title2 = MakeText(_pageSettings.transform, "PARAMÈTRES", 30, FontStyle.Bold, TextAnchor.MiddleCenter);
            // The title is pinned to the top edge and made 58 units tall via the offsets below.
            var rl = (RectTransform)title2.transform; rl.anchorMin = new Vector2(0f, 1f); rl.anchorMax = new Vector2(1f, 1f); rl.pivot = new Vector2(0.5f, 1f);
            rl.offsetMin = new Vector2(0f, -58f); rl.offsetMax = new Vector2(0f, 0f);
            _viewport = NewRect("Viewport", _pageSettings.transform);
            _viewport.anchorMin = Vector2.zero; _viewport.anchorMax = Vector2.one;
            // The viewport sits 62 units below the top (clearing the title) and 76 above the
            // bottom, leaving room for the 48-unit back button placed 12 units up.
            _viewport.offsetMin = new Vector2(18f, 76f); _viewport.offsetMax = new Vector2(-18f, -62f);
            // RectMask2D clips rows that scroll outside the viewport.
            _viewport.gameObject.AddComponent<RectMask2D>();
            _settingsContent = NewRect("Content", _viewport);
            _settingsContent.anchorMin = new Vector2(0f, 1f); _settingsContent.anchorMax = new Vector2(1f, 1f);
            // Pinned to the top with a top pivot, so a positive anchoredPosition.y moves the list
            // up; LateUpdate relies on this direction.
            _settingsContent.pivot = new Vector2(0.5f, 1f); _settingsContent.sizeDelta = Vector2.zero;
            var cvl = _settingsContent.gameObject.AddComponent<VerticalLayoutGroup>();
            cvl.padding = new RectOffset(4, 4, 4, 4); cvl.spacing = 6f; cvl.childControlWidth = true; cvl.childControlHeight = false; cvl.childForceExpandWidth = true; cvl.childForceExpandHeight = false;
            // The fitter grows the content height to the sum of its rows, which LateUpdate uses to
            // compute how far it may scroll.
            _settingsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _sr = _pageSettings.AddComponent<ScrollRect>();
            _sr.content = _settingsContent; _sr.viewport = _viewport; _sr.horizontal = false;
            // Unrestricted means the ScrollRect itself never clamps; LateUpdate clamps the target
            // between 0 and the overflow instead.
            _sr.movementType = ScrollRect.MovementType.Unrestricted;
            _sr.scrollSensitivity = 0f;     // pas de defilement a la molette : la liste suit la selection manette/clavier
            // Created as a sibling of the viewport, not inside the content, so it stays fixed and
            // survives RebuildSettings clearing the rows.
            _backBtn = MakeButton(_pageSettings.transform, "Retour", ShowMain, 48f);
            var bb = (RectTransform)_backBtn.transform;
            bb.anchorMin = new Vector2(0.5f, 0f); bb.anchorMax = new Vector2(0.5f, 0f); bb.pivot = new Vector2(0.5f, 0f);
            bb.anchoredPosition = new Vector2(0f, 12f);
            bb.sizeDelta = new Vector2(280f, 48f);
            // Hidden after construction so the panel opens on the main page.
            _pageSettings.SetActive(false);
        }

        void RebuildSettings()
        {
            // Clears the previous rows; Unity destroys them at the end of the frame, not
            // immediately.
            for (int i = _settingsContent.childCount - 1; i >= 0; i--) Destroy(_settingsContent.GetChild(i).gameObject);
            _firstSettings = null;

            // Graphismes
            Header("GRAPHISMES");
            if (_pcr != null)
            {
                // The first row built is kept as the page's initial selection.
                var t0 = ToggleRow("Qualité auto (vise les FPS)", _pcr.autoQuality, b => { _pcr.autoQuality = b; SetB("autoq", b); });
                _firstSettings = t0.gameObject;
                SliderRow("FPS cible", 30f, 300f, _pcr.targetFPS, true, x => { _pcr.targetFPS = x; PlayerPrefs.SetFloat("lg_tfps", x); }, x => $"{x:0}");
                // The slider works in millions: a budget of 25000000 shows as 25 and reads "25 M";
                // moving it to 40 stores 40000000.
                SliderRow("Budget de points", 1f, 100f, _pcr.pointBudget / 1e6f, true, x => { _pcr.pointBudget = (int)(x * 1e6f); PlayerPrefs.SetInt("lg_budget", _pcr.pointBudget); }, x => $"{x:0} M");
                SliderRow("Taille des points", 1f, 30f, _pcr.pointSizePx, true, x => { _pcr.pointSizePx = x; PlayerPrefs.SetFloat("lg_ptsize", x); }, x => $"{x:0} px");
                // Whole-number mode makes the int cast exact; e.g. 64 is stored as "lg_cache" 64.
                SliderRow("Tuiles en cache (VRAM)", 9f, 200f, _pcr.MaxCacheTiles, true, x => { _pcr.MaxCacheTiles = (int)x; PlayerPrefs.SetInt("lg_cache", (int)x); }, x => $"{x:0}");
                CycleRow("Thème du nuage", ThemeNames, _pcr.pointTheme, i => { _pcr.SetTheme(i); PlayerPrefs.SetInt("lg_theme", i); });
            }
            var mc = Camera.main;
            // The lambda captures this camera, so it keeps changing the one that was main when the
            // page was built.
            if (mc != null) SliderRow("Champ de vision", 40f, 130f, mc.fieldOfView, true, x => { mc.fieldOfView = x; PlayerPrefs.SetFloat("lg_fov", x); }, x => $"{x:0}°");
            ToggleRow("VSync", QualitySettings.vSyncCount > 0, b => { QualitySettings.vSyncCount = b ? 1 : 0; SetB("vsync", b); });
            ToggleRow("Plein écran", Screen.fullScreen, b => Screen.fullScreen = b);
            // Guarded on the singleton existing at build time; the callback reads Instance again
            // when clicked.
            if (WorldAmbiance.Instance != null) ToggleRow("Effets visuels (bloom, vignette)", WorldAmbiance.Instance.PostFx, b => WorldAmbiance.Instance.SetPostFx(b));

            // Laser
            Header("LASER");
            // Only the laser setting uses SetColor, matching GetColor("lzr") in TryApplySaved.
            if (_scan != null) ColorPresetRow("Couleur du laser", LaserColors, _scan.laserColor, c => { _scan.SetLaserColor(c); SetColor("lzr", c); });

            // Camera
            Header("CAMÉRA");
            if (_cam != null)
            {
                // Whole numbers are off here, since the range is fractional and shows two
                // decimals, e.g. 0.25.
                SliderRow("Sensibilité souris", 0.05f, 0.6f, _cam.sensitivity, false, x => { _cam.sensitivity = x; PlayerPrefs.SetFloat("lg_sensi", x); }, x => $"{x:0.00}");
                SliderRow("Sensibilité manette", 30f, 240f, _cam.padPitchSpeed, true, x => { _cam.padPitchSpeed = x; PlayerPrefs.SetFloat("lg_padsensi", x); }, x => $"{x:0}°/s");
                ToggleRow("Inverser l'axe Y", _cam.invertY, b => { _cam.invertY = b; SetB("invy", b); });
            }

            // Audio
            Header("AUDIO");
            // Shown as a percentage but stored as 0 to 1: a volume of 0.5 shows 50, and dragging
            // to 70 sets and stores 0.7.
            SliderRow("Volume général", 0f, 100f, AudioListener.volume * 100f, true, x => { AudioListener.volume = x / 100f; PlayerPrefs.SetFloat("lg_vol", x / 100f); }, x => $"{x:0} %");
            ToggleRow("Vibrations manette", Rumble.Enabled, b => Rumble.Enabled = b);

            // HUD
            Header("INTERFACE");
            if (_pcr != null)
            {
                ToggleRow("Stats (FPS / tuiles / budget)", _pcr.showStats, b => { _pcr.showStats = b; SetB("stats", b); });
                ToggleRow("Minimap (N : zoom)", _pcr.showMinimap, b => { _pcr.showMinimap = b; SetB("minimap", b); });
            }
            // The value stored is read back from sizePx after SetSize, so whatever SetSize made of
            // the slider value is what gets saved.
            if (_map != null) SliderRow("Taille de la minimap", 120f, 512f, _map.sizePx, true, x => { _map.SetSize(x); PlayerPrefs.SetFloat(MinimapHUD.SizePref, _map.sizePx); }, x => $"{x:0} px");

            // Sauvegarde
            Header("PARTIE");
            // The label change to "FAIT" lasts until the next rebuild, since ButtonRow keeps no
            // state beyond the button itself.
            ButtonRow("Effacer la sauvegarde (repart de zéro au prochain lancement)", "EFFACER", () => SaveSystem.Delete());
            // Shown as a width over 9: a MaxAspect of 16/9 shows "16:9", and choosing 21 sets it
            // to 21/9.
            SliderRow("Largeur du HUD", 12f, 36f, HudSafeArea.MaxAspect * 9f, true, x => HudSafeArea.MaxAspect = x / 9f, x => $"{x:0}:9");
        }

        // Suit le focus manette/clavier : fait defiler la liste pour que l'element selectionne reste
        // visible, au pas d'une ligne (interpolation exponentielle, independante du framerate).
        // LateUpdate pour passer apres le layout de la frame, apres que l'EventSystem ait maj la selection.
        void LateUpdate()
        {
            // Runs only while the settings page is visible during a pause.
            if (!IsPaused || _pageSettings == null || !_pageSettings.activeSelf) return;
            // Floored so a zero delta still gives a non-zero easing step.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            float viewH = _viewport.rect.height;
            // Overflow of content over viewport; zero when every row fits, so the list never
            // scrolls then.
            float maxScroll = Mathf.Max(0f, _settingsContent.rect.height - viewH);
            Vector2 cur = _settingsContent.anchoredPosition;

            // Any real drag or inertia cancels easing, so manual scrolling is not fought.
            if (_sr != null && Mathf.Abs(_sr.velocity.y) > 1f) _autoScroll = false;   // l'utilisateur a la souris : on lache la prise

            var es = EventSystem.current;
            var sel = es != null ? es.currentSelectedGameObject : null;
            if (sel != null && sel != _lastSel)
            {
                _lastSel = sel;
                var t = sel.transform;
                while (t.parent != null && t.parent != _settingsContent) t = t.parent;
                if (t.parent == _settingsContent)
                {
                    // Rows have a centre pivot, so -localPosition.y is the row centre's distance
                    // below the content top; pad equals one 44-unit row height.
                    float top = -t.localPosition.y, pad = 44f;
                    float newY = cur.y;
                    // Example with viewH 400 and cur.y 0: a row at top 500 fails this test, and
                    // the next one gives 500 + 44 - 400 = 144, scrolling just enough to show it
                    // plus margin.
                    if (top - pad < newY) newY = top - pad;
                    else if (top + pad > newY + viewH) newY = top + pad - viewH;
                    _targetScroll = Mathf.Clamp(newY, 0f, maxScroll);
                    _autoScroll = true;
                }
            }

            if (_autoScroll)
            {
                // Moves a fixed fraction of the gap each frame: at 60 fps, 1 - exp(-16/60) is
                // about 0.23, and the same time span closes the same share at any frame rate.
                float s = Mathf.Lerp(cur.y, _targetScroll, 1f - Mathf.Exp(-dt * 16f));
                // Snaps once within half a unit so easing ends instead of approaching forever.
                if (Mathf.Abs(s - _targetScroll) < 0.5f) { s = _targetScroll; _autoScroll = false; }
                _settingsContent.anchoredPosition = new Vector2(cur.x, s);
                // Zeroed so the ScrollRect adds no inertia of its own while the position is driven
                // here.
                if (_sr != null) _sr.velocity = Vector2.zero;
            }
        }

        // ------------- helpers UI -------------
        static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the new rect's local values, so the anchors set right
            // after are taken as given.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
        static void Fill(RectTransform rt) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero; }

        TMP_Text MakeText(Transform parent, string s, int size, FontStyle style, TextAnchor anchor)
        {
            var go = NewRect("Text", parent).gameObject;
            var t = go.AddComponent<TextMeshProUGUI>();
            t.font = _font; t.text = s; t.fontSize = size; t.fontStyle = UiKit.ToStyle(style); t.alignment = UiKit.ToAlign(anchor);
            // Raycasts are off so labels do not intercept clicks meant for the button underneath.
            t.color = Color.white; t.raycastTarget = false; t.richText = true; t.enableWordWrapping = false; t.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        Button MakeButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick, float h)
        {
            var go = NewRect("Btn " + label, parent).gameObject;
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, h);
            // The ColorTint transition multiplies the target graphic's colour, so the white base
            // shows the ColorBlock colours as they are.
            var img = go.AddComponent<Image>(); img.sprite = UiKit.Rounded(10); img.type = Image.Type.Sliced; img.color = Color.white;     // blanc : la teinte vient du Button
            var btn = go.AddComponent<Button>(); btn.targetGraphic = img;
            var cb = btn.colors;
            cb.normalColor = new Color(0.14f, 0.18f, 0.25f); cb.highlightedColor = new Color(0.24f, 0.33f, 0.48f);
            cb.pressedColor = new Color(0.09f, 0.11f, 0.16f); cb.selectedColor = new Color(0.28f, 0.4f, 0.6f); cb.fadeDuration = 0.08f;
            btn.colors = cb;
            btn.onClick.AddListener(onClick);
            // The label is stretched over the whole button so its centred text tracks the button's
            // size.
            var tf = MakeText(go.transform, label, 22, FontStyle.Bold, TextAnchor.MiddleCenter);
            Fill((RectTransform)tf.transform);
            return btn;
        }

        // ligne parametres : libelle a gauche, controle a droite
        RectTransform Row(string label, out RectTransform control)
        {
            var rowGo = NewRect("Row " + label, _settingsContent).gameObject;
            rowGo.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 44f);
            var rowImg = rowGo.AddComponent<Image>(); rowImg.sprite = UiKit.Rounded(9); rowImg.type = Image.Type.Sliced;
            rowImg.color = UiKit.RowBg;
            var t = MakeText(rowGo.transform, label, 18, FontStyle.Normal, TextAnchor.MiddleLeft);
            var tr = (RectTransform)t.transform;
            // The label stops 300 units short of the right edge, leaving the 282-unit control area
            // defined below plus a margin.
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.offsetMin = new Vector2(14f, 0f); tr.offsetMax = new Vector2(-300f, 0f);
            control = NewRect("Control", rowGo.transform);
            control.anchorMin = new Vector2(1f, 0f); control.anchorMax = new Vector2(1f, 1f); control.pivot = new Vector2(1f, 0.5f);
            // Offsets of -292 and -10 from the right edge give a control 282 units wide, inset 6
            // units top and bottom.
            control.offsetMin = new Vector2(-292f, 6f); control.offsetMax = new Vector2(-10f, -6f);
            return rowGo.GetComponent<RectTransform>();
        }

        void Header(string s)
        {
            // Added to the content like rows, so the vertical layout places headers between them
            // in build order.
            var go = NewRect("H " + s, _settingsContent);
            go.sizeDelta = new Vector2(0f, 36f);
            var t = MakeText(go, s, 16, FontStyle.Bold, TextAnchor.LowerLeft);
            var rt = (RectTransform)t.transform; Fill(rt); rt.offsetMin = new Vector2(6f, 4f);
            t.color = UiKit.Accent;
        }

        // Palette de couleurs : pastilles cliquables, l'actuelle encadree.
        void ColorPresetRow(string label, Color[] palette, Color current, System.Action<Color> cb)
        {
            Row(label, out var control);
            var hl = control.gameObject.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 4f; hl.childControlWidth = true; hl.childControlHeight = true; hl.childForceExpandWidth = true; hl.childForceExpandHeight = true;
            // Rings are kept in an array so every swatch's click handler can repaint all of them.
            var rings = new Image[palette.Length];
            // -1 when the current colour matches no swatch within 0.01 per channel, in which case
            // no ring is shown.
            int selected = ClosestIndex(palette, current);
            for (int i = 0; i < palette.Length; i++)
            {
                // A fresh copy per iteration, so each click handler captures its own index rather
                // than the loop's final value.
                int idx = i;
                var swGo = NewRect("Swatch" + i, control).gameObject;
                // Three nested layers per swatch: this neutral button background, a ring inset 2
                // units, and the colour fill inset 3 more.
                var fill = swGo.AddComponent<Image>();      // fond de case + cible du Button : couleur neutre
                var ringRt = NewRect("Ring", swGo.GetComponent<RectTransform>()); Fill(ringRt);
                ringRt.offsetMin = new Vector2(2f, 2f); ringRt.offsetMax = new Vector2(-2f, -2f);
                var ring = ringRt.gameObject.AddComponent<Image>(); ring.raycastTarget = false;
                rings[i] = ring;
                var fillRt = NewRect("Fill", ringRt); Fill(fillRt);
                fillRt.offsetMin = new Vector2(3f, 3f); fillRt.offsetMax = new Vector2(-3f, -3f);
                var fi = fillRt.gameObject.AddComponent<Image>(); fi.color = palette[idx]; fi.raycastTarget = false;
                var btn = swGo.AddComponent<Button>(); btn.targetGraphic = fill;
                var cbc = btn.colors;
                cbc.normalColor = new Color(1f, 1f, 1f, 0.05f); cbc.highlightedColor = new Color(0.35f, 0.65f, 1f);
                cbc.pressedColor = new Color(0.2f, 0.45f, 0.8f); cbc.selectedColor = new Color(0.35f, 0.65f, 1f); cbc.fadeDuration = 0.08f;
                btn.colors = cbc;
                btn.onClick.AddListener(() =>
                {
                    // selected is one local shared by every handler in this row, so the latest
                    // click decides which ring is white.
                    selected = idx;
                    for (int j = 0; j < rings.Length; j++) rings[j].color = (j == selected) ? Color.white : Color.clear;
                    cb(palette[idx]);
                });
            }
            for (int i = 0; i < rings.Length; i++) rings[i].color = (i == selected) ? Color.white : Color.clear;
        }

        /// <summary>
        /// Compares RGB only with a 0.01 tolerance, ignoring alpha, so a colour read back from
        /// stored floats still matches its swatch.
        /// </summary>
        static int ClosestIndex(Color[] palette, Color c)
        {
            for (int i = 0; i < palette.Length; i++)
                if (Mathf.Abs(palette[i].r - c.r) < 0.01f && Mathf.Abs(palette[i].g - c.g) < 0.01f && Mathf.Abs(palette[i].b - c.b) < 0.01f) return i;
            return -1;
        }

        Button CycleRow(string label, string[] options, int init, System.Action<int> cb)
        {
            Row(label, out var control);
            // Clamped so an out-of-range stored index shows a valid option; the first click
            // continues from the clamped index.
            int idx = Mathf.Clamp(init, 0, options.Length - 1);
            Button b = null;
            // b is declared before the call so the lambda can refer to the button it belongs to;
            // it is assigned before any click can run.
            b = MakeButton(control, options[idx], () =>
            {
                // Wraps around: with six options, index 5 advances to 0.
                idx = (idx + 1) % options.Length;
                b.GetComponentInChildren<TMP_Text>().text = options[idx];
                cb(idx);
            }, 32f);
            Fill((RectTransform)b.transform);
            b.GetComponentInChildren<TMP_Text>().fontSize = 17;
            return b;
        }

        Button ButtonRow(string label, string action, System.Action cb)
        {
            Row(label, out var control);
            Button b = null;
            b = MakeButton(control, action, () =>
            {
                cb();
                // After the action the button turns green with "FAIT"; clicking again runs the
                // action again.
                b.GetComponentInChildren<TMP_Text>().text = "FAIT";
                var cbk = b.colors;
                cbk.normalColor = new Color(0.13f, 0.42f, 0.22f); cbk.selectedColor = new Color(0.18f, 0.55f, 0.3f); cbk.highlightedColor = new Color(0.18f, 0.55f, 0.3f);
                b.colors = cbk;
            }, 32f);
            Fill((RectTransform)b.transform);
            b.GetComponentInChildren<TMP_Text>().fontSize = 17;
            return b;
        }

        Button ToggleRow(string label, bool init, System.Action<bool> cb)
        {
            Row(label, out var control);
            // The toggle's state lives in this captured local, not in the bound setting, and
            // starts from the value read at build time.
            bool state = init;
            Button b = null;
            b = MakeButton(control, state ? "OUI" : "NON", () =>
            {
                state = !state;
                b.GetComponentInChildren<TMP_Text>().text = state ? "OUI" : "NON";
                SetToggleColors(b, state);
                cb(state);
            }, 32f);
            Fill((RectTransform)b.transform);
            b.GetComponentInChildren<TMP_Text>().fontSize = 17;
            // Applied once at build so the initial colour matches the initial text.
            SetToggleColors(b, state);
            return b;
        }

        static void SetToggleColors(Button b, bool on)
        {
            var cb = b.colors;
            // Green for on, dark red for off; selected uses the highlight colour so gamepad focus
            // stays visible.
            cb.normalColor = on ? new Color(0.13f, 0.42f, 0.22f) : new Color(0.33f, 0.17f, 0.17f);
            cb.highlightedColor = on ? new Color(0.18f, 0.55f, 0.3f) : new Color(0.45f, 0.24f, 0.24f);
            cb.selectedColor = cb.highlightedColor;
            cb.pressedColor = on ? new Color(0.09f, 0.3f, 0.16f) : new Color(0.24f, 0.12f, 0.12f);
            b.colors = cb;
        }

        Slider SliderRow(string label, float min, float max, float val, bool whole, System.Action<float> cb, System.Func<float, string> fmt)
        {
            Row(label, out var control);
            // The displayed value uses the same clamp as the slider, so text and handle agree even
            // for an out-of-range starting value.
            var valText = MakeText(control, fmt(Mathf.Clamp(val, min, max)), 17, FontStyle.Bold, TextAnchor.MiddleRight);
            var vrt = (RectTransform)valText.transform; vrt.anchorMin = Vector2.zero; vrt.anchorMax = Vector2.one; vrt.offsetMin = new Vector2(0f, 0f); vrt.offsetMax = new Vector2(0f, 0f);
            var slider = MakeSlider(control, min, max, val, whole);
            // The slider leaves 78 units on the right where the right-aligned value text shows
            // through.
            var srt = (RectTransform)slider.transform; srt.anchorMin = Vector2.zero; srt.anchorMax = Vector2.one; srt.offsetMin = Vector2.zero; srt.offsetMax = new Vector2(-78f, 0f);
            // Fires only on user changes, since the initial value is set without notifying;
            // building the page therefore writes no prefs.
            slider.onValueChanged.AddListener(x => { valText.text = fmt(x); cb(x); });
            return slider;
        }

        Slider MakeSlider(Transform parent, float min, float max, float val, bool whole)
        {
            var go = NewRect("Slider", parent).gameObject;
            var bg = NewRect("Bg", go.transform); bg.anchorMin = new Vector2(0f, 0.5f); bg.anchorMax = new Vector2(1f, 0.5f); bg.sizeDelta = new Vector2(0f, 6f);
            var bgImg = bg.gameObject.AddComponent<Image>(); bgImg.sprite = UiKit.Rounded(3); bgImg.type = Image.Type.Sliced; bgImg.color = new Color(1f, 1f, 1f, 0.13f);
            // Fill and handle areas are both inset 14 units, so the fill edge follows the handle
            // across the track.
            var fa = NewRect("FillArea", go.transform); fa.anchorMin = new Vector2(0f, 0.5f); fa.anchorMax = new Vector2(1f, 0.5f); fa.sizeDelta = new Vector2(-14f, 6f);
            var fill = NewRect("Fill", fa); fill.sizeDelta = new Vector2(7f, 0f);
            var fillImg = fill.gameObject.AddComponent<Image>(); fillImg.sprite = UiKit.Rounded(3); fillImg.type = Image.Type.Sliced; fillImg.color = UiKit.Accent;
            var ha = NewRect("HandleArea", go.transform); ha.anchorMin = Vector2.zero; ha.anchorMax = Vector2.one; ha.sizeDelta = new Vector2(-14f, 0f);
            var handle = NewRect("Handle", ha); handle.sizeDelta = new Vector2(18f, 0f);
            var hImg = handle.gameObject.AddComponent<Image>(); hImg.sprite = UiKit.Rounded(7); hImg.type = Image.Type.Sliced; hImg.color = Color.white;
            var s = go.AddComponent<Slider>();
            s.fillRect = fill; s.handleRect = handle; s.targetGraphic = hImg; s.direction = Slider.Direction.LeftToRight;
            s.minValue = min; s.maxValue = max; s.wholeNumbers = whole; s.SetValueWithoutNotify(Mathf.Clamp(val, min, max));
            var cbc = s.colors;
            cbc.highlightedColor = new Color(0.8f, 0.9f, 1f); cbc.selectedColor = new Color(0.65f, 0.85f, 1f);
            s.colors = cbc;
            return s;
        }
    }
}
