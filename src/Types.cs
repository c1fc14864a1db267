/*
 * Shared types: a two-value drone state and a colored 3D point.
 */
using UnityEngine;

namespace LidarGame
{
    public enum DroneState { Patrol, Combat }
    public struct VPoint { public float x, y, z; public Color32 c; }
}
