// Part of the stand-in for the Unity engine: settings of the video player.
namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip,
    }

    public enum VideoRenderMode
    {
        CameraNearPlane,
    }

    public enum VideoAspectRatio
    {
        FitOutside,
    }

    public enum VideoAudioOutputMode
    {
        None,
        AudioSource,
    }
}
