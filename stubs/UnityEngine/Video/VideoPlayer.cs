// Part of the stand-in for the Unity engine: a video player that keeps its settings and shows no picture.
namespace UnityEngine.Video
{
    public class VideoClip : Object { }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        public VideoSource source { get; set; }
        public VideoClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public VideoRenderMode renderMode { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public Camera targetCamera { get; set; }
        public bool isPrepared { get; private set; }

        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }

        /// <summary>Ready at once when there is a clip; without one the error event is raised.</summary>
        public void Prepare()
        {
            isPrepared = clip != null;
            if (isPrepared) prepareCompleted?.Invoke(this);
            else errorReceived?.Invoke(this, "VideoPlayer cannot play: no clip is set.");
        }

        public void Play() { }
        public void Stop() => isPrepared = false;
    }
}
