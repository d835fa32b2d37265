// Stand-in for Unity's engine (UnityEngine): shaders, materials and material property blocks. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Every shader the game asks for exists: Find returns the one shader of that name.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        Shader() { }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unity's Find gives null for a name it has no shader for; here a new shader is made
            // and kept under that name, so a later Find with the same name gets the same one.
            if (!s_Shaders.TryGetValue(name, out var s) || s == null) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }
    }

    /// <summary>Keeps the shader, properties, keywords and tags set on it; a later Get returns what was set (else the type's default).</summary>
    public class Material : Object
    {
        [Serializable]
        sealed class Property
        {
            public string name, text;
            public float number;
            public Color color;
            public Texture texture;
            public Property Copy() => (Property)MemberwiseClone();
        }

        List<Property> m_Properties = new List<Property>();
        List<Property> m_Tags = new List<Property>();
        List<string> m_Keywords = new List<string>();

        Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            m_Properties = source.m_Properties.ConvertAll(p => p.Copy());
            m_Tags = source.m_Tags.ConvertAll(p => p.Copy());
            m_Keywords = new List<string>(source.m_Keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = (int)Rendering.RenderQueue.Geometry;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        static Property Find(List<Property> list, string name) => list.Find(p => p.name == name);
        static Property Slot(List<Property> list, string name)
        {
            var p = Find(list, name);
            if (p == null) list.Add(p = new Property { name = name });
            return p;
        }

        /// <summary>True for a property that has been set on this material (or on the one it was copied from).</summary>
        public bool HasProperty(string name) => Find(m_Properties, name) != null;

        public void SetFloat(string name, float value) => Slot(m_Properties, name).number = value;
        /// <summary>
        /// A name never set gives 0 here, while Unity gives the default value that the shader
        /// declares for that property; GetColor and GetTexture likewise fall back to default and
        /// null.
        /// </summary>
        public float GetFloat(string name) => Find(m_Properties, name)?.number ?? 0f;
        public void SetColor(string name, Color value) => Slot(m_Properties, name).color = value;
        public Color GetColor(string name) => Find(m_Properties, name)?.color ?? default;
        public void SetTexture(string name, Texture value) => Slot(m_Properties, name).texture = value;
        public Texture GetTexture(string name) => Find(m_Properties, name)?.texture;

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string value) => Slot(m_Tags, tag).text = value;
    }

    /// <summary>Per-renderer property overrides: keeps the values set on it.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();

        public void Clear() { m_Floats.Clear(); m_Colors.Clear(); }
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var v) ? v : default;

        internal void CopyTo(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var p in m_Floats) dest.m_Floats[p.Key] = p.Value;
            foreach (var p in m_Colors) dest.m_Colors[p.Key] = p.Value;
        }
    }
}
