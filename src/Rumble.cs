using UnityEngine;
using UnityEngine.InputSystem;

namespace LidarGame
{
    /// <summary>
    /// Vibration de manette — design « bourdon de terreur ».
    /// • Pulse(low, high) remonte les intensités (maximum des valeurs, plafond 1.0), qui redescendent ensuite
    ///   linéairement (par seconde), plus lentement sur la composante « basse » (grave profond qui résonne).
    /// • Désactivable via Enabled (lg_rumble) ; coupée pendant la pause ou hors focus ; driver conservé entre les scènes.
    /// • Diagnostic : F9 dans le jeu → buzz 1 s + type et description du pad en console.
    /// </summary>
    public static class Rumble
    {
        const string Pref = "lg_rumble";
        static bool? _enabled;

        public static bool Enabled
        {
            // The preference is read once and cached; later reads use the cached value, and any
            // stored value other than 1 counts as disabled.
            get { return _enabled ?? (_enabled = PlayerPrefs.GetInt(Pref, 1) == 1).Value; }
            set
            {
                _enabled = value;
                PlayerPrefs.SetInt(Pref, value ? 1 : 0);
                // Clears pending intensities so nothing resumes if rumble is re-enabled mid-decay.
                if (!value) { _low = _high = 0f; Gamepad.current?.ResetHaptics(); }
            }
        }

        static float _low, _high;           // intensités courantes 0..1
        static float _testUntil;            // diagnostic F9
        static RumbleDriver _driver;

        /// <summary>À appeler au démarrage (garantit que le driver tourne même sans pulse).</summary>
        public static void Init() { EnsureDriver(); }

        /// <summary>Hausse d'intensité (maximum) : low = bourdon grave, high = accent pointu.</summary>
        public static void Pulse(float low, float high)
        {
            if (!Enabled || Gamepad.current == null) return;
            EnsureDriver();
            // Taking the maximum means a weak pulse never cuts short a stronger one still
            // decaying; 0.3 then 0.8 gives 0.8.
            _low = Mathf.Clamp01(Mathf.Max(_low, low));
            _high = Mathf.Clamp01(Mathf.Max(_high, high));
        }

        static void EnsureDriver()
        {
            // Only one driver ever exists; it survives scene loads and is hidden from the
            // hierarchy.
            if (_driver != null) return;
            var go = new GameObject("RumbleDriver");
            go.hideFlags = HideFlags.HideInHierarchy;
            Object.DontDestroyOnLoad(go);
            _driver = go.AddComponent<RumbleDriver>();
        }

        class RumbleDriver : MonoBehaviour
        {
            /// <summary>
            /// Starts at -1 so the first frame always sends motor speeds, even when both are zero.
            /// </summary>
            float _sentLow = -1, _sentHigh = -1;
            const float FallLow = 3.5f, FallHigh = 4.5f;   // décroissance par seconde

            void Update()
            {
                var pad = Gamepad.current;
                if (pad == null) return;

                if (Keyboard.current != null && Keyboard.current.f9Key.wasPressedThisFrame)
                {
                    _testUntil = Time.unscaledTime + 1.0f;
                    Debug.Log($"[Rumble] test F9 : {pad.GetType().Name} — {pad.description}");
                }
                // The test forces full power each frame for one second; decay then takes it to
                // zero within a fraction of a second.
                if (Time.unscaledTime < _testUntil) { _low = 1f; _high = 1f; }

                // Unscaled time keeps decay running while the game is paused or slowed.
                float dt = Time.unscaledDeltaTime;
                // From full power, low fades in about 0.29 s and high in about 0.22 s.
                _low = Mathf.MoveTowards(_low, 0f, dt * FallLow);
                _high = Mathf.MoveTowards(_high, 0f, dt * FallHigh);

                bool muted = PauseMenu.IsPaused || !Application.isFocused;
                float l = muted ? 0f : _low, h = muted ? 0f : _high;
                // Speeds are sent only when either changes by more than 0.005, or reaches zero,
                // avoiding a device call every frame without leaving a faint vibration on.
                if (Mathf.Abs(l - _sentLow) > 0.005f || Mathf.Abs(h - _sentHigh) > 0.005f
                    || (l == 0f && _sentLow != 0f) || (h == 0f && _sentHigh != 0f))
                {
                    pad.SetMotorSpeeds(l, h);
                    _sentLow = l; _sentHigh = h;
                }
            }

            void OnDestroy() { Gamepad.current?.ResetHaptics(); }
            void OnApplicationQuit() { Gamepad.current?.ResetHaptics(); }
        }
    }
}
