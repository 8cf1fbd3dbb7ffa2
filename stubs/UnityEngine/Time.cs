// Part of the stand-in for the Unity engine: frame timing. The player loop advances it each frame.
namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Scaled seconds since the start, at the start of this frame.</summary>
        public static float time { get; set; }
        /// <summary>Scaled seconds the last frame took.</summary>
        public static float deltaTime { get; set; }
        public static int frameCount { get; set; }

        /// <summary>Moves on one frame that took the given real seconds.</summary>
        public static void Advance(float realSeconds)
        {
            deltaTime = realSeconds;
            time += deltaTime;
            frameCount++;
        }
    }
}
