/*
 * Flies the player drone. Each frame it merges keyboard or gamepad axes with on-screen touch
 * sticks, eases velocity toward a target, banks the body, then keeps the drone at least 3 units
 * above the ground and inside the world barrier. Heading follows the right stick unless the enemy
 * manager has a lock target, which pulls the nose toward that enemy. Movement stops while paused
 * or while upgrades are open, and the scan component's emergency landing takes over the drone.
 * Touch controls are drawn with IMGUI in OnGUI and hit-tested in Update, both using the same DPI
 * scale.
 */
using UnityEngine;

namespace LidarGame
{
    // The player is a small aerial drone. The top-down camera + compactness
    // make the cube read as a toy; the arms/props/ports give it a vehicle
    // silhouette. It never intentionally lands (cruises above the ground)
    // and does not self-propel along its facing.
    public class VehicleController : MonoBehaviour
    {
        [Header("Drone")]
        public float droneSpeed = 55f;
        public float droneYawSpeed = 110f;
        public float droneTilt = 16f;

        [Header("UI tactile")]
        [Tooltip("Afficher l'UI tactile meme sur PC (pour tester dans l'editeur)")]
        public bool forceTouchUI = false;

        // Drone skin, assigned by the scene builder. Absent → the
        // BuildBody box fallback below.
        [System.NonSerialized] public GameObject droneSkinPrefab;

        /// <summary>
        /// Velocity persists across frames and is eased toward the stick target, so input changes
        /// ramp in rather than snap.
        /// </summary>
        Vector3 _vel;
        /// <summary>
        /// Heading in degrees, kept apart from the transform so banking can be layered on top
        /// without feeding back into the yaw.
        /// </summary>
        float _yaw;
        bool _touchBoost;
        GameObject _droneBody;
        ChaseCamera _cam;
        ScanGame _scan;
        public Vector3 Velocity { get { return _vel; } }
        public bool Boosting { get; private set; }

        // Kill cleanup: drops the momentum.
        public void ResetMotion() { _vel = Vector3.zero; }

        /// <summary>
        /// The touch overlay shows on mobile platforms or when forced from the Inspector.
        /// </summary>
        bool TouchUI { get { return forceTouchUI || Application.isMobilePlatform; } }

        void Start()
        {
            // The starting heading comes from the placed transform, so the drone keeps its spawn
            // orientation.
            _yaw = transform.eulerAngles.y;
            BuildBody();
            _cam = FindFirstObjectByType<ChaseCamera>();
            if (_cam != null)
            {
                // Top-down framing profile for the drone.
                _cam.SetProfile(16f, 7f, 25f, 15f);
            }
            Debug.Log("[LidarGame] VehicleController (drone) pret a " + transform.position);
        }

        void Update()
        {
            if (PauseMenu.IsPaused || ScanGame.UpgradesOpen) return;
            // Looked up every frame until found, then cached.
            if (_scan == null) _scan = GetComponent<ScanGame>();
            if (_scan != null && _scan.EmergencyLanding) // touchdown cutscene drives the drone.
            {
                Shader.SetGlobalVector("_LgPlayerPos", transform.position);
                return;
            }
            Vector2 stickL = Vector2.zero, stickR = Vector2.zero;
            // Cleared each frame, so touch boost lasts only while the button is held.
            _touchBoost = false;
            if (TouchUI)
            {
                float s = UiScale();
                // TurboBtn is in scaled GUI units, so it is converted back to pixels before
                // touches are tested against it.
                _touchBoost = InputShim.AnyTouchHeldIn(ToPx(TurboBtn(), s));
                InputShim.TouchSticks(out stickL, out stickR, StickRadius());
            }

            UpdateDrone(stickL, stickR);
            Shader.SetGlobalVector("_LgPlayerPos", transform.position); // RevealLight anchor.
        }

