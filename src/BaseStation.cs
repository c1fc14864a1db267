/*
 * Creates and runs an upload base. The base is a GameObject with this component, a body, a square
 * zone mesh that follows the ground and a tall cross-shaped light pillar. Spawn adds the
 * component, and Unity runs Awake at once, so the static Instance and the zone exist before the
 * body is attached. The body is either the prefab or boxes built in code. Once per second, Update
 * moves the base onto the ground height reported by RevealManager and re-fits the zone vertices to
 * the terrain. SetRange resizes the zone and SetLinked switches it between the cyan and green
 * looks. OnDestroy frees the materials and meshes that were created at runtime.
 */
using UnityEngine;

namespace LidarGame
{
    /// <summary>
    /// Base d'upload : la zone où l'on dépose le LAZ.
    /// Pilier cyan quand unlinked, vert quand LINKED.
    /// </summary>
    public class BaseStation : MonoBehaviour
    {
        /// <summary>
        /// Holds the most recently awakened base, and is cleared only when that same base is
        /// destroyed.
        /// </summary>
        public static BaseStation Instance { get; private set; }

        private GameObject _beacon;
        private Transform _zone;
        private Material _zoneMat;
        private Mesh _zoneMesh;
        private Vector3[] _zoneVerts;
        private Material _pillarMat;
        private Mesh _pillarMesh;
        private Material[] _bodyMats;
        /// <summary>
        /// Starts at 0, so the first Update call already checks the ground.
        /// </summary>
        private float _nextGroundCheck;
        /// <summary>
        /// With the default of 150 the square is 150 × 2.105 = 315.75 m per side; because the mesh
        /// spans -0.5..0.5, its edges sit about 1.05 × range from the centre.
        /// </summary>
        private float _range = 150f;                      // réglé via SetRange
        static readonly Color ZoneCyan  = new Color(0.2f, 0.7f, 1f);
        static readonly Color ZoneGreen = new Color(0.3f, 0.95f, 0.55f);

        /// <summary>Crée une base à approxPos. Utilise le prefab artiste s'il est assigné,
        /// sinon construit le visuel par défaut.</summary>
        public static BaseStation Spawn(GameObject prefab, Vector3 approxPos)
        {
            var go = new GameObject("BaseStation");
            go.transform.position = approxPos;
            var b = go.AddComponent<BaseStation>();
            // With a prefab, _bodyMats and _beacon stay null, so OnDestroy frees no body materials
            // and Update makes nothing pulse.
            if (prefab != null)
            {
                // The prefab becomes a child of the base with a zeroed local transform, so the
                // base position decides where it stands.
                var body = Object.Instantiate(prefab, go.transform);
                body.name = "BaseBody";
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
            }
            else
                b.BuildBody();
            return b;
        }

        void Awake()
        {
            Instance = this;
            BuildZone();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The materials and meshes built at runtime are released with the base.
            if (_bodyMats != null) foreach (var m in _bodyMats) Destroy(m);
            Destroy(_zoneMat); Destroy(_pillarMat); Destroy(_zoneMesh); Destroy(_pillarMesh);
        }

        /// <summary>Adapte le carré au rayon réel et l'épouse au sol.</summary>
        public void SetRange(float r)
        {
            _range = r;
            if (_zone != null)
            {
                // Only x and z are scaled; y stays 1, so the heights written by ConformZone act in
                // metres.
                _zone.localScale = new Vector3(_range * 2.105f, 1f, _range * 2.105f);
                ConformZone();
            }
        }

