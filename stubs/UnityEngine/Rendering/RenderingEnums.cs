// Part of the stand-in for the Unity engine: blend factors, depth/stencil tests and graphics APIs.
namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero,
        One,
        SrcAlpha,
        OneMinusSrcAlpha,
    }

    public enum CompareFunction
    {
        Less,
        Equal,
        LessEqual,
        NotEqual,
        Always,
    }

    public enum GraphicsDeviceType
    {
        Direct3D11,
        OpenGL2,
        OpenGLES2,
        OpenGLES3,
        OpenGLCore,
    }
}
