/*
 * Tracks which 5 m cells of the world's XZ rectangle contain points and which have been revealed.
 * It keeps a CPU grid and a float RenderTexture in step. IngestPoints fills per-cell maximum
 * height and occupancy. Reveal and Unreveal update the revealed flags and draw a disk into the
 * texture through the RevealStamp material: pass 0 receives the impact time and a sweep duration,
 * and pass 1 is used for unrevealing. Shaders read the texture, area and time globals set here.
 * WriteTo and ReadFrom persist occupancy and reveal bits, and ReadFrom rebuilds the texture from
 * them.
 */
using System.IO;
using UnityEngine;

namespace LidarGame
{
    /// <summary>Per-run reveal state as a 5m-cell fog bitmap + RenderTexture on the GPU.</summary>
    public class RevealManager
    {
        // Ondes concentriques (pierre dans l'eau) depuis le dernier impact.
        // Le temps est porte par shader global (_LgTime) : les cellules revelees
        // gardent leur propre temps, ainsi l'onde de chaque impact s'etend independamment.
        const float WaveSpeed = 200f;      // front d'onde, m/s
        /// <summary>
        /// Clear value of the reveal texture for cells with no impact; RestoreTexture writes 0.004
        /// for revealed cells instead.
        /// </summary>
        const float Unrevealed = 1e9f;
        /// <summary>
        /// The most recently constructed manager; Dispose clears it only if it still points here.
        /// </summary>
        public static RevealManager Instance;

        /// <summary>
        /// Cell (cx, cz) lives at index cz * _nx + cx in every per-cell array.
        /// </summary>
        const float CELL = 5f;
        /// <summary>
        /// Sizes are floored at 1 m so cell counts and reciprocals stay finite.
        /// </summary>
        readonly float _minX, _minZ, _sizeX, _sizeZ;
        readonly int _nx, _nz;
        /// <summary>
        /// NegativeInfinity marks a cell that no point has reached yet.
        /// </summary>
        readonly float[] _height;         // max Y par cellule occupee
        readonly bool[] _occupied;
        readonly bool[] _revealed;

        RenderTexture _rt;
        Material _stamp;
        /// <summary>
        /// Denominator of PercentScanned; revealedCells is the numerator.
        /// </summary>
        public int totalOccupied { get; private set; }
        public int revealedCells { get; private set; }

        public RevealManager(Bounds worldXZ)
        {
            _minX = worldXZ.min.x; _minZ = worldXZ.min.z;
            _sizeX = Mathf.Max(worldXZ.size.x, 1f); _sizeZ = Mathf.Max(worldXZ.size.z, 1f);
            // A 1000 m side gives 200 cells; 1002 m rounds up to 201.
            _nx = Mathf.CeilToInt(_sizeX / CELL);
            _nz = Mathf.CeilToInt(_sizeZ / CELL);
            _height = new float[_nx * _nz];
            for (int i = 0; i < _height.Length; i++) _height[i] = float.NegativeInfinity;
            _occupied = new bool[_nx * _nz];
            _revealed = new bool[_nx * _nz];

            // One texel per cell, clamped to 256–8192: a 500 m world (100 cells) still gets 256
            // texels, while very large worlds get several cells per texel.
            int rtW = Mathf.Clamp(Mathf.CeilToInt(_sizeX / CELL), 256, 8192);
            int rtH = Mathf.Clamp(Mathf.CeilToInt(_sizeZ / CELL), 256, 8192);
            _rt = new RenderTexture(rtW, rtH, 0, RenderTextureFormat.RFloat)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            _rt.Create();
            // The previous active target is restored after the clear, so the caller's rendering
            // state is undisturbed.
            var prev = RenderTexture.active;
            RenderTexture.active = _rt;
            GL.Clear(false, true, new Color(Unrevealed, 0, 0, 0));
            RenderTexture.active = prev;

            _stamp = new Material(LgShader.Find("LidarGame/RevealStamp"));
            Shader.SetGlobalTexture("_LgRevealTex", _rt);
            // Packs the minimum corner and reciprocal size so shaders map world XZ to uv = (x -
            // minX) / sizeX.
            Shader.SetGlobalVector("_LgRevealArea", new Vector4(_minX, _minZ, 1f / _sizeX, 1f / _sizeZ));
            Shader.SetGlobalFloat("_LgTime", 0f);

            Instance = this;
            Debug.Log($"[LidarGame] RevealManager cree : grille {_nx}x{_nz}, zone {_sizeX:0}x{_sizeZ:0} m, RT {_rt.width}x{_rt.height}");
        }

