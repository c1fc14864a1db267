// Stand-in for Unity's Camera and GeometryUtility: settings are kept and the projection maths
// (view/projection matrices, world -> viewport, frustum planes) is computed for real.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1 }

    public partial class Camera : Behaviour
    {
        // Every camera ever made, in creation order; destroyed ones are pruned on lookup.
        static readonly List<Camera> s_cameras = new List<Camera>();
        float? _aspect;

        public Camera()
        {
            s_cameras.Add(this);
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool allowHDR { get; set; } = true;

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // Width over height of the screen unless set explicitly.
        public float aspect
        {
            get => _aspect ?? (float)pixelWidth / pixelHeight;
            set => _aspect = value;
        }

        // The first enabled camera, on an active object, tagged "MainCamera".
        public static Camera main
        {
            get
            {
                s_cameras.RemoveAll(c => c._destroyed);
                foreach (var c in s_cameras)
                    if (c._gameObject != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // OpenGL-style perspective projection, as Unity reports it.
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        // View matrix: camera at the origin looking down -Z (Unity's camera space).
        public Matrix4x4 worldToCameraMatrix
            => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        // x, y in 0..1 across the view; z is the distance in front of the camera (negative behind).
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = clip.w != 0f ? clip.w : 1e-7f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -v.z);
        }
    }

    public static class GeometryUtility
    {
        // Planes in Unity's order (left, right, bottom, top, near, far), normals pointing inward.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var planes = CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
            // Near and far straight from the camera: extracting them from the matrix loses
            // precision when far is much larger than near.
            Transform t = camera.transform;
            Vector3 f = t.forward, p = t.position;
            planes[4] = new Plane(f, -(Vector3.Dot(f, p) + camera.nearClipPlane));
            planes[5] = new Plane(-f, Vector3.Dot(f, p) + camera.farClipPlane);
            return planes;
        }

        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            var m = worldToProjectionMatrix;
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            return new[]
            {
                MakePlane(r3 + r0), MakePlane(r3 - r0),
                MakePlane(r3 + r1), MakePlane(r3 - r1),
                MakePlane(r3 + r2), MakePlane(r3 - r2),
            };
        }

        static Plane MakePlane(Vector4 p)
        {
            var n = new Vector3(p.x, p.y, p.z);
            float len = n.magnitude;
            return new Plane(n / len, p.w / len);
        }

        // False only when the box lies entirely behind one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (var pl in planes)
            {
                Vector3 n = pl.normal;
                float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (Vector3.Dot(n, c) + pl.distance + r < 0f) return false;
            }
            return true;
        }
    }
}
