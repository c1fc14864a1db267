using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.InputSystem.LowLevel;

namespace LidarGame
{
    /// Lecture centralisee clavier / souris / manette / tactile via Keyboard.current, Mouse.current,
    /// Gamepad.current et Touchscreen.current.
    public static class InputShim
    {
        private static bool Held(Key k) { var kb = Keyboard.current; return kb != null && kb[k].isPressed; }

        /// Manette courante, null si aucune n'est connectee.
        private static Gamepad GP => Gamepad.current;

        /// D/A + stick gauche horizontal
        public static float MoveX => (Held(Key.D) ? 1f : 0f) - (Held(Key.A) ? 1f : 0f)
                                   + (GP != null ? GP.leftStick.ReadValue().x : 0f);

        /// W ou Z / S + stick gauche vertical
        public static float MoveY => ((Held(Key.W) || Held(Key.Z) ? 1f : 0f) - (Held(Key.S) ? 1f : 0f))
                                   + (GP != null ? GP.leftStick.ReadValue().y : 0f);

        /// Espace = haut | Ctrl = bas ; manette : bouton d'epaule droit / gauche
        public static float UpDown => ((Held(Key.Space) ? 1f : 0f) - (Held(Key.LeftCtrl) ? 1f : 0f))
                                    + (GP != null ? ((GP.rightShoulder.isPressed ? 1f : 0f)
                                                     - (GP.leftShoulder.isPressed ? 1f : 0f)) : 0f);

        /// Clavier : pitch fleches haut/bas, roll fleches droite/gauche
        public static float Pitch => (Held(Key.UpArrow) ? 1f : 0f) - (Held(Key.DownArrow) ? 1f : 0f);
        public static float Roll => (Held(Key.RightArrow) ? 1f : 0f) - (Held(Key.LeftArrow) ? 1f : 0f);

        /// E/Q + stick droit horizontal
        public static float YawAE => ((Held(Key.E) ? 1f : 0f) - (Held(Key.Q) ? 1f : 0f))
                                    + (GP != null ? GP.rightStick.ReadValue().x : 0f);

        public static bool Boost => Held(Key.LeftShift) || Held(Key.RightShift)
                                    || (GP != null && GP.leftTrigger.ReadValue() > 0.25f);
        /// <summary>
        /// LeftCtrl is also UpDown's down key, so holding it both descends and sets Slow.
        /// </summary>
        public static bool Slow => Held(Key.LeftCtrl);

        public static bool SpaceHeld => Held(Key.Space);

        public static bool GamepadConnected => GP != null;

        private static bool _usingPad = false;
        public static bool UsingGamepad => _usingPad;

        /// Appele chaque frame : UsingGamepad suit le dernier appareil utilise volontairement
        /// (sticks/gachettes/boutons, touches, clic, molette ou mouvement souris notable).
        public static void UpdateActiveScheme()
        {
            var g = GP;
            // With no gamepad connected, the flag is cleared at once so the HUD cannot stay in pad
            // mode after the pad is unplugged.
            if (g == null) { _usingPad = false; return; }   // pad debranche : le seul device est le clavier
            // pad : positionne en entrant, reste tant que le clavier n'est pas touche
            if (g.leftStick.ReadValue().sqrMagnitude > 0.15f || g.rightStick.ReadValue().sqrMagnitude > 0.15f
                || g.leftTrigger.ReadValue() > 0.2f || g.rightTrigger.ReadValue() > 0.2f
                || g.buttonSouth.isPressed || g.buttonEast.isPressed || g.buttonWest.isPressed
                || g.buttonNorth.isPressed || g.startButton.isPressed || g.selectButton.isPressed
                || g.leftShoulder.isPressed || g.rightShoulder.isPressed
                || g.dpad.up.isPressed || g.dpad.down.isPressed || g.dpad.left.isPressed || g.dpad.right.isPressed)
            { _usingPad = true; return; }
            // clavier : n'importe quelle touche rebascule le HUD ; souris : clic / course molette / geste
            var kb = Keyboard.current;
            // When nothing qualifies on any device, the flag keeps its previous value, so an idle
            // player stays on the last scheme used.
            if (kb != null && kb.anyKey.isPressed) { _usingPad = false; return; }
            var m = Mouse.current;
            // A mouse delta must exceed 2 px in length (4 squared) so that small jitter does not
            // switch back to keyboard.
            if (m != null && (m.leftButton.isPressed || m.rightButton.isPressed || m.middleButton.isPressed
                || Mathf.Abs(m.scroll.ReadValue().y) > 0.01f || m.delta.ReadValue().sqrMagnitude > 4f))
                _usingPad = false;
        }

