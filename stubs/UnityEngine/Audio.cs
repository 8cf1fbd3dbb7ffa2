// Part of the stand-in for the Unity engine: audio components that keep their settings and play no sound.
namespace UnityEngine
{
    public class AudioClip : Object { }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        bool playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        /// <summary>Only a looping clip goes on playing: with no sound to play, any other clip ends at once.</summary>
        public bool isPlaying => playing && loop && clip != null;

        public void Play() => playing = true;
        public void Stop() => playing = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }
}
