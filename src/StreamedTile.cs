using UnityEngine;

namespace LidarGame
{
    // Tuile du paysage gérée par le streamer : enveloppe, nombre de points et état de chargement.
    // Le mesh est chargé une fois ; seule la plage de points affichés varie ensuite.
    public class StreamedTile
    {
        public string path;        // sur Android : chemin de la copie locale (le ZIP de l'APK ne se lit pas en flux)
        public Bounds bounds;      // enveloppe RÉELLE de la tuile
        public int totalPoints;
        public bool ingested;      // déjà passée dans le nuage de points persistant : ne plus la traiter

        /// <summary>
        /// state moves from 0 to 1, then to 2 or 3. pooled is non-null from state 1 onward.
        /// </summary>
        internal int state;        // 0 = en attente, 1 = chargement en cours, 2 = prête, 3 = ratée
        internal TileStreamer.PooledMesh pooled;   // assignée quand le chargement est en cours / fait
        public int loaded;         // points RÉELLEMENT chargés (peut être inférieur au fichier)
        public int visible;        // points actuellement affichés

        // Rend les `count` premiers points du mesh. Le mesh est chargé une fois pour toutes à
        // `loaded` points ; ne plus afficher un point se fait en rabaissant la plage d'indices,
        // sans toucher aux buffers GPU, donc sans payer un rechargement à chaque changement.
        public void SetVisible(int count)
        {
            if (pooled == null) return;
            // The range is clamped to the points actually loaded, so the index range never goes
            // past the buffer.
            count = Mathf.Clamp(count, 0, loaded);
            if (count == visible) return;
            pooled.mesh.SetSubMesh(0, new UnityEngine.Rendering.SubMeshDescriptor(0, count, MeshTopology.Points),
                UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds | UnityEngine.Rendering.MeshUpdateFlags.DontValidateIndices);
            // SetSubMesh is told not to recalculate bounds, so the tile's real envelope is set
            // again here, keeping culling correct.
            pooled.mesh.bounds = bounds;
            visible = count;
        }
    }
}
