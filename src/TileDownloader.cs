/*
 * Downloads every tile listed in a remote manifest into a local folder and shows progress on a UI
 * page it builds itself. Begin resets all counters and starts Run, which fetches the manifest,
 * wipes earlier downloads when the catalog text changed, then starts Workers coroutines that share
 * the _next cursor, the counters and the per-worker progress slots. Run waits for all workers and
 * writes a completion marker only when no file failed. Update reads the shared state ten times per
 * second to draw speed, ETA, bar and log. BuildUi must run before Begin, since Begin, Finish and
 * Run use _page, _cancelTxt and _fill without null checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LidarGame
{
    // Téléchargement des tuiles pour le jeu hors ligne, vers persistentDataPath. Les fichiers sont
    // téléchargés directement à leur destination finale (un .part renommé à la fin, pas de copie) :
    // l'internet est le facteur limitant, une seconde écriture serait du temps mort. Reprise sur
    // interruption (fichier déjà présent = sauté). Parallélisé sur Workers connexions — un seul
    // flux TCP plafonne souvent bien en dessous de la bande passante disponible.
    public class TileDownloader : MonoBehaviour
    {
        /// <summary>
        /// Also sizes _wProg and _wBytes: worker index w owns slot w in both arrays.
        /// </summary>
        const int Workers = 4;   // connexions simultanées
        const int Tries = 3;     // essais par fichier avant d'échouer (les ratés repartent au lancement suivant)

        /// <summary>
        /// Every tile, .part file, the marker and the catalog live here; the workers and
        /// WipeDownloaded build all their paths from this folder.
        /// </summary>
        public static string TilesFolder => Path.Combine(Application.persistentDataPath, "baked_tiles");
        /// <summary>
        /// True when either the given dev folder or the baked_tiles folder under streamingAssets
        /// holds at least one tile_*.bin. A null or empty devFolder only skips the first check, and
        /// any IO exception yields false instead of propagating.
        /// </summary>
        public static bool HasDevTiles(string devFolder)
        {
            try
            {
                if (!string.IsNullOrEmpty(devFolder) && Directory.Exists(devFolder) && Directory.GetFiles(devFolder, "tile_*.bin").Length > 0) return true;
                string sa = Path.Combine(Application.streamingAssetsPath, "baked_tiles");
                return Directory.Exists(sa) && Directory.GetFiles(sa, "tile_*.bin").Length > 0;
            }
            catch { return false; }
        }

        // Téléchargement (web/manifeste) terminé avec succès : ce marqueur prime sur le catalogue
        // inclus dans l'APK — sinon, dès que l'app embarque une présélection, les données
        // téléchargées seraient ignorées au démarrage suivant.
        public static bool HasDownloaded => File.Exists(MarkerPath);
        /// <summary>
        /// Written by Run only after a pass with zero failures, so HasDownloaded stays false after
        /// a partial or cancelled download.
        /// </summary>
        const string Marker = "download_complete.txt";
        static string MarkerPath => Path.Combine(TilesFolder, Marker);
        /// <summary>
        /// Holds the raw manifest body of the last run; Run writes it before any tile is fetched.
        /// </summary>
        static string CatalogPath => Path.Combine(TilesFolder, "catalog.txt");

        // Catalogue des fichiers tuiles actuellement téléchargés (manifeste). Comparé au nouveau
        // catalogue : s'ils ne correspondent pas (nouvelle zone), les tuiles orphelines sont
        // supprimées — sinon elles s'additionnent dans l'espace disque.
        // Catalogue normalisé pour comparaison : retours chariot et espaces de bord effacés.
        public static string NormalizeCatalog(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("\r", "").Trim();

        /// <summary>
        /// Null when the file is missing or unreadable; NormalizeCatalog turns that into "", which
        /// Run treats as no previous install. Example: a stored "a\r\nb\n" and a new "a\nb" both
        /// normalize to "a\nb", so line endings alone never trigger a wipe.
        /// </summary>
        public static string StoredCatalog
        {
            get { try { return File.Exists(CatalogPath) ? File.ReadAllText(CatalogPath) : null; } catch { return null; } }
        }

        /// <summary>
        /// A partial download leaves no marker, so it counts as absent here unless dev tiles exist.
        /// </summary>
        public static bool TilesPresent(string devFolder) => HasDevTiles(devFolder) || HasDownloaded;

        // Suppression de tout ce que la dernière installation a téléchargé (zone précédente).
        public static void WipeDownloaded()
        {
            // Only tile_*.bin, .part, the marker and the catalog are deleted; other file names in
            // the folder stay. An exception stops the deletions midway and is only logged, leaving
            // files already removed gone.
            try
            {
                if (!Directory.Exists(TilesFolder)) return;
                foreach (string f in Directory.GetFiles(TilesFolder, "tile_*.bin")) File.Delete(f);
                foreach (string f in Directory.GetFiles(TilesFolder, "*.part")) File.Delete(f);
                if (File.Exists(MarkerPath)) File.Delete(MarkerPath);
                if (File.Exists(CatalogPath)) File.Delete(CatalogPath);
                Debug.Log("[LidarGame] tuiles locales effacees (nouvelle zone)");
            }
            catch (Exception e) { Debug.LogWarning("[LidarGame] nettoyage tuiles : " + e.Message); }
        }

        /// <summary>
        /// References filled by BuildUi and read by Begin, Finish and Update.
        /// </summary>
        GameObject _page;
        TMP_Text _log, _stats, _counter, _pct;
        RectTransform _fill;
        Button _cancelBtn;
        TMP_Text _cancelTxt;
        /// <summary>
        /// Kept so a retry can call Begin again with the same callbacks.
        /// </summary>
        Action _onDone, _onCancel;

        string _manifestUrl;
        /// <summary>
        /// Built by Run from the manifest; workers read it by index.
        /// </summary>
        List<string> _urls;
        /// <summary>
        /// Rolling log capped at 64 entries by Log; Update shows its tail.
        /// </summary>
        readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Requests in flight, so Cancel can abort them.
        /// </summary>
        readonly List<UnityWebRequest> _active = new List<UnityWebRequest>();
        /// <summary>
        /// Fraction and byte count of the file each worker is downloading right now; reset to 0
        /// once the request ends so Update doesn't count a finished file twice.
        /// </summary>
        readonly float[] _wProg = new float[Workers];
        readonly long[] _wBytes = new long[Workers];
        /// <summary>
        /// _next is the shared work cursor: coroutines all run on the main thread, so each _next++
        /// hands out a distinct index without locking.
        /// </summary>
        int _next, _filesDone, _filesTotal, _skipped, _failures;
        long _bytesDone;
        /// <summary>
        /// _running gates the bar and stats, _finished marks that Run ended through Finish, and
        /// _cancel stops the workers.
        /// </summary>
        bool _running, _cancel, _finished;
        /// <summary>
        /// _t0 is the start time for the ETA, _speed a smoothed byte rate, _nextUi the next time
        /// Update refreshes.
        /// </summary>
        float _t0, _speed, _nextUi;
        long _lastBytes;

        /// <summary>
        /// Resets every counter and flag so a retry starts clean; tiles already on disk are skipped
        /// by the workers, so a retry resumes rather than restarts.
        /// </summary>
        public void Begin(string manifestUrl, Action onDone, Action onCancel)
        {
            _manifestUrl = manifestUrl;
            _onDone = onDone; _onCancel = onCancel;
            _lines.Clear(); _active.Clear();
            _next = _filesDone = _filesTotal = _skipped = _failures = 0;
            _bytesDone = 0; _lastBytes = 0; _speed = 0f; _cancel = false; _finished = false; _running = true;
            // Unscaled time keeps the ETA and refresh rate independent of Time.timeScale.
            _t0 = Time.unscaledTime;
            _page.SetActive(true);
            _cancelTxt.text = "ANNULER";
            SetBar(0f);
            StartCoroutine(Run(manifestUrl));
        }

        // Retirer juste l'affichage (le téléchargement, lui, continue en arrière-plan)
        public void HideUi() { if (_page != null) _page.SetActive(false); }

        void Log(string s)
        {
            _lines.Add(s);
            // Dropping the oldest line keeps the list at 64 entries at most.
            if (_lines.Count > 64) _lines.RemoveAt(0);
        }

        IEnumerator Run(string manifestUrl)
        {
            Log("> LIDAFLOW — installation des données");
            Log("");

            // With no URL, Finish(false) runs with _failures at 0, so the button reads RETOUR.
            if (string.IsNullOrEmpty(manifestUrl)) { Log("<color=#ff6050>x aucune URL de catalogue configurée (MainMenu.tilesManifestUrl)</color>"); Finish(false); yield break; }

            // Created before the catalog is written, since WriteAllText needs the folder to exist.
            Directory.CreateDirectory(TilesFolder);

            // Catalogue = liste d'URL absolues, une par ligne. Le client ne code PAS la structure
            // du stockage : tout vient du manifeste.
            {
                Log("> connexion : " + manifestUrl);
                using (UnityWebRequest req = UnityWebRequest.Get(manifestUrl))
                {
                    // This 20-second timeout applies to the manifest request only; tile requests
                    // set none.
                    req.timeout = 20;
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success) { Log("<color=#ff6050>x catalogue inaccessible : " + req.error + "</color>"); Finish(false); yield break; }
                    string body = req.downloadHandler.text;
                    _urls = new List<string>();
                    // Each line is trimmed, so \r\n endings work; blank lines and lines starting
                    // with # are skipped.
                    foreach (string line in body.Split('\n'))
                    {
                        string u = line.Trim();
                        if (u.Length > 0 && !u.StartsWith("#")) _urls.Add(u);
                    }
                    // Nouvelle zone (catalogue différent de celui de la dernière installation) :
                    // les tuiles téléchargées avant deviennent orphelines → elles sont supprimées,
                    // sinon elles s'accumulent à chaque changement de zone (espace disque).
                    string old = NormalizeCatalog(StoredCatalog), cur = NormalizeCatalog(body);
                    // A first install (empty stored catalog) never wipes. The comparison is on
                    // whole normalized text, so reordering the same URLs also counts as a new
                    // zone.
                    if (old.Length > 0 && old != cur)
                    {
                        Log("> nouvelle zone détectée — suppression des anciennes tuiles...");
                        WipeDownloaded();
                    }
                    // Rewritten on every run, after any wipe has removed the previous copy.
                    File.WriteAllText(CatalogPath, body);   // mémo du catalogue en cours
                }
                _filesTotal = _urls.Count;
                // An empty catalog also ends with _failures at 0, so the button offers RETOUR, not
                // a retry.
                if (_filesTotal == 0) { Log("<color=#ff6050>x catalogue vide</color>"); Finish(false); yield break; }
                Log(string.Format("> {0} tuiles au catalogue", _filesTotal));
                Log("> destination : " + TilesFolder);
                Log("");
            }

            // Workers
            var workerCos = new Coroutine[Workers];
            // All workers start at once and pull indices from _next until the list runs out or
            // cancel is set.
            for (int w = 0; w < Workers; w++) workerCos[w] = StartCoroutine(Worker(w));
            // Yielding on each Coroutine in turn waits until all of them have ended, whatever
            // order they finish in.
            foreach (var c in workerCos) yield return c;

            // Cancel path: Finish is not called and no marker is written; the page hides and
            // onCancel runs. Tiles already renamed to their final names stay on disk for the next
            // run.
            if (_cancel)
            {
                _running = false;
                _page.SetActive(false);
                _onCancel?.Invoke();
                yield break;
            }

            Log("");
            // Zero failures means every file was either downloaded or already present.
            if (_failures == 0)
            {
                File.WriteAllText(MarkerPath, string.Format("{0} tuiles — {1:yyyy-MM-dd HH:mm}", _filesTotal, DateTime.Now));
                if (_skipped > 0) Log(string.Format("> {0} tuiles déjà présentes (reprise)", _skipped));
                Log(string.Format("<color=#50ff88>+ TERMINÉ — {0} tuiles, {1} téléchargés</color>", _filesTotal, ScanGame.FmtBytes(_bytesDone)));
                Log("> lancement du jeu...");
                Finish(true);
                // Real-time pause so the final log lines stay visible before the page closes and
                // onDone runs.
                yield return new WaitForSecondsRealtime(1.4f);
                _page.SetActive(false);
                _onDone?.Invoke();
            }
            else
            {
                // No marker is written here; RÉESSAYER calls Begin again, and files already
                // received are skipped.
                Log(string.Format("<color=#ff6050>x {0} tuiles en échec — cliquez RÉESSAYER (les fichiers reçus sont conservés)</color>", _failures));
                Finish(false);
            }
        }

        /// <summary>
        /// Loops taking the next free index; w selects this worker's progress slots.
        /// </summary>
        IEnumerator Worker(int w)
        {
            while (!_cancel)
            {
                // Post-increment hands out 0, 1, 2…; once idx reaches the count, each worker
                // exits, and _next climbing past it does no harm.
                int idx = _next++;
                if (idx >= _urls.Count) break;
                string url = _urls[idx];
                string name;
                // The file name comes from the URL path: ".../tile_3_7.bin?x=1" gives
                // "tile_3_7.bin", since LocalPath leaves out the query. An unparsable URL falls
                // back to a name built from idx.
                try { name = Path.GetFileName(new Uri(url).LocalPath); }
                catch { name = "tuile_" + idx; }
                string final = Path.Combine(TilesFolder, name);
                // Resume rule: a non-empty final file counts as done and skipped; a zero-length
                // one is downloaded again.
                if (File.Exists(final) && new FileInfo(final).Length > 0) { _filesDone++; _skipped++; continue; }

                // The .part file sits beside the target, so finishing is a rename inside one
                // folder.
                string tmp = final + ".part";
                bool ok = false;
                // Stops on success, on cancel, or after Tries attempts.
                for (int attempt = 1; attempt <= Tries && !ok && !_cancel; attempt++)
                {
                    using (UnityWebRequest req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET))
                    {
                        // Streams straight to tmp; removeFileOnAbort deletes the partial file when
                        // Cancel aborts the request.
                        req.downloadHandler = new DownloadHandlerFile(tmp) { removeFileOnAbort = true };
                        _active.Add(req);
                        UnityWebRequestAsyncOperation op = req.SendWebRequest();
                        // Polled every frame to publish this worker's progress for Update.
                        while (!op.isDone)
                        {
                            _wProg[w] = req.downloadProgress;
                            _wBytes[w] = (long)req.downloadedBytes;
                            yield return null;
                        }
                        // Slots are zeroed before got is added to _bytesDone, so Update never
                        // counts these bytes twice.
                        _active.Remove(req);
                        _wProg[w] = 0;
                        long got = (long)req.downloadedBytes;
                        _wBytes[w] = 0;

                        if (req.result == UnityWebRequest.Result.Success)
                        {
                            // tmp → final. Le .part est dans le même dossier : simple renommage
                            try { if (File.Exists(final)) File.Delete(final); File.Move(tmp, final); }
                            catch (Exception ex) { Log("<color=#ffb050>x " + name + " : écriture impossible (" + ex.Message + ")</color>"); continue; }
                            ok = true;
                            _bytesDone += got; _filesDone++;
                            Log(string.Format("[{0,4}/{1}] + {2}  ({3})", _filesDone, _filesTotal, name, ScanGame.FmtBytes(got)));
                        }
                        else if (!_cancel)
                        {
                            // Only non-cancel failures are logged and retried; an aborted request
                            // falls through silently.
                            Log(string.Format("<color=#ffb050>x {0} : {1} (essai {2}/{3})</color>", name, req.error, attempt, Tries));
                            // The partial file is removed so the next attempt starts from zero.
                            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }   // .part partiel, on repart à zéro
                            yield return new WaitForSecondsRealtime(1f);
                        }
                    }
                }
                // A failed file still counts in _filesDone so progress can reach the total; a
                // cancelled one counts in neither.
                if (!ok && !_cancel) { _failures++; _filesDone++; }
            }
        }

        /// <summary>
        /// On failure the button reads RÉESSAYER when some tile failed, otherwise RETOUR (missing
        /// URL, unreachable manifest, empty catalog).
        /// </summary>
        void Finish(bool success)
        {
            _finished = true;
            _running = false;
            if (success) { _cancelTxt.text = "..."; SetBar(1f); }
            else _cancelTxt.text = (_failures > 0 && _filesTotal > 0) ? "RÉESSAYER" : "RETOUR";
        }

        /// <summary>
        /// Aborted requests end without success; since _cancel is already set, workers neither
        /// retry nor count them as failures.
        /// </summary>
        void Cancel()
        {
            _cancel = true;
            foreach (var req in _active) { try { req.Abort(); } catch { } }
            Log("> annulation...");
        }

        // ===================== UI =====================
        void Update()
        {
            // While hidden, no UI work is done, but the workers keep running.
            if (_page == null || !_page.activeSelf) return;    // page masquée : le téléchargement continue, on n'anime rien
            if (Time.unscaledTime < _nextUi) return;           // UI à 10 images par seconde
            _nextUi = Time.unscaledTime + 0.1f;

            // Débit lissé (somme des octets reçus, téléchargements en cours inclus)
            long total = _bytesDone;
            for (int i = 0; i < Workers; i++) total += _wBytes[i];
            // Bytes gained over the 0.1 s refresh step: 500 KB gained gives 5 MB/s. Lerp at 0.12
            // moves the shown speed 12% of the way to that per refresh, so starting from 0 it
            // shows 0.6 MB/s first.
            float inst = (total - _lastBytes) / 0.1f;
            _lastBytes = total;
            _speed = Mathf.Lerp(_speed, Mathf.Max(inst, 0f), 0.12f);

            // Progression = tuiles finies + fractions en cours, sur le total
            float frac = 0f;
            // Finished files plus partial fractions: 10 of 40 done with workers at 0.5, 0.25, 0, 0
            // gives (10 + 0.75) / 40 ≈ 26.9 %.
            if (_filesTotal > 0) { for (int i = 0; i < Workers; i++) frac += _wProg[i]; frac = Mathf.Clamp01((_filesDone + frac) / _filesTotal); }
            // The bar moves only while running; Finish sets it to full on success.
            if (_running) SetBar(frac);
            _pct.text = string.Format("{0:0.0} %", frac * 100f);
            _counter.text = _filesTotal > 0 ? string.Format("{0} / {1} tuiles", _filesDone, _filesTotal) : "";

            if (_running && _filesTotal > 0)
            {
                float elapsed = Mathf.Max(Time.unscaledTime - _t0, 0.1f);
                // Skipped files took no time, so they are left out of the rate, and an ETA is
                // shown only after more than 2 real downloads. Example: 120 s for 6 files is 20 s
                // each; with 30 files left, rem = 600 s, shown as "10 min 00 s".
                int done = Mathf.Max(_filesDone - _skipped, 0);
                string eta = "—";
                if (done > 2)
                {
                    float per = elapsed / done;
                    float rem = (_filesTotal - _filesDone) * per;
                    // Above an hour the format is like "1h05", above a minute "m min ss s",
                    // otherwise seconds.
                    eta = rem >= 3600f ? string.Format("{0:0}h{1:00}", Mathf.Floor(rem / 3600f), Mathf.Floor((rem % 3600f) / 60f))
                        : rem >= 60f ? string.Format("{0:0} min {1:00} s", Mathf.Floor(rem / 60f), Mathf.Floor(rem % 60f))
                        : string.Format("{0:0} s", rem);
                }
                _stats.text = ScanGame.FmtBytes(total) + " reçus   ·   " + ScanGame.FmtBytes((long)_speed) + "/s   ·   reste ~" + eta;
            }

            // Journal : autant de lignes que le panneau en contient
            float lineH = _log.fontSize * 1.35f;
            // Lines that fit: panel height over font size × 1.35, clamped to 4..60. A 400 px panel
            // at size 15 (20.25 px per line) shows 19 lines.
            int n = Mathf.Clamp(Mathf.FloorToInt(((RectTransform)_log.transform).rect.height / lineH), 4, 60);
            // Takes the last n lines, or all of them when fewer exist.
            _log.text = string.Join("\n", _lines.GetRange(Mathf.Max(0, _lines.Count - n), Mathf.Min(_lines.Count, n)));
        }

        void SetBar(float f)
        {
            // The 0.002 floor keeps a sliver of the bar visible, the same value BuildUi starts
            // with.
            _fill.anchorMax = new Vector2(Mathf.Clamp01(Mathf.Max(f, 0.002f)), 1f);
        }

        /// <summary>
        /// Builds the 1060×640 centered page under parent, stores every reference Begin and Update
        /// use, and leaves the page hidden; call it once before Begin.
        /// </summary>
        public void BuildUi(RectTransform parent)
        {
            var root = UiKit.Panel(parent, "PageDownload", new Color(0.02f, 0.03f, 0.045f, 0.985f), 18);
            root.rectTransform.anchorMin = root.rectTransform.anchorMax = root.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            root.rectTransform.sizeDelta = new Vector2(1060f, 640f);
            // Makes the panel catch clicks so they don't reach elements behind it.
            root.raycastTarget = true;
            _page = root.gameObject;

            var title = UiKit.Label(root.rectTransform, "INSTALLATION DES DONNÉES LIDAR", 26, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleLeft);
            var tr = (RectTransform)title.transform;
            tr.anchorMin = new Vector2(0, 1); tr.anchorMax = new Vector2(1, 1); tr.pivot = new Vector2(0.5f, 1);
            tr.offsetMin = new Vector2(30, -60); tr.offsetMax = new Vector2(-30, -14);

            var sep = UiKit.Panel(root.rectTransform, "Line", new Color(1, 1, 1, 0.1f), 2);
            var sr = sep.rectTransform;
            sr.anchorMin = new Vector2(0, 1); sr.anchorMax = new Vector2(1, 1); sr.pivot = new Vector2(0.5f, 1);
            sr.offsetMin = new Vector2(28, -66); sr.offsetMax = new Vector2(-28, -64);

            // Journal (zone centrale, nombre de lignes recalculé depuis Update)
            var logBg = UiKit.Panel(root.rectTransform, "LogBg", new Color(0, 0, 0, 0.45f), 10);
            var lr = logBg.rectTransform;
            lr.anchorMin = new Vector2(0, 0); lr.anchorMax = new Vector2(1, 1);
            // The log fills the space between the title line and the bar and stats rows at the
            // bottom.
            lr.offsetMin = new Vector2(28, 150); lr.offsetMax = new Vector2(-28, -80);
            _log = UiKit.Label(lr, "", 15, new Color(0.55f, 0.95f, 0.65f), FontStyle.Normal, TextAnchor.LowerLeft);
            // richText is needed for the color tags in log lines; with lower-left alignment the
            // newest line sits at the bottom.
            _log.font = UiKit.MonoFontAsset; _log.richText = true; _log.overflowMode = TextOverflowModes.Truncate;
            var ltr = (RectTransform)_log.transform; UiKit.Fill(ltr);
            ltr.offsetMin = new Vector2(16, 10); ltr.offsetMax = new Vector2(-16, -10);

            // Barre de progression
            var barBg = UiKit.Panel(root.rectTransform, "BarBg", new Color(1, 1, 1, 0.08f), 6);
            var br = barBg.rectTransform;
            br.anchorMin = new Vector2(0, 0); br.anchorMax = new Vector2(1, 0); br.pivot = new Vector2(0.5f, 0);
            br.offsetMin = new Vector2(28, 106); br.offsetMax = new Vector2(-130, 126);
            var fill = UiKit.Panel(br, "Fill", UiKit.Accent, 6);
            _fill = fill.rectTransform;
            // With zero offsets, anchorMax.x alone sets the fill width: anchorMax (f, 1) covers
            // fraction f of the bar.
            _fill.anchorMin = Vector2.zero; _fill.anchorMax = new Vector2(0.002f, 1f);
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;

            _pct = UiKit.Label(root.rectTransform, "0 %", 18, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleRight);
            var pr = (RectTransform)_pct.transform;
            pr.anchorMin = pr.anchorMax = new Vector2(1, 0); pr.pivot = new Vector2(1, 0);
            pr.anchoredPosition = new Vector2(-30, 102); pr.sizeDelta = new Vector2(90, 26);

            // Statistiques + compteur
            _stats = UiKit.Label(root.rectTransform, "", 15, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft);
            var str = (RectTransform)_stats.transform;
            str.anchorMin = new Vector2(0, 0); str.anchorMax = new Vector2(0.62f, 0); str.pivot = new Vector2(0, 0);
            str.offsetMin = new Vector2(30, 72); str.offsetMax = new Vector2(0, 98);
            _counter = UiKit.Label(root.rectTransform, "", 15, UiKit.TextDim, FontStyle.Bold, TextAnchor.MiddleRight);
            var cr = (RectTransform)_counter.transform;
            cr.anchorMin = new Vector2(0.62f, 0); cr.anchorMax = new Vector2(1, 0); cr.pivot = new Vector2(1, 0);
            cr.offsetMin = new Vector2(0, 72); cr.offsetMax = new Vector2(-30, 98);

            // Bouton annuler / réessayer / retour
            var btn = new GameObject("Btn Annuler", typeof(RectTransform));
            var bt = (RectTransform)btn.transform; bt.SetParent(root.transform, false);
            bt.anchorMin = bt.anchorMax = new Vector2(0.5f, 0); bt.pivot = new Vector2(0.5f, 0);
            bt.anchoredPosition = new Vector2(0, 16); bt.sizeDelta = new Vector2(220, 42);
            var bi = btn.AddComponent<Image>();
            bi.sprite = UiKit.Rounded(10); bi.type = Image.Type.Sliced;
            _cancelBtn = btn.AddComponent<Button>();
            _cancelBtn.targetGraphic = bi;
            var cb = _cancelBtn.colors;
            cb.normalColor = new Color(0.14f, 0.18f, 0.25f);
            cb.highlightedColor = new Color(0.24f, 0.33f, 0.48f);
            cb.selectedColor = new Color(0.28f, 0.4f, 0.6f);
            cb.pressedColor = new Color(0.09f, 0.11f, 0.16f);
            _cancelBtn.colors = cb;
            // A single button whose action OnCancelClicked picks from the current state.
            _cancelBtn.onClick.AddListener(OnCancelClicked);
            _cancelTxt = UiKit.Label(bt, "ANNULER", 16, UiKit.TextMain, FontStyle.Bold, TextAnchor.MiddleCenter);
            UiKit.Fill((RectTransform)_cancelTxt.transform);

            _page.SetActive(false);
        }

        void OnCancelClicked()
        {
            // While a run is active the button cancels. After a success it does nothing, since the
            // launch follows; after a failure it retries when tiles failed, otherwise it goes back.
            if (!_finished) { Cancel(); return; }
            // After a success, clicks during the pause before onDone are ignored.
            if (_failures == 0 && _filesTotal > 0) return;
            // Échec partiel : le bouton propose de reprendre là où on s'est arrêté
            if (_failures > 0 && _filesTotal > 0) { Begin(_manifestUrl, _onDone, _onCancel); return; }
            // Reached only when no tile failed and the catalog total is 0, i.e. Run stopped before
            // any download.
            _page.SetActive(false);
            _onCancel?.Invoke();
        }
    }
}