        void UpdateDrone(Vector2 L, Vector2 R)
        {
            // Delta is capped at 0.05 s, so a frame hitch advances the drone by at most that much
            // time instead of jumping.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // Left stick = strafe + forward; right = yaw + climb.
            float sx = Mathf.Clamp(InputShim.MoveX + L.x, -1f, 1f);
            float sz = Mathf.Clamp(InputShim.MoveY + L.y, -1f, 1f);
            float sy = Mathf.Clamp(InputShim.YawAE + R.x, -1f, 1f);
            // Climb sums both vertical axes and the right stick, clamped so that combined input
            // can't exceed the full rate.
            float climb = Mathf.Clamp(InputShim.UpDown + InputShim.Pitch + R.y, -1f, 1f);

            Boosting = InputShim.Boost || _touchBoost;
            // Boost triples speed: 55 becomes 165 with the defaults.
            float v = droneSpeed * (Boosting ? 3f : 1f);

            // Soft target lock: turn the nose toward the locked enemy so
            // "aim at it" needs no hard snap; free stick yaw otherwise.
            Enemy target = EnemyManager.Instance != null ? EnemyManager.Instance.LockTarget : null;
            if (target != null)
            {
                Vector3 to = target.pos - transform.position;
                to.y = 0f;
                // Skips turning when the target is within 1 unit horizontally, where the direction
                // to it is unstable.
                if (to.sqrMagnitude > 1f)
                {
                    float want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                    // Turns toward the target at up to 240 degrees per second, taking the shorter
                    // way around.
                    _yaw = Mathf.MoveTowardsAngle(_yaw, want, 240f * dt);
                }
            }
            else _yaw += sy * droneYawSpeed * dt;
            Quaternion hdg = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 wish = hdg * new Vector3(sx, 0f, sz);
            // Normalising only above length 1 keeps diagonal input at full speed instead of about
            // 1.41×, while partial stick input stays partial.
            if (wish.sqrMagnitude > 1f) wish.Normalize();
            // Vertical speed is capped at 70% of horizontal speed: 38.5 at the default speed.
            Vector3 target3 = wish * v + Vector3.up * (climb * v * 0.7f);
            // Frame-rate independent easing: at dt = 0.05 the velocity closes 1 − e^−0.2 ≈ 18% of
            // the gap to its target.
            _vel = Vector3.Lerp(_vel, target3, 1f - Mathf.Exp(-dt * 4f));
            // The pre-move position is what the barrier clamps against.
            Vector3 before = transform.position;
            transform.position += _vel * dt;
            // Banking: lean into the lateral/forward motion in heading space.
            Vector3 local = Quaternion.Inverse(hdg) * _vel;
            float bankX = Mathf.Clamp(local.z / v, -1f, 1f) * droneTilt;        // nose dip toward v.z
            // Roll takes the opposite sign so the body leans toward sideways travel; flying
            // forward at full speed gives a 16° pitch with the default tilt.
            float bankZ = -Mathf.Clamp(local.x / v, -1f, 1f) * droneTilt;
            transform.rotation = hdg * Quaternion.Euler(bankX, 0f, bankZ);
            // The ground floor is applied before the barrier, so the barrier has the final say on
            // x and z.
            ClampToGround();
            // Keep the drone inside the world barrier; a blocked axis loses its velocity.
            WorldBarrier wb = WorldBarrier.Instance;
            if (wb != null)
            {
                Vector3 from = transform.position;
                Vector3 to = wb.Clamp(before, from);
                // Zeroing a blocked axis stops velocity from pushing into the wall frame after
                // frame.
                if (to.x != from.x) _vel.x = 0f;
                if (to.z != from.z) _vel.z = 0f;
                transform.position = to;
            }
        }

        void ClampToGround()
        {
            RevealManager rm = RevealManager.Instance;
            if (rm == null) return;
            Vector3 p = transform.position;
            // Negative infinity as the default lets a missing height be detected, in which case
            // the floor is skipped.
            float g = rm.GroundHeightNear(p.x, p.z, float.NegativeInfinity);
            if (!float.IsNegativeInfinity(g) && p.y < g + 3f)
            {
                p.y = g + 3f;      // UAV floor: stay 3 units above the ground
                transform.position = p;
                // Only downward velocity is cancelled, so climb input can still lift the drone off
                // the floor.
                if (_vel.y < 0f) _vel.y = 0f;
            }
        }

        // ----------------------------------------------------- drone body
        static Material Mat(Color c) { Material m = new Material(LgShader.Find("LidarGame/SolidColor")); m.SetColor("_Color", c); return m; }
        /// <summary>
        /// Removing the collider keeps the visual parts out of physics; Destroy takes effect at the
        /// end of the frame.
        /// </summary>
        static GameObject Box(Transform parent, Vector3 pos, Vector3 scale, Material m, float yawDeg = 0f)
        {
            GameObject b = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(b.GetComponent<Collider>());
            b.transform.SetParent(parent, false);
            b.transform.localPosition = pos;
            b.transform.localRotation = Quaternion.Euler(0f, yawDeg, 0f);
            b.transform.localScale = scale;
            b.GetComponent<MeshRenderer>().sharedMaterial = m;
            return b;
        }

