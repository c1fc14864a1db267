using UnityEngine;

namespace LidarGame
{
    /// <summary>
    /// Drops the frame rate to 10 whenever the player alt-tabs away from the game window,
    /// and restores the prior frame rate and vsync setting as soon as it gets focus back.
    /// Auto-installed for every scene via RuntimeInitializeOnLoadMethod.
    /// </summary>
    public class FocusFpsLimiter : MonoBehaviour
    {
        const int BackgroundFps = 10;

        int  _savedVSync;
        int  _savedTarget;
        bool _limited;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            // Keep running while unfocused on non-mobile platforms so the
            // backgrounded FPS cap below takes effect. Mobile platforms keep
            // their own backgrounding policy.
            if (!Application.isMobilePlatform)
                Application.runInBackground = true;

            // Persists across scene loads, so only one limiter exists, created before the first
            // scene.
            var go = new GameObject("FocusFpsLimiter");
            DontDestroyOnLoad(go);
            go.AddComponent<FocusFpsLimiter>();
        }

        void OnEnable()  { Application.focusChanged += OnFocusChanged; }
        /// <summary>
        /// Restoring on disable means the saved settings are not lost if the component is disabled
        /// or destroyed while unfocused.
        /// </summary>
        void OnDisable() { Application.focusChanged -= OnFocusChanged; Restore(); }

        void OnFocusChanged(bool focused)
        {
            if (focused) Restore();
            else         Limit();
        }

        void Limit()
        {
            // Guards against a second Limit call saving the limited values, which would make the
            // cap permanent.
            if (_limited) return;
            _savedVSync  = QualitySettings.vSyncCount;
            _savedTarget = Application.targetFrameRate;
            // Unity ignores targetFrameRate while vSyncCount is nonzero.
            QualitySettings.vSyncCount  = 0;      // vsync would pin us to the refresh rate
            Application.targetFrameRate = BackgroundFps;
            _limited = true;
        }

        void Restore()
        {
            if (!_limited) return;
            QualitySettings.vSyncCount  = _savedVSync;
            Application.targetFrameRate = _savedTarget;
            _limited = false;
        }
    }
}
