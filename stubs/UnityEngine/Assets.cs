// Stand-in for Unity's asset types: TextAsset (text held), Sprite and Texture2D (sizes held, nothing drawn),
// Material, Shader and MaterialPropertyBlock (property values kept).
using System.Collections.Generic;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly string m_Text;

        public TextAsset() : this(string.Empty) { }

        public TextAsset(string text) { m_Text = text ?? string.Empty; }

        public string text => m_Text;

        public override string ToString() => m_Text;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// SetPixel stores nothing in this stub, unlike Unity, which writes the colour into the
        /// texture's pixel data for Apply to upload.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }

        public void Apply() { }

        public void Apply(bool updateMipmaps) { }
    }

    /// <summary>A sprite: a region of a texture, nothing drawn. Blank sprites stand in for the game's art.</summary>
    public class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id))
            {
                id = s_Ids.Count + 1;
                s_Ids[name] = id;
            }
            return id;
        }

        internal static string NameOf(int id)
        {
            foreach (KeyValuePair<string, int> pair in s_Ids)
            {
                if (pair.Value == id) return pair.Key;
            }
            return id.ToString();
        }

        /// <summary>
        /// Any name gives a shader in this stub, which creates and caches one on first request,
        /// unlike Unity, which returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                s_Shaders[name] = shader;
            }
            return shader;
        }
    }

    /// <summary>Keeps the values set on it by property id; nothing is drawn.</summary>
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        internal void Set(int id, object value) => m_Values[id] = value;

        internal T Get<T>(int id, T fallback) => m_Values.TryGetValue(id, out object v) && v is T t ? t : fallback;

        internal bool Has(int id) => m_Values.ContainsKey(id);

        internal void CopyFrom(PropertyStore other)
        {
            foreach (KeyValuePair<int, object> pair in other.m_Values) m_Values[pair.Key] = pair.Value;
        }
    }

    public class Material : Object
    {
        private readonly PropertyStore m_Properties = new PropertyStore();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Properties.CopyFrom(source.m_Properties);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        public Vector2 mainTextureScale
        {
            get => m_Properties.Get(Shader.PropertyToID("_MainTex_ST_Scale"), Vector2.one);
            set => m_Properties.Set(Shader.PropertyToID("_MainTex_ST_Scale"), value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// This stub answers true for every id, unlike Unity, which returns true only when the
        /// material's shader declares the property.
        /// </summary>
        public bool HasProperty(int nameID) => true;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Properties.Get(nameID, 0f);

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Properties.Get(nameID, Color.white);

        public void SetTextureOffset(string name, Vector2 value) => m_Properties.Set(Shader.PropertyToID(name + "_ST_Offset"), value);
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(Shader.NameOf(nameID), value);
        public Vector2 GetTextureOffset(string name) => m_Properties.Get(Shader.PropertyToID(name + "_ST_Offset"), Vector2.zero);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly PropertyStore m_Properties = new PropertyStore();

        public void Clear() => m_Properties.m_Values.Clear();

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Properties.Get(nameID, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Properties.Get(nameID, Color.white);

        internal void CopyTo(MaterialPropertyBlock other) => other.m_Properties.CopyFrom(m_Properties);
    }
}