        /// <summary>Les vertices de la zone suivent le terrain : le carré est plaqué sur la surface.</summary>
        void ConformZone()
        {
            var rm = RevealManager.Instance;
            // Without a RevealManager, or before GridMesh has filled _zoneVerts, the vertices keep
            // their current heights.
            if (rm == null || _zoneVerts == null) return;
            Vector3 c = transform.position;
            // This must equal the x/z scale set in SetRange, so vertex (x, z) lands at world
            // offset (x·sc, z·sc). The mapping uses no rotation, so it only holds while the base
            // stays unrotated, as Spawn leaves it.
            float sc = _range * 2.105f;
            for (int i = 0; i < _zoneVerts.Length; i++)
            {
                // Local → monde : (x*sc, ~0, z*sc) portés par la base.
                float wx = c.x + _zoneVerts[i].x * sc;
                float wz = c.z + _zoneVerts[i].z * sc;
                float g = rm.GroundHeight(wx, wz, c.y);
                // The local y is ground + 0.5 − base height, and the zone sits 2 m up, so each
                // vertex ends at ground + 2.5 in world space. The clamp keeps vertices within the
                // ±800 m height of the bounds fixed in GridMesh.
                _zoneVerts[i].y = Mathf.Clamp(g + 0.5f - c.y, -300f, 500f);
            }
            // Bounds are not recalculated because GridMesh already set them tall enough for the
            // clamped heights.
            _zoneMesh.SetVertices(_zoneVerts, 0, _zoneVerts.Length, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
        }

        public void SetLinked(bool on)
        {
            // Both materials are null-checked, so calling this before Awake has built them has no
            // effect.
            if (_zoneMat != null) _zoneMat.SetFloat("_Linked", on ? 1f : 0f);
            if (_pillarMat != null) _pillarMat.SetColor("_Color", on ? ZoneGreen : ZoneCyan);
        }

        void Update()
        {
            // ~1/s : reste posé au sol quand le terrain change,
            // et épouse le relief à mesure qu'il arrive.
            if (Time.time >= _nextGroundCheck)
            {
                // The ground check runs at most once per second, not every frame.
                _nextGroundCheck = Time.time + 1f;
                var rm = RevealManager.Instance;
                if (rm != null)
                {
                    Vector3 p = transform.position;
                    // Negative infinity is passed here and treated as "no height" when it comes
                    // back, so the base only moves when a height is found.
                    float g = rm.GroundHeight(p.x, p.z, float.NegativeInfinity);
                    // The 0.5 m tolerance stops the base from being moved on small height
                    // differences.
                    if (!float.IsNegativeInfinity(g) && Mathf.Abs(p.y - g) > 0.5f)
                        transform.position = new Vector3(p.x, g, p.z);
                    // The zone is re-fitted even when the base did not move, so it picks up
                    // terrain that has changed under it.
                    ConformZone();
                }
            }
            if (_beacon != null)
                _beacon.transform.localScale = Vector3.one * (0.5f + 0.25f * Mathf.PingPong(Time.time * 2f, 1f));
        }

        #region Visuel

        static Material Mat(Color c)
        {
            var m = new Material(LgShader.Find("LidarGame/SolidColor")); m.SetColor("_Color", c); return m;
        }

        static GameObject Box(Transform parent, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Each box gets its collider removed, so the built body only shows and does not
            // collide.
            Destroy(go.GetComponent<Collider>());
            // Passing false keeps the local position, rotation and scale set below relative to the
            // parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go;
        }

        /// <summary>Carré bas (-0.5..0.5 en x/z) subdivisé : mesh déformable pour épouser le terrain.</summary>
        static Mesh GridMesh(int n, out Vector3[] verts)
        {
            // For n = 48 this gives 49 × 49 = 2401 vertices and 48 × 48 × 6 = 13824 triangle
            // indices.
            verts = new Vector3[(n + 1) * (n + 1)];
            var uv = new Vector2[verts.Length];
            int i = 0;
            for (int z = 0; z <= n; z++)
                for (int x = 0; x <= n; x++, i++)
                {
                    float fx = (float)x / n, fz = (float)z / n;
                    verts[i] = new Vector3(fx - 0.5f, 0f, fz - 0.5f);
                    uv[i] = new Vector2(fx, fz);
                }
            var tris = new int[n * n * 6];
            int t = 0;
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    // a is the lower-left vertex of the cell; a + 1 is to its right, a + n + 1 is
                    // the next row and a + n + 2 is the diagonal corner.
                    int a = z * (n + 1) + x;
                    tris[t++] = a; tris[t++] = a + n + 1; tris[t++] = a + 1;
                    tris[t++] = a + 1; tris[t++] = a + n + 1; tris[t++] = a + n + 2;
                }
            return new Mesh {
                vertices = verts, uv = uv, triangles = tris,
                // relief du terrain : bornes généreuses en hauteur
                bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 1600f, 1.2f))
            };
        }

        /// <summary>Pilier en croix de deux quads verticaux.</summary>
        internal static Mesh PillarMesh(float width, float height)
        {
            float w = width * 0.5f;
            var m = new Mesh();
            m.vertices = new Vector3[]
            {
                new Vector3(-w, 0, 0), new Vector3(w, 0, 0), new Vector3(w, height, 0), new Vector3(-w, height, 0),
                new Vector3(0, 0, -w), new Vector3(0, 0, w), new Vector3(0, height, w), new Vector3(0, height, -w),
            };
            m.uv = new Vector2[]
            {
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1),
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1),
            };
            // Each quad is two triangles.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5, 4, 7, 6 };
            // The bounds start at the pillar base and cover the full width and height of both
            // quads.
            m.bounds = new Bounds(new Vector3(0, height * 0.5f, 0), new Vector3(width, height, width));
            return m;
        }

        void BuildBody()
        {
            var dark = Mat(new Color(0.16f, 0.17f, 0.2f));
            var steel = Mat(new Color(0.55f, 0.58f, 0.62f));
            var orange = Mat(new Color(1f, 0.45f, 0.1f));
            // These materials are kept so OnDestroy can free them.
            _bodyMats = new[] { dark, steel, orange };
            var root = new GameObject("BaseBody");
            root.transform.SetParent(transform, false);

            // The body is a 16 m dark slab with an orange post at each corner, an 11 m steel mast,
            // a panel tilted −35° and the beacon box at 12.3 m.
            Box(root.transform, new Vector3(0, 0.6f, 0), new Vector3(16f, 1.2f, 16f), dark);
            Box(root.transform, new Vector3(6.5f, 1.6f, 6.5f), new Vector3(1f, 2f, 1f), orange);
            Box(root.transform, new Vector3(-6.5f, 1.6f, 6.5f), new Vector3(1f, 2f, 1f), orange);
            Box(root.transform, new Vector3(6.5f, 1.6f, -6.5f), new Vector3(1f, 2f, 1f), orange);
            Box(root.transform, new Vector3(-6.5f, 1.6f, -6.5f), new Vector3(1f, 2f, 1f), orange);
            Box(root.transform, new Vector3(0, 6f, 0), new Vector3(1.2f, 11f, 1.2f), steel);
            Box(root.transform, new Vector3(0, 12f, 1.5f), new Vector3(6f, 4f, 0.4f), steel, new Vector3(-35, 0, 0));
            _beacon = Box(root.transform, new Vector3(0, 12.3f, 0), Vector3.one * 0.6f, orange);
        }

        void BuildZone()
        {
            // Visuel AU SOL (horizontal) : carré dense qui épouse le relief + pilier en croix
            // de 260 m → lisible de loin.
            _zoneMat = new Material(LgShader.Find("LidarGame/BaseZone"));
            var zoneGo = new GameObject("uploadZone");
            zoneGo.transform.SetParent(transform, false);
            // Combined with the vertex heights from ConformZone, this 2 m offset places the zone
            // surface 2.5 m above the ground.
            zoneGo.transform.localPosition = new Vector3(0f, 2f, 0f);
            // Each of the 48 subdivisions of the square becomes one row or column of cells that
            // can follow the terrain.
            _zoneMesh = GridMesh(48, out _zoneVerts);
            zoneGo.AddComponent<MeshFilter>().sharedMesh = _zoneMesh;
            var zmr = zoneGo.AddComponent<MeshRenderer>();
            zmr.sharedMaterial = _zoneMat;
            zmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            zmr.receiveShadows = false;
            _zone = zoneGo.transform;
            // This applies the current _range, or the default 150, so the zone has a size even if
            // SetRange is never called.
            SetRange(_range);                        // échelle carrée + épouse le terrain

            _pillarMat = new Material(LgShader.Find("LidarGame/LightPillar"));
            _pillarMat.SetColor("_Color", ZoneCyan);
            var pillarGo = new GameObject("lightPillar");
            pillarGo.transform.SetParent(transform, false);
            pillarGo.transform.localPosition = new Vector3(0f, 1f, 0f);
            // The pillar mesh is stored in _pillarMesh so OnDestroy can free it.
            pillarGo.AddComponent<MeshFilter>().sharedMesh = _pillarMesh = PillarMesh(14f, 260f);
            var pmr = pillarGo.AddComponent<MeshRenderer>();
            pmr.sharedMaterial = _pillarMat;
            pmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pmr.receiveShadows = false;
        }

        #endregion
    }
}
