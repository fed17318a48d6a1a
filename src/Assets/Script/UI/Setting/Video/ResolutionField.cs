/*
 * Fills the sibling ValueField with one option per entry in
 * SettingTypeExtensions.CommonResolutions. The options are rebuilt on Awake and on every enable,
 * and the field keeps its current index when it is still in range.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Populates the resolution <see cref="ValueField"/> from the shared common-resolution
/// list on <see cref="SettingTypeExtensions"/>.
/// </summary>
[DefaultExecutionOrder(-100)]
[DisallowMultipleComponent]
[RequireComponent(typeof(ValueField))]
public class ResolutionField : MonoBehaviour
{
    private ValueField valueField;

    private void Awake()
    {
        valueField = GetComponent<ValueField>();
        RefreshOptions();
    }

    private void OnEnable()
    {
        RefreshOptions();
    }

    public void RefreshOptions()
    {
        if (valueField == null)
        {
            valueField = GetComponent<ValueField>();
        }

        var options = new List<ValueField.Option>(SettingTypeExtensions.CommonResolutions.Length);

        foreach (string resolution in SettingTypeExtensions.CommonResolutions)
        {
            // Only the "Automatic" entry gets a localization key; every other resolution shows its
            // own text.
            options.Add(new ValueField.Option
            {
                displayText = resolution,
                localizationKey = resolution == "Automatic" ? "setting.automatic" : string.Empty,
                stringValue = resolution
            });
        }

        // Keeps the current choice when it still fits; for example, index 7 with five options
        // becomes 4.
        int selectedIndex = Mathf.Clamp(valueField.CurrentIndex, 0, options.Count - 1);
        valueField.SetOptions(options, selectedIndex, false);
    }
}
