// Stand-in for UnityEngine.Material and Shader: shaders by name with their property names, materials keeping their property values and keywords, written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        internal enum Kind
        {
            Color,
            Float,
            Texture
        }

        internal Dictionary<string, Kind> properties = new Dictionary<string, Kind>();
        internal int queue;

        /// <summary>
        /// Shader.Find knows only these five shaders and those added through Define, each with the
        /// fixed property list given here, which HasProperty and GetTexturePropertyNames answer
        /// from; Unity finds any shader in the build and reads its properties from the shader
        /// itself.
        /// </summary>
        static Shader()
        {
            string[] lit = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap",
                "_BumpScale", "_BumpMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap",
                "_SpecularHighlights", "_GlossyReflections", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
            Define("Standard", 2000, lit);
            Define("Legacy Shaders/Diffuse", 2000, lit);
            Define("Sprites/Default", 3000, "_Color", "_MainTex");
            Define("Legacy Shaders/Particles/Alpha Blended", 3000, "_TintColor", "_MainTex");
            Define("Hidden/Internal-Colored", 2000, "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest");
        }

        private Shader()
        {
        }

        // Stand-in-only: adds (or replaces) a shader that Find answers, e.g. for a game material. A property whose
        // name ends in "Color" holds a colour, one ending in "Tex" or "Map" a texture, any other a number.
        public static Shader Define(string name, int renderQueue, params string[] propertyNames)
        {
            Shader shader = new Shader();
            shader.name = name;
            shader.queue = renderQueue;
            foreach (string p in propertyNames)
            {
                shader.properties[p] = p.EndsWith("Color") ? Kind.Color : p.EndsWith("Tex") || p.EndsWith("Map") ? Kind.Texture : Kind.Float;
            }
            Known[name] = shader;
            return shader;
        }

        // The shader of that name, or null when there is none.
        public static Shader Find(string name)
        {
            Shader shader;
            return name != null && Known.TryGetValue(name, out shader) ? shader : null;
        }

        public int renderQueue
        {
            get { return queue; }
        }
    }

    public class Material : Object
    {
        private Shader shaderValue;
        private int queueValue = -1;
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private Dictionary<string, float> floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        private HashSet<string> keywords = new HashSet<string>();

        private Material()
        {
        }

        /// <summary>
        /// Only colour properties get a starting value here, _Color and _TintColor white and every
        /// other colour black; numbers and textures stay unset until a Set call, whereas Unity
        /// gives each property the default its shader declares.
        /// </summary>
        public Material(Shader shader)
        {
            if (shader == null)
            {
                throw new ArgumentNullException(nameof(shader), "Material needs a shader.");
            }
            shaderValue = shader;
            foreach (KeyValuePair<string, Shader.Kind> p in shader.properties)
            {
                if (p.Value == Shader.Kind.Color)
                {
                    colors[p.Key] = p.Key == "_Color" || p.Key == "_TintColor" ? Color.white : Color.black;
                }
            }
        }

        // A copy of another material: its shader, values, keywords, render queue and name.
        public Material(Material source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source), "Material needs a material to copy.");
            }
            name = source.name;
            shaderValue = source.shaderValue;
            queueValue = source.queueValue;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            scales = new Dictionary<string, Vector2>(source.scales);
            offsets = new Dictionary<string, Vector2>(source.offsets);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader
        {
            get { return shaderValue; }
            set { shaderValue = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Vector2 mainTextureScale
        {
            get { Vector2 v; return scales.TryGetValue("_MainTex", out v) ? v : Vector2.one; }
            set { scales["_MainTex"] = value; }
        }

        public Vector2 mainTextureOffset
        {
            get { Vector2 v; return offsets.TryGetValue("_MainTex", out v) ? v : Vector2.zero; }
            set { offsets["_MainTex"] = value; }
        }

        // -1 leaves the queue to the shader.
        public int renderQueue
        {
            get { return queueValue >= 0 || shaderValue == null ? queueValue : shaderValue.renderQueue; }
            set { queueValue = value; }
        }

        // True for the properties the shader has.
        public bool HasProperty(string name)
        {
            return shaderValue != null && name != null && shaderValue.properties.ContainsKey(name);
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public Color GetColor(string name)
        {
            Color c;
            return colors.TryGetValue(name, out c) ? c : Color.clear;
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public void SetInt(string name, int value)
        {
            floats[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
        }

        public Texture GetTexture(string name)
        {
            Texture t;
            return textures.TryGetValue(name, out t) ? t : null;
        }

        // The texture properties of the shader.
        public string[] GetTexturePropertyNames()
        {
            List<string> names = new List<string>();
            if (shaderValue != null)
            {
                foreach (KeyValuePair<string, Shader.Kind> p in shaderValue.properties)
                {
                    if (p.Value == Shader.Kind.Texture)
                    {
                        names.Add(p.Key);
                    }
                }
            }
            return names.ToArray();
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }
    }
}
