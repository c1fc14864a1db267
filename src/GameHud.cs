/*
 * Builds the whole game HUD on a screen-space overlay canvas in Start, then drives it every frame
 * from Update. It reads the ScanGame found in the scene, EnemyManager.Instance,
 * AnomalyManager.Instance, PauseMenu and InputShim. Almost every widget is created once and kept
 * in a field, so each frame Update only toggles visibility, moves rects, sets fill widths and
 * recolours. Start must run before Update, because Update reads the hint bars, cards and pills
 * without null checks. The upgrade panel is the exception: it is built lazily, once a ScanGame
 * exposing a non-null Ups array appears.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LidarGame
{
    /// <summary>
    /// HUD du jeu — score de reconnaissance + menu des améliorations dans la tonalité du site.
    /// Tout est en rect (UGUI), aucun mesh 3D flottant.
    /// </summary>
    public class GameHud : MonoBehaviour
    {
        // ---- Scan / compteur ----
        PointCloudRenderer _pcr;
        /// <summary>
        /// Null until Update finds a ScanGame in the scene; every per-frame refresh that reads it
        /// runs only after that lookup succeeds.
        /// </summary>
        ScanGame _scan;
        Canvas _canvas;
        /// <summary>
        /// Built by HudSafeArea.Attach before any Build* method runs, since nearly every widget is
        /// parented to it; only the damage flash hangs directly off the canvas.
        /// </summary>
        RectTransform _safe;       // zone de sécurité TV — tout l'HUD est dedans
        TMP_Text _scoreText;
        TMP_Text _percentText;
        TMP_Text _statsText;
        GameObject _scoreBlock;    // masqué tant que ScanGame n'a pas démarré
        GameObject _dataCard;      // masquée au départ, comme le score
        /// <summary>
        /// Data, battery and health bars all share one scheme: the fill's anchorMax.x is set to the
        /// fraction, so a fill at 0.3 covers 30 % of its track.
        /// </summary>
        RectTransform _dataFill;
        Image _dataFillImg;
        TMP_Text _dataValue;
        TMP_Text _baseChipText;
        Image _baseChipBg;
        GameObject _battCard;      // batterie : vert → orange sous 40 % → rouge + clignote sous 15 %
        RectTransform _battFill;
        Image _battFillImg;
        TMP_Text _battValue;
        GameObject _healthCard;    // intégrité : vert → orange → rouge + clignote sous 20 %
        RectTransform _healthFill;
        Image _healthFillImg;
        TMP_Text _healthValue;
        Image _dmgFlash;           // voile rouge plein écran quand un tir touche le rover
        CanvasGroup _toast;        // message temporaire envoyé par ScanGame
        TMP_Text _toastText;
        /// <summary>
        /// Last message text put on the toast; comparing against it is how Toast tells a new
        /// message from the same one still showing.
        /// </summary>
        string _toastMsg;
        /// <summary>
        /// Time.time at which the current message first appeared, the origin of its 0.15 s fade-in.
        /// </summary>
        float _toastShownAt;
        GameObject _helpKb;        // les deux jeux de touches — affichés selon InputShim
        GameObject _helpPad;
        TMP_Text _fireHintKb;      // libellé « Tir » selon le mode actif (Combat / Scan)
        TMP_Text _fireHintPad;
        GameObject _modePill;      // pastille du mode actif, en haut au centre
        GameObject _crosshair;     // viseur, montré seulement en Combat
        TMP_Text _modeText;
        Image _modeDot;
        GameObject _lockMarker;    // marqueur de l'ennemi verrouillé
        /// <summary>
        /// Same object as _lockMarker, kept as a RectTransform so UpdateLockMarker can set position
        /// and scale without casting.
        /// </summary>
        RectTransform _lockRt;

        // ---- Plaques des ennemis (jauge de PV au-dessus de chacun) ----
        // Des rects placés par WorldToViewportPoint, pas des barres billboardées dans le monde.
        class Nameplate
        {
            /// <summary>
            /// One pooled plate; all fields are filled once in BuildEnemyPlates and then only
            /// moved, resized and relabelled.
            /// </summary>
            public GameObject go;
            public RectTransform rt;
            public RectTransform fill;
            public Image fillImg;
            public TMP_Text lvl;
        }

        /// <summary>
        /// Fixed pool of 12 plates reused every frame, so at most 12 ordinary enemies show a gauge
        /// at once.
        /// </summary>
        Nameplate[] _plates;

        // ---- Bandeau du boss : grosse jauge en haut pendant qu'on le chasse ----
        GameObject _bossBanner;
        /// <summary>
        /// Its anchorMax.x carries the boss HP fraction, the same way the card fills do.
        /// </summary>
        RectTransform _bossFill;
        Image _bossFillImg;
        TMP_Text _bossName;
        TMP_Text _bossTag;

        // Boussole de base — fléchée, petite, hors de la ligne de visée. Affichée tant que la
        // base existe et n'est pas en liaison.
        RectTransform _compass;
        RectTransform _compassArrow;
        TMP_Text _compassDist;
        CanvasGroup _compassCg;
        /// <summary>
        /// Arrow texture made at run time by MinimapHUD.MakeArrowTex and owned here; OnDestroy
        /// releases it.
        /// </summary>
        Texture2D _compassTex;
        /// <summary>
        /// Cached camera, refetched from Camera.main whenever it is null or inactive, by both
        /// UpdateEnemyPlates and UpdateCompass.
        /// </summary>
        Camera _cam;

        // ---- Menu des améliorations (équivalent du modal du site) ----
        GameObject _upPanel;       // désactivé tant que hors menu
        GameObject _upHintsKb;     // deux jeux de touches, montrés selon InputShim
        GameObject _upHintsPad;
        TMP_Text _upScore;
        TMP_Text _upSub;
        /// <summary>
        /// One RowUI per entry of ScanGame.Ups, in the same order, so row i always shows upgrade i.
        /// </summary>
        RowUI[] _rows;

        /// <summary>
        /// Unscaled time before which the text fields are not rewritten; Update moves it forward by
        /// 0.1 s on each refresh.
        /// </summary>
        float _nextSlow;

        /// <summary>
        /// Widgets of one upgrade row: background tinted by selection, name, effect text, cost pill
        /// and one pip per level.
        /// </summary>
        class RowUI
        {
            public Image bg;
            public TMP_Text name, effect, cost;
            public Image costBg;
            public Image[] pips;
        }

        /// <summary>
        /// Creates the canvas and every permanent widget. Build order matters: _canvas and _safe
        /// must exist before the Build* calls that parent to them.
        /// </summary>
        void Start()
        {
            _pcr = GetComponent<PointCloudRenderer>();

            var go = new GameObject("GameHudCanvas");
            go.transform.SetParent(transform, false);
            _canvas = go.AddComponent<Canvas>();
            // Overlay mode draws the HUD over the 3D view with no camera, which is why world
            // positions are later converted by hand through WorldToViewportPoint.
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 45;   // au-dessus de PauseMenu (40)

            var scaler = go.AddComponent<CanvasScaler>();
            // Layout is authored at 1920×1080; with match 0.5 the scale follows width and height
            // equally, so every pixel size in this file is in those reference units.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            scaler.dynamicPixelsPerUnit = 4f;

            // Needed for the upgrade rows' Button clicks and pointer-enter EventTriggers to
            // receive events.
            go.AddComponent<GraphicRaycaster>();
            _safe = HudSafeArea.Attach(go.transform);

            BuildScoreBlock();
            BuildDataCard();
            BuildBatteryCard();
            BuildHealthCard();
            BuildDamageFlash();
            BuildToast();
            BuildCompass();
            BuildModePill();
            BuildCrosshair();
            BuildLockMarker();
            BuildEnemyPlates();
            BuildBossBanner();

            // Both hint bars are built at the same bottom-right spot; Update keeps exactly one of
            // them active, depending on InputShim.UsingGamepad.
            _helpKb = BuildHints(_safe, pad: false, new Vector2(-16, 14));
            _helpPad = BuildHints(_safe, pad: true, new Vector2(-16, 14));
            // Le menu des améliorations vit dans _upPanel, construit une fois ScanGame là.

        }

        // ---------- Marqueur de verrou ----------

        void BuildLockMarker()
        {
            // Centre anchors: UpdateLockMarker sets anchoredPosition as an offset from the middle
            // of the screen.
            var go = UiKit.NewRect("LockMarker", _safe);
            go.pivot = go.anchorMin = go.anchorMax = new Vector2(0.5f, 0.5f);
            go.sizeDelta = new Vector2(48, 48);
            _lockMarker = go.gameObject;
            _lockRt = go;

            // Quatre coins, pas un cadre : peu coûteux, et on reconnaît tout de suite un viseur.
            LockCorner(go, -1, 1);
            // Each call adds one L-shaped corner, so the four signs (±1, ±1) give the four corners
            // of the 48×48 box.
            LockCorner(go, 1, 1);
            LockCorner(go, -1, -1);
            LockCorner(go, 1, -1);
            // Stays hidden until UpdateLockMarker finds a live, visible lock target.
            _lockMarker.SetActive(false);
        }

        /// <summary>
        /// Draws one corner as two 9-unit bars, one horizontal and one vertical. For cx = cy = 1
        /// the horizontal bar sits at (17.5, 22) and spans x 13–22; the vertical one sits at (22,
        /// 17.5) and spans y 13–22; the two meet at (22, 22) and form an L.
        /// </summary>
        static void LockCorner(RectTransform parent, float cx, float cy)
        {
            var amber = new Color(1f, 0.82f, 0.30f);
            var h = UiKit.Panel(parent, "h", amber, 2);
            h.rectTransform.pivot = h.rectTransform.anchorMin = h.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            h.rectTransform.sizeDelta = new Vector2(9, 2);
            h.rectTransform.anchoredPosition = new Vector2(cx * 17.5f, cy * 22f);

            var v = UiKit.Panel(parent, "v", amber, 2);
            v.rectTransform.pivot = v.rectTransform.anchorMin = v.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            v.rectTransform.sizeDelta = new Vector2(2, 9);
            v.rectTransform.anchoredPosition = new Vector2(cx * 22f, cy * 17.5f);
        }

        // Projection écran plutôt qu'une image monde : l'image de viseur
        // serait alors soumise aux ombres et à l'éclairage.
        void UpdateLockMarker()
        {
            // Guard in case this runs before BuildLockMarker.
            if (_lockMarker == null) return;

            var em = EnemyManager.Instance;
            // No EnemyManager, or no lock target, leaves show false and hides the marker.
            var t = em != null ? em.LockTarget : null;
            bool show = false;

            if (t != null && t.alive && _cam != null)
            {
                // Depuis le dessus de l'ennemi.
                Vector3 vp = _cam.WorldToViewportPoint(t.NameplateWorld());
                // z<0 : le point est derrière la caméra — ne pas l'afficher ici.
                if (vp.z > 0f && vp.x > -0.05f && vp.x < 1.05f && vp.y > -0.05f && vp.y < 1.05f)
                {
                    // The viewport point from 0 to 1 is shifted by −0.5 and scaled by the canvas
                    // size to get an offset from the centre. On a 1920-wide canvas, vp.x = 0.75
                    // gives x = +480.
                    var cr = (RectTransform)_canvas.transform;
                    _lockRt.anchoredPosition = new Vector2((vp.x - 0.5f) * cr.rect.width,
                                                           (vp.y - 0.5f) * cr.rect.height);
                    // The scale swings between 0.88 and 1.12 at 6 rad/s, about one full pulse per
                    // second.
                    float pulse = 1f + 0.12f * Mathf.Sin(Time.time * 6f);
                    _lockRt.localScale = new Vector3(pulse, pulse, 1f);
                    show = true;
                }
            }

            // SetActive is called only when the state really changes, a pattern used throughout
            // this HUD.
            if (_lockMarker.activeSelf != show)
                _lockMarker.SetActive(show);
        }

        // ---------- Pastille du mode ----------

        void BuildModePill()
        {
            // The pill is an Image panel; its GameObject is kept so Update can show it only while
            // scanning.
            _modePill = UiKit.Panel(_safe, "ModePill", UiKit.BgHud, 12).rectTransform.gameObject;
            var rt = (RectTransform)_modePill.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0, -14);
            rt.sizeDelta = new Vector2(196, 34);

            // The initial scan-mode blue; Update swaps this colour and the label together when the
            // mode changes.
            var blue = new Color(0.4f, 0.85f, 1f);
            _modeDot = UiKit.Panel(rt, "Dot", blue, 6);
            var dot = _modeDot.rectTransform;
            dot.anchorMin = dot.anchorMax = new Vector2(0f, 0.5f);
            dot.pivot = new Vector2(0f, 0.5f);
            dot.anchoredPosition = new Vector2(16, 0);
            dot.sizeDelta = new Vector2(10, 10);

            // Stretched over the pill minus 30 units on the left (past the 10-unit dot at x 16)
            // and 12 on the right.
            _modeText = UiKit.Label(rt, "MODE SCAN", 15, blue, FontStyle.Bold, TextAnchor.MiddleCenter);
            var tr = (RectTransform)_modeText.transform;
            tr.anchorMin = new Vector2(0f, 0f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.offsetMin = new Vector2(30, 0);
            tr.offsetMax = new Vector2(-12, 0);
        }

        // ---------- Viseur ----------

        // Croix aux quatre points cardinaux, plus un petit point central.
        void BuildCrosshair()
        {
            // Centred on the safe area, meaning the middle of the screen when the safe area is
            // centred.
            var root = UiKit.NewRect("Crosshair", _safe);
            root.pivot = root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(80, 80);
            _crosshair = root.gameObject;

            // The four arms sit 14 units from the centre and are 9 long, so each covers 9.5–18.5
            // and leaves a clear gap around the centre dot.
            CrossBar(root, new Vector2(0, 14), new Vector2(2, 9));
            CrossBar(root, new Vector2(0, -14), new Vector2(2, 9));
            CrossBar(root, new Vector2(-14, 0), new Vector2(9, 2));
            CrossBar(root, new Vector2(14, 0), new Vector2(9, 2));
            CrossBar(root, Vector2.zero, new Vector2(2, 2));
            // Hidden at start; Update shows it only when scanning in Combat mode.
            _crosshair.SetActive(false);
        }

        /// <summary>
        /// Draws one crosshair piece as a dark outline 2 units larger, with the white bar on top.
        /// The outline is created first so the bar, a later sibling, is drawn over it. Neither
        /// takes raycasts.
        /// </summary>
        static void CrossBar(Transform parent, Vector2 pos, Vector2 size)
        {
            var outline = UiKit.Panel(parent, "S", new Color(0, 0, 0, 0.6f), 2);
            outline.rectTransform.pivot = outline.rectTransform.anchorMin = outline.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            outline.rectTransform.anchoredPosition = pos;
            outline.rectTransform.sizeDelta = size + new Vector2(2, 2);
            outline.GetComponent<Image>().raycastTarget = false;
            var bar = UiKit.Panel(parent, "Bar", new Color(1f, 1f, 1f, 0.92f), 2);
            bar.rectTransform.pivot = bar.rectTransform.anchorMin = bar.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            bar.rectTransform.anchoredPosition = pos;
            bar.rectTransform.sizeDelta = size;
            bar.GetComponent<Image>().raycastTarget = false;
        }

        // ---------- Score ----------

        void BuildScoreBlock()
        {
            // Top-right block holding the score, the scan percentage line and the optional
            // renderer stats, stacked as three rows from the top edge.
            var go = UiKit.NewRect("Score", _safe);
            go.anchorMin = go.anchorMax = new Vector2(1f, 1f);
            go.pivot = new Vector2(1f, 1f);
            go.anchoredPosition = new Vector2(-16f, -14f);
            go.sizeDelta = new Vector2(360f, 110f);
            _scoreBlock = go.gameObject;

            _scoreText = UiKit.Label(go, "0", 40, UiKit.TextMain, FontStyle.Bold, TextAnchor.UpperRight);
            var tr = (RectTransform)_scoreText.transform;
            tr.anchorMin = new Vector2(0, 1); tr.anchorMax = new Vector2(1, 1); tr.pivot = new Vector2(1, 1);
            // Score row takes the top 46 units; the percent row (−48 to −72) and the stats row
            // (−76 to −96) follow below with small gaps.
            tr.offsetMin = new Vector2(0, -46); tr.offsetMax = new Vector2(0, 0);

            _percentText = UiKit.Label(go, "SCANNÉ 0,0 %", 16, UiKit.TextDim, FontStyle.Bold, TextAnchor.UpperRight);
            var pt = (RectTransform)_percentText.transform;
            pt.anchorMin = new Vector2(0, 1); pt.anchorMax = new Vector2(1, 1); pt.pivot = new Vector2(1, 1);
            pt.offsetMin = new Vector2(0, -72); pt.offsetMax = new Vector2(0, -48);

            // Empty until Update copies the renderer's HudText into it, which only happens while
            // _pcr.showStats is set.
            _statsText = UiKit.Label(go, "", 13, new Color(0.45f, 0.52f, 0.62f), FontStyle.Normal, TextAnchor.UpperRight);
            var st = (RectTransform)_statsText.transform;
            st.anchorMin = new Vector2(0, 1); st.anchorMax = new Vector2(1, 1); st.pivot = new Vector2(1, 1);
            st.offsetMin = new Vector2(0, -96); st.offsetMax = new Vector2(0, -76);
        }

        // ---------- Données / batterie / intégrité ----------

        void BuildDataCard()
        {
            // Centre card of the bottom row; the battery and health cards are placed 270 units to
            // either side of the same bottom-centre anchor.
            var rt = UiKit.Panel(_safe, "DataCard", UiKit.BgHud, 14).rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0, 14);
            rt.sizeDelta = new Vector2(520f, 64f);
            _dataCard = rt.gameObject;

            var title = (RectTransform)UiKit.Label(rt, "DONNÉES", 13, UiKit.TextDim, FontStyle.Bold, TextAnchor.MiddleLeft).transform;
            title.anchorMin = new Vector2(0, 1); title.anchorMax = new Vector2(0, 1); title.pivot = new Vector2(0, 1);
            title.anchoredPosition = new Vector2(16, -9); title.sizeDelta = new Vector2(120f, 18f);

            _dataValue = UiKit.Label(rt, "", 15, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleRight);
            var vr = (RectTransform)_dataValue.transform;
            vr.anchorMin = new Vector2(0, 1); vr.anchorMax = new Vector2(1, 1); vr.pivot = new Vector2(1, 1);
            // The value text fills the space between the 120-unit title zone and the 112-unit
            // strip on the right that holds the base chip.
            vr.offsetMin = new Vector2(120, -29); vr.offsetMax = new Vector2(-112, -7);

            var bar = UiKit.Panel(rt, "BarBg", new Color(1f, 1f, 1f, 0.09f), 4).rectTransform;
            bar.anchorMin = new Vector2(0, 0); bar.anchorMax = new Vector2(1, 0); bar.pivot = new Vector2(0.5f, 0);
            bar.offsetMin = new Vector2(16, 14); bar.offsetMax = new Vector2(-112, 23);

            // Fill anchored from the left with anchorMax.x = 0, so it starts empty; Update widens
            // it by moving anchorMax.x.
            _dataFillImg = UiKit.Panel(bar, "Fill", UiKit.Good, 4);
            _dataFill = _dataFillImg.rectTransform;
            _dataFill.anchorMin = Vector2.zero;
            _dataFill.anchorMax = new Vector2(0f, 1f);
            _dataFill.offsetMin = _dataFill.offsetMax = Vector2.zero;

            // Pastille d'état de la base, à droite de la carte.
            _baseChipBg = UiKit.Panel(rt, "BaseChip", new Color(1f, 1f, 1f, 0.06f), 12);
            var chip = _baseChipBg.rectTransform;
            chip.anchorMin = chip.anchorMax = new Vector2(1f, 0.5f);
            chip.pivot = new Vector2(1f, 0.5f);
            chip.anchoredPosition = new Vector2(-14, 0);
            chip.sizeDelta = new Vector2(88f, 26f);
            _baseChipText = UiKit.Label(chip, "BASE", 13, UiKit.TextDim, FontStyle.Bold, TextAnchor.MiddleCenter);
            UiKit.Fill((RectTransform)_baseChipText.transform);
        }

        /// <summary>
        /// Pivot at its right edge and x = −270 place it just left of the 520-wide data card (half
        /// width 260), with a 10-unit gap.
        /// </summary>
        void BuildBatteryCard()
        {
            var rt = UiKit.Panel(_safe, "BatteryCard", UiKit.BgHud, 14).rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(-270, 14);
            rt.sizeDelta = new Vector2(190f, 64f);
            _battCard = rt.gameObject;

            var title = (RectTransform)UiKit.Label(rt, "BATTERIE", 13, UiKit.TextDim, FontStyle.Bold, TextAnchor.MiddleLeft).transform;
            title.anchorMin = new Vector2(0, 1); title.anchorMax = new Vector2(0, 1); title.pivot = new Vector2(0, 1);
            title.anchoredPosition = new Vector2(16, -9); title.sizeDelta = new Vector2(100f, 18f);

            _battValue = UiKit.Label(rt, "", 15, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleRight);
            var vr = (RectTransform)_battValue.transform;
            vr.anchorMin = new Vector2(0, 1); vr.anchorMax = new Vector2(1, 1); vr.pivot = new Vector2(1, 1);
            vr.offsetMin = new Vector2(90, -29); vr.offsetMax = new Vector2(-16, -7);

            var bar = UiKit.Panel(rt, "BarBg", new Color(1f, 1f, 1f, 0.09f), 4).rectTransform;
            bar.anchorMin = new Vector2(0, 0); bar.anchorMax = new Vector2(1, 0); bar.pivot = new Vector2(0.5f, 0);
            bar.offsetMin = new Vector2(16, 14); bar.offsetMax = new Vector2(-16, 23);

            _battFillImg = UiKit.Panel(bar, "Fill", UiKit.Good, 4);
            _battFill = _battFillImg.rectTransform;
            _battFill.anchorMin = Vector2.zero;
            _battFill.anchorMax = new Vector2(0f, 1f);
            _battFill.offsetMin = _battFill.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Mirror of the battery card: pivot on its left edge at x = +270, so it starts 10 units
        /// right of the data card.
        /// </summary>
        void BuildHealthCard()
        {
            var rt = UiKit.Panel(_safe, "HealthCard", UiKit.BgHud, 14).rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0f, 0f);
            rt.anchoredPosition = new Vector2(270, 14);
            rt.sizeDelta = new Vector2(190f, 64f);
            _healthCard = rt.gameObject;

            var title = (RectTransform)UiKit.Label(rt, "INTÉGRITÉ", 13, UiKit.TextDim, FontStyle.Bold, TextAnchor.MiddleLeft).transform;
            title.anchorMin = new Vector2(0, 1); title.anchorMax = new Vector2(0, 1); title.pivot = new Vector2(0, 1);
            title.anchoredPosition = new Vector2(16, -9); title.sizeDelta = new Vector2(110f, 18f);

            _healthValue = UiKit.Label(rt, "", 15, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleRight);
            var vr = (RectTransform)_healthValue.transform;
            vr.anchorMin = new Vector2(0, 1); vr.anchorMax = new Vector2(1, 1); vr.pivot = new Vector2(1, 1);
            vr.offsetMin = new Vector2(90, -29); vr.offsetMax = new Vector2(-16, -7);

            var bar = UiKit.Panel(rt, "BarBg", new Color(1f, 1f, 1f, 0.09f), 4).rectTransform;
            bar.anchorMin = new Vector2(0, 0); bar.anchorMax = new Vector2(1, 0); bar.pivot = new Vector2(0.5f, 0);
            bar.offsetMin = new Vector2(16, 14); bar.offsetMax = new Vector2(-16, 23);

            _healthFillImg = UiKit.Panel(bar, "Fill", UiKit.Good, 4);
            _healthFill = _healthFillImg.rectTransform;
            _healthFill.anchorMin = Vector2.zero;
            _healthFill.anchorMax = new Vector2(0f, 1f);
            _healthFill.offsetMin = _healthFill.offsetMax = Vector2.zero;
        }

        // Voile plein écran, hors zone de sécurité et derrière tout le reste de l'HUD.
        void BuildDamageFlash()
        {
            // Parented to the canvas itself, not _safe, so the red veil covers the whole screen
            // including the margins.
            var rt = UiKit.NewRect("DamageFlash", _canvas.transform);
            UiKit.Fill(rt);
            _dmgFlash = rt.gameObject.AddComponent<Image>();
            // Starts fully transparent; Update drives only its alpha, from recent hits or critical
            // health.
            _dmgFlash.color = new Color(1f, 0.12f, 0.1f, 0f);
            _dmgFlash.raycastTarget = false;
            // First sibling means it is drawn before, and so behind, every other child of the
            // canvas.
            rt.SetAsFirstSibling();
        }

        /// <summary>
        /// Toast banner near the top; a CanvasGroup carries the fade so the panel and its text fade
        /// together.
        /// </summary>
        void BuildToast()
        {
            var rt = UiKit.Panel(_safe, "Toast", UiKit.BgHud, 16).rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0, -130);
            rt.sizeDelta = new Vector2(760f, 44f);
            _toast = rt.gameObject.AddComponent<CanvasGroup>();
            _toast.alpha = 0f;

            _toastText = UiKit.Label(rt, "", 20, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleCenter);
            UiKit.Fill((RectTransform)_toastText.transform);
        }

        // ---------- Jauge de PV de chaque ennemi ----------

        void BuildEnemyPlates()
        {
            // Pool size caps the number of plates; UpdateEnemyPlates stops assigning plates once
            // all 12 are used.
            _plates = new Nameplate[12];
            for (int i = 0; i < _plates.Length; i++)
            {
                var root = UiKit.NewRect("EnemyPlate", _safe);
                root.pivot = root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
                root.sizeDelta = new Vector2(84f, 26f);

                // Fond + remplissage, à la manière de la jauge des tours endommagées.
                var bar = UiKit.Panel(root, "Bar", new Color(0f, 0f, 0f, 0.55f), 3);
                var barRt = bar.rectTransform;
                barRt.anchorMin = barRt.anchorMax = new Vector2(0.5f, 0f);
                barRt.pivot = new Vector2(0.5f, 0f);
                barRt.anchoredPosition = Vector2.zero;
                barRt.sizeDelta = new Vector2(72, 7);
                var fillImg = UiKit.Panel(barRt, "Fill", new Color(1f, 0.3f, 0.25f), 3);
                var fillRt = fillImg.rectTransform;
                fillRt.anchorMin = Vector2.zero;
                // The fill starts full width; UpdateEnemyPlates shrinks it through anchorMax.x as
                // HP drops.
                fillRt.anchorMax = new Vector2(1f, 1f);
                fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;

                var lvl = UiKit.Label(root, "Nv 1", 13, new Color(1f, 0.82f, 0.76f), FontStyle.Bold, TextAnchor.MiddleCenter);
                var lvlRt = (RectTransform)lvl.transform;
                lvlRt.anchorMin = lvlRt.anchorMax = new Vector2(0.5f, 0f);
                lvlRt.pivot = new Vector2(0.5f, 0f);
                lvlRt.anchoredPosition = new Vector2(0f, 9f);
                lvlRt.sizeDelta = new Vector2(90f, 18);
                // Reading fontMaterial gives this label its own material instance, so the outline
                // settings below affect only this label.
                var lmat = lvl.fontMaterial;
                lmat.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0, 0, 0, 0.85f));
                lmat.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.2f);

                root.gameObject.SetActive(false);
                // Stored already inactive; a plate appears only after UpdateEnemyPlates assigns it
                // to an enemy.
                _plates[i] = new Nameplate { go = root.gameObject, rt = root, fill = fillRt, fillImg = fillImg, lvl = lvl };
            }
        }

        /// <summary>
        /// Each frame, hands pooled plates out in EnemyManager's list order to live, non-boss
        /// enemies that are near and on screen, then hides every plate left over.
        /// </summary>
        void UpdateEnemyPlates()
        {
            if (_plates == null) return;
            var em = EnemyManager.Instance;
            // Without an EnemyManager, or with no usable camera, every plate is hidden rather than
            // left where it was last frame.
            if (em == null) { HidePlates(0); return; }
            if (_cam == null || !_cam.isActiveAndEnabled)
            {
                _cam = Camera.main;
                if (_cam == null) { HidePlates(0); return; }
            }

            var cr = (RectTransform)_canvas.transform;
            Vector3 camPos = _cam.transform.position;
            var enemies = em.Enemies;
            int used = 0;
            // Stops at the end of the list or when all 12 plates are taken; enemies after that get
            // no plate this frame.
            for (int i = 0; i < enemies.Count && used < _plates.Length; i++)
            {
                var e = enemies[i];
                if (!e.alive || e is Boss) continue; // le boss a son bandeau, un seul en lice
                float ex = e.pos.x - camPos.x, ez = e.pos.z - camPos.z;
                // Horizontal distance only (y is ignored), compared squared to skip a square root.
                // An enemy 1200 units away is skipped, since 1200² is more than 1100².
                if (ex * ex + ez * ez > 1100f * 1100f) continue;

                // Hors du champ de la caméra : pas de plaque.
                Vector3 vp = _cam.WorldToViewportPoint(e.NameplateWorld());
                if (vp.z <= 0f || vp.x < -0.05f || vp.x > 1.05f || vp.y < -0.05f || vp.y > 1.05f)
                    continue;

                // Plates are handed out densely from index 0, so after the loop plates 0..used−1
                // are in use and the rest can be hidden in one call.
                var pl = _plates[used++];
                if (!pl.go.activeSelf) pl.go.SetActive(true);
                pl.rt.anchoredPosition = new Vector2((vp.x - 0.5f) * cr.rect.width,
                                                     (vp.y - 0.5f) * cr.rect.height);
                // HP fraction clamped to 0..1, and 0 when maxHp is not positive, which avoids
                // dividing by zero.
                float a = e.maxHp > 0f ? Mathf.Clamp01(e.hp / e.maxHp) : 0f;
                pl.fill.anchorMax = new Vector2(Mathf.Max(a, 0.001f), 1f);
                // Blends from red at full HP toward orange as HP falls. At a = 0.25 the blend
                // factor is 0.75, mostly orange.
                pl.fillImg.color = Color.Lerp(new Color(1f, 0.25f, 0.2f), new Color(1f, 0.62f, 0.25f), 1f - a);
                pl.lvl.text = $"Nv {e.level}";
            }
            // Hides plates used through 11, including any that were in use last frame but not this
            // one.
            HidePlates(used);
        }

        /// <summary>
        /// Deactivates pool entries from index `from` to the end, only touching those still active.
        /// </summary>
        void HidePlates(int from)
        {
            for (int i = from; i < _plates.Length; i++)
                if (_plates[i].go.activeSelf) _plates[i].go.SetActive(false);
        }

        // ---------- Bandeau du boss ----------

        void BuildBossBanner()
        {
            // Top banner placed below the 34-unit mode pill (pill at −14, banner at −54); hidden
            // until a boss is being hunted.
            var root = UiKit.Panel(_safe, "BossBanner", UiKit.BgHud, 12);
            var rt = root.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -54f);
            rt.sizeDelta = new Vector2(640f, 56f);
            _bossBanner = root.gameObject;

            _bossName = UiKit.Label(rt, "BOSS", 18, new Color(1f, 0.5f, 0.4f), FontStyle.Bold, TextAnchor.UpperCenter);
            var nm = (RectTransform)_bossName.transform;
            nm.anchorMin = new Vector2(0, 1); nm.anchorMax = new Vector2(1, 1); nm.pivot = new Vector2(0.5f, 1);
            nm.offsetMin = new Vector2(12, -26); nm.offsetMax = new Vector2(-12, -6);

            _bossTag = UiKit.Label(rt, "", 12, new Color(0.5f, 0.9f, 1f), FontStyle.Bold, TextAnchor.UpperCenter);
            var tg = (RectTransform)_bossTag.transform;
            tg.anchorMin = new Vector2(0, 1); tg.anchorMax = new Vector2(1, 1); tg.pivot = new Vector2(0.5f, 1);
            tg.offsetMin = new Vector2(12, -42); tg.offsetMax = new Vector2(-12, -26);

            var barBg = UiKit.Panel(rt, "BarBg", new Color(1f, 1f, 1f, 0.09f), 4);
            var bg = barBg.rectTransform;
            bg.anchorMin = new Vector2(0, 0); bg.anchorMax = new Vector2(1, 0); bg.pivot = new Vector2(0.5f, 0);
            bg.offsetMin = new Vector2(14, 8); bg.offsetMax = new Vector2(-14, 16);

            _bossFillImg = UiKit.Panel(bg, "Fill", UiKit.Bad, 4);
            _bossFill = _bossFillImg.rectTransform;
            _bossFill.anchorMin = Vector2.zero;
            _bossFill.anchorMax = new Vector2(1f, 1f);
            _bossFill.offsetMin = _bossFill.offsetMax = Vector2.zero;

            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the banner only while EnemyManager reports an active boss for the rover's
        /// position, then fills in HP, level and shield state.
        /// </summary>
        void UpdateBossBanner()
        {
            if (_bossBanner == null) return;
            var em = EnemyManager.Instance;
            // ActiveBoss choisit le boss à afficher d'après la position du rover.
            var boss = em != null ? em.ActiveBoss(_scan.transform.position) : null;
            // A null boss, including the case where EnemyManager is missing, hides the banner and
            // skips the rest of the update.
            bool show = boss != null;
            if (_bossBanner.activeSelf != show) _bossBanner.SetActive(show);
            if (!show) return;

            // The same HP fraction rule as the plates: clamped, 0 when maxHp is not positive, and
            // the width never drops below 0.001.
            float a = boss.maxHp > 0f ? Mathf.Clamp01(boss.hp / boss.maxHp) : 0f;
            _bossFill.anchorMax = new Vector2(Mathf.Max(a, 0.001f), 1f);
            _bossName.text = $"BOSS  ·  Nv {boss.level}";

            // While shielded, the bar and text turn blue and tell the player the bastion towers
            // must go; otherwise the bar blends from Bad toward Warn as HP drops.
            if (boss.shielded)
            {
                _bossFillImg.color = new Color(0.4f, 0.7f, 1f);
                _bossName.color = new Color(0.6f, 0.85f, 1f);
                _bossTag.text = "BOUCLIER ACTIF — détruis les tours du bastion";
                _bossTag.color = new Color(0.5f, 0.9f, 1f);
            }
            else
            {
                _bossFillImg.color = Color.Lerp(UiKit.Bad, UiKit.Warn, 1f - a);
                _bossName.color = new Color(1f, 0.55f, 0.45f);
                _bossTag.text = "VULNÉRABLE";
                _bossTag.color = new Color(1f, 0.55f, 0.4f);
            }
        }

        // ---------- Bandeau des commandes ----------

        // Un bandeau par jeu de touches — InputShim tranche selon le support actif.
        GameObject BuildHints(Transform parent, bool pad, Vector2 pos)
        {
            // Bottom-right column, growing up and to the left; the vertical layout plus the
            // content size fitter size it to its chips.
            var go = UiKit.NewRect(pad ? "HintsPad" : "HintsKb", parent);
            go.anchorMin = go.anchorMax = new Vector2(1f, 0f);
            go.pivot = new Vector2(1f, 0f);
            go.anchoredPosition = pos;
            var lg = go.gameObject.AddComponent<VerticalLayoutGroup>();
            lg.spacing = 6f;
            lg.childControlWidth = true;
            lg.childControlHeight = true;
            lg.childForceExpandWidth = false;
            lg.childForceExpandHeight = false;
            lg.childAlignment = TextAnchor.LowerRight;
            var fit = go.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            if (pad)
            {
                PadChip(go, "ps5/Options", "Pause");
                PadChip(go, "ps5/D-Pad Up", "Zoom carte");
                PadIconChip(go, "Changer de mode", "ps5/D-Pad Left", "ps5/D-Pad Right");
                PadChip(go, "ps5/Create", "Améliorations");
                PadChip(go, "ps5/Right Stick Click", "Verrouiller");
                // Only the fire chip's label is kept, because Update rewrites it between "Scanner"
                // and "Tir laser" when the mode changes.
                _fireHintPad = PadChip(go, "ps5/R2", "Scanner");
            }
            else
            {
                KeyIconChip(go, "Pause", "T_Esc_Key_Dark");
                KeyIconChip(go, "Zoom carte", "T_N_Key_Dark");
                KeyIconChip(go, "Changer de mode", "T_2_Key_Dark", "T_1_Key_Dark");
                KeyIconChip(go, "Améliorations", "T_Tab_Key_Dark");
                KeyIconChip(go, "Verrouiller", "T_Keyboard_R_Key_Dark-1");
                // Same role as _fireHintPad for the keyboard bar; whichever bar is built last does
                // not matter, since both fields are set once.
                _fireHintKb = KeyIconChip(go, "Scanner", "T_F_Key_Dark");
            }
            return go.gameObject;
        }

        // Puce aux coins arrondis — une touche ou une icône, puis le libellé.
        static RectTransform ChipBase(Transform parent)
        {
            // Base chip: a rounded, sliced background plus a horizontal layout that lays out the
            // icons and the label from left to right.
            var go = UiKit.NewRect("Chip", parent);
            var img = go.gameObject.AddComponent<Image>();
            img.sprite = UiKit.Rounded(9);
            img.type = Image.Type.Sliced;
            img.color = new Color(1f, 1f, 1f, 0.05f);
            img.raycastTarget = false;
            var lg = go.gameObject.AddComponent<HorizontalLayoutGroup>();
            lg.padding = new RectOffset(9, 10, 5, 5);
            lg.spacing = 7f;
            lg.childControlWidth = true;
            lg.childControlHeight = true;
            lg.childForceExpandWidth = false;
            lg.childForceExpandHeight = false;
            lg.childAlignment = TextAnchor.MiddleCenter;
            return go;
        }

        // Touches du clavier, largeur prise au ratio de leur image.
        static TMP_Text KeyIconChip(Transform parent, string label, params string[] keys)
        {
            // Adds one key image per name, in order, then the label. "Changer de mode" therefore
            // shows two keys side by side.
            var go = ChipBase(parent);
            foreach (var key in keys)
                KeyGlyph(go, key, 26f);
            return UiKit.Label(go, label, 14, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Key images keep their texture's proportions: a 128×64 texture gives aspect 2, so at h =
        /// 26 the preferred width is 52. A missing texture falls back to a square.
        /// </summary>
        static void KeyGlyph(Transform parent, string pcName, float h)
        {
            var icon = UiKit.Icon(parent, "pc/" + pcName, h);
            float aspect = icon.texture != null ? (float)icon.texture.width / icon.texture.height : 1f;
            var le = icon.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = h;
            le.preferredWidth = h * aspect;
        }

        // Glyphe de manette en tête de chip — vraie iconographie DualSense.
        static TMP_Text PadChip(Transform parent, string iconPath, string label)
        {
            // A single-icon shortcut to PadIconChip; note that the argument order is swapped here
            // (icon first, label second).
            return PadIconChip(parent, label, iconPath);
        }

        // Une ou plusieurs glyphes de manette dans la même puce.
        static TMP_Text PadIconChip(Transform parent, string label, params string[] iconPaths)
        {
            var go = ChipBase(parent);
            foreach (var p in iconPaths)
            {
                // Pad glyphs are forced to a 26×26 square, unlike the keyboard keys, which take
                // their width from the texture ratio.
                var le = UiKit.Icon(go, p, 26f).gameObject.AddComponent<LayoutElement>();
                le.preferredWidth = 26f;
                le.preferredHeight = 26f;
            }
            return UiKit.Label(go, label, 14, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft);
        }

        // ---------- Menu des améliorations ----------

        void BuildUpgradePanel()
        {
            // Called from Update only once ScanGame exposes Ups; the number of rows and the panel
            // height follow that array's length.
            var ups = _scan.Ups;
            float rowsH = ups.Length * 62f;
            var panel = UiKit.Panel(_safe, "Upgrades", UiKit.Bg, 18);
            var pr = panel.rectTransform;
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
            // Height is a 118-unit header, 62 per row and a 54-unit footer. With 11 upgrades: 118
            // + 682 + 54 = 854.
            pr.sizeDelta = new Vector2(820f, 118f + rowsH + 54f);
            panel.GetComponent<Image>().raycastTarget = true; // capte le clic et les molettes
            _upPanel = panel.rectTransform.gameObject;


            var title = UiKit.Label(pr, "AMÉLIORATIONS", 28, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleLeft);
            var tr = (RectTransform)title.transform;
            tr.anchorMin = new Vector2(0, 1); tr.anchorMax = new Vector2(0, 1); tr.pivot = new Vector2(0, 1);
            tr.anchoredPosition = new Vector2(24, -18); tr.sizeDelta = new Vector2(400f, 34f);

            _upScore = UiKit.Label(pr, "0 pts", 24, UiKit.Gold, FontStyle.Bold, TextAnchor.MiddleRight);
            var sr = (RectTransform)_upScore.transform;
            sr.anchorMin = new Vector2(1, 1); sr.anchorMax = new Vector2(1, 1); sr.pivot = new Vector2(1, 1);
            sr.anchoredPosition = new Vector2(-24, -20); sr.sizeDelta = new Vector2(300f, 32f);

            _upSub = UiKit.Label(pr, "", 15, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft);
            var ur = (RectTransform)_upSub.transform;
            ur.anchorMin = new Vector2(0, 1); ur.anchorMax = new Vector2(1, 1); ur.pivot = new Vector2(0, 1);
            ur.offsetMin = new Vector2(25, -84); ur.offsetMax = new Vector2(-24, -58);

            _rows = new RowUI[ups.Length];
            // Icons are matched to upgrades by index; any upgrade past the end of this list falls
            // back to the first icon.
            string[] icons =
            {
                "hud/up_beams", "hud/up_rate", "hud/up_range", "hud/up_speed",
                "hud/up_storage", "hud/up_link", "hud/up_upload", "hud/up_battery",
                "hud/up_rate", "hud/up_beams", "hud/up_battery",
            };
            for (int i = 0; i < ups.Length; i++)
            {
                // Copies the loop variable: a C# for loop shares one i across iterations, so
                // lambdas capturing i directly would all see its final value.
                int idx = i;
                var row = _rows[i] = new RowUI();

                var rowGo = UiKit.NewRect("Row " + ups[i].name, pr);
                rowGo.anchorMin = new Vector2(0, 1); rowGo.anchorMax = new Vector2(1, 1);
                rowGo.pivot = new Vector2(0.5f, 1f);
                // Row i spans from −96 − 62·i down to −96 − 62·(i+1) + 6, so it is 56 tall with a
                // 6-unit gap. Row 0 runs from −96 to −152 and row 1 starts at −158.
                rowGo.offsetMin = new Vector2(16, -96 - (i + 1) * 62f + 6f);
                rowGo.offsetMax = new Vector2(-16, -96 - i * 62f);

                row.bg = rowGo.gameObject.AddComponent<Image>();
                row.bg.sprite = UiKit.Rounded(10);
                row.bg.type = Image.Type.Sliced;
                row.bg.color = UiKit.RowBg;

                var btn = rowGo.gameObject.AddComponent<Button>();
                btn.targetGraphic = row.bg;
                btn.transition = Selectable.Transition.None;
                // A click first selects the row, then asks ScanGame to buy that upgrade, so the
                // selection follows the mouse before the purchase.
                btn.onClick.AddListener(() => { _scan.Sel = idx; _scan.Buy(idx); });

                var trig = rowGo.gameObject.AddComponent<EventTrigger>();
                var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                // Hovering selects the row, and the move sound plays only when the selection
                // actually changes, so hovering the current row stays silent.
                entry.callback.AddListener(_ => { if (_scan.Sel != idx) { _scan.Sel = idx; Sfx.UiMove(); } });
                trig.triggers.Add(entry);

                var ic = UiKit.Icon(rowGo, i < icons.Length ? icons[i] : icons[0], 30f);
                var icr = (RectTransform)ic.transform;
                icr.anchorMin = icr.anchorMax = new Vector2(0, 0.5f);
                icr.pivot = new Vector2(0, 0.5f);
                icr.anchoredPosition = new Vector2(13, 0);

                row.name = UiKit.Label(rowGo, ups[i].name, 17, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleLeft);
                var nr = (RectTransform)row.name.transform;
                nr.anchorMin = new Vector2(0, 1); nr.anchorMax = new Vector2(0, 1); nr.pivot = new Vector2(0, 1);
                nr.anchoredPosition = new Vector2(56, -7); nr.sizeDelta = new Vector2(320f, 22f);

                // Pastilles de niveau, à la manière du slider .lvls du site.
                row.pips = new Image[ups[i].max];
                // One pip per possible level (ups[i].max), laid out 15 units apart from x 57;
                // UpgradeMenu lights the first lvl pips.
                for (int p = 0; p < row.pips.Length; p++)
                {
                    var pip = UiKit.Panel(rowGo, "pip", new Color(1f, 1f, 1f, 0.12f), 3);
                    var pr2 = pip.rectTransform;
                    pr2.anchorMin = pr2.anchorMax = new Vector2(0, 0);
                    pr2.pivot = new Vector2(0, 0);
                    pr2.anchoredPosition = new Vector2(57 + p * 15, 9);
                    pr2.sizeDelta = new Vector2(10, 6);
                    row.pips[p] = pip;
                }

                row.effect = UiKit.Label(rowGo, "", 15, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleRight);
                var er = (RectTransform)row.effect.transform;
                er.anchorMin = new Vector2(1, 0); er.anchorMax = new Vector2(1, 1); er.pivot = new Vector2(1, 0.5f);
                // Effect text sits in a band from 450 to 150 units left of the row's right edge,
                // leaving room for the 126-wide cost pill.
                er.offsetMin = new Vector2(-450, 0); er.offsetMax = new Vector2(-150, 0);

                row.costBg = UiKit.Panel(rowGo, "Cost", new Color(1f, 1f, 1f, 0.05f), 13);
                var cr = row.costBg.rectTransform;
                cr.anchorMin = cr.anchorMax = new Vector2(1f, 0.5f);
                cr.pivot = new Vector2(1f, 0.5f);
                cr.anchoredPosition = new Vector2(-12, 0);
                cr.sizeDelta = new Vector2(126f, 32f);
                row.cost = UiKit.Label(cr, "", 15, UiKit.TextDim, FontStyle.Bold, TextAnchor.MiddleCenter);
                UiKit.Fill((RectTransform)row.cost.transform);
            }

            // Deux bandeaux d'aide, selon le support actif — voir BuildHints.
            _upHintsKb = BuildUpHints(pr, false);
            // Both help bars are built; UpgradeMenu keeps only the one for the active input device
            // visible.
            _upHintsPad = BuildUpHints(pr, true);

            // Masqué jusqu'à l'ouverture du menu — voir UpgradeMenu.
            _upPanel.SetActive(false);
        }

        /// <summary>
        /// Centred at the panel's bottom, 12 units up, inside the 54-unit footer reserved by the
        /// panel height.
        /// </summary>
        GameObject BuildUpHints(RectTransform panel, bool pad)
        {
            var go = UiKit.NewRect(pad ? "UpHintsPad" : "UpHintsKb", panel);
            go.anchorMin = go.anchorMax = new Vector2(0.5f, 0f);
            go.pivot = new Vector2(0.5f, 0f);
            go.anchoredPosition = new Vector2(0, 12);
            var lg = go.gameObject.AddComponent<HorizontalLayoutGroup>();
            lg.spacing = 8f;
            lg.childControlWidth = true;
            lg.childControlHeight = true;
            lg.childForceExpandWidth = false;
            lg.childForceExpandHeight = false;
            var fit = go.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            if (pad)
            {
                PadChip(go, "ps5/D-Pad", "Choisir");
                PadChip(go, "ps5/Cross", "Acheter");
                PadChip(go, "ps5/Circle", "Fermer");
            }
            else
            {
                KeyIconChip(go, "Choisir", "T_Up_Key_Dark", "T_Down_Key_Dark");
                KeyIconChip(go, "Acheter", "T_Enter_Key_Dark");
                KeyIconChip(go, "Fermer", "T_Tab_Key_Dark");
            }
            return go.gameObject;
        }

        // ---------- Boucle ----------

        void Update()
        {
            // Le menu pause est affiché DESSUS — on le laisse prendre la scène, sinon
            // le score, la carte des anomalies et le viseur continueraient de flotter derrière.
            bool paused = PauseMenu.IsPaused;
            // Only writes enabled when it differs from !paused; while paused the method returns
            // before any other HUD work.
            if (_canvas != null && _canvas.enabled == paused)
                _canvas.enabled = !paused;
            if (paused) return;

            if (_scan == null)
            {
                // Scene lookup repeated every frame until a ScanGame exists; after that the cached
                // reference is reused.
                _scan = Object.FindAnyObjectByType<ScanGame>();
                if (_scan != null && _scan.Ups != null && _upPanel == null) BuildUpgradePanel();
            }
            // Covers the case where ScanGame was found on an earlier frame but Ups was still null
            // then; once _upPanel exists, neither line builds again.
            if (_scan != null && _upPanel == null && _scan.Ups != null) BuildUpgradePanel();

            // The active input scheme is refreshed before either hint bar is chosen, so both bars
            // and the upgrade-menu hints agree within one frame.
            InputShim.UpdateActiveScheme();
            bool pad = InputShim.UsingGamepad;
            if (_helpPad.activeSelf != pad) _helpPad.SetActive(pad);
            if (_helpKb.activeSelf == pad) _helpKb.SetActive(!pad);

            // Rien tant que le scan n'a pas commencé, puis ces compteurs remplacent le décor d'accueil.
            bool scanning = _scan != null && _scan.reveal != null;
            if (_scoreBlock.activeSelf != scanning) _scoreBlock.SetActive(scanning);
            if (_dataCard.activeSelf != scanning) _dataCard.SetActive(scanning);
            if (_battCard.activeSelf != scanning) _battCard.SetActive(scanning);
            if (_healthCard.activeSelf != scanning) _healthCard.SetActive(scanning);
            if (_modePill.activeSelf != scanning) _modePill.SetActive(scanning);
            bool combat = scanning && ScanGame.Mode == ScanGame.DroneMode.Combat;
            if (_crosshair.activeSelf != combat) _crosshair.SetActive(combat);
            if (!scanning) return;

            string modeText = combat ? "MODE COMBAT" : "MODE SCAN";
            // Comparing the label text is how a mode change is detected, so colours and fire-hint
            // labels are rewritten only on the frame the mode flips.
            if (_modeText.text != modeText)
            {
                _modeText.text = modeText;
                var modeColor = combat ? new Color(1f, 0.42f, 0.36f) : new Color(0.4f, 0.85f, 1f);
                _modeText.color = modeColor;
                _modeDot.color = modeColor;
                // Le bandeau dit à quoi sert la touche de tir ou R2 — il doit suivre le mode actif.
                string action = combat ? "Tir laser" : "Scanner";
                if (_fireHintKb != null) _fireHintKb.text = action;
                if (_fireHintPad != null) _fireHintPad.text = action;
            }

            // Les barres bougent chaque frame — les textes, plus bas, attendent 0.1 s.
            float dataFrac = _scan.StorageCapacity > 0
                ? Mathf.Clamp01(_scan.Data / (float)_scan.StorageCapacity) : 0f;
            _dataFill.anchorMax = new Vector2(Mathf.Max(dataFrac, 0.001f), 1f);
            // Le compteur vire à l'orange en se remplissant, puis au rouge une fois plein.
            _dataFillImg.color = dataFrac >= 1f ? UiKit.Bad
                : Color.Lerp(UiKit.Good, UiKit.Warn, dataFrac);

            float battFrac = _scan.Battery01;
            _battFill.anchorMax = new Vector2(Mathf.Max(battFrac, 0.001f), 1f);
            // Two-part gradient: Bad→Warn over 0–40 % and Warn→Good over 40–100 %. At 0.2 it is
            // halfway from Bad to Warn; at 0.7 it is halfway from Warn to Good.
            var battColor = battFrac < 0.4f ? Color.Lerp(UiKit.Bad, UiKit.Warn, battFrac / 0.4f)
                                            : Color.Lerp(UiKit.Warn, UiKit.Good, (battFrac - 0.4f) / 0.6f);
            // At or below 15 % the alpha swings between 0.45 and 1.0; |sin(5t)| repeats about
            // every 0.63 s.
            if (battFrac <= 0.15f) // clignote quand il devient rouge
                battColor.a = 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.time * 5f));
            _battFillImg.color = battColor;

            float health = _scan.Health01;
            _healthFill.anchorMax = new Vector2(Mathf.Max(health, 0.001f), 1f);
            // Voyant plus rapide que la batterie : on veut le signal avant que le capteur flanche.
            var healthColor = health < 0.4f ? Color.Lerp(UiKit.Bad, UiKit.Warn, health / 0.4f)
                                            : Color.Lerp(UiKit.Warn, UiKit.Good, (health - 0.4f) / 0.6f);
            // Health blinks from 20 % and at 6 rad/s, a threshold and rate above the battery's 15
            // % and 5 rad/s.
            if (health <= 0.2f)
                healthColor.a = 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.time * 6f));
            _healthFillImg.color = healthColor;

            // Voile rouge quand un tir vient de toucher — c'est le seul vrai signal de dégâts,
            // la barre d'intégrité descend trop lentement pour qu'on remarque à elle seule.
            // Sous 30 % d'intégrité, un voile pulsé reste affiché en permanence.
            float flashAge = Time.time - _scan.LastHitAt;
            // A hit gives 0.4 alpha that fades linearly over 0.45 s. 0.1 s after a hit: (1 −
            // 0.1/0.45) · 0.4 ≈ 0.31.
            float flash = Mathf.Clamp01(1f - flashAge / 0.45f) * 0.4f;
            // Below 30 % health a pulsing veil scales up as health falls. At 0.15 health the
            // factor is 0.5, so the alpha swings about 0.02–0.08; the larger of flash and critical
            // wins.
            float critical = health < 0.3f ? (0.10f + 0.06f * Mathf.Sin(Time.time * 6f)) * (1f - health / 0.3f) : 0f;
            _dmgFlash.color = new Color(1f, 0.12f, 0.1f, Mathf.Max(flash, critical));

            // Widget updates that read _scan; they come after the scanning check, so _scan is
            // non-null here.
            Toast();
            UpdateCompass();
            UpdateEnemyPlates();
            UpdateBossBanner();
            UpdateLockMarker();

            // Le score et un compteur redessinent une chaîne entière — pas besoin de 60 fois par seconde.
            if (Time.unscaledTime >= _nextSlow)
            {
                // Uses unscaled time, so the 0.1 s cadence holds whatever Time.timeScale is.
                _nextSlow = Time.unscaledTime + 0.1f;

                // "n0" prints the truncated score with the current culture's group separators and
                // no decimals.
                _scoreText.text = ((long)_scan.Score).ToString("n0");
                var anom = AnomalyManager.Instance;
                // The anomaly count is appended only when an AnomalyManager exists and reports a
                // non-zero total.
                _percentText.text = anom != null && anom.Total > 0
                    ? $"SCANNÉ {_scan.reveal.PercentScanned:0.0} %  ·  ANOMALIES {anom.ResolvedCount}/{anom.Total}"
                    : $"SCANNÉ {_scan.reveal.PercentScanned:0.0} %";

                // Stats appear only when the PointCloudRenderer on this object has showStats set;
                // otherwise the line is hidden.
                bool stats = _pcr != null && _pcr.showStats;
                if (_statsText.gameObject.activeSelf != stats) _statsText.gameObject.SetActive(stats);
                if (stats) _statsText.text = _pcr.HudText;

                // Données / capacité — la capacité grandit avec la mémoire améliorée.
                _dataValue.text = ScanGame.FmtBytes(_scan.Data) + " / " + ScanGame.FmtBytes(_scan.StorageCapacity);

                float b01 = _scan.Battery01 * 100f;
                // While linked and below 99.5 %, a "+" is appended to the reading; once linked,
                // the text turns Good whatever the level, else red at 15 % or less.
                _battValue.text = _scan.Linked && b01 < 99.5f ? $"{b01:0} % +" : $"{b01:0} %";
                _battValue.color = _scan.Linked ? UiKit.Good : (b01 <= 15f ? UiKit.Bad : UiKit.TextMain);

                float h = _scan.Health01 * 100f;
                _healthValue.text = $"{h:0} %";
                // Red at 20 % or less, warning colour up to 50 %, normal text above.
                _healthValue.color = h <= 20f ? UiKit.Bad : (h <= 50f ? UiKit.Warn : UiKit.TextMain);

                // Distance à la base, affichée sous la flèche de la boussole.
                if (_scan.baseStation != null)
                {
                    // Horizontal distance: the y difference is zeroed before taking the length.
                    Vector3 dxy = (_scan.transform.position - _scan.baseStation.position);
                    dxy.y = 0f;
                    float dist = dxy.magnitude;
                    // From 9950 m up the distance is shown in km with at most one decimal, so
                    // 12345 m reads "12.3 km"; below that it reads in whole metres.
                    _compassDist.text = dist >= 9950f
                        ? $"BASE · {dist / 1000f:0.#} km"
                        : $"BASE · {dist:0} m";
                }
                if (_scan.baseStation == null)
                {
                    _baseChipText.text = "BASE ?";
                    _baseChipText.color = UiKit.TextDim;
                    _baseChipBg.color = new Color(1f, 1f, 1f, 0.05f);
                }
                else if (_scan.Linked)
                {
                    _baseChipText.text = "LIAISON";
                    _baseChipText.color = UiKit.Good;
                    _baseChipBg.color = new Color(0.38f, 0.92f, 0.55f, 0.13f);
                }
                else
                {
                    _baseChipText.text = "BASE";
                    _baseChipText.color = UiKit.Warn;
                    _baseChipBg.color = new Color(1f, 0.72f, 0.25f, 0.1f);
                }
            }

            // Reached only while scanning and not paused, so the upgrade panel can't open before
            // the scan starts.
            UpgradeMenu(pad);
        }

        void OnDestroy()
        {
            // Texture créée à l'exécution par MakeArrowTex : à détruire avec le HUD.
            if (_compassTex != null) { Destroy(_compassTex); _compassTex = null; }
        }

        /// <summary>
        /// Shows ScanGame's current message while Time.time is before MsgUntil, fading in over 0.15
        /// s and out over the last 0.3 s.
        /// </summary>
        void Toast()
        {
            bool on = Time.time < _scan.MsgUntil;
            string msg = on ? _scan.Msg : null;

            if (!string.IsNullOrEmpty(msg))
            {
                // A new message is detected by text only: the same string sent again while still
                // shown keeps its original fade-in time.
                if (msg != _toastMsg)        // nouveau message — on l'affiche
                {
                    _toastMsg = msg;
                    _toastText.text = msg;
                    _toastText.color = _scan.MsgColor;
                    _toastShownAt = Time.time;
                }
                float inAt = Mathf.Clamp01((Time.time - _toastShownAt) / 0.15f);
                float outAt = Mathf.Clamp01((_scan.MsgUntil - Time.time) / 0.3f);
                // Taking the smaller of the two ramps handles both fades. At 0.05 s after showing,
                // inAt = 0.33; with 0.1 s left, outAt = 0.33.
                _toast.alpha = Mathf.Min(inAt, outAt);
            }
            else { _toast.alpha = 0; _toastMsg = null; }
        }

        // Ouvre/ferme le panneau selon ScanGame et rafraîchit chaque ligne.
        void UpgradeMenu(bool pad)
        {
            // The panel may not exist yet if ScanGame's Ups was still null.
            if (_upPanel == null) return;
            bool open = ScanGame.UpgradesOpen;
            if (_upPanel.activeSelf != open) _upPanel.SetActive(open);
            // Rows are rebuilt from live values only while the panel is open.
            if (!open) return;

            if (_upHintsPad.activeSelf != pad) _upHintsPad.SetActive(pad);
            if (_upHintsKb.activeSelf == pad) _upHintsKb.SetActive(!pad);

            _upScore.text = $"{(long)_scan.Score:n0} pts";
            _upSub.text = "Données " + ScanGame.FmtBytes(_scan.Data) + " / " + ScanGame.FmtBytes(_scan.StorageCapacity)
                        + "     ·     Base " + (_scan.Linked ? "connectée" : "hors de portée");

            var ups = _scan.Ups;
            // Bounded by both arrays so a mismatch in lengths cannot index out of range.
            for (int i = 0; i < _rows.Length && i < ups.Length; i++)
            {
                var up = ups[i];
                var row = _rows[i];
                bool sel = _scan.Sel == i;
                row.bg.color = sel ? new Color(0.32f, 0.62f, 1f, 0.2f) : UiKit.RowBg;

                for (int p = 0; p < row.pips.Length; p++)
                    row.pips[p].color = p < up.lvl ? UiKit.Accent : new Color(1f, 1f, 1f, 0.12f);

                // Below max, shows the effect at the current level, an arrow, and the effect at
                // the next; at max, only the current effect.
                row.effect.text = up.lvl < up.max
                    ? up.effect(up.lvl) + "  ->  " + up.effect(up.lvl + 1)
                    : up.effect(up.lvl);

                if (up.lvl >= up.max)
                {
                    row.cost.text = "MAX";
                    row.cost.color = UiKit.Gold;
                    row.costBg.color = new Color(1f, 0.8f, 0.3f, 0.1f);
                }
                else
                {
                    // Affordability is a plain score comparison, and only tints the cost pill
                    // green; buying itself is left to ScanGame.Buy.
                    bool afford = _scan.Score >= up.cost;
                    row.cost.text = $"{up.cost:n0} pts";
                    row.cost.color = afford ? UiKit.Good : UiKit.TextDim;
                    row.costBg.color = afford ? new Color(0.38f, 0.92f, 0.55f, 0.13f) : new Color(1f, 1f, 1f, 0.05f);
                }
            }
        }

        // ---------- Boussole de base ----------

        void BuildCompass()
        {
            // Zero-size root centred on the safe area; UpdateCompass moves it, and the arrow and
            // distance label follow as children.
            _compass = UiKit.NewRect("BaseCompass", _safe);
            _compass.anchorMin = _compass.anchorMax = new Vector2(0.5f, 0.5f);
            _compass.sizeDelta = Vector2.zero;
            _compassCg = _compass.gameObject.AddComponent<CanvasGroup>();
            _compassCg.alpha = 0f;
            // Starts invisible and never blocks raycasts, so the compass can't intercept clicks.
            _compassCg.blocksRaycasts = false;

            _compassTex = MinimapHUD.MakeArrowTex();

            // Ombre + remplissage, pour rester lisible sur tous les fonds.
            _compassArrow = UiKit.NewRect("Arrow", _compass);
            _compassArrow.anchorMin = _compassArrow.anchorMax = new Vector2(0.5f, 0.5f);
            _compassArrow.sizeDelta = new Vector2(26, 26);
            // The dark copy is drawn first and offset (1.5, −2.5) as a drop shadow; the cyan copy
            // is then drawn on top.
            CompassArrowImg(new Color(0, 0, 0, 0.55f), new Vector2(1.5f, -2.5f));
            CompassArrowImg(new Color(0.35f, 0.85f, 1f), Vector2.zero);

            _compassDist = UiKit.Label(_compass, "", 14, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleCenter);
            var dr = (RectTransform)_compassDist.transform;
            dr.anchorMin = dr.anchorMax = new Vector2(0.5f, 0.5f);
            dr.anchoredPosition = new Vector2(0, -26);
            dr.sizeDelta = new Vector2(140f, 18f);
            // Per-label material instance, so the outline does not change other labels using the
            // same font.
            var mat = _compassDist.fontMaterial;
            mat.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0, 0, 0, 0.8f));
            mat.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.2f);
        }

        /// <summary>
        /// Adds a full-size RawImage of the arrow texture inside the arrow rect, shifted by offset
        /// on both corners, which moves it without resizing.
        /// </summary>
        void CompassArrowImg(Color c, Vector2 offset)
        {
            var go = UiKit.NewRect("Img", _compassArrow);
            go.anchorMin = Vector2.zero;
            go.anchorMax = Vector2.one;
            go.offsetMin = offset;
            go.offsetMax = offset;
            var raw = go.gameObject.AddComponent<RawImage>();
            raw.texture = _compassTex;
            raw.color = c;
            raw.raycastTarget = false;
        }

        /// <summary>
        /// Points toward the base. When the spot 30 units above the base is on screen, the arrow
        /// hovers above it; otherwise it is pinned to a margin-inset edge of the safe area, turned
        /// toward the base.
        /// </summary>
        void UpdateCompass()
        {
            bool show = _scan.baseStation != null && !_scan.Linked;
            // Fades at 6 alpha per second in unscaled time, so a full fade takes about 0.17 s.
            _compassCg.alpha = Mathf.MoveTowards(_compassCg.alpha, show ? 1f : 0f,
                                                 Time.unscaledDeltaTime * 6f);
            // Nothing to place while hidden or still fully faded out.
            if (!show || _compassCg.alpha <= 0f) return;

            if (_cam == null || !_cam.isActiveAndEnabled)
            {
                _cam = Camera.main;
                if (_cam == null) return;
            }

            var cr = (RectTransform)_canvas.transform;
            Vector3 vp = _cam.WorldToViewportPoint(_scan.baseStation.position + Vector3.up * 30f);
            Vector2 pos = new Vector2((vp.x - 0.5f) * cr.rect.width, (vp.y - 0.5f) * cr.rect.height);
            // A point behind the camera projects mirrored through the centre, so negating the
            // offset makes it point the right way.
            if (vp.z < 0f) pos = -pos; // derrière la caméra : WorldToViewportPoint inverse tout

            // Half the safe area minus a margin. At 1920×1080 that gives (960 − 76, 540 − 60) =
            // (884, 480).
            Vector2 limit = _safe.rect.size * 0.5f - new Vector2(76, 60);
            if (vp.z < 0f || Mathf.Abs(pos.x) > limit.x || Mathf.Abs(pos.y) > limit.y)
            {
                Vector2 dir = pos.sqrMagnitude < 1f ? Vector2.down : pos.normalized;
                // Scales the direction until it hits the first edge of the limit box. With limit
                // (884, 480) and dir ≈ (0.999, 0.050), the x edge comes first: s ≈ 885, pos ≈
                // (884, 44).
                float s = Mathf.Min(limit.x / Mathf.Max(Mathf.Abs(dir.x), 0.001f),
                                    limit.y / Mathf.Max(Mathf.Abs(dir.y), 0.001f));
                pos = dir * s;
                // Atan2 gives the angle from +x; subtracting 90 measures it from +y instead. For
                // dir (1, 0) the arrow is turned −90°.
                _compassArrow.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
            }
            else
            {
                // On screen, the marker sits 34 units above the projected point, and a fixed 180°
                // turn makes the arrow point down at the base.
                pos.y += 34f; // au-dessus de la base, flèche pointée vers elle
                _compassArrow.localRotation = Quaternion.Euler(0, 0, 180f);
            }
            _compass.anchoredPosition = pos;
        }
    }
}
