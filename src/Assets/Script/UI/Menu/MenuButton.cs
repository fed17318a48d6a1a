/*
 * Wraps a menu entry's Button, its RectTransform and an optional AlertIndicator, so callers can
 * toggle an alert and attach or detach click handlers without touching the components directly.
 * The Button and RectTransform are looked up on first access and then cached; the null checks make
 * every method a no-op when a part is missing.
 */
using UnityEngine;

public sealed class MenuButton : MonoBehaviour
{
    [SerializeField] private UnityEngine.UI.Button button;
    [SerializeField] private AlertIndicator alertIndicator;

    private RectTransform rectTransform;

    public UnityEngine.UI.Button Button
    {
        get
        {
            if (button == null)
            {
                button = GetComponent<UnityEngine.UI.Button>();
            }

            return button;
        }
    }

    public RectTransform RectTransform
    {
        get
        {
            if (rectTransform == null)
            {
                rectTransform = transform as RectTransform;
            }

            return rectTransform;
        }
    }

    public void SetAlert(bool active)
    {
        if (alertIndicator != null)
        {
            alertIndicator.SetActive(active);
        }
    }

    public void AddListener(UnityEngine.Events.UnityAction action)
    {
        if (Button != null && action != null)
        {
            Button.onClick.AddListener(action);
        }
    }

    public void RemoveListener(UnityEngine.Events.UnityAction action)
    {
        if (Button != null && action != null)
        {
            Button.onClick.RemoveListener(action);
        }
    }

    /// <summary>
    /// Unity calls this when the component is added or reset in the editor, which prefills the
    /// serialized button from the same object.
    /// </summary>
    private void Reset()
    {
        button = GetComponent<UnityEngine.UI.Button>();
    }
}
