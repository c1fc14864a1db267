/*
 * Synthesizes sound effects in code as mono sample arrays, bakes them into AudioClips and plays
 * them one-shot through one hidden, lazily created AudioSource. Each public trigger builds its
 * clip on first use, caches it in its static field and reuses it afterwards. MakeUploadLoop
 * instead returns a new clip on each call and plays nothing itself.
 */
using UnityEngine;

// Alle Effekte werden synthetisch gerendert: kurze Töne mit exponentiellem
// Abklingen, es werden keine Audio-Dateien benötigt.

namespace LidarGame
{
    public static class Sfx
    {
        const int SR = 44100;
        static AudioSource _src;
        static AudioClip _uiMove, _uiDeny, _buy, _link, _unlink, _milestone;

        static AudioSource Src
        {
            get
            {
                // Unity's overloaded null check also catches a destroyed source, which is then
                // rebuilt; spatialBlend 0 keeps playback 2D.
                if (_src == null)
                {
                    var go = new GameObject("SfxSource");
                    go.hideFlags = HideFlags.HideInHierarchy;
                    _src = go.AddComponent<AudioSource>();
                    _src.spatialBlend = 0f;
                }
                return _src;
            }
        }

        static void Play(AudioClip c, float vol) { Src.PlayOneShot(c, vol); }

        /// <summary>
        /// Unity's Object-to-bool test treats a missing or destroyed clip as false, so the clip is
        /// synthesized and stored before playing.
        /// </summary>
        public static void UiMove()   { Play(_uiMove ? _uiMove : (_uiMove = MakeUiMove()), 0.35f); }
        public static void UiDeny()   { Play(_uiDeny ? _uiDeny : (_uiDeny = MakeUiDeny()), 0.5f); }
        public static void Buy()      { Play(_buy ? _buy : (_buy = MakeLinkTones(1046.5, 1568, 9)), 0.55f); }
        public static void Link()     { Play(_link ? _link : (_link = MakeLinkTones(523.25, 784, 7)), 0.6f); }
        /// <summary>
        /// Uses the same generator as Link with the two frequencies swapped, so the second tone
        /// falls instead of rising.
        /// </summary>
        public static void Unlink()   { Play(_unlink ? _unlink : (_unlink = MakeLinkTones(784, 523.25, 7)), 0.45f); }
        public static void Milestone(){ Play(_milestone ? _milestone : (_milestone = MakeMilestone()), 0.7f); }

        static AudioClip Bake(string name, int n, float[] data)
        {
            var c = AudioClip.Create(name, n, 1, SR, false);
            c.SetData(data, 0);
            return c;
        }

        static AudioClip MakeUiMove()
        {
            int n = (int)(SR * 0.05);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                // exp(-140t) leaves about 0.0009 of the level at the 0.05 s end, and Min(t*2000,
                // 1) fades in over the first 0.5 ms to avoid a click.
                d[i] = (float)(System.Math.Sin(2 * System.Math.PI * 1900 * t) * System.Math.Exp(-t * 140) * 0.5
                               * System.Math.Min(t * 2000, 1));
            }
            return Bake("uiMove", n, d);
        }

        static AudioClip MakeUiDeny()
        {
            int n = (int)(SR * 0.20);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                double v = System.Math.Sin(2 * System.Math.PI * 165 * t) * System.Math.Exp(-t * 28) * 0.45
                         + System.Math.Sin(2 * System.Math.PI * 110 * t) * System.Math.Exp(-t * 22) * 0.3;
                d[i] = (float)(v * System.Math.Min(t * 900, 1));
            }
            return Bake("uiDeny", n, d);
        }

        /// <summary>Zwei aufsteigende (bzw. absteigende) Töne, pings-Style.</summary>
        static AudioClip MakeLinkTones(double f1, double f2, double decay2)
        {
            int n = (int)(SR * 0.55);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                double v = System.Math.Sin(2 * System.Math.PI * f1 * t) * System.Math.Exp(-t * 16) * 0.35;
                // The second tone enters at 0.085 s (about 3748 samples), and t2 restarts its
                // phase from zero there.
                if (t >= 0.085)
                {
                    double t2 = t - 0.085;
                    v += System.Math.Sin(2 * System.Math.PI * f2 * t2) * System.Math.Exp(-t2 * decay2) * 0.4;
                }
                // The peak is at most 0.35 + 0.4 = 0.75, and the 700/s ramp reaches full level
                // after about 1.4 ms.
                d[i] = (float)(v * System.Math.Min(t * 700, 1));
            }
            return Bake("tones" + (int)f1, n, d);
        }

        static AudioClip MakeMilestone()
        {
            int n = (int)(SR * 1.2);
            var d = new float[n];
            double[] notes = { 392.00, 523.25, 659.25, 784.00 }; // G4 C5 E5 G5
            for (int k = 0; k < notes.Length; k++)
            {
                // Onsets sit about 0.09 s (roughly 3969 samples) apart, and += layers each note
                // onto the shared buffer so they ring together.
                int onset = (int)(k * 0.09 * SR);
                // The top note is louder and decays at 2.6/s instead of 6/s, so it carries the
                // tail.
                double amp = k == notes.Length - 1 ? 0.26 : 0.18;
                for (int i = onset; i < n; i++)
                {
                    double t = (i - onset) / (double)SR;
                    double e = System.Math.Exp(-t * (k == notes.Length - 1 ? 2.6 : 6.0)) * System.Math.Min(t * 400, 1);
                    d[i] += (float)((System.Math.Sin(2 * System.Math.PI * notes[k] * t)
                                    + 0.35 * System.Math.Sin(2 * System.Math.PI * notes[k] * 2 * t)) * e * amp);
                }
            }
            return Bake("milestone", n, d);
        }

        /// <summary>Dauer-Loop für den Upload-Fortschritt.</summary>
        public static AudioClip MakeUploadLoop()
        {
            const int n = (int)(SR * 1.4);
            var d = new float[n];
            // The fixed seed makes every call produce identical sample data.
            var rnd = new System.Random(777);
            for (int i = 0; i < 62; i++)
            {
                // Each of the 62 short sine bursts is 1500 to 3700 Hz and 264 to 881 samples long;
                // capping the onset at n - 2450 leaves room for the longest burst.
                int onset = rnd.Next(n - 2450);
                double f = 1500 + rnd.NextDouble() * 2200;
                int dur = (int)(SR * (0.006 + rnd.NextDouble() * 0.014));
                double amp = 0.1 + rnd.NextDouble() * 0.2;
                for (int k = 0; k < dur && onset + k < n; k++)
                {
                    double t = k / (double)SR;
                    d[onset + k] += (float)(System.Math.Sin(2 * System.Math.PI * f * t)
                                            * System.Math.Exp(-t * 300) * amp);
                }
            }
            // Normalizes the peak to 0.5; starting m at 1e-6 avoids dividing by zero on silent
            // data.
            float m = 1e-6f;
            for (int i = 0; i < n; i++) m = Mathf.Max(m, Mathf.Abs(d[i]));
            for (int i = 0; i < n; i++) d[i] *= 0.5f / m;
            return Bake("uploadLoop", n, d);
        }
    }
}
