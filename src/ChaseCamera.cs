using UnityEngine;

namespace LidarGame
{
    /// <summary>
    /// Caméra TPS au-dessus de l'épaule : la visée suit la direction du vaisseau,
    /// la caméra glisse derrière avec un léger retard (damping), un peu plus haut,
    /// et regarde devant, légèrement plongeant. Regard libre à la souris ou au stick droit.
    /// roll est ignoré : une caméra qui roule en même temps que le vaisseau donne le mal de mer.
    /// </summary>
    public class ChaseCamera : MonoBehaviour
    {
        public Transform target;

        public float back = 16f, up = 6f, lookAhead = 25f, lookDown = 12f;
        public float damping = 9f;

        [Header("Orbite souris")]
        public float sensitivity = 0.18f;         // degrés par unité de souris → orbite
        public float padPitchSpeed = 90f;         // °/s orbite pitch depuis le stick droit
        public float minPitch = -30f, maxPitch = 75f;
        public float recenterDelay = 1.5f;        // s sans souris avant de se recentrer
        public float recenterSpeed = 1.5f;        // vitesse du recentrage
        public bool invertY;
        public bool lockCursor = true;
        /// <summary>Recentre derrière le vaisseau une fois la souris relâchée.</summary>
        public bool autoRecenter;

        float _orbitYaw, _orbitPitch;             // orbite relative à la direction du vaisseau
        float _lastMouseTime;
        float _lockYaw;                           // yaw d'orbite imposée en lock-on
        bool _wasLocked;

        /// <summary>Profil de cadrage (distance / hauteur / anticipation / plongée, mètres).</summary>
        public void SetProfile(float b, float u, float ahead, float down)
        {
            back = b;
            up = u;
            lookAhead = ahead;
            lookDown = down;
        }

        void Start()
        {
            if (lockCursor)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        void LateUpdate()
        {
            if (target == null) return;
            if (PauseMenu.IsPaused) return;
            float dt = Time.deltaTime;
            float ySign = invertY ? -1f : 1f;

            // Direction du vaisseau en yaw (projetée à plat — on ignore l'assiette).
            Vector3 fwd = target.forward;
            fwd.y = 0f;
            // When the craft points straight up or down its flat forward vector vanishes, so the
            // camera keeps its current yaw.
            float yawDeg = fwd.sqrMagnitude > 1e-6f ? Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg : transform.eulerAngles.y;

            var tgt = EnemyManager.Instance != null ? EnemyManager.Instance.LockTarget : null;
            bool locked = tgt != null;
            if (locked)
            {
                // En lock-on : yaw de cadrage tourné vers la cible (lissé), pitch d'orbite
                // ramené à 0. Souris ignorée.
                Vector3 dir = tgt.pos - target.position; dir.y = 0f;
                // Within 1 m of the target horizontally the direction is unstable, so the craft's
                // yaw is used.
                float wantYaw = dir.sqrMagnitude > 1f ? Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg : yawDeg;
                // On the first locked frame the yaw jumps straight to the target, then it is
                // smoothed.
                if (!_wasLocked) _lockYaw = wantYaw;
                else _lockYaw = Mathf.LerpAngle(_lockYaw, wantYaw, 1f - Mathf.Exp(-dt * 10f));
                _wasLocked = true;
                _orbitPitch = Mathf.Lerp(_orbitPitch, 0f, 1f - Mathf.Exp(-dt * 8f));
                // Refreshing the mouse time keeps auto recentering from kicking in right after a
                // lock ends.
                _lastMouseTime = Time.time;
            }
            else
            {
                _wasLocked = false;
                Vector2 look = InputShim.MouseDelta;
                // A small dead zone ignores sensor noise so that it does not block recentering.
                if (look.sqrMagnitude > 0.02f)
                {
                    _orbitYaw += look.x * sensitivity;
                    _orbitPitch = Mathf.Clamp(_orbitPitch - look.y * sensitivity * ySign, minPitch, maxPitch);
                    // Yaw wraps into -180..180 so Lerp back to 0 takes the short way round.
                    if (_orbitYaw > 180f) _orbitYaw -= 360f; else if (_orbitYaw < -180f) _orbitYaw += 360f;
                    _lastMouseTime = Time.time;
                }
                else if (autoRecenter && Time.time - _lastMouseTime > recenterDelay)
                {
                    float k = 1f - Mathf.Exp(-dt * recenterSpeed);
                    _orbitYaw = Mathf.Lerp(_orbitYaw, 0f, k);
                    _orbitPitch = Mathf.Lerp(_orbitPitch, 0f, k);
                }

                // Stick droit : orbite pitch continue (vertical invertible). Repousse le
                // recentrage auto pour que le regard tienne.
                float ry = InputShim.LookStick.y;
                if (Mathf.Abs(ry) > 0.01f)
                {
                    _orbitPitch = Mathf.Clamp(_orbitPitch - ry * padPitchSpeed * dt * ySign, minPitch, maxPitch);
                    _lastMouseTime = Time.time;
                }
            }

            // Position : orbite autour du vaisseau à distance fixe, lissée par le damping.
            float camDist = Mathf.Sqrt(back * back + up * up);
            // La plongée suit l'orbite (0 = angle de chasse nominal), bornée pour ne jamais
            // s'enfoncer sous le sol. En lock-on l'orbite vaut 0 et le yaw tombe sur la cible.
            float pitch = Mathf.Clamp(Mathf.Atan2(up, back) * Mathf.Rad2Deg + _orbitPitch, -20f, 85f);
            float camYaw = locked ? _lockYaw : yawDeg + _orbitYaw;
            Quaternion yawRot = Quaternion.Euler(pitch, camYaw, 0f);
            Vector3 want = target.position - yawRot * Vector3.forward * camDist;
            float k2 = 1f - Mathf.Exp(-dt * damping);
            transform.position = Vector3.Lerp(transform.position, want, k2);

            // Only 35 % of the look-down angle is applied, so the view tilts down gently.
            float aim = Mathf.Atan2(lookDown, lookAhead + camDist) * Mathf.Rad2Deg * 0.35f;
            if (locked)
            {
                // Aiming 2 m above the target's position keeps it framed instead of at its feet.
                Vector3 to = tgt.pos + Vector3.up * 2f - transform.position;
                Quaternion look = to.sqrMagnitude > 1f ? Quaternion.LookRotation(to) : yawRot * Quaternion.Euler(aim, 0f, 0f);
                transform.rotation = Quaternion.Slerp(transform.rotation, look, 1f - Mathf.Exp(-dt * 12f));
            }
            else
            {
                transform.rotation = yawRot * Quaternion.Euler(aim, 0f, 0f);
            }
        }
    }
}
