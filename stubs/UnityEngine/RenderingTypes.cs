// Stand-in for the Unity engine: the enums of UnityEngine.Rendering used by Mesh and Shader.
namespace UnityEngine.Rendering;

public enum IndexFormat
{
    UInt16,
    UInt32,
}

public enum ShaderPropertyType
{
    Color,
    Vector,
    Float,
    Range,
    Texture,
    Int,
}
