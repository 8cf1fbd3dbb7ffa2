// Part of the stand-in for the Unity engine: how a camera clears its target, and kinds of light.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
    }

    public enum LightType
    {
        Directional,
        Point,
    }
}
