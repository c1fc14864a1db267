/*
 * Draws a speed-dependent trail behind the moving object. Start creates one material and shares it
 * across two child TrailRenderers, one on each side. Each frame, Update measures speed from how
 * far the object moved since the last frame. It turns that speed into a 0..1 fade, which switches
 * emission on or off and scales the tint. OnDestroy releases the material that Start created.
 */
using UnityEngine;

namespace LidarGame
{
    // Traînée derrière l'appareil : 2 rubans des bouts d'ailes (TrailRenderer,
    // shader LidarGame/Trail). La traînée n'apparait qu'au-delà d'une
    // vitesse minimale et s'estompe progressivement en dessous.
    public class DroneTrail : MonoBehaviour
    {
        [Tooltip("Vitesse (m/s) a partir de laquelle la trainee apparait")]
        public float minSpeed = 80f;
        [Tooltip("Vitesse (m/s) ou la trainee est pleinement visible")]
        public float fullSpeed = 260f;
        [Tooltip("Teinte de la trainee (additive : sombre = discret)")]
        public Color color = new Color(0.55f, 0.85f, 1f);

        TrailRenderer[] _trails;
        MaterialPropertyBlock _mpb;
        Material _mat;
        Vector3 _lastPos;
        float _fade;
        static readonly int ColorId = Shader.PropertyToID("_Color");

        void Start()
        {
            // This must run before MakeTrail, because MakeTrail assigns _mat as the shared
            // material of each trail.
            _mat = new Material(LgShader.Find("LidarGame/Trail"));
            _mpb = new MaterialPropertyBlock();
            _trails = new TrailRenderer[]
            {
                MakeTrail(new Vector3(-4f, -0.4f, 2f)),
                MakeTrail(new Vector3(4f, -0.4f, 2f)),
            };
            // Seeding with the current position stops the first Update from measuring a jump from
            // the origin, which could trip the 1500 m/s purge.
            _lastPos = transform.position;
        }

        TrailRenderer MakeTrail(Vector3 localPos)
        {
            var go = new GameObject("trail");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            var tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = _mat;
            tr.time = 0.6f;                // durée de vie des points de traînée (s)
            tr.minVertexDistance = 1.5f;   // nouveau point tous les 1.5m de déplacement
            tr.startWidth = 0.45f;
            tr.endWidth = 0f;
            tr.numCapVertices = 2;
            tr.alignment = LineAlignment.View;
            tr.generateLightingData = false;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = grad;
            // Trails start silent; Update enables them once _fade rises above 0.02.
            tr.emitting = false;
            return tr;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            float speed = (transform.position - _lastPos).magnitude / dt;   // m/s (déplacement réel)
            _lastPos = transform.position;
            // The purge returns early, so _fade and the emitting flags keep their previous values
            // for this frame.
            if (speed > 1500f)   // saut de position (téléportation, reset) : on purge
            {
                foreach (var t in _trails) t.Clear();
                return;
            }
            // With minSpeed 80 and fullSpeed 260, a speed of 170 gives 90/180 = 0.5. The Max(1, …)
            // keeps the divisor positive when fullSpeed is not above minSpeed.
            float target = Mathf.Clamp01((speed - minSpeed) / Mathf.Max(1f, fullSpeed - minSpeed));
            _fade = Mathf.MoveTowards(_fade, target, dt * 3f);   // ~0.3 s pour atteindre la cible
            bool on = _fade > 0.02f;
            if (on)
            {
                // The tint is scaled rather than the alpha, so under additive blending a low fade
                // gives a darker, fainter trail. The property block changes each renderer without
                // editing the shared material.
                _mpb.SetColor(ColorId, color * _fade);
            }
            foreach (var t in _trails)
            {
                if (t.emitting != on) t.emitting = on;
                if (on) t.SetPropertyBlock(_mpb);
            }
        }

        void OnDestroy()
        {
            if (_mat != null) Destroy(_mat);
        }
    }
}
