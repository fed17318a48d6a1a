// Stand-in for UnityEngine.Renderer, SpriteRenderer and LineRenderer: nothing is drawn; materials, sorting, colours, positions and property blocks are kept, bounds computed.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material m_SharedMaterial;
        [NonSerialized] private bool m_OwnsMaterial;
        [NonSerialized] private MaterialPropertyBlock m_PropertyBlock;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_SharedMaterial;
            set
            {
                m_SharedMaterial = value;
                m_OwnsMaterial = false;
            }
        }

        /// <summary>This renderer's own material: the shared one is copied on first use, as in Unity.</summary>
        public Material material
        {
            get
            {
                if (m_SharedMaterial != null && !m_OwnsMaterial)
                {
                    m_SharedMaterial = new Material(m_SharedMaterial) { name = m_SharedMaterial.name + " (Instance)" };
                    m_OwnsMaterial = true;
                }
                return m_SharedMaterial;
            }
            set
            {
                m_SharedMaterial = value;
                m_OwnsMaterial = true;
            }
        }

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>The world-space box around what would be drawn.</summary>
        public Bounds bounds => WorldBounds();

        /// <summary>
        /// The base box is empty at the transform's position; LineRenderer keeps it, unlike Unity,
        /// whose line bounds enclose the line's points and width.
        /// </summary>
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_PropertyBlock = null;
            if (properties == null) return;
            m_PropertyBlock = new MaterialPropertyBlock();
            properties.CopyTo(m_PropertyBlock);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            m_PropertyBlock?.CopyTo(dest);
        }

        /// <summary>The box around a local-space box once the transform has moved, turned and scaled it.</summary>
        internal static Bounds ToWorld(Transform transform, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var result = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                result.Encapsulate(transform.TransformPoint(corner));
            }
            return result;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        private static Material s_DefaultMaterial;

        private Vector2 m_Size;
        private bool m_HasSize;

        public SpriteRenderer()
        {
            sharedMaterial = s_DefaultMaterial ??= new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
        }

        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public bool flipX { get; set; }

        /// <summary>The drawn size: the sprite's own size until one is set (sliced and tiled sprites).</summary>
        public Vector2 size
        {
            get => m_HasSize || sprite == null ? m_Size : (Vector2)sprite.bounds.size;
            // There is no drawMode here, so once set this size always decides the bounds; in Unity
            // it applies only in sliced and tiled draw modes.
            set
            {
                m_Size = value;
                m_HasSize = true;
            }
        }

        internal override Bounds WorldBounds()
        {
            if (sprite == null) return base.WorldBounds();
            Vector3 center = sprite.bounds.center;
            if (flipX) center.x = -center.x;
            Vector2 drawn = size;
            return ToWorld(transform, new Bounds(center, new Vector3(drawn.x, drawn.y, 0f)));
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        private AnimationCurve m_WidthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        private Gradient m_ColorGradient = new Gradient();

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError("LineRenderer.GetPosition index out of bounds!");
                return Vector3.zero;
            }
            return m_Positions[index];
        }

        /// <summary>Sets the first positionCount positions (positionCount is not changed).</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

        public int numCapVertices { get; set; }

        public int numCornerVertices { get; set; }

        public AnimationCurve widthCurve
        {
            get => new AnimationCurve(m_WidthCurve.keys);
            set => m_WidthCurve = new AnimationCurve(value.keys);
        }

        public float startWidth
        {
            get => m_WidthCurve.Evaluate(0f);
            set => m_WidthCurve = AnimationCurve.Linear(0f, value, 1f, endWidth);
        }

        public float endWidth
        {
            get => m_WidthCurve.Evaluate(1f);
            set => m_WidthCurve = AnimationCurve.Linear(0f, startWidth, 1f, value);
        }

        public Gradient colorGradient
        {
            get => Copy(m_ColorGradient);
            set => m_ColorGradient = Copy(value);
        }

        public Color startColor
        {
            get => m_ColorGradient.Evaluate(0f);
            set => SetEndColor(true, value);
        }

        public Color endColor
        {
            get => m_ColorGradient.Evaluate(1f);
            set => SetEndColor(false, value);
        }

        private void SetEndColor(bool start, Color color)
        {
            GradientColorKey[] colors = m_ColorGradient.colorKeys;
            GradientAlphaKey[] alphas = m_ColorGradient.alphaKeys;
            colors[start ? 0 : colors.Length - 1].color = color;
            alphas[start ? 0 : alphas.Length - 1].alpha = color.a;
            m_ColorGradient.SetKeys(colors, alphas);
        }

        private static Gradient Copy(Gradient source)
        {
            var copy = new Gradient { mode = source.mode };
            copy.SetKeys(source.colorKeys, source.alphaKeys);
            return copy;
        }
    }
}
