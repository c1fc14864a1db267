/*
 * Builds and drives an on-screen tactical minimap centred on the vehicle. Init rasterises the
 * streamed tiles into a coarse occupancy texture, then creates the canvas, the map image with its
 * own shader material, a base marker, a pool of enemy markers, a vehicle chevron and a scale
 * label. Each frame Update hides or shows the canvas, finds the vehicle and the ScanGame when it
 * needs them, eases the displayed radius toward the chosen zoom step, and sends centre, radius and
 * laser colour to the material before placing the markers with that same radius. Update does
 * nothing until Init has created the material, and OnDestroy frees the material and both textures.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LidarGame
{
    /// <summary>
    /// Mini-carte tactique : carte d'occupation de la zone etudiee (1 pixel = 100 m),
    /// la base, les ennemis et la fleche du vehicule. La couleur du laser est transmise
    /// au shader de la carte. Le vehicule est automatiquement cherche s'il a ete cree
    /// apres le HUD.
    /// </summary>
    public class MinimapHUD : MonoBehaviour
    {
        /// <summary>
        /// Only a default: Init replaces it with the saved preference through SetSize, which clamps
        /// it to 120–512.
        /// </summary>
        [Tooltip("Diametre de la carte a l'ecran (px, en reference 1080p)")]
        public float sizePx = 300f;
        /// <summary>
        /// Offset from the chosen corner in reference pixels, read once in BuildUi.
        /// </summary>
        public float margin = 18f;

        [Tooltip("Coin ou se place la carte, DANS la zone HUD limitee en largeur (menu pause : Largeur du HUD)")]
        public Corner corner;
        public enum Corner { HautGauche, HautDroit, BasGauche, BasDroit }

        Canvas _canvas;
        Material _mat;
        Texture2D _occTex;
        Texture2D _arrowTex;
        RectTransform _mapRt;
        RectTransform _arrow;
        RectTransform _baseBlip;
        Image _blipImg;
        /// <summary>
        /// Fixed pool of markers reused every frame instead of creating and destroying objects.
        /// </summary>
        Blip[] _enemyBlips;

        class Blip { public GameObject go; public RectTransform rt; public Image fill; }

        // Portees fixes par palier ; passer de l'une a l'autre glisse en douceur
        // (le rayon reel est transmis au shader).
        static readonly float[] ZoomRadii = { 600f, 1400f, 3500f, 8000f, 16000f, 50000f };
        /// <summary>
        /// Index into ZoomRadii; step 1 is 1400 m, which matches the starting value of _range.
        /// </summary>
        int _zoom = 1;
        TMPro.TMP_Text _zoomLabel;
        /// <summary>
        /// Radius in metres actually shown right now; the shader and the marker placement both use
        /// it, so markers stay aligned with the map while it eases between steps.
        /// </summary>
        float _range = 1400f;
        static readonly int CenterId = Shader.PropertyToID("_Center");
        static readonly int RangeId = Shader.PropertyToID("_RangeM");
        static readonly int ScanColId = Shader.PropertyToID("_ScanColor");

        /// <summary>Preference de taille de la carte (px reference 1080p) — reglable depuis le menu pause.</summary>
        public const string SizePref = "lg_mapsz";

        Transform _vehicle;
        PointCloudRenderer _pcr;
        ScanGame _scan;

        /// <summary>
        /// BuildOccupancy must run before BuildUi, because BuildUi assigns _occTex to the map
        /// image; SetSize runs after BuildUi so that _mapRt and _arrow exist and its chevron size
        /// replaces the 30 px default.
        /// </summary>
        public void Init(TileStreamer streamer, PointCloudRenderer pcr)
        {
            _pcr = pcr;
            BuildOccupancy(streamer);
            BuildUi();
            SetSize(PlayerPrefs.GetFloat(SizePref, sizePx));
            // Le zoom s'initialise direct (pas de glissement au lancement).
            _range = ZoomRadii[_zoom];
            UpdateZoomLabel();
        }

        /// <summary>Taille de la carte (menu pause) : cadre + chevron s'adaptent.</summary>
        public void SetSize(float px)
        {
            // Chevron size is 10% of the map, kept within 20–34: a 300 px map gives 30, 120 gives
            // 20, and 512 gives 34 rather than 51.2.
            sizePx = Mathf.Clamp(px, 120f, 512f);
            if (_mapRt != null) _mapRt.sizeDelta = new Vector2(sizePx, sizePx);
            if (_arrow != null)
            {
                float s = Mathf.Clamp(sizePx * 0.10f, 20f, 34f);
                _arrow.sizeDelta = new Vector2(s, s);
            }
        }

        // ------------------------------------------------------------------
        // CARTE D'OCCUPATION (zone etudiee)
        // ------------------------------------------------------------------

        void BuildOccupancy(TileStreamer streamer)
        {
            Bounds ub = streamer.UnionBounds;
            // One cell per 100 m, limited to 8–1024 cells per axis; for example a 2350 m wide
            // union gives ceil(23.5) = 24. Outside those limits a cell is no longer 100 m, because
            // the cells always span the whole union.
            int w = Mathf.Clamp(Mathf.CeilToInt(ub.size.x / 100f), 8, 1024);
            int h = Mathf.Clamp(Mathf.CeilToInt(ub.size.z / 100f), 8, 1024);
            // Row-major, one byte per cell; 0 means no tile covers the cell.
            var px = new byte[w * h];   // 100 m de cote par pixel, tuile -> pave

            foreach (StreamedTile t in streamer.All)
            {
                // Floor on the min edge and ceil minus one on the max edge mark every cell a tile
                // touches even partly. With union min 0, size 2400 and w 24, a tile from 250 to
                // 550 gives 2.5→2 and 5.5→6−1=5, so cells 2 to 5; a tile ending exactly at 500
                // stops at cell 4.
                int x0 = Mathf.Clamp(Mathf.FloorToInt((t.bounds.min.x - ub.min.x) / ub.size.x * w), 0, w - 1);
                int x1 = Mathf.Clamp(Mathf.CeilToInt((t.bounds.max.x - ub.min.x) / ub.size.x * w) - 1, 0, w - 1);
                int z0 = Mathf.Clamp(Mathf.FloorToInt((t.bounds.min.z - ub.min.z) / ub.size.z * h), 0, h - 1);
                int z1 = Mathf.Clamp(Mathf.CeilToInt((t.bounds.max.z - ub.min.z) / ub.size.z * h) - 1, 0, h - 1);
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        px[z * w + x] = 255;
            }

            // Single-channel linear texture without mipmaps. Apply then frees the CPU copy, so the
            // pixels cannot be read back.
            _occTex = new Texture2D(w, h, TextureFormat.R8, false, true);
            _occTex.wrapMode = TextureWrapMode.Clamp;
            _occTex.filterMode = FilterMode.Bilinear;   // bords adoucis
            _occTex.SetPixelData(px, 0);
            _occTex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        }

        // ------------------------------------------------------------------
        // UI
        // ------------------------------------------------------------------

        void BuildUi()
        {
            var goC = new GameObject("MinimapCanvas");
            goC.transform.SetParent(transform, false);
            _canvas = goC.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvas with sort order 40, drawn over overlay canvases with a lower order.
            _canvas.sortingOrder = 40;
            var scaler = goC.AddComponent<CanvasScaler>();
            // Scales against 1080p, which is why every size in this class is given in reference
            // pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            scaler.dynamicPixelsPerUnit = 4f;

            // Confine a la zone HUD limitee en largeur.
            RectTransform parent = HudSafeArea.Attach(goC.transform);

            RectTransform mapRt = NewRect("Map", parent);
            bool left = corner == Corner.HautGauche || corner == Corner.BasGauche;
            bool top = corner == Corner.HautGauche || corner == Corner.HautDroit;
            // Pivot and anchors both sit on the chosen corner, so anchoredPosition is an inward
            // offset from it: BasDroit gives (1,0) and position (−18, 18).
            mapRt.pivot = mapRt.anchorMin = mapRt.anchorMax = new Vector2(left ? 0f : 1f, top ? 1f : 0f);
            mapRt.anchoredPosition = new Vector2(left ? margin : -margin, top ? -margin : margin);
            mapRt.sizeDelta = new Vector2(sizePx, sizePx);
            _mapRt = mapRt;

            RawImage mapImg = mapRt.gameObject.AddComponent<RawImage>();
            // A material per HUD instance, so the per-frame SetVector and SetFloat calls do not
            // touch a shared asset.
            _mat = new Material(LgShader.Find("LidarGame/Minimap"));
            mapImg.material = _mat;
            mapImg.texture = _occTex;
            mapImg.raycastTarget = false;

            // Base (losange avec ombre)
            _baseBlip = NewRect("BaseBlip", mapRt);
            // Markers are anchored at the map centre, so anchoredPosition is directly the offset
            // from the vehicle in UI units.
            _baseBlip.anchorMin = _baseBlip.anchorMax = new Vector2(0.5f, 0.5f);
            _baseBlip.sizeDelta = new Vector2(13f, 13f);
            // A 45° turn makes the square panel into a diamond.
            _baseBlip.localRotation = Quaternion.Euler(0f, 0f, 45f);
            RectTransform blipShadow = UiKit.Panel(_baseBlip, "Shadow",
                new Color(0f, 0f, 0f, 0.55f), 4).rectTransform;
            blipShadow.anchorMin = Vector2.zero;
            blipShadow.anchorMax = Vector2.one;
            // Moving both edges by the same amount keeps the size and shifts the shadow 1.5 right
            // and 2.5 down.
            blipShadow.offsetMin = new Vector2(1.5f, -2.5f);
            blipShadow.offsetMax = new Vector2(1.5f, -2.5f);
            _blipImg = UiKit.Panel(_baseBlip, "Fill", new Color(0.35f, 0.85f, 1f), 4);
            RectTransform blipFill = _blipImg.rectTransform;
            blipFill.anchorMin = Vector2.zero;
            blipFill.anchorMax = Vector2.one;
            blipFill.offsetMin = Vector2.zero;
            blipFill.offsetMax = Vector2.zero;
            // Hidden until Update finds a base station.
            _baseBlip.gameObject.SetActive(false);

            // Ennemis
            BuildEnemyBlips(mapRt);

            // Chevron du vehicule : ombre noire decalee dessous, chevron blanc dessus.
            _arrowTex = MakeArrowTex();
            // Created after the base and enemy markers, so as a later sibling it draws over them;
            // the shadow image is added first so the white chevron covers it.
            _arrow = NewRect("Arrow", mapRt);
            _arrow.anchorMin = _arrow.anchorMax = new Vector2(0.5f, 0.5f);
            _arrow.sizeDelta = new Vector2(30f, 30f);
            MakeArrowImage(_arrow, new Color(0f, 0f, 0f, 0.55f), new Vector2(1.5f, -2.5f));
            MakeArrowImage(_arrow, Color.white, Vector2.zero);

            // Echelle "Ø x.x km" en bas de la carte (gras, contour noir).
            RectTransform zrt = NewRect("Zoom", mapRt);
            zrt.anchorMin = zrt.anchorMax = new Vector2(0.5f, 0f);
            zrt.pivot = new Vector2(0.5f, 0f);
            zrt.anchoredPosition = new Vector2(0f, 26f);
            zrt.sizeDelta = new Vector2(160f, 20f);
            var zl = zrt.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            zl.font = UiKit.MainFontAsset; zl.fontSize = 15f; zl.fontStyle = TMPro.FontStyles.Bold;
            zl.alignment = TMPro.TextAlignmentOptions.Center;
            zl.color = new Color(1f, 1f, 1f, 0.8f); zl.raycastTarget = false; zl.enableWordWrapping = false;
            // fontMaterial returns an instance material for this label, so the outline does not
            // change other texts that use the font.
            Material zm = zl.fontMaterial;
            zm.SetColor(TMPro.ShaderUtilities.ID_OutlineColor, new Color(0f, 0f, 0f, 0.8f));
            zm.SetFloat(TMPro.ShaderUtilities.ID_OutlineWidth, 0.2f);
            _zoomLabel = zl;
        }

        void Update()
        {
            // Masquee en pause ou si l'affichage de la carte est desactive.
            bool show = !PauseMenu.IsPaused && (_pcr == null || _pcr.showMinimap);
            // Sets enabled only when the value changes.
            if (_canvas != null && _canvas.enabled != show) _canvas.enabled = show;
            if (!show || _mat == null) return;
            // Searches every frame until a vehicle exists; until then, zoom input and map updates
            // are skipped.
            if (_vehicle == null)
            {
                var v = FindAnyObjectByType<VehicleController>();
                if (v == null) return;
                _vehicle = v.transform;
            }

            // Zoom par paliers (appui par appui) ; le rayon reel glisse en douceur vers le palier choisi.
            if (!ScanGame.UpgradesOpen && InputShim.MinimapZoomPressed)
            {
                _zoom = (_zoom + 1) % ZoomRadii.Length;
                UpdateZoomLabel();
            }
            // Frame-rate independent exponential easing with a 0.1 s time constant: at 60 fps each
            // frame covers about 15% of the remaining gap, and after 0.1 s about 63% of a jump
            // from 1400 to 3500 is done.
            _range = Mathf.Lerp(_range, ZoomRadii[_zoom], 1f - Mathf.Exp(-Time.unscaledDeltaTime * 10f));

            // Carte centree sur le vehicule ; la fleche suit son cap.
            Vector3 c = _vehicle.position;
            // World x and z are packed into the xy of the shader vector.
            _mat.SetVector(CenterId, new Vector4(c.x, c.z, 0f, 0f));
            _mat.SetFloat(RangeId, _range);
            // Couleur du laser transmise au shader.
            if (_scan == null) _scan = FindAnyObjectByType<ScanGame>();
            if (_scan != null) _mat.SetColor(ScanColId, _scan.laserColor);
            // World yaw turns clockwise seen from above while UI Z rotation turns
            // counter-clockwise, hence the minus sign; a heading along world +z points the chevron
            // up.
            _arrow.localRotation = Quaternion.Euler(0f, 0f, -_vehicle.eulerAngles.y);

            // Base : position relative au vehicule, collee au bord si hors de portee.
            float half = _mapRt.sizeDelta.x * 0.5f;
            float maxR = half * 0.9f;
            bool hasBase = _scan != null && _scan.baseStation != null;
            if (_baseBlip.gameObject.activeSelf != hasBase) _baseBlip.gameObject.SetActive(hasBase);
            if (hasBase)
            {
                Vector3 bp = _scan.baseStation.position;
                // With range 1400 and half 150, a base 700 m east gives (75, 0); at 2800 m it
                // would be 300, over maxR 135, so it is pinned at (135, 0) and drawn smaller.
                Vector2 d = new Vector2(bp.x - c.x, bp.z - c.z) / _range * half;   // monde (x,z) -> UI (x,y)
                bool hors = d.sqrMagnitude > maxR * maxR;
                if (hors) d = d.normalized * maxR;
                _baseBlip.anchoredPosition = d;
                float s = hors ? 9f : 13f;
                _baseBlip.sizeDelta = new Vector2(s, s);
                _blipImg.color = _scan.Linked ? UiKit.Good : new Color(0.35f, 0.85f, 1f);
            }

            UpdateEnemyBlips(c, half, maxR);
        }

        void UpdateZoomLabel()
        {
            // Shows the diameter of the target step, not the eased radius: 1400 gives "Ø 2.8 km",
            // 600 gives "Ø 1.2 km", 50000 gives "Ø 100 km".
            if (_zoomLabel != null) _zoomLabel.text = $"Ø {ZoomRadii[_zoom] * 2f / 1000f:0.#} km";
        }

        // ------------------------------------------------------------------
        // ENNEMIS (drones, tourelles, boss) - carte tactique
        // ------------------------------------------------------------------

        void BuildEnemyBlips(RectTransform mapRt)
        {
            // Forty markers at most; enemies beyond the fortieth shown one are skipped.
            _enemyBlips = new Blip[40];
            for (int i = 0; i < _enemyBlips.Length; i++)
            {
                RectTransform rt = NewRect("EnemyBlip", mapRt);
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(11f, 11f);
                RectTransform sh = UiKit.Panel(rt, "S", new Color(0f, 0f, 0f, 0.5f), 4).rectTransform;
                sh.anchorMin = Vector2.zero; sh.anchorMax = Vector2.one;
                sh.offsetMin = new Vector2(1f, -1.5f); sh.offsetMax = new Vector2(1f, -1.5f);
                Image fill = UiKit.Panel(rt, "Fill", new Color(1f, 0.3f, 0.25f), 4);
                RectTransform fr = fill.rectTransform;
                fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
                fr.offsetMax = fr.offsetMin = Vector2.zero;
                rt.gameObject.SetActive(false);
                _enemyBlips[i] = new Blip { go = rt.gameObject, rt = rt, fill = fill };
            }
        }

        /// <summary>
        /// Fills the pool in list order; used counts the markers assigned this frame, and the rest
        /// are hidden at the end.
        /// </summary>
        void UpdateEnemyBlips(Vector3 p, float half, float maxR)
        {
            if (_enemyBlips == null) return;
            EnemyManager em = EnemyManager.Instance;
            int used = 0;
            if (em != null)
            {
                var list = em.Enemies;
                // Stops once every marker is in use.
                for (int i = 0; i < list.Count && used < _enemyBlips.Length; i++)
                {
                    Enemy e = list[i];
                    if (!e.alive) continue;
                    Vector2 d = new Vector2(e.pos.x - p.x, e.pos.z - p.z) / _range * half;
                    // Bosses and towers are pinned to the edge when out of range, but only up to
                    // 1.8× or 1.6× maxR; beyond that they are dropped.
                    if (e is Boss boss)
                    {
                        if (d.magnitude > maxR * 1.8f) continue;
                        if (d.sqrMagnitude > maxR * maxR) d = d.normalized * maxR;
                        Configure(_enemyBlips[used++], d, 15f, 45f,
                            boss.shielded ? new Color(0.55f, 0.5f, 1f) : new Color(0.95f, 0.3f, 1f));
                    }
                    else if (e is Tower)
                    {
                        if (d.magnitude > maxR * 1.6f) continue;
                        if (d.sqrMagnitude > maxR * maxR) d = d.normalized * maxR;
                        Configure(_enemyBlips[used++], d, 12f, 45f, new Color(1f, 0.28f, 0.22f));
                    }
                    else
                    {
                        // Other enemies appear only inside the map radius, as small squares that
                        // turn orange while a drone is in combat.
                        if (d.sqrMagnitude > maxR * maxR) continue;
                        bool combat = e is Drone dr && dr.state == DroneState.Combat;
                        Configure(_enemyBlips[used++], d, 6f, 0f,
                            combat ? new Color(1f, 0.55f, 0.15f) : new Color(1f, 0.38f, 0.32f));
                    }
                }
            }
            // Blips non utilises : caches
            for (int i = used; i < _enemyBlips.Length; i++)
                if (_enemyBlips[i].go.activeSelf) _enemyBlips[i].go.SetActive(false);
        }

        static void Configure(Blip b, Vector2 pos, float size, float rot, Color col)
        {
            // Called only on markers in use this frame, so it also reactivates them.
            if (!b.go.activeSelf) b.go.SetActive(true);
            b.rt.anchoredPosition = pos;
            b.rt.sizeDelta = new Vector2(size, size);
            b.rt.localRotation = Quaternion.Euler(0f, 0f, rot);
            b.fill.color = col;
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            var t = new GameObject(name, typeof(RectTransform)).transform;
            // worldPositionStays false keeps the new object's local values relative to the UI
            // parent.
            t.SetParent(parent, false);
            return (RectTransform)t;
        }

        void MakeArrowImage(RectTransform parent, Color c, Vector2 offset)
        {
            RectTransform rt = NewRect("Img", parent);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Equal offsets on both edges stretch the image over the parent, shifted without
            // resizing, which is how the shadow copy is offset.
            rt.offsetMin = offset; rt.offsetMax = offset;
            RawImage img = rt.gameObject.AddComponent<RawImage>();
            img.texture = _arrowTex;
            img.color = c;
            img.raycastTarget = false;
        }

        // ------------------------------------------------------------------
        // Chevron du vehicule - triangle blanc evide, pointe vers +y
        // ------------------------------------------------------------------

        internal static Texture2D MakeArrowTex()
        {
            const int S = 48;
            // Vertices are normalised texture coordinates; the outer triangle minus the inner
            // triangle bl–br–core leaves a chevron with a notch at its base.
            Vector2 apex = new Vector2(0.50f, 0.95f), bl = new Vector2(0.13f, 0.08f),
                    br = new Vector2(0.87f, 0.08f), core = new Vector2(0.50f, 0.34f);
            const int AA = 2;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < AA; sy++)
                        for (int sx = 0; sx < AA; sx++)
                        {
                            // Samples at 0.25 and 0.75 of each pixel on both axes, a 2×2
                            // supersample.
                            Vector2 p = new Vector2((x + 0.25f + sx * 0.5f) / S, (y + 0.25f + sy * 0.5f) / S);
                            if (InTri(p, apex, bl, br) && !InTri(p, bl, br, core)) hits++;
                        }
                    // 255/4 is 63 in integer division, so alpha takes the values 0, 63, 126, 189
                    // or 252; full coverage reaches 252, not 255.
                    px[y * S + x] = new Color32(255, 255, 255, (byte)(hits * (255 / (AA * AA))));
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Z component of the 2D cross product; its sign tells on which side of u the vector v
        /// lies.
        /// </summary>
        static float Cross(Vector2 u, Vector2 v) { return u.x * v.y - u.y * v.x; }

        static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(b - a, p - a), d2 = Cross(c - b, p - b), d3 = Cross(a - c, p - c);
            // Accepts both windings, and points on an edge count as inside.
            return (d1 >= 0f && d2 >= 0f && d3 >= 0f) || (d1 <= 0f && d2 <= 0f && d3 <= 0f);
        }

        void OnDestroy()
        {
            // Material and textures were created at runtime, so they are destroyed here along with
            // the HUD.
            if (_mat != null) Destroy(_mat);
            if (_occTex != null) Destroy(_occTex);
            if (_arrowTex != null) Destroy(_arrowTex);
        }
    }
}
