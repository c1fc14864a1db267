/*
 * Applies bloom, vignette and saturation to the camera image in OnRenderImage. Bright areas are
 * extracted at quarter resolution and blurred horizontally then vertically. That result is also
 * copied to eighth resolution and blurred again, and the two blurred layers are combined with the
 * source in the final pass. Pass 0 extracts, pass 1 blurs in the direction given by _BlurDir, and
 * pass 2 composites. If the shader is missing or unsupported, the image is copied unchanged.
 */
using UnityEngine;

namespace LidarGame
{
    /// <summary>
    /// Fin de pipeline sur la caméra : bloom (extrait bright + 2 blurs gaussiens à
    /// résolutions différentes) + vignette + saturation.
    /// </summary>
    public class CameraPostFx : MonoBehaviour
    {
        /// <summary>
        /// These ranges limit inspector edits only; the values are sent to the material every
        /// frame.
        /// </summary>
        [Range(0f, 3f)] public float bloomIntensity = 0.9f;
        [Range(0f, 1.5f)] public float threshold = 0.72f;
        [Range(0f, 1f)] public float vignette = 0.32f;
        [Range(0.5f, 1.5f)] public float saturation = 1.08f;

        /// <summary>
        /// Property IDs are looked up once, so the per-frame Set calls avoid string lookups.
        /// </summary>
        static readonly int ThresholdId = Shader.PropertyToID("_Threshold");
        static readonly int BlurDirId = Shader.PropertyToID("_BlurDir");
        static readonly int BloomTexId = Shader.PropertyToID("_BloomTex");
        static readonly int BloomTex2Id = Shader.PropertyToID("_BloomTex2");
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        static readonly int VignetteId = Shader.PropertyToID("_Vignette");
        static readonly int SaturationId = Shader.PropertyToID("_Saturation");

        Material _mat;

        void OnEnable()
        {
            // Matériau créé à l'activation.
            if (_mat == null) _mat = new Material(LgShader.Find("LidarGame/PostFx"));
        }

        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            if (_mat == null || _mat.shader == null || !_mat.shader.isSupported)
            {
                Graphics.Blit(src, dst);
                return;
            }

            // Shifting by 2 gives quarter size with an 8-pixel minimum; for example, 1920×1080
            // becomes 480×270.
            int w = Mathf.Max(src.width >> 2, 8), h = Mathf.Max(src.height >> 2, 8);
            var bright = RenderTexture.GetTemporary(w, h, 0, src.format);
            var ping = RenderTexture.GetTemporary(w, h, 0, src.format);

            _mat.SetFloat(ThresholdId, threshold);
            // Pass 0 keeps pixels above threshold, then pass 1 blurs them horizontally into ping
            // and vertically back into bright.
            Graphics.Blit(src, bright, _mat, 0);
            _mat.SetVector(BlurDirId, new Vector4(1f, 0f, 0f, 0f));
            Graphics.Blit(bright, ping, _mat, 1);
            _mat.SetVector(BlurDirId, new Vector4(0f, 1f, 0f, 0f));
            Graphics.Blit(ping, bright, _mat, 1);

            // Échelon large (résolution /8) pour le halo.
            int w2 = Mathf.Max(w >> 1, 4), h2 = Mathf.Max(h >> 1, 4);
            var big = RenderTexture.GetTemporary(w2, h2, 0, src.format);
            var big2 = RenderTexture.GetTemporary(w2, h2, 0, src.format);
            // This blit has no material, so it is a plain downscaled copy of the already blurred
            // layer.
            Graphics.Blit(bright, big);
            _mat.SetVector(BlurDirId, new Vector4(1f, 0f, 0f, 0f));
            Graphics.Blit(big, big2, _mat, 1);
            _mat.SetVector(BlurDirId, new Vector4(0f, 1f, 0f, 0f));
            Graphics.Blit(big2, big, _mat, 1);

            _mat.SetTexture(BloomTexId, bright);
            _mat.SetTexture(BloomTex2Id, big);
            _mat.SetFloat(IntensityId, bloomIntensity);
            _mat.SetFloat(VignetteId, vignette);
            _mat.SetFloat(SaturationId, saturation);
            // The composite reads the source plus both bloom layers set just above.
            Graphics.Blit(src, dst, _mat, 2);

            // All four temporary textures are released every frame.
            RenderTexture.ReleaseTemporary(bright);
            RenderTexture.ReleaseTemporary(ping);
            RenderTexture.ReleaseTemporary(big);
            RenderTexture.ReleaseTemporary(big2);
        }

        void OnDestroy()
        {
            if (_mat != null) Destroy(_mat);
        }
    }
}