        /// <summary>Registers point heights (world coords) into the max-height fields.</summary>
        public void IngestPoints(VPoint[] pts, int count)
        {
            // Only the first count points are read; points outside the grid are dropped, and
            // repeated hits on a cell count once toward totalOccupied.
            for (int i = 0; i < count; i++)
            {
                float wx = pts[i].x, wy = pts[i].y, wz = pts[i].z;
                // The int cast truncates toward zero, so points up to 5 m below minX or minZ still
                // land in cell 0 instead of being rejected.
                int cx = (int)((wx - _minX) / CELL), cz = (int)((wz - _minZ) / CELL);
                if (cx < 0 || cx >= _nx || cz < 0 || cz >= _nz) continue;
                int c = cz * _nx + cx;
                if (wy > _height[c]) _height[c] = wy;
                if (!_occupied[c]) { _occupied[c] = true; totalOccupied++; }
            }
        }

        /// <summary>
        /// Returns the cell's highest point, or fallback when the cell is off-grid or empty.
        /// </summary>
        public float GroundHeight(float x, float z, float fallback)
        {
            int cx = (int)((x - _minX) / CELL), cz = (int)((z - _minZ) / CELL);
            if (cx < 0 || cx >= _nx || cz < 0 || cz >= _nz) return fallback;
            float h = _height[cz * _nx + cx];
            return float.IsNegativeInfinity(h) ? fallback : h;
        }

        // Hauteur du sol meme si la cellule exacte est vide : moyenne des cellules
        // occupees voisines, en elargissant la fenetre jusqu'a trouver quelque chose
        // (sinon renvoie le fallback — typiquement le point de spawn au-dessus de la ville).
        public float GroundHeightNear(float x, float z, float fallback)
        {
            // Off-grid positions return fallback without searching.
            int cx = (int)((x - _minX) / CELL), cz = (int)((z - _minZ) / CELL);
            if (cx < 0 || cx >= _nx || cz < 0 || cz >= _nz) return fallback;
            float h = _height[cz * _nx + cx];
            if (!float.IsNegativeInfinity(h)) return h; // cellule exacte dispo
            // Searches square rings of radius 1 to 8 cells (up to 40 m) and returns the average of
            // the occupied cells on the first ring that has any. Inner rings are never mixed into
            // that average.
            for (int r = 1; r <= 8; r++)
            {
                float sum = 0f; int cnt = 0;
                // Top and bottom rows of ring r, clipped to the grid.
                int x0 = Mathf.Max(cx - r, 0), x1 = Mathf.Min(cx + r, _nx - 1);
                for (int ix = x0; ix <= x1; ix++)
                {
                    if (cz - r >= 0) { h = _height[(cz - r) * _nx + ix]; if (!float.IsNegativeInfinity(h)) { sum += h; cnt++; } }
                    if (cz + r < _nz) { h = _height[(cz + r) * _nx + ix]; if (!float.IsNegativeInfinity(h)) { sum += h; cnt++; } }
                }
                // Side columns exclude the corners already counted by the rows; for r = 1 the two
                // passes cover the 8 neighbours.
                int z0 = Mathf.Max(cz - r + 1, 0), z1 = Mathf.Min(cz + r - 1, _nz - 1);
                for (int iz = z0; iz <= z1; iz++)
                {
                    if (cx - r >= 0) { h = _height[iz * _nx + (cx - r)]; if (!float.IsNegativeInfinity(h)) { sum += h; cnt++; } }
                    if (cx + r < _nx) { h = _height[iz * _nx + (cx + r)]; if (!float.IsNegativeInfinity(h)) { sum += h; cnt++; } }
                }
                if (cnt > 0) return sum / cnt;
            }
            return fallback;
        }

        /// <summary>Envoie le temps global au shader (les onde se propagent ensuite seules).</summary>
        public void Tick(float time) => Shader.SetGlobalFloat("_LgTime", time);

        /// <summary>Reveals cells in radius around (x, z, radius). Returns newly revealed count.</summary>
        public int Reveal(float x, float z, float radius, float time)
        {
            // The texture is stamped over the whole disk even when no occupied cell changes; the
            // CPU flags only mark occupied, unrevealed cells whose centres fall inside the radius.
            StampGPU(x, z, radius, time);
            // The bounding box in cells is clamped to the grid before the per-cell centre test.
            int cx0 = Mathf.Max((int)((x - radius - _minX) / CELL), 0), cx1 = Mathf.Min((int)((x + radius - _minX) / CELL), _nx - 1);
            int cz0 = Mathf.Max((int)((z - radius - _minZ) / CELL), 0), cz1 = Mathf.Min((int)((z + radius - _minZ) / CELL), _nz - 1);
            float r2 = radius * radius;
            int newly = 0;
            for (int cz = cz0; cz <= cz1; cz++)
            {
                float wz = _minZ + (cz + 0.5f) * CELL, dz = wz - z;
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    float wx = _minX + (cx + 0.5f) * CELL, dx = wx - x;
                    if (dx * dx + dz * dz > r2) continue;
                    int c = cz * _nx + cx;
                    if (!_occupied[c] || _revealed[c]) continue;
                    _revealed[c] = true;
                    newly++;
                }
            }
            // Each cell is counted once, because already revealed cells are skipped.
            revealedCells += newly;
            return newly;
        }

