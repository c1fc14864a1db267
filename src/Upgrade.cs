using System;

namespace LidarGame
{
    /// <summary>Modèle pur : une amélioration achetable.</summary>
    public class Upgrade
    {
        public string name;
        public int lvl, max, cost, baseCost;
        /// <summary>
        /// Scales the cost from one level to the next.
        /// </summary>
        public float growth;             // multiplicateur par niveau
        /// <summary>
        /// Takes a level and returns the text describing its effect.
        /// </summary>
        public Func<int, string> effect; // description de l'effet d'un niveau
    }
}
