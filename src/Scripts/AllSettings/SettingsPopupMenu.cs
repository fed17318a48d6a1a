/*
 * Runs a tabbed settings menu: clicking an entry's button shows that entry's submenu and hides the
 * others, and a selection outline glides toward the chosen button each frame. Click handlers are
 * built for each entry when the menu is enabled and removed when it is disabled, and the first
 * entry is selected on enable. Update only animates; SelectMenuEntry sets the target rect that the
 * animation follows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SettingsPopupMenu : MonoBehaviour
{
    [System.Serializable]
    public class MenuEntry
    {
        public Button button;
        public GameObject submenu;
    }

    [SerializeField] private List<MenuEntry> menuEntries = new List<MenuEntry>();
    [SerializeField] private RectTransform selectionOutline;
    [SerializeField, Min(0f)] private float outlinePositionLerpSpeed = 12f;
    [SerializeField, Min(0f)] private float outlineScaleLerpSpeed = 12f;
    [SerializeField, Min(0f)] private float outlineSizeLerpSpeed = 12f;

    /// <summary>
    /// Parallel to menuEntries: slot i holds the handler added to entry i's button, or null when
    /// none was added, so removal can pair them by index.
    /// </summary>
    private readonly List<UnityEngine.Events.UnityAction> registeredActions = new List<UnityEngine.Events.UnityAction>();
    private RectTransform selectedButtonRect;

    private void Awake()
    {
        if (selectionOutline == null)
        {
            return;
        }

        LayoutElement layoutElement = selectionOutline.GetComponent<LayoutElement>();
        if (layoutElement == null)
        {
            layoutElement = selectionOutline.gameObject.AddComponent<LayoutElement>();
        }

        // Keeps a layout group on the parent from positioning or sizing the outline, which this
        // script moves itself.
        layoutElement.ignoreLayout = true;
    }

    private void OnEnable()
    {
        RegisterButtonListeners();
        SelectMenuEntry(0);
    }

    private void OnDisable()
    {
        RemoveButtonListeners();
        selectedButtonRect = null;

        if (selectionOutline != null)
        {
            selectionOutline.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        AnimateSelectionOutline();
    }

    private void RegisterButtonListeners()
    {
        // Clearing first prevents a second registration from stacking duplicate handlers on the
        // buttons.
        RemoveButtonListeners();

        for (int i = 0; i < menuEntries.Count; i++)
        {
            MenuEntry entry = menuEntries[i];
            if (entry == null || entry.button == null)
            {
                registeredActions.Add(null);
                continue;
            }

            // Copied into a local so each lambda selects its own index instead of the shared loop
            // variable.
            int entryIndex = i;
            UnityEngine.Events.UnityAction action = () => SelectMenuEntry(entryIndex);
            entry.button.onClick.AddListener(action);
            registeredActions.Add(action);
        }
    }

    private void RemoveButtonListeners()
    {
        for (int i = 0; i < registeredActions.Count && i < menuEntries.Count; i++)
        {
            MenuEntry entry = menuEntries[i];
            UnityEngine.Events.UnityAction action = registeredActions[i];
            if (entry?.button != null && action != null)
            {
                entry.button.onClick.RemoveListener(action);
            }
        }

        registeredActions.Clear();
    }

    private void SelectMenuEntry(int selectedIndex)
    {
        // An out-of-range index selects nothing, so every submenu is hidden and so is the outline.
        // An entry with a submenu but no button shows its submenu without an outline.
        selectedButtonRect = null;

        for (int i = 0; i < menuEntries.Count; i++)
        {
            MenuEntry entry = menuEntries[i];
            if (entry == null)
            {
                continue;
            }

            bool isSelected = i == selectedIndex;

            if (entry.submenu != null)
            {
                entry.submenu.SetActive(isSelected);
            }

            if (isSelected && entry.button != null)
            {
                selectedButtonRect = entry.button.transform as RectTransform;
            }
        }

        if (selectionOutline != null)
        {
            selectionOutline.gameObject.SetActive(selectedButtonRect != null);
        }
    }

    private void AnimateSelectionOutline()
    {
        if (selectionOutline == null || selectedButtonRect == null)
        {
            return;
        }

        // Exponential smoothing that does not depend on frame rate: at speed 12 and 1/60 s per
        // frame, 1 - e^-0.2 covers about 0.18 of the remaining gap per frame. Unscaled time keeps
        // the outline moving while the time scale is 0.
        float positionSmoothing = 1f - Mathf.Exp(-outlinePositionLerpSpeed * Time.unscaledDeltaTime);
        float scaleSmoothing = 1f - Mathf.Exp(-outlineScaleLerpSpeed * Time.unscaledDeltaTime);
        float sizeSmoothing = 1f - Mathf.Exp(-outlineSizeLerpSpeed * Time.unscaledDeltaTime);

        selectionOutline.position = Vector3.Lerp(
            selectionOutline.position,
            selectedButtonRect.position,
            positionSmoothing);

        selectionOutline.localScale = Vector3.Lerp(
            selectionOutline.localScale,
            GetTargetOutlineScale(),
            scaleSmoothing);

        Vector2 targetSize = Vector2.Lerp(
            selectionOutline.rect.size,
            selectedButtonRect.rect.size,
            sizeSmoothing);

        selectionOutline.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, targetSize.x);
        selectionOutline.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetSize.y);
    }

    /// <summary>
    /// Local scale that gives the outline the button's world scale under its parent; a button at
    /// lossy scale 2 under a parent at 0.5 yields 4.
    /// </summary>
    private Vector3 GetTargetOutlineScale()
    {
        Vector3 buttonScale = selectedButtonRect.lossyScale;

        Transform outlineParent = selectionOutline.parent;
        if (outlineParent == null)
        {
            return buttonScale;
        }

        Vector3 parentScale = outlineParent.lossyScale;
        return new Vector3(
            DivideScale(buttonScale.x, parentScale.x),
            DivideScale(buttonScale.y, parentScale.y),
            DivideScale(buttonScale.z, parentScale.z));
    }

    private static float DivideScale(float scale, float parentScale)
    {
        // A parent scale near zero would make the division blow up, so the button scale is used
        // unchanged.
        return Mathf.Approximately(parentScale, 0f) ? scale : scale / parentScale;
    }
}
