/*
 * Models destructible enemies as one abstract base and three kinds: Tower, Drone and Boss. The
 * base holds the shared state: position, level, hit points, scene object, core material, flash
 * timer and alive flag. Each subclass supplies its hit capsule, nameplate anchor, level-scaled
 * reward and death message. Subclasses may also override where the death burst is centred and how
 * large it is. A Drone keeps a reference to its home Tower, and the Tower tracks its live drone
 * count against a level-based cap.
 */
using UnityEngine;

namespace LidarGame
{
    // Un adversaire destructible : géométrie de capsule, barre de vie au-dessus de sa tête.
    public abstract class Enemy
    {
        public Vector3 pos;
        public int level;
        public float maxHp;
        public float hp;
        public GameObject root;
        public Material coreMat;
        public float flashUntil;
        public bool alive = true;
        public int persistId = -1;
        public Color coreBase = new Color(1f, 0.18f, 0.14f);

        // Géométrie de collision (capsule de segment [a,b] + rayon)
        public abstract void GetCapsule(out Vector3 a, out Vector3 b, out float radius);
        // Position monde de la nameplate
        public abstract Vector3 NameplateWorld();
        public abstract int Reward { get; }
        public abstract string DeathToast { get; }
        // Point central de la gerbe d'étincelles à la mort (monde)
        public virtual Vector3 BurstWorld() { return pos; }
        /// <summary>
        /// The default scale is 1, which Tower inherits; Drone uses 0.4 and Boss uses 1.7.
        /// </summary>
        public virtual float BurstScale { get { return 1f; } }
    }

    public class Tower : Enemy
    {
        public bool grounded;
        public float height = 22f;
        public float coreH = 20.5f;
        public float nextSpawn;
        public int liveDrones;
        public int sectorKey;
        /// <summary>
        /// Integer division steps the cap every three levels: level 1 gives 1, level 6 gives 3, and
        /// level 9 or higher is clamped to 4.
        /// </summary>
        public int MaxDrones { get { return Mathf.Clamp(1 + level / 3, 1, 4); } }

        public override void GetCapsule(out Vector3 a, out Vector3 b, out float radius)
        {
            // The segment runs vertically from 1 m above the base to the tower's full height, 22 m
            // by default, with a 6 m radius.
            a = pos + Vector3.up;
            b = pos + Vector3.up * height;
            radius = 6f;
        }
        /// <summary>
        /// With the default coreH, the nameplate sits 27.5 m above the base.
        /// </summary>
        public override Vector3 NameplateWorld() { return pos + Vector3.up * (coreH + 7f); }
        /// <summary>
        /// Level 3 gives 1200 points.
        /// </summary>
        public override int Reward { get { return 400 * level; } }
        /// <summary>
        /// The n0 format prints the reward with thousands separators and no decimals.
        /// </summary>
        public override string DeathToast { get { return string.Format("Tour ennemie détruite (Nv {0}) — +{1:n0} pts", level, Reward); } }
        /// <summary>
        /// The burst is centred at half the tower height, 11 m by default.
        /// </summary>
        public override Vector3 BurstWorld() { return pos + Vector3.up * (height * 0.5f); }
    }

    public class Drone : Enemy
    {
        public Tower home;
        public Vector3 vel;
        public Vector3 target;
        public float retargetAt;
        public DroneState state;
        public float lastSeen;
        public float nextFire;
        public float nextErase;
        public const float HitRadius = 2.6f;

        public override void GetCapsule(out Vector3 a, out Vector3 b, out float radius)
        {
            // Both ends coincide, so the drone's hit shape is a 2.6 m sphere centred 0.5 m above
            // pos.
            a = b = pos + Vector3.up * 0.5f;
            radius = HitRadius;
        }
        public override Vector3 NameplateWorld() { return pos + Vector3.up * 3.4f; }
        /// <summary>
        /// Level 3 gives 180 points.
        /// </summary>
        public override int Reward { get { return 60 * level; } }
        public override string DeathToast { get { return string.Format("Drone abattu (Nv {0}) — +{1:n0} pts", level, Reward); } }
        public override float BurstScale { get { return 0.4f; } }
    }

    // Boss de secteur
    public class Boss : Enemy
    {
        public int zone;
        public Vector3 home;             // point d'ancrage
        public Vector3 vel;
        public Vector3 target;
        public float retargetAt;
        public float nextFire;
        public bool shielded = true;
        public const float HitRadius = 5f;

        public override void GetCapsule(out Vector3 a, out Vector3 b, out float radius)
        {
            // Both ends coincide, so the hit shape is a sphere.
            a = b = pos + Vector3.up * 1f;
            radius = HitRadius;
        }
        public override Vector3 NameplateWorld() { return pos + Vector3.up * 7f; }
        /// <summary>
        /// Level 2 gives 6000 points. Unlike the other kinds, the Boss death message does not show
        /// the level.
        /// </summary>
        public override int Reward { get { return 3000 * level; } }
        public override string DeathToast { get { return string.Format("BOSS DÉTRUIT — ZONE SÉCURISÉE (+{0:n0} pts)", Reward); } }
        public override float BurstScale { get { return 1.7f; } }
    }
}
