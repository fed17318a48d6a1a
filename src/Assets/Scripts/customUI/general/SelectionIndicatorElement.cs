using UnityEngine;
using UnityEngine.UI;

/// <summary>One dot of a ValueField's selection indicator; tinted when its option is selected.</summary>
[DisallowMultipleComponent]
public sealed class SelectionIndicatorElement : MonoBehaviour
{
    [SerializeField] private Image image;
    [SerializeField] private Color selectedColor = Color.white;
    [SerializeField] private Color unselectedColor = new Color(1f, 1f, 1f, 0.3f);

    public void SetSelected(bool selected)
    {
        if (image == null)
        {
            image = GetComponent<Image>();
        }

        image.color = selected ? selectedColor : unselectedColor;
    }
}
