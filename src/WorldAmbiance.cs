/*
 * Sets up the world backdrop once terrain bounds exist: a skybox material, camera clear and HDR
 * settings, a post-effect component whose on/off state is kept in PlayerPrefs, global fog shader
 * values, and a large flat grid quad beneath the terrain. OnDestroy releases the materials and
 * mesh created at runtime.
 */
using UnityEngine;

namespace LidarGame
{
    public class WorldAmbiance : MonoBehaviour
    {
        public static WorldAmbiance Instance;

        Material _sky;
        Material _gridMat;
        Mesh _gridMesh;
        GameObject _grid;
        CameraPostFx _fx;
        const string PostFxPref = "lg_postfx";

        // Called once the terrain bounds are known.
        public void Init(Bounds world)
        {
            // Instance is assigned here rather than in Awake, so it stays null until Init runs.
            Instance = this;
            _sky = new Material(LgShader.Find("LidarGame/Skybox"));
            RenderSettings.skybox = _sky;

            Camera cam = Camera.main;
            if (cam != null)
            {
                cam.clearFlags = CameraClearFlags.Skybox;
                cam.allowHDR = true;
                _fx = cam.gameObject.AddComponent<CameraPostFx>(); // HDR post effects (persisted toggle).
                // The stored value defaults to 1, so post effects start on when no preference has
                // been saved.
                _fx.enabled = PlayerPrefs.GetInt(PostFxPref, 1) != 0;
            }
            // Fog tint and density for the world shaders.
            Shader.SetGlobalColor("_LgFogColor", new Color(0.030f, 0.050f, 0.092f));
            Shader.SetGlobalVector("_LgFogParams", new Vector4(0.0003125f, 0.85f, 0f, 0f));

            BuildGrid(world);
        }

        void BuildGrid(Bounds world)
        {
            // The grid sits 4 units below the lowest terrain point and extends 1.6× the larger
            // horizontal size on each side of the centre, so a 1000×600 world gives a 3200-unit
            // square.
            float y = world.min.y - 4f;
            Vector3 c = world.center;
            float hs = Mathf.Max(world.size.x, world.size.z) * 1.6f;
            Mesh m = _gridMesh = new Mesh();
            m.vertices = new[]
            {
                new Vector3(c.x - hs, y, c.z - hs), new Vector3(c.x + hs, y, c.z - hs),
                new Vector3(c.x + hs, y, c.z + hs), new Vector3(c.x - hs, y, c.z + hs),
            };
            // Clockwise winding seen from above makes the quad face up.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // Bounds are set explicitly, with 1 unit of thickness.
            m.bounds = new Bounds(new Vector3(c.x, y, c.z), new Vector3(hs * 2f, 1f, hs * 2f));

            _gridMat = new Material(LgShader.Find("LidarGame/GroundGrid"));
            _grid = new GameObject("GroundGrid");
            _grid.transform.SetParent(transform, false);
            _grid.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = _grid.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _gridMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        public bool PostFx { get { return _fx != null && _fx.enabled; } }
        public void SetPostFx(bool on)
        {
            if (_fx != null) _fx.enabled = on;
            // The preference is saved even when no post-effect component exists.
            PlayerPrefs.SetInt(PostFxPref, on ? 1 : 0);
        }

        void OnDestroy()
        {
            // The static is cleared only if it still points here, so a newer instance isn't wiped.
            if (Instance == this) Instance = null;
            if (_sky != null) Destroy(_sky);
            if (_gridMat != null) Destroy(_gridMat);
            if (_gridMesh != null) Destroy(_gridMesh);
        }
    }
}
