using UnityEngine;

namespace LidarGame
{
    /// <summary>
    /// Short-lived red flash: a ground ring that settles from a wide to a normal size
    /// while its emission fades out, then destroys itself.
    /// </summary>
    public class EnemyBurst : MonoBehaviour
    {
        private static readonly Color Red = new Color(1f, 0.42f, 0.32f);

        /// <summary>Material instance tinted by the burst; destroyed with it.</summary>
        [System.NonSerialized] public Material mat;

        /// <summary>
        /// Lifetime in seconds: the emission fade and self-destruction both finish at this point.
        /// </summary>
        private const float Life = 0.7f;
        private float _t;

        void Update()
        {
            _t += Time.deltaTime;
            float u = Mathf.Clamp01(_t / Life);

            // Ground ring shrinks from its initial wide size.
            float s = Mathf.Lerp(4f, 1f, 1f - Mathf.Exp(-_t * 6f));
            transform.localScale = new Vector3(s, 1f, s);

            // Brightness decays linearly over the lifetime.
            float e = Mathf.Lerp(3.2f, 0f, u);
            // Red is multiplied by e, so the color goes from 3.2 times red to black by the end of
            // the lifetime.
            if (mat != null) mat.SetColor("_Color", Red * e);

            if (_t >= Life) Destroy(gameObject);
        }

        void OnDestroy()
        {
            // The material is destroyed here, so it is released whether the burst expires or is
            // destroyed early.
            if (mat != null) Destroy(mat);
        }
    }
}
