// Stand-in for the game engine (UnityEngine.Rendering): the rendering enums, written from how src/ calls them.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CullMode { Off }
    public enum RenderQueue { Transparent = 3000 }
}
