/*
 * Binds one slider, toggle or ValueField to a single setting in AllSettingsManager, in both
 * directions. Control changes go through SetOrQueueValue, which writes straight to the manager or,
 * when an apply button is assigned, holds the value until that button is clicked. Manager changes
 * for the same setting come back through OnSettingChanged into RefreshFromSettings, which sets the
 * control without firing its listeners and drops any queued value. Listeners are added in OnEnable
 * or Initialize and removed in OnDisable, so the component reacts only while enabled.
 */
using UnityEngine;
using UnityEngine.UI;
[DisallowMultipleComponent]
public class SettingComponent : MonoBehaviour
{
    [SerializeField]
    private SettingType settingType;
    [SerializeField]
    private Slider slider;
    [SerializeField]
    private Toggle toggle;
    [SerializeField]
    private ValueField valueField;
    [SerializeField]
    private Button applyButton;

    public SettingType Type => settingType;

    /// <summary>
    /// True while RefreshFromSettings writes to the controls, so the change handlers ignore any
    /// callback that write triggers instead of sending the value back to the manager.
    /// </summary>
    private bool isUpdatingUi;
    private bool hasPendingValue;
    /// <summary>
    /// Boxed value waiting for the apply button; it is meaningful only while hasPendingValue is
    /// true.
    /// </summary>
    private object pendingValue;

    private void Awake()
    {
        FindControlIfNeeded();
    }

    private void OnEnable()
    {
        // Any control field still null, including ones Initialize cleared, is filled from a
        // matching component on this object.
        FindControlIfNeeded();
        AddControlListeners();
        AllSettingsManager.OnSettingChanged += OnSettingChanged;
        RefreshFromSettings();
    }

    private void OnDisable()
    {
        RemoveControlListeners();
        AllSettingsManager.OnSettingChanged -= OnSettingChanged;
    }

    /// <summary>
    /// Rebinds this component to a new setting and slider and clears the other control fields. Old
    /// listeners are removed before the swap so the previous controls stop driving the setting. New
    /// ones are added here only when enabled, because OnEnable adds them otherwise and doing both
    /// would register them twice.
    /// </summary>
    public void Initialize(SettingType type, Slider targetSlider)
    {
        RemoveControlListeners();
        settingType = type;
        slider = targetSlider;
        toggle = null;
        valueField = null;
        if (isActiveAndEnabled)
        {
            AddControlListeners();
        }
        RefreshFromSettings();
    }

    /// <summary>
    /// Same rebinding sequence as the slider overload, with a toggle as the only control.
    /// </summary>
    public void Initialize(SettingType type, Toggle targetToggle)
    {
        RemoveControlListeners();
        settingType = type;
        toggle = targetToggle;
        slider = null;
        valueField = null;
        if (isActiveAndEnabled)
        {
            AddControlListeners();
        }
        RefreshFromSettings();
    }

    /// <summary>
    /// Same rebinding sequence as the slider overload, with a ValueField as the only control.
    /// </summary>
    public void Initialize(SettingType type, ValueField targetValueField)
    {
        RemoveControlListeners();
        settingType = type;
        valueField = targetValueField;
        slider = null;
        toggle = null;
        if (isActiveAndEnabled)
        {
            AddControlListeners();
        }
        RefreshFromSettings();
    }

    public void RefreshFromSettings()
    {
        AllSettingsManager settings = AllSettingsManager.Instance;
        isUpdatingUi = true;

        // Controls are tried in the order slider, toggle, value field; if a slider exists but the
        // setting cannot be read as a float, the toggle branch is tried next.
        if (slider != null && settings.TryGet(settingType, out float floatValue))
        {
            slider.SetValueWithoutNotify(floatValue);
        }
        else if (toggle != null && settings.TryGet(settingType, out bool boolValue))
        {
            toggle.SetIsOnWithoutNotify(boolValue);
        }
        else if (valueField != null)
        {
            RefreshValueField(settings);
        }

        // Refreshing discards any queued value, so an unapplied edit is lost when this setting
        // changes elsewhere.
        ClearPendingValue();
        isUpdatingUi = false;
    }

    private void FindControlIfNeeded()
    {
        if (slider == null)
        {
            slider = GetComponent<Slider>();
        }

        if (toggle == null)
        {
            toggle = GetComponent<Toggle>();
        }

        if (valueField == null)
        {
            valueField = GetComponent<ValueField>();
        }
    }