        /// <summary>
        /// The sweep duration is radius / WaveSpeed: a 100 m reveal spreads its wave over 0.5 s.
        /// </summary>
        void StampGPU(float x, float z, float radius, float time)
        {
            var prev = RenderTexture.active;
            RenderTexture.active = _rt;
            _stamp.SetFloat("_StampTime", time);
            _stamp.SetFloat("_WaveSweep", radius / WaveSpeed);
            // The pass must be set before the immediate-mode quad is drawn into the active target.
            _stamp.SetPass(0);
            DiskQuad(x, z, radius);
            RenderTexture.active = prev;
        }

        /// <summary>
        /// Uses the material's second pass on the same disk quad, without time parameters.
        /// </summary>
        void UnstampGPU(float x, float z, float radius)
        {
            var prev = RenderTexture.active;
            RenderTexture.active = _rt;
            _stamp.SetPass(1);
            DiskQuad(x, z, radius);
            RenderTexture.active = prev;
        }

        /// <summary>
        /// Vertices are the disk's bounding square in normalised texture space, which GL.LoadOrtho
        /// maps onto the active target. Texcoords span 0..1 across that square.
        /// </summary>
        void DiskQuad(float x, float z, float radius)
        {
            float u0 = (x - radius - _minX) / _sizeX, u1 = (x + radius - _minX) / _sizeX;
            float v0 = (z - radius - _minZ) / _sizeZ, v1 = (z + radius - _minZ) / _sizeZ;
            GL.PushMatrix(); GL.LoadOrtho();
            GL.Begin(GL.QUADS);
            GL.TexCoord2(0, 0); GL.Vertex3(u0, v0, 0);
            GL.TexCoord2(1, 0); GL.Vertex3(u1, v0, 0);
            GL.TexCoord2(1, 1); GL.Vertex3(u1, v1, 0);
            GL.TexCoord2(0, 1); GL.Vertex3(u0, v1, 0);
            GL.End(); GL.PopMatrix();
        }

