// Stand-in for UnityEngine.UI's Shadow, Outline and LayoutElement: their settings are kept; nothing is drawn or laid out.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}
