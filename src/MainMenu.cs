/*
 * Runs the title menu scene. It sets up an orbiting camera over a skybox and a very large ground
 * grid, then builds every menu page in code on one overlay canvas, and fades and slides that UI in
 * from a reference time held in _born. Start resets pause state, builds the backdrop and then the
 * UI, and then either waits for the splash callback or shows the main page at once. Pages are
 * switched by toggling their GameObjects and moving the EventSystem selection, so a gamepad has a
 * focused button to act on. A new game goes through a fetched map list, a TileDownloader download
 * and a tutorial prompt, with the choices kept in PlayerPrefs under the "lg_" prefix. Continuing
 * goes straight to the game scene when tiles are already present.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem.UI;

namespace LidarGame
{
    /// <summary>
    /// Menu principal : décor 3D en orbite (ciel + grille au sol), fondu d'entrée, intro animée du titre.
    /// Pages construites par layouts : principale, options, choix de carte (tuiles téléchargées), demande de tutoriel.
    /// </summary>
    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// LoadGameRoutine passes this name to SceneManager.LoadScene, so it must match a scene
        /// registered in the build.
        /// </summary>
        [Tooltip("Nom de la scene de jeu (dans les Build Settings)")]
        public string gameScene = "Game";
        /// <summary>
        /// LaunchTutorial loads this scene when the player picks the tutorial on the new-game
        /// prompt.
        /// </summary>
        [Tooltip("Nom de la scene du tutoriel (Build Settings) proposee a chaque nouvelle partie")]
        public string tutorialScene = "tuto";

        /// <summary>
        /// When left empty, FetchMapsRoutine shows a red status message on the map page and lists
        /// no maps.
        /// </summary>
        [Header("Distribution sans tuiles")]
        [Tooltip("URL d'un JSON listant les cartes jouables : { \"maps\": [ { \"mapName\": \"...\", \"TileTxt\": \"url du tiles.txt\" } ] }. Le joueur choisit une carte, puis ses tuiles .bin sont telechargees (TileTxt = ancien catalogue tiles.txt : une URL de .bin par ligne).")]
        public string tilesManifestUrl = "";
        /// <summary>
        /// PlayNew and StartGameFlow pass this folder to TileDownloader before any map list or
        /// download is offered.
        /// </summary>
        [Tooltip("Dossier de tuiles en dev : s'il contient des .bin, aucun telechargement.")]
        public string devTilesFolder = @"D:\LidarGame\baked_tiles";

        /// <summary>
        /// Prefix for every PlayerPrefs key read or written here: volume, vsync, post effects, the
        /// two sensitivities, Y inversion and the installed map name.
        /// </summary>
        private const string PrefPrefix = "lg_";

        // ---- decor + plein ecran ----
        private Camera _cam;
        /// <summary>
        /// Kept so the options toggle can switch the effect on the live menu camera, not just store
        /// the preference.
        /// </summary>
        private CameraPostFx _fx;
        /// <summary>
        /// Both materials are created with new Material in SetupBackdrop, so OnDestroy destroys
        /// them explicitly when the menu goes away.
        /// </summary>
        private Material _skyMat;
        private Material _gridMat;
        /// <summary>
        /// Sits on the menu canvas. Its alpha starts at 0 in BuildUi and Update raises it over 0.7
        /// s, counted from _born.
        /// </summary>
        private CanvasGroup _fade;
        /// <summary>
        /// Added in BuildUi after all pages exist. It owns the download UI, is started by
        /// OnMapChosen and is hidden by ShowTutorialAsk.
        /// </summary>
        private TileDownloader _dl;

        // ---- pages + navigation manette ----
        private GameObject _pageMain, _pageOptions, _pageMaps, _pageTuto;
        /// <summary>
        /// Button to focus when each page opens, or when a gamepad is found with nothing selected.
        /// _firstMaps stays null until the fetched list holds at least one valid entry.
        /// </summary>
        private GameObject _firstMain, _firstOptions, _firstMaps, _firstTuto;
        /// <summary>
        /// Content rect of the map scroll view: FetchMapsRoutine empties it and PopulateMaps
        /// refills it.
        /// </summary>
        private RectTransform _mapsListRoot;
        /// <summary>
        /// Single text overlay on the map page, used for the loading, error and empty-catalogue
        /// messages.
        /// </summary>
        private TMP_Text _mapsStatus;
        /// <summary>
        /// Generation counter. Each FetchMapsRoutine takes the incremented value and drops its
        /// result if another fetch has started since.
        /// </summary>
        private int _mapsFetch;
        /// <summary>
        /// Main-page buttons in creation order. The list index sets each button's cascade delay in
        /// AnimateMenu.
        /// </summary>
        private readonly List<RectTransform> _mainBtns = new List<RectTransform>();
        /// <summary>
        /// Reference time for the fade and the intro animations. It is set to positive infinity
        /// while the splash plays, which holds both at their starting state.
        /// </summary>
        private float _born;
        // ---- presentation (SplashScreen) affichee avant le menu ----
        bool _splashing;
        /// <summary>
        /// JsonUtility maps JSON keys to fields by exact name, so mapName and TileTxt, including
        /// the capital T, must match the manifest keys.
        /// </summary>
        [System.Serializable] private class MapEntry { public string mapName; public string TileTxt; }
        [System.Serializable] private class MapManifest { public MapEntry[] maps; }
        /// <summary>
        /// Base values are captured when the UI is built, so AnimateMenu oscillates around them
        /// each frame instead of accumulating offsets.
        /// </summary>
        private RectTransform _titleRt; private float _titleBaseY;
        private RectTransform _lineRt; private float _lineBaseW;
        private RectTransform _pageMainRt; private float _pageMainBaseY;

        /// <summary>
        /// Order matters here. An EventSystem must exist before pages select buttons, and BuildUi
        /// must run before the splash branch, because that branch hides pages BuildUi creates.
        /// </summary>
        void Start()
        {
            Time.timeScale = 1f;                                 // retour depuis la pause : le temps reprend
            // Time scale, audio pause and cursor lock are global and outlive a scene load, so a
            // pause state left by the game scene is undone before the menu runs.
            AudioListener.pause = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Volume is stored as 0..1 with a default of 0.5; the options slider shows the same
            // value multiplied by 100.
            AudioListener.volume = PlayerPrefs.GetFloat($"{PrefPrefix}vol", 0.5f);
            EnsureEventSystem();
            SetupBackdrop();
            BuildUi();

            // Splash d'entree (1er lancement de la session) : les panels du menu sont masques le temps de la presentation
            if (!SplashScreen.AlreadyShown)
            {
                // Stops Update from giving gamepad focus to hidden buttons until the splash
                // callback clears the flag.
                _splashing = true;
                // BuildMainPage leaves the main page active, so it is hidden explicitly to keep it
                // out of the splash.
                _pageMain.SetActive(false);
                _pageOptions.SetActive(false);
                _born = float.PositiveInfinity;      // attend la fin du splash (voile noir entre-temps)
                // The callback runs when the splash ends. Resetting _born there starts the 0.7 s
                // fade and the slide-in from that moment, and ShowMain then focuses the primary
                // button.
                SplashScreen.Show(() =>
                {
                    _splashing = false;
                    _born = Time.unscaledTime;       // le voile 3D s'estompe alors
                    ShowMain();
                });
            }
            else
            {
                // retour au menu apres une partie : le splash ne se rejoue pas
                _born = Time.unscaledTime;
                // ShowMain also hides the other pages and selects the primary button, so a gamepad
                // works straight away.
                ShowMain();
            }
        }

        /// <summary>
        /// Runs the camera orbit, the fade and the menu animation every frame, then restores
        /// gamepad focus when it has been lost.
        /// </summary>
        void Update()
        {
            if (_cam)
            {
                float t = Time.unscaledTime;
                // Yaw grows by 1.6° per second, so one full turn takes 225 s. Pitch swings 9° ± 2°
                // with a period of about 57 s (2π/0.11). Unscaled time keeps the orbit moving even
                // when timeScale is 0.
                _cam.transform.rotation = Quaternion.Euler(9f + Mathf.Sin(t * 0.11f) * 2f, t * 1.6f, 0f);
            }
            // Example: 0.35 s after _born the alpha is 0.5, and it reaches 1 at 0.7 s. While _born
            // is infinite the quotient is negative infinity and clamps to 0, so the canvas stays
            // invisible.
            if (_fade) _fade.alpha = Mathf.Clamp01((Time.unscaledTime - _born) / 0.7f);   // fondu d'entree

            AnimateMenu();

            // Navigation manette : si l'utilisateur vient de brancher une manette, donne le
            // focus au bouton principal de la page en cours (sinon la manette ne fait rien).
            if (!_splashing)                                 // pas de focus de boutons cache derriere le splash
            {
                var es = EventSystem.current;
                // Acts only when nothing is selected and a gamepad is reported connected, so a
                // focus that already exists is never moved here.
                if (es != null && es.currentSelectedGameObject == null && InputShim.GamepadConnected)
                {
                    // When several pages are active, the priority is options, then maps, then the
                    // tutorial prompt, then main. If _firstMaps is still null because the list is
                    // empty, nothing is selected.
                    GameObject first = _pageOptions.activeSelf ? _firstOptions
                                     : (_pageMaps != null && _pageMaps.activeSelf ? _firstMaps
                                     : (_pageTuto != null && _pageTuto.activeSelf ? _firstTuto : _firstMain));
                    if (first != null) es.SetSelectedGameObject(first);
                }
            }
        }

        /// <summary>Animations subtiles du titre (respiration), de la bande lumineuse et
        /// entree des boutons du menu (glisse + montée en taille, décalage en cascade).</summary>
        private void AnimateMenu()
        {
            // Every animation here reads unscaled time, so the intro plays normally even if the
            // time scale were changed.
            float now = Time.unscaledTime;

            if (_titleRt)                                      // respiration du titre
                _titleRt.anchoredPosition = new Vector2(0f, _titleBaseY + Mathf.Sin(now * 0.9f) * 4f);

            // The title bobs ±4 units with a period of about 7 s (2π/0.9). The accent line's width
            // swings 260 ± 22, so between 238 and 282, with a period of about 4.8 s (2π/1.3).
            if (_lineRt) _lineRt.sizeDelta = new Vector2(_lineBaseW + Mathf.Sin(now * 1.3f) * 22f, _lineRt.sizeDelta.y);

            // During the splash this is negative infinity, so the page offset and the button
            // scales below clamp to their starting values.
            float since = now - _born;
            if (_pageMainRt)                                   // entree de la page (glisse vers le haut + montée)
            {
                // easeOutCubic over 0.55 s. At since = 0.275 the fraction is 0.5 and r = 1 − 0.5³
                // = 0.875, so the page sits 26 × 0.125 = 3.25 units below its base.
                float r = 1f - Mathf.Pow(1f - Mathf.Clamp01(since / 0.55f), 3f);
                _pageMainRt.anchoredPosition = new Vector2(0f, _pageMainBaseY - (1f - r) * 26f);
            }
            for (int i = 0; i < _mainBtns.Count; i++)          // entree en cascade des boutons (montée en taille)
            {
                // Each button starts 0.06 s after the previous one and grows over 0.34 s. Example:
                // button 2 at since = 0.3 gives (0.3 − 0.12) / 0.34 ≈ 0.53, which eases to about
                // 0.90, for a scale of about 0.985.
                float k = Mathf.Clamp01((since - 0.06f * i) / 0.34f);
                k = 1f - Mathf.Pow(1f - k, 3f);                // easeOutCubic
                float s = Mathf.Lerp(0.86f, 1f, k);
                // Z scale stays at 1 because only the on-screen size of the flat UI element should
                // change.
                _mainBtns[i].localScale = new Vector3(s, s, 1f);
            }
        }

        // ------------------------------------------------------------
        // Actions
        // ------------------------------------------------------------

        void PlayContinue() => StartGame();   // partie sauvegardee en cours

        /// <summary>
        /// With dev tiles present, the save is deleted and re-enabled just as OnMapChosen does, and
        /// the tutorial prompt opens with no map list. Otherwise the map list is shown, and the
        /// save is only wiped once a map is picked.
        /// </summary>
        void PlayNew()                        // nouvelle partie : demande de tutoriel
        {
            if (TileDownloader.HasDevTiles(devTilesFolder))   // carte livree en dev : pas de choix/telechargement
            { SaveSystem.Delete(); SaveSystem.Enabled = true; ShowTutorialAsk(); return; }
            ShowMapSelection();
        }

        /// <summary>
        /// Wrapped in a coroutine so LoadGameRoutine can wait frames before the scene switch.
        /// </summary>
        void StartGame() => StartCoroutine(StartGameFlow());

        /// <summary>
        /// When tiles are found locally, the loading curtain is shown and the game scene loads.
        /// Otherwise the player must pick a map first, and picking one wipes the save.
        /// </summary>
        IEnumerator StartGameFlow()
        {
            if (TileDownloader.TilesPresent(devTilesFolder))
            { yield return StartCoroutine(LoadGameRoutine()); yield break; }
            ShowMapSelection();
        }

        // ------------------------------------------------------------
        // Choix de carte (jeu 'cle en main' : les tuiles sont telechargees)
        // ------------------------------------------------------------

        void ShowTutorialAsk()            // nouvelle partie : demande si le joueur veut passer par le tutoriel
        {
            // Hides every other page and the downloader UI so only the prompt takes input. Focus
            // moves to the tutorial button.
            _pageMain.SetActive(false);
            _pageOptions.SetActive(false);
            if (_pageMaps != null) _pageMaps.SetActive(false);
            if (_dl != null) _dl.HideUi();
            _pageTuto.SetActive(true);
            Select(_firstTuto);
        }

        /// <summary>
        /// Goes straight to the tutorial scene, without the loading curtain that LoadGameRoutine
        /// shows.
        /// </summary>
        void LaunchTutorial() { SceneManager.LoadScene(tutorialScene); }

        /// <summary>
        /// Each call starts a new fetch, so the list is rebuilt whenever the page opens. It is also
        /// handed to _dl.Begin as a callback that brings the list back.
        /// </summary>
        void ShowMapSelection()
        {
            _pageMain.SetActive(false);
            _pageOptions.SetActive(false);
            // The page is activated before the fetch starts so the loading message is visible
            // while the request runs.
            _pageMaps.SetActive(true);
            StartCoroutine(FetchMapsRoutine());
        }

        IEnumerator FetchMapsRoutine()
        {
            // Children are destroyed from the last index down, so the list is cleared before each
            // fetch; a fetch overtaken by a newer one drops its answer, so reopening the page
            // never duplicates buttons.
            int fetch = ++_mapsFetch;
            // Iterating from the last index down keeps the remaining indices valid while children
            // are removed.
            if (_mapsListRoot != null)
                for (int i = _mapsListRoot.childCount - 1; i >= 0; i--)
                    Destroy(_mapsListRoot.GetChild(i).gameObject);
            // Reset so that Update and PopulateMaps do not aim focus at a button that is being
            // destroyed.
            _firstMaps = null;

            if (string.IsNullOrEmpty(tilesManifestUrl)) { _mapsStatus.text = "<color=#ff6050>Aucune URL de cartes configurée (MainMenu.tilesManifestUrl)</color>"; yield break; }
            _mapsStatus.text = "Chargement des cartes...";
            string body = null; string err = null;
            using (UnityEngine.Networking.UnityWebRequest req = UnityEngine.Networking.UnityWebRequest.Get(tilesManifestUrl))
            {
                // Timeout is in seconds. A request that stalls ends as a failure, and its error
                // text is shown below.
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success) err = req.error;
                else body = req.downloadHandler.text;
            }
            // Checked after the request is disposed. A fetch overtaken by a newer one leaves the
            // status text and the list to that newer fetch.
            if (fetch != _mapsFetch) yield break;
            if (err != null) { _mapsStatus.text = $"<color=#ff6050>Cartes inaccessibles : {err}</color>"; yield break; }
            MapManifest man = null;
            try
            {
                string s = (body ?? "").Trim();                        // tolère un tableau JSON brut (catalogue "tiles.txt")
                // JsonUtility cannot parse a top-level array, so a bare array is wrapped as the
                // maps value. For example, [{...}] becomes {"maps":[{...}]}.
                if (s.StartsWith("[")) s = "{\"maps\":" + s + "}";
                // FromJson throws on malformed text, which the catch turns into a status message.
                // An object without a maps key yields null maps, which the next check handles.
                man = JsonUtility.FromJson<MapManifest>(s);
            }
            catch (System.Exception ex) { _mapsStatus.text = $"<color=#ff6050>JSON des cartes invalide : {ex.Message}</color>"; yield break; }
            if (man == null || man.maps == null || man.maps.Length == 0) { _mapsStatus.text = "<color=#ff6050>Aucune carte dans le catalogue</color>"; yield break; }
            // Clearing the status removes the centred overlay text so it does not show through the
            // list.
            _mapsStatus.text = "";
            PopulateMaps(man.maps);
        }

        void PopulateMaps(MapEntry[] maps)
        {
            // Name saved after the last completed download, or empty when there is none.
            string curMap = PlayerPrefs.GetString($"{PrefPrefix}map", "");
            bool installed = TileDownloader.HasDownloaded;
            foreach (var m in maps)                                    // une carte par ligne
            {
                // Entries with no name or no tile catalogue are skipped silently. A manifest
                // holding only such entries therefore leaves an empty list and no status message.
                if (m == null || string.IsNullOrEmpty(m.mapName) || string.IsNullOrEmpty(m.TileTxt)) continue;
                // This copy is what the click closure captures, so each button reports its own
                // entry.
                MapEntry entry = m;
                // Marked installed only when tiles are downloaded and the stored name matches.
                // Manifest entries that share that name would all get the mark.
                bool isCur = installed && curMap == m.mapName;
                string label = isCur ? $"{m.mapName}   <size=70%><color=#7fd8ff>· installée</color></size>" : m.mapName;
                // The installed map uses the primary colour palette, so it stands out in the list.
                var btn = MenuButton(_mapsListRoot, label, () => OnMapChosen(entry), isCur);
                var le = btn.gameObject.AddComponent<LayoutElement>();
                // The content layout group controls child height, so the 56-unit height must come
                // from a LayoutElement; the button's sizeDelta would be overridden.
                le.minHeight = le.preferredHeight = 56f;
                // The first valid button becomes the focus target. It is selected at once only if
                // the page is still open, because the fetch may finish after the player has left.
                if (_firstMaps == null) { _firstMaps = btn.gameObject; if (_pageMaps.activeSelf) Select(btn.gameObject); }
            }
        }

        /// <summary>Carte choisie : la sauvegarde est EFFACÉE dans tous les cas (pas de Continuer).
        /// Si la tuile est déjà en cache : pas de téléchargement, on passe au tutoriel.</summary>
        void OnMapChosen(MapEntry m)
        {
            // The cache counts only for the map whose name was stored after its download
            // completed.
            bool cached = TileDownloader.HasDownloaded && PlayerPrefs.GetString($"{PrefPrefix}map", "") == m.mapName;
            // This runs before the cache check, so choosing even the installed map discards the
            // current save.
            SaveSystem.Delete(); SaveSystem.Enabled = true;
            if (cached) { ShowTutorialAsk(); return; }
            // Tiles from a different map are wiped before the new download begins.
            if (TileDownloader.HasDownloaded) TileDownloader.WipeDownloaded();
            _pageMaps.SetActive(false);
            // The map name is stored and flushed only inside the completion callback, which then
            // opens the tutorial prompt. ShowMapSelection is passed as the other callback and
            // reopens the list.
            _dl.Begin(m.TileTxt, () => { PlayerPrefs.SetString($"{PrefPrefix}map", m.mapName); PlayerPrefs.Save(); ShowTutorialAsk(); }, ShowMapSelection);
        }

        IEnumerator LoadGameRoutine()
        {
            LoadingScreen.Show();                // rideau opaque avant le chargement (couvre aussi le temps de bakage)
            yield return null;                   // laisse le rideau s'afficher au moins une frame
            yield return null;
            SceneManager.LoadScene(gameScene);
        }

        void QuitGame() { Application.Quit(); }

        /// <summary>
        /// Target of both RETOUR buttons, on the maps page and the tutorial prompt. The options
        /// RETOUR also ends here after saving prefs.
        /// </summary>
        void ShowMain()
        {
            _pageOptions.SetActive(false);
            if (_pageMaps != null) _pageMaps.SetActive(false);
            if (_pageTuto != null) _pageTuto.SetActive(false);
            _pageMain.SetActive(true);
            Select(_firstMain);
        }
        /// <summary>
        /// Reached only from the OPTIONS button on the main page.
        /// </summary>
        void ShowOptions()
        {
            _pageMain.SetActive(false);
            if (_pageMaps != null) _pageMaps.SetActive(false);
            _pageOptions.SetActive(true);
            Select(_firstOptions);
        }

        /// <summary>
        /// With no EventSystem the call does nothing. A null argument clears the current selection.
        /// </summary>
        static void Select(GameObject go) { var es = EventSystem.current; if (es != null) es.SetSelectedGameObject(go); }

        // ------------------------------------------------------------
        // Decor 3D du menu (orbite autour du totem)
        // ------------------------------------------------------------

        void EnsureEventSystem()
        {
            // Nothing is created when the scene already has an EventSystem. Otherwise the new one
            // gets the Input System UI module, so mouse, keyboard and gamepad drive the UI through
            // the new Input System.
            if (FindAnyObjectByType<EventSystem>() != null) return;
            var go = new GameObject("EventSystem", typeof(EventSystem));
            go.AddComponent<InputSystemUIInputModule>();
        }

        /// <summary>
        /// Reuses or creates the camera, then builds the skybox, the grid plane and the post effect
        /// for the orbiting backdrop.
        /// </summary>
        void SetupBackdrop()
        {
            // Camera.main finds only a camera tagged MainCamera. The fallback sets that tag and
            // adds an AudioListener so menu audio still has a listener.
            _cam = Camera.main;
            if (_cam == null)
            {
                var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
                _cam = camGo.AddComponent<Camera>();
                camGo.AddComponent<AudioListener>();
            }
            // Placed 55 units above the grid plane at y = 0. Update only rotates the camera, so
            // this height never changes.
            _cam.transform.position = new Vector3(0f, 55f, 0f);
            _cam.clearFlags = CameraClearFlags.Skybox;
            _cam.allowHDR = true;
            // The far clip of 9000 reaches well past the grid's 3200 fade distance, so the grid
            // fades out before it is clipped.
            _cam.farClipPlane = 9000f;

            _skyMat = new Material(LgShader.Find("LidarGame/Skybox"));
            RenderSettings.skybox = _skyMat;

            _gridMat = new Material(LgShader.Find("LidarGame/GroundGrid"));
            _gridMat.SetFloat("_FadeDist", 3200f);                          // grille visible bien au-delà de l'écran

            // grille au sol : plan tres etendu sous la camera
            var go = new GameObject("MenuGrid");
            go.transform.SetParent(transform, false);
            var mesh = new Mesh();
            // A square 40000 units on a side, centred on the origin under the fixed camera.
            mesh.vertices = new[]
            {
                new Vector3(-20000f, 0f, -20000f), new Vector3(20000f, 0f, -20000f),
                new Vector3(20000f, 0f,  20000f), new Vector3(-20000f, 0f,  20000f),
            };
            // Triangles 0-2-1 and 0-3-2 run clockwise when seen from above, which is Unity's front
            // face, so the quad faces up toward the camera.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // Bounds span the whole square, so culling keeps the plane while the camera turns.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(40000f, 1f, 40000f));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _gridMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            _fx = _cam.gameObject.GetComponent<CameraPostFx>();
            if (_fx == null) _fx = _cam.gameObject.AddComponent<CameraPostFx>();
            // The pref defaults to 1, so effects stay on until the player turns them off in
            // options.
            _fx.enabled = PlayerPrefs.GetInt($"{PrefPrefix}postfx", 1) != 0;
        }

        // ------------------------------------------------------------
        // Interface 2026 (layouts, identité unifiée)
        // ------------------------------------------------------------

        void BuildUi()
        {
            // One overlay canvas holds every page. Its CanvasGroup drives the fade of everything
            // drawn on it.
            var canvasGo = new GameObject("MenuCanvas");
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 10 puts this canvas above overlay canvases with a lower order.
            canvas.sortingOrder = 10;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weighs width and height scaling equally. At 3840×2160 both ratios are 2, so the
            // UI scales by 2. At 2560×1080 the width ratio 1.33 and height ratio 1 give a scale in
            // between.
            scaler.matchWidthOrHeight = 0.5f;
            scaler.dynamicPixelsPerUnit = 4f;                    // textes nets (HUD HD)
            canvasGo.AddComponent<GraphicRaycaster>();

            _fade = canvasGo.AddComponent<CanvasGroup>();        // alpha piloté par Update (fondu d'entrée)
            _fade.alpha = 0f;

            // All later elements are parented to the rect that HudSafeArea returns, so the HUD
            // width option also constrains the menu.
            var safe = HudSafeArea.Attach(canvasGo.transform);   // zone sûre du HUD

            // Titre centré
            var title = UiKit.Label(safe, "LIDAFLOW", 92, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleCenter);
            var titleRt = (RectTransform)title.transform;
            titleRt.anchorMin = titleRt.anchorMax = new Vector2(0.5f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.anchoredPosition = new Vector2(0f, -110f);
            // Base Y of −110 is stored for the title bob in AnimateMenu.
            titleRt.sizeDelta = new Vector2(1000f, 100f);    _titleRt = titleRt; _titleBaseY = titleRt.anchoredPosition.y;

            var line = UiKit.Panel(safe, "TitleLine", UiKit.Accent, 2);      // filet d'accent sous le titre
            var lineRt = line.rectTransform;
            lineRt.anchorMin = lineRt.anchorMax = new Vector2(0.5f, 1f);
            lineRt.pivot = new Vector2(0.5f, 1f);
            lineRt.anchoredPosition = new Vector2(0f, -218f);
            // Base width of 260 is stored for the line pulse in AnimateMenu.
            lineRt.sizeDelta = new Vector2(260f, 4f);    _lineRt = lineRt; _lineBaseW = lineRt.sizeDelta.x;

            var sub = UiKit.Label(safe, "Relevé LiDAR HD — scannez le monde", 19, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleCenter);
            var subRt = (RectTransform)sub.transform;
            subRt.anchorMin = subRt.anchorMax = new Vector2(0.5f, 1f);
            subRt.pivot = new Vector2(0.5f, 1f);
            subRt.anchoredPosition = new Vector2(0f, -236f);
            subRt.sizeDelta = new Vector2(800f, 30f);

            // Version (bas droite) + attribution licence (bas centre)
            var ver = UiKit.Label(safe, $"v{Application.version}", 14, new Color(0.45f, 0.52f, 0.62f), FontStyle.Normal, TextAnchor.LowerRight);
            var verRt = (RectTransform)ver.transform;
            verRt.anchorMin = verRt.anchorMax = new Vector2(1f, 0f);
            verRt.pivot = new Vector2(1f, 0f);
            verRt.anchoredPosition = new Vector2(-22f, 16f);
            verRt.sizeDelta = new Vector2(200f, 22f);
            var dom = UiKit.Label(safe, "Contient des données LiDAR HD © IGN — Licence Ouverte 2.0", 14, new Color(0.45f, 0.52f, 0.62f), FontStyle.Normal, TextAnchor.LowerCenter);
            var domRt = (RectTransform)dom.transform;
            domRt.anchorMin = domRt.anchorMax = new Vector2(0.5f, 0f);
            domRt.pivot = new Vector2(0.5f, 0f);
            domRt.anchoredPosition = new Vector2(0f, 16f);
            domRt.sizeDelta = new Vector2(760f, 22f);

            // Build order sets sibling order, and later siblings draw on top. The maps and
            // tutorial pages sit above options, and the downloader UI, built last, sits above all
            // of them.
            BuildMainPage(safe);
            BuildOptionsPage(safe);
            BuildMapsPage(safe);
            BuildTutorialAskPage(safe);
            _dl = gameObject.AddComponent<TileDownloader>();     // sans tuiles : télécharge les cartes
            _dl.BuildUi(safe);
        }

        void BuildMainPage(RectTransform safe)
        {
            // Column of main buttons, 440×400, centred 90 units below the middle of the screen.
            var p = UiKit.NewRect("PageMain", safe);
            p.anchorMin = p.anchorMax = new Vector2(0.5f, 0.5f);
            p.pivot = new Vector2(0.5f, 0.5f);
            p.anchoredPosition = new Vector2(0f, -90f);
            p.sizeDelta = new Vector2(440f, 400f);
            // Base Y of −90 is stored for the slide-in in AnimateMenu.
            _pageMainRt = p; _pageMainBaseY = p.anchoredPosition.y;      // intro : glisse vers le haut
            var lg = p.gameObject.AddComponent<VerticalLayoutGroup>();   // boutons empilés : plus de position en dur
            lg.spacing = 14f;
            lg.childAlignment = TextAnchor.MiddleCenter;
            // Width is stretched by the layout, but height comes from each button's own 62-unit
            // sizeDelta.
            lg.childControlWidth = true; lg.childControlHeight = false;
            lg.childForceExpandWidth = true; lg.childForceExpandHeight = false;
            _pageMain = p.gameObject;

            // Read once while building, so the button set does not change while the menu stays
            // open.
            bool cont = SaveSystem.HasSave;
            var primary = MenuButton(p, cont ? "CONTINUER LA PARTIE" : "NOUVEAU JEU",
                                     cont ? PlayContinue : (UnityEngine.Events.UnityAction)PlayNew, true);
            _firstMain = primary.gameObject;
            _mainBtns.Add((RectTransform)primary.transform);
            // With a save there are four buttons and without one there are three. The cascade
            // index in AnimateMenu follows this order.
            if (cont) _mainBtns.Add((RectTransform)MenuButton(p, "NOUVELLE PARTIE", PlayNew).transform);
            _mainBtns.Add((RectTransform)MenuButton(p, "OPTIONS", ShowOptions).transform);
            _mainBtns.Add((RectTransform)MenuButton(p, "QUITTER LE JEU", QuitGame).transform);
        }

        // Bouton au style unifié (panel arrondi, palette commune, texte centré)
        UnityEngine.UI.Button MenuButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick, bool primary = false)
        {
            var go = UiKit.NewRect("Btn " + label, parent);
            // This 62 is used where a layout leaves height alone. The map list overrides it with a
            // LayoutElement, and toggle and RETOUR buttons resize it afterwards.
            go.sizeDelta = new Vector2(0f, 62f);                 // hauteur par défaut (layouts sans contrôle de hauteur)
            var img = go.gameObject.AddComponent<Image>();
            img.sprite = UiKit.Rounded(12);
            img.type = Image.Type.Sliced;
            // Left white because the Button's ColorBlock tints multiply this colour, so the tints
            // below show as written.
            img.color = Color.white;
            var btn = go.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            var cols = btn.colors;
            // Primary buttons use a stronger blue. The selected colour is close to the highlighted
            // one, so gamepad focus reads like a mouse hover.
            if (primary)
            {
                cols.normalColor = new Color(0.13f, 0.32f, 0.55f);
                cols.highlightedColor = new Color(0.20f, 0.46f, 0.78f);
                cols.selectedColor = new Color(0.22f, 0.50f, 0.85f);
                cols.pressedColor = new Color(0.09f, 0.22f, 0.40f);
            }
            else
            {
                cols.normalColor = new Color(0.12f, 0.15f, 0.22f, 0.92f);
                cols.highlightedColor = new Color(0.22f, 0.30f, 0.44f);
                cols.selectedColor = new Color(0.26f, 0.36f, 0.55f);
                cols.pressedColor = new Color(0.08f, 0.10f, 0.15f);
            }
            // A short tint fade keeps focus changes responsive when stepping through buttons with
            // a gamepad.
            cols.fadeDuration = 0.08f;
            btn.colors = cols;
            btn.onClick.AddListener(onClick);

            // The label is a child of the button, so callers reach it through
            // GetComponentInChildren to change its text or size.
            var txt = UiKit.Label(go, label, primary ? 23 : 21, UiKit.TextMain, FontStyle.Bold);
            UiKit.Fill((RectTransform)txt.transform);            // texte bord à bord
            return btn;
        }

        /// <summary>Page de sélection des cartes : liste scrollable alimentée
        /// par le manifeste distant. Clic = carte choisie (cache réutilisé ou téléchargement).</summary>
        void BuildMapsPage(RectTransform safe)
        {
            // Panel centré ; créé après le panel d'options (frère cadet) => affiché par-dessus
            var p = UiKit.Panel(safe, "PageMaps", UiKit.Bg, 18);
            var pRt = p.rectTransform;
            pRt.anchorMin = pRt.anchorMax = new Vector2(0.5f, 0.5f);
            pRt.pivot = new Vector2(0.5f, 0.5f);
            pRt.anchoredPosition = new Vector2(0f, -40f);
            pRt.sizeDelta = new Vector2(720f, 560f);
            // Makes the panel take clicks on its empty areas so they do not fall through to UI
            // behind it.
            p.GetComponent<Image>().raycastTarget = true;
            _pageMaps = p.gameObject;

            var title = UiKit.Label(pRt, "CHOISIR UNE CARTE", 28, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleCenter);
            var titleRt = (RectTransform)title.transform;
            titleRt.anchorMin = new Vector2(0f, 1f); titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f); titleRt.offsetMin = new Vector2(0f, -56f); titleRt.offsetMax = new Vector2(0f, 0f);

            // The status sits in the centre band of the panel. It is created before the scroll
            // view, so the list draws over it.
            _mapsStatus = UiKit.Label(pRt, "", 17, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleCenter);  // message : overlay au centre (le scroll vit au-dessus)
            var stRt = (RectTransform)_mapsStatus.transform;
            stRt.anchorMin = new Vector2(0f, 0.5f); stRt.anchorMax = new Vector2(1f, 0.5f);
            stRt.pivot = new Vector2(0.5f, 0.5f); stRt.offsetMin = new Vector2(24f, -24f); stRt.offsetMax = new Vector2(-24f, 24f);

            // Zone scrollable : ScrollRect vertical (molette + glisser souris/tactile).
            // Viewport masqué (RectMask2D) ; Content = boutons empilés (VLG + CSF).
            var sc = UiKit.NewRect("Scroll", pRt);
            sc.anchorMin = new Vector2(0f, 0f); sc.anchorMax = new Vector2(1f, 1f);
            // The 74-unit bottom margin clears the RETOUR button (12 + 44 = 56). The 64-unit top
            // margin clears the 56-unit title.
            sc.offsetMin = new Vector2(20f, 74f); sc.offsetMax = new Vector2(-20f, -64f);
            var scroll = sc.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.vertical = true;
            // Clamped movement stops the list at its ends with no elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 26f;

            var vp = UiKit.NewRect("Viewport", sc);
            vp.anchorMin = Vector2.zero; vp.anchorMax = Vector2.one;
            vp.offsetMin = Vector2.zero; vp.offsetMax = Vector2.zero;
            var vpImg = vp.gameObject.AddComponent<Image>();
            // An alpha of 0.001 is practically invisible, yet the Image still takes raycasts, so
            // dragging on empty areas scrolls.
            vpImg.color = new Color(0f, 0f, 0f, 0.001f);            // invisible mais raycast : reçoit le glisser
            vp.gameObject.AddComponent<RectMask2D>();
            scroll.viewport = vp;

            _mapsListRoot = UiKit.NewRect("Content", vp);
            _mapsListRoot.anchorMin = new Vector2(0f, 1f);
            _mapsListRoot.anchorMax = new Vector2(1f, 1f);
            _mapsListRoot.pivot = new Vector2(0.5f, 1f);
            _mapsListRoot.anchoredPosition = Vector2.zero;
            var contentLg = _mapsListRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            contentLg.spacing = 8f;
            // Because height is controlled here, PopulateMaps sets button heights through
            // LayoutElement.
            contentLg.childControlWidth = true; contentLg.childControlHeight = true;
            contentLg.childForceExpandWidth = true; contentLg.childForceExpandHeight = false;
            // The content grows to the list's preferred height, so the scroll range matches the
            // buttons. For example, three maps give 3 × 56 + 2 × 8 = 184 units.
            var contentFit = _mapsListRoot.gameObject.AddComponent<ContentSizeFitter>();
            contentFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = _mapsListRoot;

            var back = MenuButton(p.transform, "RETOUR", ShowMain);
            var backRt = (RectTransform)back.transform;
            backRt.anchorMin = backRt.anchorMax = new Vector2(0.5f, 0f);
            backRt.pivot = new Vector2(0.5f, 0f);
            backRt.anchoredPosition = new Vector2(0f, 12f);
            backRt.sizeDelta = new Vector2(240f, 44f);
            back.GetComponentInChildren<TMP_Text>().fontSize = 17f;
            // Built hidden. ShowMapSelection opens it.
            _pageMaps.SetActive(false);
        }

        /// <summary>Page de demande de tutoriel (nouvelle partie) : Oui -> tutoriel ; Non -> direct en jeu ; Retour -> menu principal.</summary>
        void BuildTutorialAskPage(RectTransform safe)
        {
            // Panel for the new-game prompt: one question and three stacked buttons.
            var p = UiKit.Panel(safe, "PageTuto", UiKit.Bg, 18);
            var pRt = p.rectTransform;
            pRt.anchorMin = pRt.anchorMax = new Vector2(0.5f, 0.5f);
            pRt.pivot = new Vector2(0.5f, 0.5f);
            pRt.anchoredPosition = new Vector2(0f, -40f);
            pRt.sizeDelta = new Vector2(560f, 360f);
            p.GetComponent<Image>().raycastTarget = true;
            _pageTuto = p.gameObject;

            var title = UiKit.Label(pRt, "NOUVELLE PARTIE", 26, UiKit.TextMain, FontStyle.Bold, TextAnchor.UpperCenter);
            var titleRt = (RectTransform)title.transform;
            titleRt.anchorMin = new Vector2(0f, 1f); titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f); titleRt.offsetMin = new Vector2(0f, -54f); titleRt.offsetMax = new Vector2(0f, -14f);

            var ask = UiKit.Label(pRt, "Veux-tu suivre le tutoriel ?", 19, UiKit.TextDim, FontStyle.Normal, TextAnchor.UpperCenter);
            var askRt = (RectTransform)ask.transform;
            askRt.anchorMin = new Vector2(0f, 1f); askRt.anchorMax = new Vector2(1f, 1f);
            askRt.pivot = new Vector2(0.5f, 1f); askRt.offsetMin = new Vector2(0f, -92f); askRt.offsetMax = new Vector2(0f, -58f);

            var col = UiKit.NewRect("Col", pRt);
            col.anchorMin = new Vector2(0f, 0f); col.anchorMax = new Vector2(1f, 1f);
            // The column is 360 − 108 − 26 = 226 units tall. Two 58-unit buttons, one 44-unit
            // button and two 12-unit gaps take 184 of that.
            col.offsetMin = new Vector2(40, 26f); col.offsetMax = new Vector2(-40, -108f);
            var lg = col.gameObject.AddComponent<VerticalLayoutGroup>();
            lg.spacing = 12f;
            lg.childAlignment = TextAnchor.MiddleCenter;
            lg.childControlWidth = true; lg.childControlHeight = false;
            lg.childForceExpandWidth = true; lg.childForceExpandHeight = false;

            var oui = MenuButton(col, "OUI, TUTORIEL", LaunchTutorial, true);
            oui.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 58f);
            _firstTuto = oui.gameObject;
            // Skips the tutorial and shows the loading curtain before loading the game scene.
            var non = MenuButton(col, "NON, JOUER", () => StartCoroutine(LoadGameRoutine()));
            non.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 58f);

            var back = MenuButton(col, "RETOUR", ShowMain);
            back.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 44f);
            back.GetComponentInChildren<TMP_Text>().fontSize = 17f;
            _pageTuto.SetActive(false);
        }

        void BuildOptionsPage(RectTransform safe)
        {
            var p = UiKit.Panel(safe, "PageOptions", UiKit.Bg, 18);
            var pRt = p.rectTransform;
            pRt.anchorMin = pRt.anchorMax = new Vector2(0.5f, 0.5f);
            pRt.pivot = new Vector2(0.5f, 0.5f);
            pRt.anchoredPosition = new Vector2(0f, -40f);
            pRt.sizeDelta = new Vector2(720f, 560f);
            p.GetComponent<Image>().raycastTarget = true;
            _pageOptions = p.gameObject;

            var title = UiKit.Label(pRt, "OPTIONS", 28, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleCenter);
            var titleRt = (RectTransform)title.transform;
            titleRt.anchorMin = new Vector2(0f, 1f); titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f); titleRt.offsetMin = new Vector2(0f, -56f); titleRt.offsetMax = new Vector2(0f, 0f);

            // Colonne de lignes : espacée, 8 lignes dans le panel 560 de haut
            var col = UiKit.NewRect("Rows", pRt);
            col.anchorMin = new Vector2(0f, 0f); col.anchorMax = new Vector2(1f, 1f);
            // The rows area is 560 − 78 − 60 = 422 units tall. Eight rows of 46 plus seven 7-unit
            // gaps take 417, so nothing overflows.
            col.offsetMin = new Vector2(20f, 78f); col.offsetMax = new Vector2(-20f, -60f);
            var lg = col.gameObject.AddComponent<VerticalLayoutGroup>();   // lignes empilées : compactes, sans débordement
            lg.spacing = 7f;
            lg.childControlWidth = true; lg.childControlHeight = false;
            lg.childForceExpandWidth = true; lg.childForceExpandHeight = false;

            // The slider runs 0..100 in whole steps and the value is stored divided by 100; for
            // example, 35 sets the volume to 0.35. This slider is the page's focus target.
            _firstOptions = SliderRow(col, "Volume général", 0f, 100f, PlayerPrefs.GetFloat($"{PrefPrefix}vol", 0.5f) * 100f, true,
                                      x => { AudioListener.volume = x / 100f; PlayerPrefs.SetFloat($"{PrefPrefix}vol", x / 100f); },
                                      x => $"{x:0} %").gameObject;

            // Applied directly to the screen and not written to prefs here.
            ToggleRow(col, "Plein écran", Screen.fullScreen, b => Screen.fullScreen = b);
            // With no stored pref, the initial state follows the current vSyncCount.
            ToggleRow(col, "VSync", PlayerPrefs.GetInt($"{PrefPrefix}vsync", QualitySettings.vSyncCount > 0 ? 1 : 0) != 0, b =>
            {
                QualitySettings.vSyncCount = b ? 1 : 0;
                PlayerPrefs.SetInt($"{PrefPrefix}vsync", b ? 1 : 0);
            });
            // Stored, and applied at once to the menu camera's effect when it exists.
            ToggleRow(col, "Effets visuels (bloom, vignette)", PlayerPrefs.GetInt($"{PrefPrefix}postfx", 1) != 0, b =>
            {
                PlayerPrefs.SetInt($"{PrefPrefix}postfx", b ? 1 : 0);
                if (_fx != null) _fx.enabled = b;
            });

            // The slider holds the HUD aspect times 9. A value of 16 sets 16/9 ≈ 1.78, and the
            // 12..36 range covers 1.33 to 4. Whole numbers give steps of 1/9.
            SliderRow(col, "Largeur du HUD", 12f, 36f, HudSafeArea.MaxAspect * 9f, true,
                      x => HudSafeArea.MaxAspect = x / 9f, x => $"{x:0}:9");
            // A fractional slider shown with two decimals. This menu only stores the value and
            // does not apply it itself.
            SliderRow(col, "Sensibilité souris", 0.05f, 0.6f, PlayerPrefs.GetFloat($"{PrefPrefix}sensi", 0.18f), false,
                      x => { PlayerPrefs.SetFloat($"{PrefPrefix}sensi", x); }, x => $"{x:0.00}");
            // Whole degrees per second from 30 to 240, default 90. The menu only stores the value.
            SliderRow(col, "Sensibilité manette", 30f, 240f, PlayerPrefs.GetFloat($"{PrefPrefix}padsensi", 90f), true,
                      x => { PlayerPrefs.SetFloat($"{PrefPrefix}padsensi", x); }, x => $"{x:0}°/s");
            ToggleRow(col, "Inverser l'axe Y", PlayerPrefs.GetInt($"{PrefPrefix}invy", 0) != 0, b => PlayerPrefs.SetInt($"{PrefPrefix}invy", b ? 1 : 0));

            // Flushes every pref changed on this page before going back to the main page.
            var back = MenuButton(p.transform, "RETOUR", () => { PlayerPrefs.Save(); ShowMain(); });
            var backRt = (RectTransform)back.transform;
            backRt.anchorMin = backRt.anchorMax = new Vector2(0.5f, 0f);
            backRt.pivot = new Vector2(0.5f, 0f);
            backRt.anchoredPosition = new Vector2(0f, 12f);
            backRt.sizeDelta = new Vector2(240f, 44f);
            back.GetComponentInChildren<TMP_Text>().fontSize = 17f;

            _pageOptions.SetActive(false);
        }

        /// <summary>Ligne générique : label + support contrôle (1er enfant du conteneur gauche).</summary>
        RectTransform Row(Transform parent, string label, out RectTransform control)
        {
            // A fixed 46-unit height, because the options column does not control child height.
            var row = UiKit.NewRect("Row " + label, parent);
            row.sizeDelta = new Vector2(0f, 46f);                // hauteur 46
            var bg = row.gameObject.AddComponent<Image>();
            bg.sprite = UiKit.Rounded(9);
            bg.type = Image.Type.Sliced;
            bg.color = UiKit.RowBg;

            var lab = UiKit.Label(row, label, 18, UiKit.TextMain, FontStyle.Normal, TextAnchor.MiddleLeft);
            var labRt = (RectTransform)lab.transform;
            labRt.anchorMin = Vector2.zero; labRt.anchorMax = Vector2.one;
            // The label stops 290 units from the right edge, which leaves an 8-unit gap before the
            // control area.
            labRt.offsetMin = new Vector2(14f, 0f); labRt.offsetMax = new Vector2(-290f, 0f);

            control = UiKit.NewRect("Control", row);
            control.anchorMin = new Vector2(1f, 0f);             // bord droit, pleine hauteur
            control.anchorMax = new Vector2(1f, 1f);
            control.pivot = new Vector2(1f, 0.5f);
            // The control area runs from 282 to 10 units from the right, so it is 272 wide and 32
            // tall inside the 46-unit row.
            control.offsetMin = new Vector2(-282f, 7f); control.offsetMax = new Vector2(-10f, -7f);
            return row;
        }

        UnityEngine.UI.Button ToggleRow(Transform parent, string label, bool init, System.Action<bool> cb)
        {
            Row(parent, label, out var cr);
            // This local is captured by the click closure and flipped on each press. It is the
            // only copy of the toggle's state.
            bool state = init;
            // Declared first so the closure can refer to the button MenuButton is about to return.
            Button btn = null;
            btn = MenuButton(cr, state ? "OUI" : "NON", () =>
            {
                state = !state;
                btn.GetComponentInChildren<TMP_Text>().text = state ? "OUI" : "NON";
                SetToggleColors(btn, state);
                // The callback runs after the label and colours are updated, so it receives the
                // new state.
                cb(state);
            });
            // Stretches the button over the whole control area, replacing the 62-unit default
            // height.
            UiKit.Fill((RectTransform)btn.transform);
            btn.GetComponentInChildren<TMP_Text>().fontSize = 16f;
            SetToggleColors(btn, state);
            return btn;
        }

        /// <summary>
        /// Green means on and red means off. The selected colour copies the highlighted one, so
        /// gamepad focus looks the same as a mouse hover.
        /// </summary>
        static void SetToggleColors(UnityEngine.UI.Button b, bool on)
        {
            var c = b.colors;
            c.normalColor = on ? new Color(0.13f, 0.42f, 0.22f) : new Color(0.33f, 0.17f, 0.17f);
            c.highlightedColor = on ? new Color(0.18f, 0.55f, 0.30f) : new Color(0.45f, 0.24f, 0.24f);
            c.selectedColor = c.highlightedColor;
            c.pressedColor = on ? new Color(0.09f, 0.30f, 0.16f) : new Color(0.24f, 0.12f, 0.12f);
            b.colors = c;
        }

        UnityEngine.UI.Slider SliderRow(Transform parent, string label, float min, float max, float val, bool whole,
                                        System.Action<float> cb, System.Func<float, string> fmt)
        {
            Row(parent, label, out var cr);

            // Valeur alignée à droite du contrôle : le curseur prend la place restante
            var valueTxt = UiKit.Label(cr, fmt(Mathf.Clamp(val, min, max)), 16, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleRight);
            UiKit.Fill((RectTransform)valueTxt.transform);

            // Slider au format grandes options 2026 (barre fine arrondie + poignée blanche)
            var root = UiKit.NewRect("Slider", cr);
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
            // Leaves 74 units on the right for the value text, which fills the whole control
            // underneath.
            root.offsetMin = Vector2.zero; root.offsetMax = new Vector2(-74f, 0f);   // réserve place pour la valeur
            var bg = UiKit.Panel(root, "Bg", new Color(1f, 1f, 1f, 0.13f), 3);
            bg.raycastTarget = true;
            var bgRt = bg.rectTransform;
            bgRt.anchorMin = new Vector2(0f, 0.5f); bgRt.anchorMax = new Vector2(1f, 0.5f);
            bgRt.sizeDelta = new Vector2(0f, 6f);

            var fillArea = UiKit.NewRect("FillArea", root);
            fillArea.anchorMin = new Vector2(0f, 0.5f); fillArea.anchorMax = new Vector2(1f, 0.5f);
            // The fill and handle areas are 14 units narrower (7 on each side), keeping the moving
            // parts close to the track ends.
            fillArea.sizeDelta = new Vector2(-14f, 6f);
            var fillImg = UiKit.Panel(fillArea, "Fill", UiKit.Accent, 3);
            var fillRt = fillImg.rectTransform;
            fillRt.sizeDelta = new Vector2(7f, 0f);

            var handleArea = UiKit.NewRect("HandleArea", root);
            handleArea.anchorMin = Vector2.zero; handleArea.anchorMax = Vector2.one;
            handleArea.sizeDelta = new Vector2(-14f, 0f);
            var h = UiKit.NewRect("Handle", handleArea);
            h.sizeDelta = new Vector2(18f, 0f);
            var himg = h.gameObject.AddComponent<Image>();
            himg.sprite = UiKit.Rounded(7);
            himg.type = Image.Type.Sliced;
            himg.color = Color.white;

            // Added after its child rects exist, so fillRect and handleRect can be assigned at
            // once.
            var s = root.gameObject.AddComponent<UnityEngine.UI.Slider>();
            s.fillRect = fillRt;
            s.handleRect = h;
            s.targetGraphic = himg;
            s.minValue = min; s.maxValue = max; s.wholeNumbers = whole;
            // Setting the value without notification keeps building the page from firing the
            // callback, so no prefs or volume are written at that point.
            s.SetValueWithoutNotify(Mathf.Clamp(val, min, max));
            // The displayed text is refreshed before the callback, on every change from mouse,
            // drag or gamepad.
            s.onValueChanged.AddListener(x => { valueTxt.text = fmt(x); cb(x); });
            return s;
        }

        /// <summary>
        /// Flushes prefs when the menu object is destroyed, for example on a scene load, and
        /// releases the two runtime materials.
        /// </summary>
        void OnDestroy()
        {
            PlayerPrefs.Save();
            if (_skyMat != null) Destroy(_skyMat);
            if (_gridMat != null) Destroy(_gridMat);
        }
    }
}
