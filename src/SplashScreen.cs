/*
 * Show sets the static flag, creates the host object and calls Build before starting Run, since
 * Run reads every field that Build fills. All timing uses unscaled time, so the animation proceeds
 * even with Time.timeScale at 0. The callback fires before the object's Destroy takes effect.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// One-shot fullscreen logo splash: LIDAFLOW mark, dark backdrop, animated
// fade-in → hold → fade-out, then it tears itself down and calls back. Any
// key (outside the start delay) skips the hold. Built entirely in code.
namespace LidarGame
{
    public class SplashScreen : MonoBehaviour
    {
        /// <summary>
        /// Set by Show and never reset here; Show itself does not check it, so callers must read
        /// AlreadyShown to avoid a second splash.
        /// </summary>
        static bool _shown;

        // Timings (seconds). Logo fades in over Intro, stays up to Hold, fades
        // over Exit. Grace ignores presses right at the start so a held-over
        // key can't instantly dismiss the splash.
        const float Intro = 0.75f, Hold = 2.6f, Exit = 0.45f, Grace = 0.35f;

        public static bool AlreadyShown => _shown;

        public static void Show(System.Action onDone)
        {
            _shown = true;
            var go = new GameObject("SplashScreen");
            var s = go.AddComponent<SplashScreen>();
            s.Build();
            s.StartCoroutine(s.Run(onDone));
        }

        CanvasGroup _cg;
        Image _dark;
        RectTransform _logoGroup;
        Graphic[] _logoGraphics;
        TMP_Text _hint;

        void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // An overlay canvas with sorting order 150 draws above overlay canvases with a lower
            // order.
            canvas.sortingOrder = 150;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A 1920x1080 reference with match 0.5 blends width and height scaling, so the fixed
            // pixel sizes below are in reference units.
            scaler.matchWidthOrHeight = 0.5f;
            scaler.dynamicPixelsPerUnit = 4f;
            _cg = gameObject.AddComponent<CanvasGroup>();
            _cg.alpha = 1f;
            // Blocking raycasts makes the splash swallow pointer input aimed at UI beneath it
            // during the intro and the hold.
            _cg.blocksRaycasts = true;

            // The three-component Color gives alpha 1, so the backdrop starts opaque; Run then
            // fades it to 0.18.
            _dark = UiKit.Panel(transform, "Dark", new Color(0.01f, 0.015f, 0.025f), 2);
            UiKit.Fill(_dark.rectTransform);

            // Logo group: wordmark + accent line + tagline, scaled down from 108% on entry.
            _logoGroup = UiKit.NewRect("Logo", transform);
            _logoGroup.anchorMin = _logoGroup.anchorMax = new Vector2(0.5f, 0.5f);
            _logoGroup.pivot = new Vector2(0.5f, 0.5f);
            _logoGroup.anchoredPosition = new Vector2(0, 40);
            _logoGroup.sizeDelta = new Vector2(1200, 260);

            var word = UiKit.Label(_logoGroup, "LIDAFLOW", 104, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleCenter).rectTransform;
            word.anchorMin = word.anchorMax = new Vector2(0.5f, 0.5f);
            word.pivot = new Vector2(0.5f, 0.5f);
            word.anchoredPosition = new Vector2(0, 20);
            word.sizeDelta = new Vector2(1200, 130);

            var line = UiKit.Panel(_logoGroup, "Line", UiKit.Accent, 2);
            line.rectTransform.anchorMin = line.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            line.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            line.rectTransform.anchoredPosition = new Vector2(0, -44);
            line.rectTransform.sizeDelta = new Vector2(300, 4);

            var tag = UiKit.Label(_logoGroup, "Relevé LiDAR HD", 22, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleCenter).rectTransform;
            tag.anchorMin = tag.anchorMax = new Vector2(0.5f, 0.5f);
            tag.pivot = new Vector2(0.5f, 0.5f);
            tag.anchoredPosition = new Vector2(0, -74);
            tag.sizeDelta = new Vector2(800, 30);

            // This is captured after the wordmark, line and tagline exist, so ApplyLogoAlpha fades
            // all of them; the hint, parented to the root, is left out and faded separately.
            _logoGraphics = _logoGroup.GetComponentsInChildren<Graphic>();

            _hint = UiKit.Label(transform, "Appuyez sur une touche pour continuer", 16,
                new Color(0.55f, 0.62f, 0.72f), FontStyle.Normal, TextAnchor.LowerCenter);
            var hintR = _hint.rectTransform;
            hintR.anchorMin = hintR.anchorMax = new Vector2(0.5f, 0);
            hintR.pivot = new Vector2(0.5f, 0);
            hintR.anchoredPosition = new Vector2(0, 70);
            hintR.sizeDelta = new Vector2(800, 24);
            // The hint starts invisible and only appears once the hold pulse begins.
            SetAlpha(_hint, 0f);
        }

        IEnumerator Run(System.Action onDone)
        {
            ApplyLogoAlpha(0f);
            // Fade-in + scale via an ease-out curve.
            float t = 0f;
            while (t < Intro)
            {
                t += Time.unscaledDeltaTime;
                float u = Mathf.Clamp01(t / Intro);
                // At u = 0.5, e = 1 - 0.5³ = 0.875, so most of the fade and shrink happens early.
                float e = 1f - Mathf.Pow(1f - u, 3f); // ease-out cubic
                _dark.color = new Color(0.01f, 0.015f, 0.025f, Mathf.Lerp(1f, 0.18f, e));
                ApplyLogoAlpha(e);
                _logoGroup.localScale = Vector3.one * Mathf.Lerp(1.08f, 1f, e);
                yield return null;
            }
            _dark.color = new Color(0.01f, 0.015f, 0.025f, 0.18f);
            ApplyLogoAlpha(1f);
            _logoGroup.localScale = Vector3.one;

            // Pulse the hint, then hold until a key or the timer.
            float held = 0f;
            while (held < Hold)
            {
                held += Time.unscaledDeltaTime;
                // The hint stays hidden for the first 0.6 s of the hold, then pulses between 0.35
                // and 0.7 alpha; |sin(2.2t)| repeats about every 1.43 s.
                if (held > 0.6f)
                    SetAlpha(_hint, 0.35f + 0.35f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 2.2f)));
                // Presses during the intro and the first 0.35 s of the hold are ignored.
                if (held > Grace && InputShim.AnyPressThisFrame) break;
                yield return null;
            }

            // Input passes through to the UI below while the splash fades out.
            _cg.blocksRaycasts = false;
            // Fade the whole stack out.
            float f = 0f;
            while (f < Exit)
            {
                f += Time.unscaledDeltaTime;
                // Alpha falls linearly; halfway through Exit, at 0.225 s, it is 0.5.
                _cg.alpha = 1f - f / Exit;
                yield return null;
            }

            // The callback runs before Destroy, which Unity defers to the end of the frame, so the
            // splash object still exists while onDone runs.
            onDone?.Invoke();
            Destroy(gameObject);
        }

        void ApplyLogoAlpha(float a)
        {
            foreach (var g in _logoGraphics) SetAlpha(g, a);
        }

        static void SetAlpha(Graphic g, float a)
        {
            var c = g.color; c.a = a; g.color = c;
        }
    }
}
