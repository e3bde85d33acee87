/*
 * Stand-in for Unity's scene manager (the active level's name, set by the host) and the rendering
 * enums the mod names.
 */
namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; set; } }
    public static class SceneManager
    {
        /// <summary>Host handle: the level that is loaded.</summary>
        public static string ActiveSceneName { get; set; } = "";
        public static Scene GetActiveScene() => new() { name = ActiveSceneName };
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
}
