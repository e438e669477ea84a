// Stand-in for the engine's Shader, Material and MaterialPropertyBlock (UnityEngine): named property values
// held in plain dictionaries; a shader is a name with its property list. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        // The built-in shaders the mod asks for by name, with their properties and render queue.
        private static readonly Dictionary<string, (int queue, string[] props)> BuiltIn = new Dictionary<string, (int, string[])>
        {
            ["Standard"] = (2000, new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic",
                "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap",
                "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap" }),
            ["Sprites/Default"] = (3000, new[] { "_MainTex", "_Color", "PixelSnap", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha" }),
            ["Legacy Shaders/Particles/Alpha Blended"] = (3000, new[] { "_TintColor", "_MainTex", "_InvFade" }),
        };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        private readonly HashSet<string> _props;
        public int renderQueue { get; }

        private Shader(string name, int queue, string[] props)
        {
            this.name = name;
            renderQueue = queue;
            _props = new HashSet<string>(props);
        }

        // The shader of that name, or null when there is none.
        public static Shader Find(string name)
        {
            // Only the three names in BuiltIn are known, so any other shader name gives null even
            // where Unity would find that shader in the build.
            if (name == null || !BuiltIn.TryGetValue(name, out var def)) return null;
            if (!Loaded.TryGetValue(name, out Shader s) || s == null) Loaded[name] = s = new Shader(name, def.queue, def.props);
            return s;
        }

        internal bool Has(string property) => _props.Contains(property);
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private int _queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            // Only _Color gets a starting value. Any other colour or float left unset reads as
            // zero through GetColor or GetFloat, while a Unity material starts with the shader's
            // own default for every property.
            if (HasProperty("_Color")) _colors["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            _queue = source._queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._textures) _textures[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        // -1 (the default) means the shader's own queue.
        public int renderQueue
        {
            get => _queue >= 0 ? _queue : shader != null ? shader.renderQueue : 2000;
            set => _queue = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader != null && shader.Has(name);

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    // Per-renderer overrides of material values; a renderer keeps a copy (Renderer.SetPropertyBlock).
    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public bool isEmpty => _colors.Count == 0 && _textures.Count == 0;

        public void Clear() { _colors.Clear(); _textures.Clear(); }
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;

        internal void CopyTo(MaterialPropertyBlock dest)
        {
            foreach (var p in _colors) dest._colors[p.Key] = p.Value;
            foreach (var p in _textures) dest._textures[p.Key] = p.Value;
        }
    }
}
