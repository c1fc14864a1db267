// Stand-in for Unity's Screen, QualitySettings and Cursor: a 1920x1080 display whose settings
// are kept.
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static float dpi { get; internal set; } = 96f;
        public static bool fullScreen { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