        void BuildBody()
        {
            // A prefab skin replaces the box model entirely and is placed at the root's origin
            // with no extra rotation.
            if (droneSkinPrefab != null)
            {
                _droneBody = Object.Instantiate(droneSkinPrefab, transform);
                _droneBody.name = "DroneBody";
                _droneBody.transform.localPosition = Vector3.zero;
                _droneBody.transform.localRotation = Quaternion.identity;
                return;
            }
            // Each Mat call creates a new material instance.
            Material hull = Mat(new Color(0.16f, 0.17f, 0.20f));
            Material port = Mat(new Color(1.00f, 0.45f, 0.10f));
            _droneBody = new GameObject("DroneBody");
            _droneBody.transform.SetParent(transform, false);
            Box(_droneBody.transform, Vector3.zero, new Vector3(1.6f, 0.5f, 1.6f), hull);                 // bay pod
            Box(_droneBody.transform, new Vector3(0f, 0.05f, 0f), new Vector3(3.6f, 0.16f, 0.5f), hull, 45f);  // cross arms
            Box(_droneBody.transform, new Vector3(0f, 0.05f, 0f), new Vector3(3.6f, 0.16f, 0.5f), hull, -45f);
            Box(_droneBody.transform, new Vector3(1.35f, 0.35f, 1.35f), new Vector3(1.1f, 0.07f, 1.1f), port);   // scanner ports
            Box(_droneBody.transform, new Vector3(-1.35f, 0.35f, 1.35f), new Vector3(1.1f, 0.07f, 1.1f), port);
            Box(_droneBody.transform, new Vector3(1.35f, 0.35f, -1.35f), new Vector3(1.1f, 0.07f, 1.1f), port);
            Box(_droneBody.transform, new Vector3(-1.35f, 0.35f, -1.35f), new Vector3(1.1f, 0.07f, 1.1f), port);
            // The whole box assembly is scaled 2.2×, so the 3.6-unit arms span about 7.9 units.
            _droneBody.transform.localScale = Vector3.one * 2.2f;
        }

        // ------------------------------------------------------------- UI
        static float UiScale() { return Mathf.Max(1f, Screen.dpi / 150f); }
        /// <summary>
        /// The UI scale is screen dpi over 150, never below 1: a 300 dpi screen gives 2, so the
        /// stick radius becomes 260 px.
        /// </summary>
        float StickRadius() { return 130f * UiScale(); }
        /// <summary>
        /// Converts scaled GUI units to screen pixels.
        /// </summary>
        static Rect ToPx(Rect r, float s) { return new Rect(r.x * s, r.y * s, r.width * s, r.height * s); }

        // Boost button, top-right, in scaled GUI space.
        Rect TurboBtn() { float s = UiScale(); return new Rect(Screen.width / s - 192f, 16f, 176f, 60f); }

        /// <summary>
        /// One ring texture shared by both sticks and their knobs, built on first use.
        /// </summary>
        static Texture2D _circleTex;
        static Texture2D CircleTex()
        {
            if (_circleTex != null) return _circleTex;
            _circleTex = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[96 * 96];
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(48f, 48f)) / 48f;
                    // With the radius normalised to 0..1, the outer 18% is a brighter ring (alpha
                    // 190), the inside is faint (55), and everything beyond 1 is transparent.
                    byte a = d > 1f ? (byte)0 : (d > 0.82f ? (byte)190 : (byte)55);
                    px[y * 96 + x] = new Color32(255, 255, 255, a);
                }
            }
            _circleTex.SetPixels32(px);
            _circleTex.Apply();
            return _circleTex;
        }

        static void DrawStick(InputShim.StickState st, Vector2 restPosPx, float radiusPx)
        {
            // An active stick is centred where its touch began, with y flipped against
            // Screen.height to match GUI's top-down coordinates; an idle stick sits at its rest
            // spot.
            Vector2 c = st.active ? new Vector2(st.anchor.x, Screen.height - st.anchor.y) : restPosPx;
            GUI.color = new Color(1f, 1f, 1f, st.active ? 0.9f : 0.35f);
            GUI.DrawTexture(new Rect(c.x - radiusPx, c.y - radiusPx, radiusPx * 2f, radiusPx * 2f), CircleTex());
            Vector2 knob = c + new Vector2(st.value.x, -st.value.y) * radiusPx; // value.y: up=+1
            // The knob is 42% of the ring radius.
            float kr = radiusPx * 0.42f;
            GUI.color = new Color(1f, 1f, 1f, st.active ? 0.95f : 0.45f);
            GUI.DrawTexture(new Rect(knob.x - kr, knob.y - kr, kr * 2f, kr * 2f), CircleTex());
            // GUI.color is global, so it is reset here to avoid tinting later GUI calls.
            GUI.color = Color.white;
        }

        void OnGUI()
        {
            if (!TouchUI || PauseMenu.IsPaused) return;
            float us = UiScale();
            // The button is drawn in the same scaled space that TurboBtn's hit test uses in
            // Update.
            GUI.matrix = Matrix4x4.Scale(new Vector3(us, us, 1f));
            GUI.contentColor = Color.white;
            Rect tb = TurboBtn();
            GUI.Box(tb, _touchBoost ? ">> TURBO <<" : "TURBO\n(maintenir)");

            // Sticks are drawn in raw pixels because their radius already includes the UI scale.
            GUI.matrix = Matrix4x4.identity;
            float r = StickRadius();
            DrawStick(InputShim.LeftStick, new Vector2(Screen.width * 0.17f, Screen.height * 0.74f), r);
            DrawStick(InputShim.RightStick, new Vector2(Screen.width * 0.83f, Screen.height * 0.74f), r);
        }
    }
}