        /// Stick droit brut (regard libre X/Y)
        public static Vector2 LookStick => GP != null ? GP.rightStick.ReadValue() : Vector2.zero;

        /// F, clic gauche ou gachette droite maintenus
        public static bool FireHeld => Held(Key.F) || (Mouse.current != null && Mouse.current.leftButton.isPressed)
                                       || (GP != null && GP.rightTrigger.ReadValue() > 0.25f);
        public static bool PausePressed
        {
            get
            {
                var kb = Keyboard.current;
                // Escape also triggers BackPressed in the same frame, so callers reading both see
                // two true values for one press.
                if (kb != null && kb.escapeKey.wasPressedThisFrame) return true;
                var g = GP;
                return g != null && g.startButton.wasPressedThisFrame;
            }
        }
        /// Echap ou B (bouton est) = retour.
        public static bool BackPressed
        {
            get
            {
                var kb = Keyboard.current;
                if (kb != null && kb.escapeKey.wasPressedThisFrame) return true;
                var g = GP;
                return g != null && g.buttonEast.wasPressedThisFrame;
            }
        }
        public static bool StartPressed
        {
            get
            {
                var g = GP;
                return g != null && g.startButton.wasPressedThisFrame;
            }
        }

        private static bool Pressed(Key k) { var kb = Keyboard.current; return kb != null && kb[k].wasPressedThisFrame; }
        public static bool DebugRevealPressed => Pressed(Key.M);
        public static bool ModeCombatPressed
        {
            get { if (Pressed(Key.Digit2)) return true; var g = GP; return g != null && g.dpad.left.wasPressedThisFrame; }
        }
        public static bool ModeScanPressed
        {
            get { if (Pressed(Key.Digit1)) return true; var g = GP; return g != null && g.dpad.right.wasPressedThisFrame; }
        }
        /// R ou clic du stick droit.
        public static bool LockPressed
        {
            get
            {
                if (Pressed(Key.R)) return true;
                var g = GP;
                return g != null && g.rightStickButton.wasPressedThisFrame;
            }
        }
        public static bool UpgradesPressed
        {
            get { if (Pressed(Key.Tab)) return true; var g = GP; return g != null && g.selectButton.wasPressedThisFrame; }
        }

        /// Menus UI : fleches haut/bas ou D-pad pour naviguer, Entree / Entree pave numerique ou A pour valider.
        public static bool MenuUpPressed
        {
            get { if (Pressed(Key.UpArrow)) return true; var g = GP; return g != null && g.dpad.up.wasPressedThisFrame; }
        }
        public static bool MenuDownPressed
        {
            get { if (Pressed(Key.DownArrow)) return true; var g = GP; return g != null && g.dpad.down.wasPressedThisFrame; }
        }
        public static bool MenuValidatePressed
        {
            get { if (Pressed(Key.Enter) || Pressed(Key.NumpadEnter)) return true; var g = GP; return g != null && g.buttonSouth.wasPressedThisFrame; }
        }

        /// Alterner echelle minimap : N (clavier) ou D-pad haut (manette).
        public static bool MinimapZoomPressed
        {
            // D-pad up is shared with MenuUpPressed, so callers must decide which one applies in a
            // given context.
            get { if (Pressed(Key.N)) return true; var g = GP; return g != null && g.dpad.up.wasPressedThisFrame; }
        }

        public static bool RightMouseHeld => Mouse.current != null && Mouse.current.rightButton.isPressed;
        public static Vector2 MouseDelta => Mouse.current != null ? Mouse.current.delta.ReadValue() : Vector2.zero;
        public static float MouseScroll => Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
        /// N'importe quelle touche, clic gauche, A/Start/B manette ou premier toucher.
        public static bool AnyPressThisFrame
        {
            get
            {
                var kb = Keyboard.current;
                if (kb != null && kb.anyKey.wasPressedThisFrame) return true;
                var m = Mouse.current;
                if (m != null && m.leftButton.wasPressedThisFrame) return true;
                var g = GP;
                if (g != null && (g.buttonSouth.wasPressedThisFrame || g.startButton.wasPressedThisFrame
                                  || g.buttonEast.wasPressedThisFrame)) return true;
                var ts = Touchscreen.current;
                return ts != null && ts.primaryTouch.press.wasPressedThisFrame;
            }
        }

