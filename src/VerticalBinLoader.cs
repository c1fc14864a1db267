/*
 * Reads .lidarbin point tiles into caller-provided VPoint arrays. ReadHeaderBounds reads only the
 * header and returns false on a bad file. ParseInto checks the same header, throwing on error,
 * caps the point count, and then decodes either version 2 (fixed 16-bit quantized points) or
 * version 3 (deflated levels of delta-coded byte planes). For version 3, a xorshift generator
 * seeded from the tile's point count picks a subset within the last level needed and shuffles each
 * level. The result is the same for a given file and cap. A TileScratch passed in by the caller
 * holds buffers that grow as needed and are reused from one tile to the next.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace LidarGame
{
    /// <summary>
    /// Scratch buffers réutilisés tuile après tuile (évite d'allouer à chaque lecture).
    /// </summary>
    public sealed class TileScratch
    {
        internal byte[] bytes;     // lecture brute du niveau (v2 : le niveau entier)
        internal ushort[] u16;     // vue u16 du buffer v2 (BlockCopy)
        internal byte[] planes;    // inflate v3

        /// <summary>
        /// Only grows the buffer and never shrinks it; old contents are not copied, so callers must
        /// refill it after each call.
        /// </summary>
        internal static void Ensure(ref byte[] b, int size)
        {
            if (b == null || b.Length < size) b = new byte[size];
        }
        internal static void Ensure(ref ushort[] b, int size)
        {
            if (b == null || b.Length < size) b = new ushort[size];
        }
    }

    /// <summary>
    /// Tuile .lidarbin. Header 36 octets :
    /// "LTIL" magic · int version · int n · float[6] bbox. Payloads : v2 = n × (u16 x, u16 y, u16 z, u16 intensité) ; v3 =
    /// int L niveaux, L × {i32 nPoints, i32 octetsDeflate} puis les L flux deflate
    /// (plans par point : code morton delta u32, altitude delta u16, intensité delta u8).
    /// v3 tire les points au sort (xorshift seedé) : tout préfixe = couverture uniforme du nuage.
    /// </summary>
    public static class BinTile
    {
        /// <summary>
        /// 4 magic bytes, 4 for version, 4 for n and 24 for six floats make 36.
        /// </summary>
        public const int HEADER = 36;

        static bool CheckMagic(byte[] head)
        {
            return head[0] == 'L' && head[1] == 'T' && head[2] == 'I' && head[3] == 'L';
        }

        /// <summary>bbox uniquement (passe cheap pour le clip sans payer la décompression).</summary>
        public static bool ReadHeaderBounds(string path, out Bounds bounds, out int n)
        {
            bounds = default;
            n = 0;
            // A 64-byte buffer is enough here because only the 36-byte header is read.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64))
            {
                var head = new byte[HEADER];
                if (fs.Read(head, 0, HEADER) != HEADER || !CheckMagic(head)) return false;
                int ver = BitConverter.ToInt32(head, 4);
                if (ver != 2 && ver != 3) return false;
                n = BitConverter.ToInt32(head, 8);
                var f = new float[6];
                for (int k = 0; k < 6; k++) f[k] = BitConverter.ToSingle(head, 12 + k * 4);
                // The file stores min x, y, z then max x, y, z; the second and third components
                // are swapped, so the file's third axis becomes Unity's up axis.
                var min = new Vector3(f[0], f[2], f[1]);
                var max = new Vector3(f[3], f[5], f[4]);
                bounds = new Bounds((min + max) * 0.5f, max - min);
                return true;
            }
        }

        /// <summary>Remplit dst[0..len) et retourne len (= min(n, maxPoints, dst.Length)).</summary>
        public static int ParseInto(string path, int maxPoints, VPoint[] dst, TileScratch scratch, out Bounds bounds)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                var head = new byte[HEADER];
                if (fs.Read(head, 0, HEADER) != HEADER || !CheckMagic(head))
                    throw new Exception("format invalide: " + Path.GetFileName(path));
                int version = BitConverter.ToInt32(head, 4);
                if (version != 2 && version != 3)
                    throw new Exception("version " + version + " inconnue -> relancer le bake");
                int n = BitConverter.ToInt32(head, 8);
                var f = new float[6];
                for (int k = 0; k < 6; k++) f[k] = BitConverter.ToSingle(head, 12 + k * 4);
                var min = new Vector3(f[0], f[2], f[1]);
                var max = new Vector3(f[3], f[5], f[4]);
                bounds = new Bounds((min + max) * 0.5f, max - min);

                // For example, with n = 100000, maxPoints = 20000 and dst of length 50000, len is
                // 20000; a maxPoints of 0 or less means no cap.
                int len = n;
                if (maxPoints > 0 && maxPoints < len) len = maxPoints;
                if (dst.Length < len) len = dst.Length;
                if (len <= 0) return 0;
                return version == 2 ? ParseV2(fs, f, len, dst, scratch)
                                    : ParseV3(fs, f, n, len, dst, scratch);
            }
        }

        static int ParseV2(FileStream fs, float[] bb, int n, VPoint[] dst, TileScratch s)
        {
            // Here n is the already capped len, at 8 bytes per point.
            TileScratch.Ensure(ref s.bytes, n * 8);
            TileScratch.Ensure(ref s.u16, n * 4);
            long need = (long)n * 8;
            int total = 0;
            while (total < need)
            {
                int read = fs.Read(s.bytes, total, (int)(need - total));
                if (read <= 0) break;
                total += read;
            }
            // If the file ends early, only whole points are kept and fewer than requested are
            // returned, without an error.
            n = total / 8;
            // BlockCopy copies the bytes as-is, so the values are read in the machine's byte
            // order, as BitConverter does for the header.
            Buffer.BlockCopy(s.bytes, 0, s.u16, 0, n * 8);
            // 65535 steps span each bbox axis; a 100 m wide tile gives steps of about 1.5 mm.
            float kx = (bb[3] - bb[0]) / 65535f, ky = (bb[4] - bb[1]) / 65535f, kz = (bb[5] - bb[2]) / 65535f;
            for (int i = 0; i < n; i++)
            {
                int o = i * 4;
                // Only the high byte of the 16-bit intensity is kept, as a grey level.
                byte ib = (byte)(s.u16[o + 3] >> 8);
                dst[i] = new VPoint {
                    x = bb[0] + s.u16[o] * kx, y = bb[2] + s.u16[o + 2] * kz, z = bb[1] + s.u16[o + 1] * ky,
                    c = new Color32(ib, ib, ib, 255)
                };
            }
            return n;
        }

        static int ParseV3(FileStream fs, float[] bb, int n, int len, VPoint[] dst, TileScratch s)
        {
            var cnt4 = new byte[4];
            ReadExact(fs, cnt4, 4);
            int L = BitConverter.ToInt32(cnt4, 0);
            // A level count outside 1..256 is rejected before any arrays are sized from it.
            if (L <= 0 || L > 256) throw new Exception("nombre de niveaux invalide (" + L + ")");
            var cnt = new int[L];
            var cb = new int[L];
            TileScratch.Ensure(ref s.bytes, L * 8);
            // The level table has 8 bytes per level: point count, then compressed size.
            ReadExact(fs, s.bytes, L * 8);
            for (int i = 0; i < L; i++)
            {
                cnt[i] = BitConverter.ToInt32(s.bytes, i * 8);
                cb[i] = BitConverter.ToInt32(s.bytes, i * 8 + 4);
            }

            // x and the file's second axis use 8191 steps, while height uses 16383.
            float kx = (bb[3] - bb[0]) / 8191f, ky = (bb[4] - bb[1]) / 8191f, kz = (bb[5] - bb[2]) / 16383f;
            // Graine dérivée du nombre de points de la tuile.
            uint rng = 0x9E3779B9u ^ (uint)n;
            int filled = 0;
            // The loop stops once len points are filled, so later levels are never read or
            // inflated.
            for (int i = 0; i < L && filled < len; i++)
            {
                int c = cnt[i];
                // An empty level still has compressed bytes in the stream, so they are skipped to
                // reach the next level.
                if (c <= 0) { fs.Seek(cb[i], SeekOrigin.Current); continue; }
                TileScratch.Ensure(ref s.bytes, cb[i]);
                ReadExact(fs, s.bytes, cb[i]);
                // Each point uses 7 bytes: four Morton code planes, two height planes and one
                // intensity plane.
                int need = 7 * c;
                TileScratch.Ensure(ref s.planes, need);
                using (var ms = new MemoryStream(s.bytes, 0, cb[i], false))
                using (var df = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    int got = 0;
                    while (got < need)
                    {
                        int r = df.Read(s.planes, got, need - got);
                        if (r <= 0) break;
                        got += r;
                    }
                    if (got != need) throw new Exception("niveau " + i + " tronque (" + got + "/" + need + ")");
                }

                // For example, with len = 5000 and levels of 4000 then 8000 points, the first
                // level is taken whole and 1000 points are sampled from the second.
                int take = Math.Min(c, len - filled);
                DecodeLevel(s.planes, c, take, dst, filled, bb, kx, ky, kz, ref rng);
                // Only the range just written is shuffled, which removes the decode order from
                // within that level.
                Shuffle(dst, filled, take, ref rng);
                filled += take;
            }
            return filled;
        }

        // Décodage d'un niveau : morton → (x,z), altitude et intensité cumulées.
        // Prend tout si take==c, sinon tirage Algorithm S.
        static void DecodeLevel(byte[] p, int c, int take, VPoint[] dst, int at,
                                float[] bb, float kx, float ky, float kz, ref uint rng)
        {
            // The planes are stored one after another, each c bytes long, so byte k of point i is
            // at k·c + i.
            int o1 = c, o2 = 2 * c, o3 = 3 * c, ohl = 4 * c, ohh = 5 * c, ic = 6 * c;
            uint code = 0;
            int hacc = 0;
            byte I = 0;
            if (take == c)
            {
                for (int i = 0; i < c; i++)
                {
                    // The Morton code accumulates deltas in uint and may wrap; height is kept
                    // modulo 65536 and the intensity byte wraps at 256.
                    code += (uint)p[i] | ((uint)p[o1 + i] << 8) | ((uint)p[o2 + i] << 16) | ((uint)p[o3 + i] << 24);
                    hacc = (hacc + (p[ohl + i] | (p[ohh + i] << 8))) & 0xFFFF;
                    I += p[ic + i];
                    // Even bits give x and odd bits give the file's second axis. For example, code
                    // 11 (1011 in binary) gives x = 1 and z = 3.
                    uint u = Compact1By1(code), w = Compact1By1(code >> 1);
                    dst[at + i] = new VPoint {
                        x = bb[0] + u * kx, y = bb[2] + hacc * kz, z = bb[1] + w * ky,
                        c = new Color32(I, I, I, 255)
                    };
                }
                return;
            }
            int todo = take;
            int outIdx = at;
            for (int i = 0; i < c && todo > 0; i++)
            {
                // Deltas are accumulated for every point, including skipped ones, so the running
                // values stay correct.
                code += (uint)p[i] | ((uint)p[o1 + i] << 8) | ((uint)p[o2 + i] << 16) | ((uint)p[o3 + i] << 24);
                hacc = (hacc + (p[ohl + i] | (p[ohh + i] << 8))) & 0xFFFF;
                I += p[ic + i];
                if (Next(ref rng) % (uint)(c - i) >= (uint)todo) continue;
                uint u = Compact1By1(code), w = Compact1By1(code >> 1);
                dst[outIdx++] = new VPoint {
                    x = bb[0] + u * kx, y = bb[2] + hacc * kz, z = bb[1] + w * ky,
                    c = new Color32(I, I, I, 255)
                };
                todo--;
            }
        }

        // Fisher-Yates seedé sur dst[at..at+len).
        static void Shuffle(VPoint[] dst, int at, int len, ref uint rng)
        {
            for (int i = len - 1; i > 0; i--)
            {
                // j is drawn from 0..i; each draw advances the same generator used by DecodeLevel.
                int j = (int)(Next(ref rng) % (uint)(i + 1));
                (dst[at + i], dst[at + j]) = (dst[at + j], dst[at + i]);
            }
        }

        // Désentrelace les bits pairs (code morton → coordonnée).
        static uint Compact1By1(uint x)
        {
            // Each step halves the gaps between the kept bits, packing the 16 even bits into the
            // low half.
            x &= 0x55555555;
            x = (x | (x >> 1)) & 0x33333333;
            x = (x | (x >> 2)) & 0x0F0F0F0F;
            x = (x | (x >> 4)) & 0x00FF00FF;
            x = (x | (x >> 8)) & 0x0000FFFF;
            return x;
        }

        // xorshift32 : doit RESTER bit-identique (ordre des tirages).
        static uint Next(ref uint s)
        {
            // The shifts 13, 17 and 5 and the number of calls in DecodeLevel and Shuffle decide
            // which points are kept; changing either changes the points returned for the same
            // file.
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            return s;
        }

        static void ReadExact(FileStream fs, byte[] buf, int count)
        {
            int total = 0;
            while (total < count)
            {
                int r = fs.Read(buf, total, count - total);
                // Unlike the read loop in ParseV2, an early end of file here throws instead of
                // returning fewer points.
                if (r <= 0) throw new Exception("fichier tronque");
                total += r;
            }
        }
    }
}