    private void AddControlListeners()
    {
        if (slider != null)
        {
            slider.onValueChanged.AddListener(OnSliderValueChanged);
        }

        if (toggle != null)
        {
            toggle.onValueChanged.AddListener(OnToggleValueChanged);
        }

        if (valueField != null)
        {
            valueField.onValueChanged.AddListener(OnValueFieldChanged);
        }

        if (applyButton != null)
        {
            applyButton.onClick.AddListener(ApplyPendingValue);
        }
    }

    private void RemoveControlListeners()
    {
        if (slider != null)
        {
            slider.onValueChanged.RemoveListener(OnSliderValueChanged);
        }

        if (toggle != null)
        {
            toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
        }

        if (valueField != null)
        {
            valueField.onValueChanged.RemoveListener(OnValueFieldChanged);
        }

        if (applyButton != null)
        {
            applyButton.onClick.RemoveListener(ApplyPendingValue);
        }
    }

    private void OnSliderValueChanged(float value)
    {
        if (isUpdatingUi)
        {
            return;
        }

        SetOrQueueValue(value);
    }

    private void OnToggleValueChanged(bool value)
    {
        if (isUpdatingUi)
        {
            return;
        }

        SetOrQueueValue(value);
    }

    private void OnValueFieldChanged(int index)
    {
        if (isUpdatingUi || valueField == null)
        {
            return;
        }

        // The typed value is read from the field according to the setting's kind rather than from
        // the index, and nothing is sent if the field cannot give that type.
        switch (settingType.GetValueKind())
        {
            case SettingValueKind.Float:
                if (valueField.TryGetFloatValue(out float floatValue))
                {
                    SetOrQueueValue(floatValue);
                }
                break;
            case SettingValueKind.Bool:
                if (valueField.TryGetBoolValue(out bool boolValue))
                {
                    SetOrQueueValue(boolValue);
                }
                break;
            case SettingValueKind.Int:
                if (valueField.TryGetIntValue(out int intValue))
                {
                    SetOrQueueValue(intValue);
                }
                break;
            case SettingValueKind.String:
                if (valueField.TryGetStringValue(out string stringValue))
                {
                    SetOrQueueValue(stringValue);
                }
                break;
        }
    }

    private void OnSettingChanged(SettingType changedSettingType)
    {
        if (changedSettingType != settingType)
        {
            return;
        }

        RefreshFromSettings();
    }

    private void SetOrQueueValue<T>(T value)
    {
        // With no apply button every control change is saved at once; otherwise only the latest
        // value is kept, replacing any earlier queued one.
        if (applyButton == null)
        {
            AllSettingsManager.Instance.Set(settingType, value);
            return;
        }

        pendingValue = value;
        hasPendingValue = true;
    }

    private void ApplyPendingValue()
    {
        if (!hasPendingValue)
        {
            return;
        }

        // The queued value is unboxed to the type matching the setting's kind so the manager's
        // generic Set gets that type. A value of any other type is dropped, and the queue is
        // cleared either way.
        switch (settingType.GetValueKind())
        {
            case SettingValueKind.Float:
                if (pendingValue is float floatValue)
                {
                    AllSettingsManager.Instance.Set(settingType, floatValue);
                }
                break;
            case SettingValueKind.Bool:
                if (pendingValue is bool boolValue)
                {
                    AllSettingsManager.Instance.Set(settingType, boolValue);
                }
                break;
            case SettingValueKind.Int:
                if (pendingValue is int intValue)
                {
                    AllSettingsManager.Instance.Set(settingType, intValue);
                }
                break;
            case SettingValueKind.String:
                if (pendingValue is string stringValue)
                {
                    AllSettingsManager.Instance.Set(settingType, stringValue);
                }
                break;
        }

        ClearPendingValue();
    }

    private void ClearPendingValue()
    {
        hasPendingValue = false;
        pendingValue = null;
    }

    /// <summary>
    /// Writes the current manager value into the field using the typed setter for the setting's
    /// kind; the field is left as is when TryGet fails for that type.
    /// </summary>
    private void RefreshValueField(AllSettingsManager manager)
    {
        switch (settingType.GetValueKind())
        {
            case SettingValueKind.Float:
                if (manager.TryGet(settingType, out float floatValue))
                {
                    valueField.TrySetFloatValue(floatValue, false);
                }
                break;
            case SettingValueKind.Bool:
                if (manager.TryGet(settingType, out bool boolValue))
                {
                    valueField.TrySetBoolValue(boolValue, false);
                }
                break;
            case SettingValueKind.Int:
                if (manager.TryGet(settingType, out int intValue))
                {
                    valueField.TrySetIntValue(intValue, false);
                }
                break;
            case SettingValueKind.String:
                if (manager.TryGet(settingType, out string stringValue))
                {
                    valueField.TrySetStringValue(stringValue, false);
                }
                break;
        }
    }
}
