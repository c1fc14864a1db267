using UnityEngine;

namespace LidarGame
{
    /// Shader.Find avec repli sur "Sprites/Default" et erreur explicite si le shader manque au build.
    internal static class LgShader
    {
        public static Shader Find(string name)
        {
            var shader = Shader.Find(name);
            // A null shader is logged and replaced, so callers only get null if Sprites/Default is
            // also unavailable.
            if (shader == null)
            {
                Debug.LogError("[LidarGame] shader '" + name + "' introuvable (strippe au build ? verifier Project Settings > Graphics > Always Included Shaders)");
                shader = Shader.Find("Sprites/Default");
            }
            return shader;
        }
    }
}