        /// <summary>Masks revealed cells in radius around (x, z) back. Returns cleared count.</summary>
        public int Unreveal(float x, float z, float radius)
        {
            // Clears revealed flags inside the radius regardless of occupancy and subtracts them
            // from revealedCells.
            UnstampGPU(x, z, radius);
            int cx0 = Mathf.Max((int)((x - radius - _minX) / CELL), 0), cx1 = Mathf.Min((int)((x + radius - _minX) / CELL), _nx - 1);
            int cz0 = Mathf.Max((int)((z - radius - _minZ) / CELL), 0), cz1 = Mathf.Min((int)((z + radius - _minZ) / CELL), _nz - 1);
            float r2 = radius * radius;
            int cleared = 0;
            for (int cz = cz0; cz <= cz1; cz++)
            {
                float wz = _minZ + (cz + 0.5f) * CELL, dz = wz - z;
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    float wx = _minX + (cx + 0.5f) * CELL, dx = wx - x;
                    if (dx * dx + dz * dz > r2) continue;
                    int c = cz * _nx + cx;
                    if (!_revealed[c]) continue;
                    _revealed[c] = false; cleared++;
                }
            }
            revealedCells -= cleared;
            return cleared;
        }

        /// <summary>
        /// Zero before any points are ingested, which avoids dividing by zero.
        /// </summary>
        public float PercentScanned => totalOccupied > 0 ? 100f * revealedCells / totalOccupied : 0f;

        /// <summary>Fraction de couverture (0..1) du scan dans un disque centre (x,z,rayon) : cellules occupees revelees / total.
        /// Utilise l'etat CPU (pas de readback GPU). Pour "zone scannee a l'endroit precis du tir".</summary>
        public float RevealedFraction(float x, float z, float radius)
        {
            // Counts only occupied cells whose centres are inside the disk; a disk with none
            // returns 0, the same as nothing scanned.
            int cx0 = Mathf.Max((int)((x - radius - _minX) / CELL), 0), cx1 = Mathf.Min((int)((x + radius - _minX) / CELL), _nx - 1);
            int cz0 = Mathf.Max((int)((z - radius - _minZ) / CELL), 0), cz1 = Mathf.Min((int)((z + radius - _minZ) / CELL), _nz - 1);
            float r2 = radius * radius;
            int occ = 0, rev = 0;
            for (int cz = cz0; cz <= cz1; cz++)
            {
                float wz = _minZ + (cz + 0.5f) * CELL, dz = wz - z;
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    float wx = _minX + (cx + 0.5f) * CELL, dx = wx - x;
                    if (dx * dx + dz * dz > r2) continue;
                    int c = cz * _nx + cx;
                    if (!_occupied[c]) continue;
                    occ++;
                    if (_revealed[c]) rev++;
                }
            }
            return occ > 0 ? (float)rev / occ : 0f;
        }

        // ---- save ----
        public void WriteTo(BinaryWriter w)
        {
            // Layout: origin, grid size, the two counters, then occupancy bits and revealed bits,
            // each (cells + 7) / 8 bytes. Heights are not saved.
            w.Write(_minX); w.Write(_minZ); w.Write(_nx); w.Write(_nz);
            w.Write(totalOccupied); w.Write(revealedCells);
            WriteBits(w, _occupied);
            WriteBits(w, _revealed);
        }

        public bool ReadFrom(BinaryReader r)
        {
            float mx = r.ReadSingle(), mz = r.ReadSingle();
            int nx = r.ReadInt32(), nz = r.ReadInt32();
            // A save for a different grid or origin is rejected by exact comparison before any
            // state changes. Occupancy is then overwritten from the file rather than merged.
            if (nx != _nx || nz != _nz || mx != _minX || mz != _minZ) return false;
            totalOccupied = r.ReadInt32(); revealedCells = r.ReadInt32();
            ReadBits(r, _occupied);
            ReadBits(r, _revealed);
            // The texture is rebuilt from the flags, because the CPU arrays alone do not update
            // the GPU.
            RestoreTexture();
            return true;
        }

        static void WriteBits(BinaryWriter w, bool[] b)
        {
            // Bit i of the array goes to byte i / 8, bit i % 8; cell 10 becomes bit 2 of byte 1.
            var bytes = new byte[(b.Length + 7) / 8];
            for (int i = 0; i < b.Length; i++) if (b[i]) bytes[i >> 3] |= (byte)(1 << (i & 7));
            w.Write(bytes);
        }

        static void ReadBits(BinaryReader r, bool[] b)
        {
            // Reads exactly the byte count that WriteBits wrote for an array of this length.
            var bytes = r.ReadBytes((b.Length + 7) / 8);
            for (int i = 0; i < b.Length; i++) b[i] = (bytes[i >> 3] & (1 << (i & 7))) != 0;
        }

        /// <summary>
        /// Each texel takes the nearest cell's flag; impact times are not saved, so revealed cells
        /// get the fixed value 0.004.
        /// </summary>
        void RestoreTexture()
        {
            if (_rt == null) return;
            int W = _rt.width, H = _rt.height;
            var px = new float[W * H];
            for (int v = 0; v < H; v++)
            {
                // Texel row v maps to cell row (v + 0.5) × _nz / H; with H 256 and _nz 100, rows
                // 0–2 all read cell row 0.
                int cz = Mathf.Clamp((int)((v + 0.5f) * _nz / H), 0, _nz - 1) * _nx;
                int o = v * W;
                for (int u = 0; u < W; u++)
                {
                    int cx = Mathf.Clamp((int)((u + 0.5f) * _nx / W), 0, _nx - 1);
                    px[o + u] = _revealed[cz + cx] ? 0.004f : Unrevealed;
                }
            }
            // Linear (non-sRGB) float texture, uploaded once and then made non-readable; it is
            // destroyed after the blit.
            var tex = new Texture2D(W, H, TextureFormat.RFloat, false, true);
            tex.SetPixelData(px, 0);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            var prev = RenderTexture.active;
            // Graphics.Blit changes the active render target, so the previous one is restored.
            Graphics.Blit(tex, _rt);
            RenderTexture.active = prev;
            Object.Destroy(tex);
        }

        /// <summary>
        /// Instance is cleared only when it is still this manager, so a newer manager stays
        /// published.
        /// </summary>
        public void Dispose()
        {
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); _rt = null; }
            if (_stamp != null) Object.Destroy(_stamp);
            if (Instance == this) Instance = null;
        }
    }
}
