// Stand-in for the game engine (UnityEngine): Material, Shader (a small table of built-in shaders), Font and Resources, written from how src/ and the other stand-ins call them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>();
        private static readonly string[] builtInNames = { "Standard", "Diffuse", "Unlit/Color", "Unlit/Transparent", "Sprites/Default", "UI/Default" };

        private Shader(string name) { this.name = name; }

        /// <summary>
        /// Only the six listed names are found and any other gives null, unlike Unity, which finds
        /// any shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (Array.IndexOf(builtInNames, name) < 0) return null;
            if (!builtIn.TryGetValue(name, out Shader s)) builtIn[name] = s = new Shader(name);
            return s;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private int queue = -1;

        public Material(Shader shader) { name = shader != null ? shader.name : ""; }

        // -1 means the shader's own queue.
        public int renderQueue { get => queue; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetInt(string name, int value) => properties[name] = (float)value;
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtIn = new Dictionary<string, Object>();

        // The built-in fonts; any other path has no built-in resource.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Only these two font paths resolve here; Unity also has other built-in resources.
            if (typeof(T) != typeof(Font) || (path != "Arial.ttf" && path != "LegacyRuntime.ttf")) return null;
            if (!builtIn.TryGetValue(path, out Object f)) builtIn[path] = f = new Font(path.Substring(0, path.Length - 4));
            return (T)f;
        }
    }
}
