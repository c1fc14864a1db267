/*
 * Shows a full-screen loading overlay that lasts through a scene load and fades out once a point
 * cloud is ready. Show makes at most one persistent instance and Build assembles its canvas and
 * subscribes to sceneLoaded. The first scene load starts FadeWhenReady, which polls for a
 * PointCloudRenderer reporting WorldReady before fading and destroying the object. Update animates
 * the dots, the sliding bar and the terminal line from unscaled time, so the animation keeps
 * running when timeScale is zero.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

namespace LidarGame
{
    /// Ecran de demarrage "terminal LiDAR" : ligne de terminal + barre indeterminee sur fond sombre,
    /// masque en fondu des que le nuage de points est pret apres le chargement de scene.
    public class LoadingScreen : MonoBehaviour
    {
        /// <summary>
        /// Single live overlay: Show does nothing while it is set, and it is cleared at the end of
        /// the fade or on destroy so a later Show can build a new one.
        /// </summary>
        private static LoadingScreen _instance;
        private static readonly string[] BootLines = {
            "initialisation du moteur de rendu",
            "lecture du catalogue de tuiles LiDAR",
            "restauration de la progression",
            "amorçage du flux de points",
            "calibrage du scanner",
        };

        private CanvasGroup _cg;
        private TMP_Text _title, _term;
        private RectTransform _fill;
        private float _t0;

        public static void Show()
        {
            if (_instance != null) return;
            var go = new GameObject("LoadingScreen");
            // Keeps the overlay alive across the scene load it is meant to cover.
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<LoadingScreen>();
            _instance.Build();
        }

        private void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 200 draws this overlay above screen-space canvases with a lower
            // order.
            canvas.sortingOrder = 200;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            scaler.dynamicPixelsPerUnit = 4f;

            _cg = gameObject.AddComponent<CanvasGroup>();
            _cg.alpha = 1f;
            _cg.blocksRaycasts = true;

            // Fond opaque + lueur de scan discrete
            UiKit.Fill(UiKit.Panel(transform, "Bg", new Color(0.015f, 0.022f, 0.035f, 1f), 2).rectTransform);
            var glow = UiKit.Panel(transform, "Vign", new Color(0.32f, 0.68f, 1f, 0.03f), 2).rectTransform;
            glow.anchorMin = glow.anchorMax = new Vector2(0.5f, 0.5f);
            glow.sizeDelta = new Vector2(1400, 6);
            glow.anchoredPosition = new Vector2(0, 40);

            _title = UiKit.Label(transform, "CHARGEMENT DU NUAGE", 46, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleCenter);
            var tr = (RectTransform)_title.transform;
            tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
            tr.pivot = new Vector2(0.5f, 0.5f);
            tr.anchoredPosition = new Vector2(0, 70);
            tr.sizeDelta = new Vector2(1200, 60);

            // Barre de progression indeterminee
            var bar = UiKit.Panel(transform, "BarBg", new Color(1f, 1f, 1f, 0.07f), 4);
            var br = bar.rectTransform;
            br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
            br.pivot = new Vector2(0.5f, 0.5f);
            br.sizeDelta = new Vector2(560, 6);
            br.anchoredPosition = new Vector2(0, 6);
            var fill = UiKit.Panel(bar.transform, "Fill", UiKit.Accent, 4);
            _fill = fill.rectTransform;
            _fill.anchorMin = new Vector2(0, 0);
            // The fill spans 0.28 of the bar; Update moves both anchors together to keep that
            // width.
            _fill.anchorMax = new Vector2(0.28f, 1);
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;

            // Ligne terminal
            _term = UiKit.Label(transform, "", 16, new Color(0.55f, 0.95f, 0.65f), FontStyle.Normal, TextAnchor.MiddleCenter);
            _term.font = UiKit.MonoFontAsset;
            var trm = (RectTransform)_term.transform;
            trm.anchorMin = trm.anchorMax = new Vector2(0.5f, 0.5f);
            trm.pivot = new Vector2(0.5f, 0.5f);
            trm.anchoredPosition = new Vector2(0, -34);
            trm.sizeDelta = new Vector2(1200, 26);

            var credit = UiKit.Label(transform, "LIDAFLOW  ·  relevé LiDAR HD © IGN", 14, new Color(0.4f, 0.47f, 0.58f), FontStyle.Normal, TextAnchor.LowerCenter);
            var cr = (RectTransform)credit.transform;
            cr.anchorMin = new Vector2(0.5f, 0f); cr.anchorMax = new Vector2(0.5f, 0f);
            cr.pivot = new Vector2(0.5f, 0f);
            cr.anchoredPosition = new Vector2(0, 28);
            cr.sizeDelta = new Vector2(900, 24);

            // Start time for the boot-line index in Update, so the first line shows regardless of
            // how long the game has run.
            _t0 = Time.unscaledTime;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene s, LoadSceneMode mode)
        {
            // Unsubscribing first means only the first loaded scene starts the fade.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            StartCoroutine(FadeWhenReady());
        }

        private IEnumerator FadeWhenReady()
        {
            float shownAt = Time.unscaledTime;
            PointCloudRenderer pcr = null;
            // Attente bornee : on masque des qu'un nuage visible existe
            while (Time.unscaledTime - shownAt < 20f)
            {
                if (pcr == null) pcr = FindAnyObjectByType<PointCloudRenderer>();
                // Hides only once the world is ready and at least 0.8 s has passed, so the screen
                // does not just flash; after 20 s the loop ends and the fade runs even with no
                // cloud found.
                if (pcr != null && pcr.WorldReady && Time.unscaledTime - shownAt > 0.8f) break;
                yield return null;
            }
            // Input reaches the UI underneath while the overlay is still fading.
            _cg.blocksRaycasts = false;
            const float d = 0.45f; float t = 0f;
            // Alpha falls linearly over 0.45 s, e.g. t = 0.225 gives alpha 0.5.
            while (t < d) { t += Time.unscaledDeltaTime; _cg.alpha = 1f - t / d; yield return null; }
            _instance = null;
            Destroy(gameObject);
        }

        private void Update()
        {
            float t = Time.unscaledTime;
            // Cycles 0 to 3 dots, one step per half second.
            int dots = Mathf.FloorToInt(t * 2f) % 4;
            _title.text = "CHARGEMENT DU NUAGE" + new string('.', dots);

            // Barre d'activite en va-et-vient
            float travel = 0.72f;
            // PingPong runs the left edge over 0..0.72; it is normalized, eased with SmoothStep
            // and scaled back, so the right edge x + 0.28 never passes 1. Example: PingPong 0.36 →
            // 0.5 → SmoothStep 0.5 → x = 0.36.
            float x = Mathf.SmoothStep(0f, 1f, Mathf.PingPong(t * 0.55f, travel) / travel) * travel;
            _fill.anchorMin = new Vector2(x, 0);
            _fill.anchorMax = new Vector2(x + 0.28f, 1);

            // Advances 1.6 lines per second and clamps to the last of the 5 lines, reached after
            // 2.5 s.
            int lineIdx = Mathf.Min(Mathf.FloorToInt((t - _t0) * 1.6f), BootLines.Length - 1);
            // Cursor toggles every half second.
            string cursor = (int)(t * 2f) % 2 == 0 ? " _" : "  ";
            _term.text = "> " + BootLines[lineIdx] + cursor;
        }

        private void OnDestroy()
        {
            // Also covers destruction before any scene has loaded, so the handler never outlives
            // the object.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_instance == this) _instance = null;
        }
    }
}