        // Sticks virtuels flottants lus sur les touches brutes : un doigt par moitie d'ecran.
        // Positions en pixels ecran de l'Input System (y depuis le bas).

        public struct StickState
        {
            public bool active;      // un doigt suit ce stick
            public Vector2 anchor;   // point de depart du doigt (px) = centre du stick
            public Vector2 value;    // [-1..1], +y = haut
        }

        /// Un nouveau doigt n'amorce un stick que sous cette fraction de la hauteur d'ecran.
        private const float TouchMaxPressY = 0.65f;
        public static StickState LeftStick;
        public static StickState RightStick;

        private static int _lId = -1, _rId = -1;
        private static Vector2 _lAnchor, _rAnchor;

        /// Capture, suit et libere un doigt par moitie d'ecran ; valeurs normalisees par radiusPx.
        public static void TouchSticks(out Vector2 left, out Vector2 right, float radiusPx)
        {
            left = Vector2.zero; right = Vector2.zero;
            // Both public states are cleared before the early return, so readers never see a
            // finger from a previous frame.
            LeftStick = default; RightStick = default;   // evite un etat obsolete si Touchscreen null
            var ts = Touchscreen.current;
            if (ts == null) return;
            bool l = false, r = false;
            // Screen y grows upward in Input System coordinates, so this band is the lower 65% of
            // the screen. Example: 0.65 * 1080 = 702 px.
            float pressHi = Screen.height * TouchMaxPressY;
            foreach (TouchControl t in ts.touches)
            {
                if (!t.press.isPressed) continue;
                int id = t.touchId.ReadValue();
                Vector2 p = t.position.ReadValue();
                bool inPressBand = p.y < pressHi;
                // A finger that is already tracked is checked first and keeps its stick even after
                // leaving the band or crossing the screen midline.
                if (id == _lId) { left = Vector2.ClampMagnitude((p - _lAnchor) / radiusPx, 1f); l = true; }
                else if (id == _rId) { right = Vector2.ClampMagnitude((p - _rAnchor) / radiusPx, 1f); r = true; }
                else if (inPressBand && t.phase.ReadValue() == UnityEngine.InputSystem.TouchPhase.Began)
                {
                    // Each half holds at most one finger, so a second touch on an occupied half is
                    // ignored until the first one lifts.
                    if (p.x < Screen.width * 0.5f && _lId < 0) { _lId = id; _lAnchor = p; l = true; }
                    else if (p.x >= Screen.width * 0.5f && _rId < 0) { _rId = id; _rAnchor = p; r = true; }
                }
            }
            // A stick whose finger was not seen this frame is released, and its id goes back to
            // -1, meaning free.
            if (!l) _lId = -1;
            if (!r) _rId = -1;
            LeftStick = new StickState { active = l, anchor = _lAnchor, value = left };
            // When the stick is inactive, the anchor holds the last captured value and is stale.
            RightStick = new StickState { active = r, anchor = _rAnchor, value = right };
        }

        /// UI GUI y depuis le haut ; inverse Input System.
        public static bool AnyTouchBeganIn(Rect rectPx)
        {
            var ts = Touchscreen.current;
            if (ts == null) return false;
            foreach (TouchControl t in ts.touches)
            {
                if (!t.press.isPressed) continue;
                if (t.phase.ReadValue() != UnityEngine.InputSystem.TouchPhase.Began) continue;
                Vector2 p = t.position.ReadValue();
                // Y is flipped because GUI rects count from the top. Example: with a 1080 px
                // screen, a touch at y=100 becomes 980.
                if (rectPx.Contains(new Vector2(p.x, Screen.height - p.y))) return true;
            }
            return false;
        }

        /// Comme AnyTouchBeganIn mais sur startPosition : vrai tant qu'un doigt pose dans le rect
        /// reste appuye, meme s'il a glisse depuis.
        public static bool AnyTouchHeldIn(Rect rectPx)
        {
            var ts = Touchscreen.current;
            if (ts == null) return false;
            foreach (TouchControl t in ts.touches)
            {
                if (!t.press.isPressed) continue;
                Vector2 sp = t.startPosition.ReadValue();
                // The start position is tested instead of the current one, so a finger keeps the
                // control held while it slides away.
                if (rectPx.Contains(new Vector2(sp.x, Screen.height - sp.y))) return true;
            }
            return false;
        }

    }
}
