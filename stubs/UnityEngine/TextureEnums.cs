// Part of the stand-in for the Unity engine: texture pixel formats, filtering and wrapping.
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24,
        RGBA32,
        ARGB32,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum TextureWrapMode
    {
        Clamp,
    }
}
