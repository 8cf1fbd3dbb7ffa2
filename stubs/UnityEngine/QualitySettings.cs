// Part of the stand-in for the Unity engine: rendering quality switches.
namespace UnityEngine
{
    public static class QualitySettings
    {
        /// <summary>Vertical blanks to wait per frame: 0 is off, 1 syncs every frame.</summary>
        public static int vSyncCount { get; set; } = 1;
    }
}
