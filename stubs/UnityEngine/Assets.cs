// Stand-in for Unity's asset types: TextAsset (text held), Sprite and Texture2D (sizes and pixels held, nothing drawn),
// Material, Shader and MaterialPropertyBlock (property values kept).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly string m_Text;

        public TextAsset() : this(string.Empty) { }

        public TextAsset(string text) { m_Text = text ?? string.Empty; }

        public string text => m_Text;

        public byte[] bytes => Encoding.UTF8.GetBytes(m_Text);

        public long dataSize => bytes.Length;

        public override string ToString() => m_Text;
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_Pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[Math.Max(0, width * height)];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public static Texture2D whiteTexture { get; } = CreateFilled(Color.white);

        private static Texture2D CreateFilled(Color color)
        {
            var texture = new Texture2D(4, 4);
            for (int i = 0; i < texture.m_Pixels.Length; i++) texture.m_Pixels[i] = color;
            return texture;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? m_Pixels[y * width + x] : Color.clear;

        public void SetPixels(Color[] colors) => m_Pixels = (Color[])colors.Clone();

        public Color[] GetPixels() => (Color[])m_Pixels.Clone();

        public void Apply() { }

        public void Apply(bool updateMipmaps) { }
    }

    /// <summary>A sprite: a region of a texture, nothing drawn. Blank sprites stand in for the game's art.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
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
        private readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            m_Properties.CopyFrom(source.m_Properties);
            foreach (string keyword in source.m_Keywords) m_Keywords.Add(keyword);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 3000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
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
        public bool HasProperty(int nameID) => true;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Properties.Get(nameID, 0f);

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetInteger(int nameID, int value) => SetFloat(nameID, value);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Properties.Get(nameID, Color.white);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Properties.Get(nameID, Vector4.zero);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Properties.Get<Texture>(nameID, null);

        public void SetTextureOffset(string name, Vector2 value) => m_Properties.Set(Shader.PropertyToID(name + "_ST_Offset"), value);
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(Shader.NameOf(nameID), value);
        public Vector2 GetTextureOffset(string name) => m_Properties.Get(Shader.PropertyToID(name + "_ST_Offset"), Vector2.zero);

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat) => m_Properties.CopyFrom(mat.m_Properties);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly PropertyStore m_Properties = new PropertyStore();

        public bool isEmpty => m_Properties.m_Values.Count == 0;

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
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);
        public Vector4 GetVector(int nameID) => m_Properties.Get(nameID, Vector4.zero);
        public void SetTexture(string name, Texture value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);

        internal void CopyTo(MaterialPropertyBlock other) => other.m_Properties.CopyFrom(m_Properties);
    }
}
