// Stand-in for UnityEngine.Rendering's enums (shadow casting, blend, cull, depth test, graphics device), written from the plug-in's calls.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public enum BlendMode
    {
        Zero,
        One,
        SrcAlpha,
        OneMinusSrcAlpha
    }

    public enum CullMode
    {
        Off,
        Front,
        Back
    }

    public enum CompareFunction
    {
        Disabled,
        Never,
        Less,
        Equal,
        LessEqual,
        Greater,
        NotEqual,
        GreaterEqual,
        Always
    }

    public enum GraphicsDeviceType
    {
        Null,
        Direct3D11,
        OpenGLCore,
        Vulkan,
        Metal
    }
}
