using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace LidarGame
{
    /// <summary>
    /// Sauvegarde un seul emplacement, en silence. Ce qui est persisté :
    /// niveaux des upgrades (le lvl seul, dans l'ordre de ScanGame.Ups), score, Data, position + cap du drone,
    /// grille de fouille du RevealManager, et l'historique Scan&amp;Fix (anomalies résolues + troupes détruites).
    /// Format binaire compressé avec magic « LGS1 » + compteurs. Écriture atomique (.tmp puis rename).
    /// </summary>
    public static class SaveSystem
    {
        public static bool Enabled = true;
        public static bool HasSave => File.Exists(FilePath);

        public class GameState
        {
            public int[] lvls;            // un niveau par upgrade (ordre de ScanGame.Ups)
            public float score;
            public long data;
            public bool hasDrone;
            public Vector3 pos;
            public float yaw;
            public bool[] anomalies;      // indexées par id d'anomalie (null = pas d'historique sauvegardé)
            public bool[] destroyed;      // indexées par persistId (null = idem)
        }
        public static GameState Pending;  // chargé par LoadInto()

        static float _lastSave = -999f;               // horodatage de la dernière sauvegarde
        const float SaveCooldownSec = 60f;            // délai mini entre deux sauvegardes avec throttle

        static string FilePath => Path.Combine(Application.persistentDataPath, "lidargame.sav");

        /// <summary>Sauvegarde immédiate ; avec throttled, au plus une fois toutes les 60 s.</summary>
        public static void SaveNow(ScanGame scan, bool throttled = false)
        {
            if (!Enabled || scan == null || scan.reveal == null || scan.Ups == null) return;
            // Real time since startup is used so that pausing does not stall the 60 s cooldown.
            if (throttled && Time.realtimeSinceStartup - _lastSave < SaveCooldownSec) return;
            // The timestamp is set before writing, so a failed save still starts the cooldown.
            _lastSave = Time.realtimeSinceStartup;
            try
            {
                string tmp = FilePath + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
                using (var w = new BinaryWriter(gz))
                {
                    // Write order is the file format: LoadInto must read the same fields in the
                    // same order.
                    w.Write("LGS1");
                    w.Write(scan.Ups.Length);
                    foreach (var u in scan.Ups) w.Write(u.lvl);
                    w.Write(scan.Score);
                    w.Write(scan.Data);
                    var t = scan.transform;
                    w.Write(t.position.x); w.Write(t.position.y); w.Write(t.position.z);
                    w.Write(t.eulerAngles.y);
                    scan.reveal.WriteTo(w);
                    // Historique Scan&Fix : anomalies résolues + troupes détruites.
                    var am = AnomalyManager.Instance;
                    // A missing manager writes a count of 0, which the loader leaves as a null
                    // array.
                    int an = am != null ? am.Total : 0;
                    w.Write(an);
                    for (int i = 0; i < an; i++) w.Write(am.IsResolved(i));
                    var em = EnemyManager.Instance;
                    int en = em != null ? em.PersistCount : 0;
                    w.Write(en);
                    for (int i = 0; i < en; i++) w.Write(em.IsDestroyed(i));
                }
                // Writing to .tmp first leaves the previous save intact if writing fails; the old
                // file is deleted only after the new one is complete.
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
                Debug.Log("[LidarGame] partie sauvegardee");
            }
            catch (Exception e) { Debug.LogWarning("[LidarGame] echec de sauvegarde : " + e.Message); }
        }

        /// <summary>Charge Pending + restaure la grille du RevealManager (thread principal, au démarrage).
        /// Les vieux .sav (sans la section historique) se lisent encore — les tableaux manquants restent null.</summary>
        public static void LoadInto(RevealManager reveal)
        {
            Pending = null;
            if (!File.Exists(FilePath)) return;
            try
            {
                using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                using (var r = new BinaryReader(gz))
                {
                    if (r.ReadString() != "LGS1") throw new Exception("format inconnu");
                    var gs = new GameState();
                    int n = r.ReadInt32();
                    // Counts are capped so a damaged file fails fast instead of allocating a huge
                    // array.
                    if (n < 0 || n > 64) throw new Exception("sauvegarde corrompue");
                    gs.lvls = new int[n];
                    for (int i = 0; i < n; i++) gs.lvls[i] = r.ReadInt32();
                    gs.score = r.ReadSingle();
                    gs.data = r.ReadInt64();
                    gs.pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    gs.yaw = r.ReadSingle();
                    // Every save that gets this far includes a drone position.
                    gs.hasDrone = true;
                    // A grid that does not match the current zone drops the whole save; Pending
                    // stays null.
                    if (!reveal.ReadFrom(r))
                    {
                        Debug.LogWarning("[LidarGame] sauvegarde d'une autre zone (tuiles differentes) -> ignoree");
                        return;
                    }
                    // Historique Scan&Fix (absent des sauvegardes v1 : arrêt propre, le reste tient déjà).
                    try
                    {
                        int an = r.ReadInt32();
                        // A count of 0 or above 4096 leaves the array null, meaning no history to
                        // restore.
                        if (an > 0 && an <= 4096)
                        {
                            gs.anomalies = new bool[an];
                            for (int i = 0; i < an; i++) gs.anomalies[i] = r.ReadBoolean();
                        }
                        int en = r.ReadInt32();
                        if (en > 0 && en <= 4096)
                        {
                            gs.destroyed = new bool[en];
                            for (int i = 0; i < en; i++) gs.destroyed[i] = r.ReadBoolean();
                        }
                    }
                    catch { }
                    Pending = gs;
                    Debug.Log("[LidarGame] partie chargee : score " + ((long)gs.score).ToString("n0"));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LidarGame] sauvegarde illisible (" + e.Message + ") -> nouvelle partie");
            }
        }

        /// <summary>« Nouvelle partie » : efface la sauvegarde et coupe les sauvegardes suivantes.
        /// Pas de rechargement de scène ici : le scénario qui appelle Delete recharge (ou non) lui-même.</summary>
        public static void Delete()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
            Pending = null;
            // Stops any later automatic save from rewriting the file within this session.
            Enabled = false;
            Debug.Log("[LidarGame] sauvegarde effacee — prochain lancement : nouvelle partie");
        }
    }
}
