using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LidarGame
{
    // Barrière invisible, construite d'après les tuiles RÉELLEMENT présentes dans le streamer.
    //
    // Ici, aucune géométrie n'est codée en dur : pour les quatre côtés, on mesure si une tuile
    // voisine existe ; si non, on élève une paroi.
    public class WorldBarrier
    {
        public static WorldBarrier Instance;

        /// <summary>
        /// The x index fills the high 32 bits and the z index, cast to uint so a negative value
        /// does not sign-extend, fills the low 32, so every (kx, kz) pair gets its own key.
        /// </summary>
        private static long Key(int kx, int kz) => ((long)kx << 32) ^ (uint)kz;

        private const float TILE = 1000f;
        private const float MARGIN = 5f;

        private readonly float _ox;
        private readonly float _oz;
        private readonly HashSet<long> _cells = new();
        private GameObject _walls;

        public WorldBarrier(IReadOnlyList<StreamedTile> tiles, Transform parent)
        {
            // Grille de ~1 km alignée sur le streamer (dimension mesurée : ~1000 x 1000 m).
            Vector3 c0 = tiles[0].bounds.center;
            // The origin is the west/south corner of the first tile, so cell (0,0) is that tile
            // and CellX/CellZ floor into the same grid the constructor rounds into.
            _ox = c0.x - TILE / 2f;
            _oz = c0.z - TILE / 2f;

            foreach (var t in tiles)
            {
                // Rounding absorbs small offsets in tile centres: a centre 1003 m east of tile 0
                // still maps to kx = 1.
                int kx = Mathf.RoundToInt((t.bounds.center.x - c0.x) / TILE);
                int kz = Mathf.RoundToInt((t.bounds.center.z - c0.z) / TILE);
                _cells.Add(Key(kx, kz));
            }

            BuildWalls(tiles, parent);
            Instance = this;
        }

        private int CellX(float x) => Mathf.FloorToInt((x - _ox) / TILE);
        private int CellZ(float z) => Mathf.FloorToInt((z - _oz) / TILE);

        public bool Has(float x, float z) => _cells.Contains(Key(CellX(x), CellZ(z)));

        // Repousse un point dont le sol tombera dans le vide, en conservant l'autre axe
        // pour permettre la glissade le long du mur.
        public Vector3 Clamp(Vector3 oldPos, Vector3 p)
        {
            if (Has(p.x, p.z)) return p;        // le sol existe → déplacement libre

            // A start position already off the grid has no cell to clamp into, so the move passes
            // through unchanged.
            if (!Has(oldPos.x, oldPos.z))       // sécurité : déjà hors cartographie
                return p;

            int cx = CellX(oldPos.x);
            int cz = CellZ(oldPos.z);

            // The box is the current cell shrunk by MARGIN on every side, so for cx = 2 X stays
            // within [_ox + 2005, _ox + 2995].
            float minX = _ox + cx * TILE + MARGIN;
            float maxX = _ox + (cx + 1) * TILE - MARGIN;
            float minZ = _oz + cz * TILE + MARGIN;
            float maxZ = _oz + (cz + 1) * TILE - MARGIN;

            float nx = p.x, nz = p.z;
            // Each axis is tested alone against the old position and clamped only if moving along
            // it leaves the map; the other axis keeps its motion, which lets the player slide
            // along the wall.
            if (!Has(nx, oldPos.z)) nx = Mathf.Clamp(nx, minX, maxX);
            if (!Has(oldPos.x, nz)) nz = Mathf.Clamp(nz, minZ, maxZ);
            // A diagonal step into a missing corner cell can pass both single-axis tests, so both
            // axes are clamped back into the current cell.
            if (!Has(nx, nz))
            {
                nx = Mathf.Clamp(nx, minX, maxX);
                nz = Mathf.Clamp(nz, minZ, maxZ);
            }
            return new Vector3(nx, p.y, nz);
        }

        private void BuildWalls(IReadOnlyList<StreamedTile> tiles, Transform parent)
        {
            // Hauteur des parois : monte très au-dessus du terrain le plus haut et descend
            // sous le sol. Le shader estompe le haut.
            float yMin = float.MaxValue, yMax = float.MinValue;
            foreach (var t in tiles)
            {
                yMin = Mathf.Min(yMin, t.bounds.min.y);
                yMax = Mathf.Max(yMax, t.bounds.max.y);
            }
            // Walls start 60 m below the lowest tile and rise 4000 m above the highest.
            float y0 = yMin - 60f;
            float y1 = yMax + 4000f;

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            void Quad(Vector3 a, Vector3 b, float yLow, float yHigh)
            {
                int i = verts.Count;
                verts.Add(new Vector3(a.x, yLow, a.z));
                verts.Add(new Vector3(b.x, yLow, b.z));
                verts.Add(new Vector3(b.x, yHigh, b.z));
                verts.Add(new Vector3(a.x, yHigh, a.z));

                float len = Vector3.Distance(a, b);
                // U runs along the wall and V up it, both in metres, so the texture scale does not
                // depend on wall length or height.
                uvs.Add(new Vector2(0, 0));
                uvs.Add(new Vector2(len, 0));
                uvs.Add(new Vector2(len, yHigh - yLow));
                uvs.Add(new Vector2(0, yHigh - yLow));

                // Each quad is two triangles sharing vertex i; their winding decides which side of
                // the wall faces out.
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 1);
                tris.Add(i); tris.Add(i + 3); tris.Add(i + 2);
            }

            // Rectangle couvert par une tuile. Les coordonnées utilisées pour bâtir les cases
            // sont recalculées depuis c0 : cohérentes avec Has().
            Vector3 c0 = tiles[0].bounds.center;
            foreach (var t in tiles)
            {
                int kx = Mathf.RoundToInt((t.bounds.center.x - c0.x) / TILE);
                int kz = Mathf.RoundToInt((t.bounds.center.z - c0.z) / TILE);

                float minX = _ox + kx * TILE, maxX = minX + TILE;
                float minZ = _oz + kz * TILE, maxZ = minZ + TILE;

                if (!_cells.Contains(Key(kx - 1, kz))) // bord -X : pas de tuile à l'ouest
                    Quad(new Vector3(minX, 0, minZ), new Vector3(minX, 0, maxZ), y0, y1);
                if (!_cells.Contains(Key(kx + 1, kz))) // bord +X
                    Quad(new Vector3(maxX, 0, minZ), new Vector3(maxX, 0, maxZ), y0, y1);
                if (!_cells.Contains(Key(kx, kz - 1))) // bord -Z
                    Quad(new Vector3(minX, 0, minZ), new Vector3(maxX, 0, minZ), y0, y1);
                if (!_cells.Contains(Key(kx, kz + 1))) // bord +Z
                    Quad(new Vector3(minX, 0, maxZ), new Vector3(maxX, 0, maxZ), y0, y1);
            }

            // 32-bit indices let the mesh exceed the 65 535-vertex limit of 16-bit indices when
            // many edges are open.
            var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            _walls = new GameObject("WorldBarrier");
            _walls.transform.SetParent(parent, false);
            var mf = _walls.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = _walls.AddComponent<MeshRenderer>();
            var mat = new Material(LgShader.Find("LidarGame/BarrierWall"));
            mat.SetFloat("_FadeTop", y1 - y0);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // Each wall quad adds six indices, so this is the number of walls.
            Debug.Log($"[LidarGame] barriere de monde : {tris.Count / 6} parois");
        }
    }
}
