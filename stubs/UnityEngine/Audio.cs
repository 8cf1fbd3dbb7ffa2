// Part of the stand-in for the Unity engine: audio components that keep their settings and play no sound.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        float startTime = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        /// <summary>From Play until the clip's length has passed in game time (for ever when looping).</summary>
        public bool isPlaying => clip != null && (loop ? startTime > float.NegativeInfinity : Time.time < startTime + clip.length);

        public void Play() => startTime = Time.time;
        public void Stop() => startTime = float.NegativeInfinity;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }
}
