/*
 * Provides a left/right selector that steps through a list of options and shows the current one as
 * text, localized when the option has a key, with optional per-option indicator elements. Every
 * index change goes through the private SetIndex. SetIndex clamps the index and refreshes the
 * visuals, and when asked it raises onValueChanged, but only if the index actually changed. The
 * TrySet methods select the first option whose stored value matches, and the TryGet methods read
 * the current option's value, returning false when the list is empty. Listeners for the buttons
 * and for locale changes are attached in OnEnable and removed in OnDisable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class ValueField : MonoBehaviour
{
    /// <summary>
    /// An option holds one value of each kind; the TrySet or TryGet method a caller uses decides
    /// which field is compared or read, and the others are ignored.
    /// </summary>
    [System.Serializable]
    public class Option
    {
        public string displayText;
        public string localizationKey;
        public bool boolValue;
        public int intValue;
        public float floatValue;
        public string stringValue;
    }

    [SerializeField] private List<Option> options = new List<Option>();
    [SerializeField] private Button leftButton;
    [SerializeField] private Button rightButton;
    [SerializeField] private TMPro.TextMeshProUGUI valueText;
    [SerializeField] private Transform selectionIndicator;
    [SerializeField] private SelectionIndicatorElement selectionPrefab;
    [SerializeField] private string localizationTable = "StringTable";
    /// <summary>
    /// With wrapping on, Next on the last option goes to the first and Previous on the first goes
    /// to the last, and both buttons stay enabled.
    /// </summary>
    [SerializeField] private bool wrapAround = true;
    /// <summary>
    /// This is serialized so it can be set in the Inspector; OnValidate and RefreshVisuals clamp it
    /// into range.
    /// </summary>
    [SerializeField] private int currentIndex;
    /// <summary>
    /// These are the indicator instances built at play time, kept at one per option.
    /// </summary>
    private readonly List<SelectionIndicatorElement> selectionElements = new List<SelectionIndicatorElement>();

    public UnityEvent<int> onValueChanged = new UnityEvent<int>();

    public int CurrentIndex => currentIndex;

    public int ValueCount => options.Count;

    public Option CurrentOption => HasOptions ? options[currentIndex] : null;

    private bool HasOptions => options.Count > 0;

    /// <summary>
    /// When the component is reset in the editor, the first two Buttons found in the children
    /// become left and right, and a direct child named "selectionIndicator" becomes the indicator
    /// parent.
    /// </summary>
    private void Reset()
    {
        var buttons = GetComponentsInChildren<Button>(true);
        if (buttons.Length > 0)
        {
            leftButton = buttons[0];
        }

        if (buttons.Length > 1)
        {
            rightButton = buttons[1];
        }

        valueText = GetComponentInChildren<TMPro.TextMeshProUGUI>(true);

        var indicator = transform.Find("selectionIndicator");
        if (indicator != null)
        {
            selectionIndicator = indicator;
        }
    }

    private void OnEnable()
    {
        AddButtonListeners();
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
        InitializeSelectionIndicators();
        RefreshVisuals();
    }

    private void OnDisable()
    {
        RemoveButtonListeners();
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
    }

    /// <summary>
    /// An edited index is clamped and shown at once; indicator elements are not built outside play
    /// mode.
    /// </summary>
    private void OnValidate()
    {
        ClampIndex();
        RefreshVisuals();
    }

    public void Previous()
    {
        Move(-1);
    }

    public void Next()
    {
        Move(1);
    }

    public void SetIndex(int index)
    {
        SetIndex(index, true);
    }

    public void SetIndexWithoutNotify(int index)
    {
        SetIndex(index, false);
    }

    /// <summary>
    /// Clearing the indicators makes RefreshVisuals rebuild them for the new list. Notification
    /// compares against the old index: if the old index was 2 and selectedIndex is 2, no event
    /// fires even though the options changed.
    /// </summary>
    public void SetOptions(IEnumerable<Option> newOptions, int selectedIndex = 0, bool notify = false)
    {
        options.Clear();
        if (newOptions != null)
        {
            options.AddRange(newOptions);
        }

        ClearSelectionIndicators();
        SetIndex(selectedIndex, notify);
    }

    public bool TrySetBoolValue(bool value, bool notify = false)
    {
        // The first match wins: for boolValues false, true, false, TrySetBoolValue(false) selects
        // index 0.
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].boolValue != value)
            {
                continue;
            }

            SetIndex(i, notify);
            return true;
        }

        return false;
    }

    public bool TrySetFloatValue(float value, bool notify = false)
    {
        for (int i = 0; i < options.Count; i++)
        {
            // The comparison tolerates float rounding, so a value that is computed rather than
            // typed in can still match.
            if (!Mathf.Approximately(options[i].floatValue, value))
            {
                continue;
            }

            SetIndex(i, notify);
            return true;
        }

        return false;
    }

    public bool TrySetIntValue(int value, bool notify = false)
    {
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].intValue != value)
            {
                continue;
            }

            SetIndex(i, notify);
            return true;
        }

        return false;
    }

    public bool TrySetStringValue(string value, bool notify = false)
    {
        for (int i = 0; i < options.Count; i++)
        {
            // String equality compares contents, and a null value matches an option whose
            // stringValue is null.
            if (options[i].stringValue != value)
            {
                continue;
            }

            SetIndex(i, notify);
            return true;
        }

        return false;
    }

    public bool TryGetBoolValue(out bool value)
    {
        if (CurrentOption == null)
        {
            value = false;
            return false;
        }

        value = CurrentOption.boolValue;
        return true;
    }

    public bool TryGetFloatValue(out float value)
    {
        if (CurrentOption == null)
        {
            value = 0f;
            return false;
        }

        value = CurrentOption.floatValue;
        return true;
    }

    public bool TryGetIntValue(out int value)
    {
        if (CurrentOption == null)
        {
            value = 0;
            return false;
        }

        value = CurrentOption.intValue;
        return true;
    }

    public bool TryGetStringValue(out string value)
    {
        if (CurrentOption == null)
        {
            value = null;
            return false;
        }

        value = CurrentOption.stringValue;
        return true;
    }

    private void AddButtonListeners()
    {
        if (leftButton != null)
        {
            // Method groups are used so that RemoveButtonListeners can detach the same handlers
            // later.
            leftButton.onClick.AddListener(Previous);
        }

        if (rightButton != null)
        {
            rightButton.onClick.AddListener(Next);
        }
    }

    private void RemoveButtonListeners()
    {
        if (leftButton != null)
        {
            leftButton.onClick.RemoveListener(Previous);
        }

        if (rightButton != null)
        {
            rightButton.onClick.RemoveListener(Next);
        }
    }

    /// <summary>
    /// A locale change only re-reads the localized text; the index is not touched.
    /// </summary>
    private void OnSelectedLocaleChanged(Locale locale)
    {
        RefreshVisuals();
    }

    private void Move(int direction)
    {
        if (!HasOptions)
        {
            return;
        }

        // For 3 options at index 2, Move(1) gives 3 and then (3 + 3) % 3 = 0, while at index 0
        // Move(-1) gives (-1 + 3) % 3 = 2. Adding Count keeps the remainder from going negative.
        int nextIndex = currentIndex + direction;
        if (wrapAround)
        {
            nextIndex = (nextIndex + options.Count) % options.Count;
        }

        // Without wrapping, the clamp holds the index at the ends: index 2 plus 1 clamps back to
        // 2, so SetIndex sees no change and raises no event.
        SetIndex(Mathf.Clamp(nextIndex, 0, options.Count - 1), true);
    }

    private void SetIndex(int index, bool notify)
    {
        // An empty list resets the index to 0 and never notifies.
        if (!HasOptions)
        {
            currentIndex = 0;
            RefreshVisuals();
            return;
        }

        int clampedIndex = Mathf.Clamp(index, 0, options.Count - 1);
        // An unchanged index still redraws, so callers can use SetIndex to refresh the display
        // without raising an event.
        if (currentIndex == clampedIndex)
        {
            RefreshVisuals();
            return;
        }

        currentIndex = clampedIndex;
        RefreshVisuals();

        if (notify)
        {
            onValueChanged?.Invoke(currentIndex);
        }
    }

    private void ClampIndex()
    {
        if (!HasOptions)
        {
            currentIndex = 0;
            return;
        }

        currentIndex = Mathf.Clamp(currentIndex, 0, options.Count - 1);
    }

    private void RefreshVisuals()
    {
        // Clamping first keeps options[currentIndex] in range when CurrentOption is read below.
        ClampIndex();
        InitializeSelectionIndicators();

        if (valueText != null)
        {
            valueText.text = GetCurrentDisplayText();
        }

        // With wrapping off, Previous is disabled at index 0 and Next at the last index; with a
        // single option, both are always disabled.
        bool canNavigate = HasOptions && options.Count > 1;
        if (leftButton != null)
        {
            leftButton.interactable = canNavigate && (wrapAround || currentIndex > 0);
        }

        if (rightButton != null)
        {
            rightButton.interactable = canNavigate && (wrapAround || currentIndex < options.Count - 1);
        }

        RefreshSelectionIndicators();
    }

    private void InitializeSelectionIndicators()
    {
        // Indicators are built only in play mode and only when both the parent and the prefab are
        // assigned.
        if (!Application.isPlaying || selectionIndicator == null || selectionPrefab == null)
        {
            return;
        }

        // A count that already matches skips the rebuild; SetOptions clears the list first, so a
        // new list of the same length is still rebuilt.
        if (selectionElements.Count == options.Count)
        {
            return;
        }

        ClearSelectionIndicators();

        // A template placed under the indicator parent is hidden so it does not show up as an
        // extra element.
        if (selectionPrefab.transform.parent == selectionIndicator)
        {
            selectionPrefab.gameObject.SetActive(false);
        }

        for (int i = 0; i < options.Count; i++)
        {
            if (selectionIndicator == null || selectionPrefab == null)
            {
                break;
            }

            var element = Instantiate(selectionPrefab, selectionIndicator);
            element.gameObject.SetActive(true);
            selectionElements.Add(element);
        }
    }

    private void ClearSelectionIndicators()
    {
        for (int i = 0; i < selectionElements.Count; i++)
        {
            if (selectionElements[i] != null)
            {
                Destroy(selectionElements[i].gameObject);
            }
        }

        selectionElements.Clear();
    }

    private void RefreshSelectionIndicators()
    {
        for (int i = 0; i < selectionElements.Count; i++)
        {
            if (selectionElements[i] == null)
            {
                continue;
            }

            // Only the element at the current index is marked selected.
            selectionElements[i].SetSelected(i == currentIndex);
        }
    }

    private string GetCurrentDisplayText()
    {
        var option = CurrentOption;
        if (option == null)
        {
            return string.Empty;
        }

        // The localized string is used only in play mode with both a table and a key; otherwise
        // displayText is shown.
        if (Application.isPlaying && !string.IsNullOrWhiteSpace(localizationTable) && !string.IsNullOrWhiteSpace(option.localizationKey))
        {
            return LocalizationSettings.StringDatabase.GetLocalizedString(localizationTable, option.localizationKey);
        }

        return option.displayText;
    }
}
