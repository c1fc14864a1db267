using UnityEngine;

namespace LidarGame
{
    /// <summary>
    /// Simple flythrough camera driven by InputShim. Hold the right mouse button and
    /// move the mouse to look; use the move axes to fly, with a separate up/down axis
    /// and an optional speed boost.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class FreeCamera : MonoBehaviour
    {
        public float speed = 300f;
        public float boost = 5f;
        public float lookSensitivity = 0.15f;

        float _yaw;
        float _pitch;

        void Start()
        {
            var e = transform.eulerAngles;
            _yaw = e.y;
            // eulerAngles gives 0..360; an upward tilt (e.g. 350) becomes -10 for the ±89 clamp.
            _pitch = Mathf.DeltaAngle(0f, e.x);
        }

        void Update()
        {
            if (InputShim.RightMouseHeld)
            {
                var d = InputShim.MouseDelta;
                _yaw   += d.x * lookSensitivity;
                // The ±89 clamp stops the view from flipping over at straight up or down.
                _pitch  = Mathf.Clamp(_pitch - d.y * lookSensitivity, -89f, 89f);
                transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            }

            // The result is distance per frame. For example, 300 × 5 boost × 0.016 s is 24 units.
            float s = speed * (InputShim.Boost ? boost : 1f) * Time.deltaTime;
            var dir = transform.forward * InputShim.MoveY
                    + transform.right   * InputShim.MoveX
                    + Vector3.up        * InputShim.UpDown;
            transform.position += dir * s;
        }
    }
}
