using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Populates the monitor <see cref="ValueField"/> with the monitors exposed by
/// <c>Screen.GetDisplayLayout</c>, numbering each option from one.
/// </summary>
[DefaultExecutionOrder(-100)]
[DisallowMultipleComponent]
[RequireComponent(typeof(ValueField))]
public class MonitorField : MonoBehaviour
{
    private ValueField valueField;

    private void Awake()
    {
        valueField = GetComponent<ValueField>();
        RefreshOptions();
    }

    /// <summary>
    /// Refreshing on enable picks up monitors connected while the menu was hidden.
    /// </summary>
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

        int monitorCount = GetMonitorCount();
        var options = new List<ValueField.Option>(monitorCount);

        // Options are numbered from one: three monitors give labels and values 1, 2 and 3.
        for (int monitorIndex = 0; monitorIndex < monitorCount; monitorIndex++)
        {
            options.Add(new ValueField.Option
            {
                displayText = (monitorIndex + 1).ToString(),
                intValue = monitorIndex + 1
            });
        }

        // This keeps the previous choice when it still exists. If index 2 was selected and only
        // two monitors remain, the selection becomes 1.
        int selectedIndex = Mathf.Clamp(valueField.CurrentIndex, 0, options.Count - 1);
        valueField.SetOptions(options, selectedIndex, false);
    }

    /// <summary>
    /// Returns the number of available monitors. The platform display layout is
    /// preferred, with <see cref="Display.displays"/> kept as a fallback when the
    /// layout is empty.
    /// </summary>
    private static int GetMonitorCount()
    {
        var layout = new List<DisplayInfo>();
        Screen.GetDisplayLayout(layout);

        if (layout.Count > 0)
        {
            return layout.Count;
        }

        // Never returns less than 1, so the option list is never empty.
        return Mathf.Max(1, Display.displays.Length);
    }
}
