/*
 * Lays out a fixed row of dropoff spots for one option type, with as many spots as the composer's
 * maximum slot count. The first GetSlotCount spots are usable and the rest are shown locked. Build
 * records which usable slots have unacknowledged alerts, then fills every spot from the composer's
 * current selections. RefreshSelections repeats that fill whenever selections change. DismissAlert
 * acknowledges an alert once and refreshes the menu's army-button alert.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Automated fixed dropoff population for one dragoon slot group.
/// </summary>
public sealed class ArmyComposerDropoffGrid : MonoBehaviour
{
    [SerializeField] private ArmyComposerOptionType optionType;
    [SerializeField] private Transform content;
    [SerializeField] private ArmyComposerDropoffSpot dropoffSpotPrefab;

    private readonly List<ArmyComposerDropoffSpot> spots = new List<ArmyComposerDropoffSpot>();
    private readonly HashSet<string> pendingAlerts = new HashSet<string>();
    private ArmyComposer composer;
    private ArmyComposerMenu menu;

    public ArmyComposerOptionType OptionType => optionType;
    public bool HasAlerts => pendingAlerts.Count > 0;

    public void Build(ArmyComposerMenu currentMenu, ArmyComposer currentComposer)
    {
        Clear();
        menu = currentMenu;
        composer = currentComposer;

        // Unlike the drag grid, a missing menu also leaves this grid empty.
        if (menu == null || composer == null || dropoffSpotPrefab == null)
        {
            return;
        }

        Transform parent = content != null ? content : transform;
        int availableSlotCount = composer.GetSlotCount(optionType);
        int maximumSlotCount = composer.GetMaxSlotCount(optionType);
        var newAlerts = new HashSet<string>();
        // Only usable slots can raise an alert. With 2 usable out of 4, only the IDs for indices 0
        // and 1 are checked, so locked spots 2 and 3 start without an indicator.
        for (int alertIndex = 0; alertIndex < availableSlotCount; alertIndex++)
        {
            string alertId = ArmyComposer.GetSlotAlertId(optionType, alertIndex);
            if (!composer.IsAlertAcknowledged(alertId))
            {
                newAlerts.Add(alertId);
            }
        }

        for (int slotIndex = 0; slotIndex < maximumSlotCount; slotIndex++)
        {
            string alertId = ArmyComposer.GetSlotAlertId(optionType, slotIndex);
            ArmyComposerDropoffSpot spot = Instantiate(dropoffSpotPrefab, parent);
            spot.Initialize(
                menu,
                this,
                optionType,
                slotIndex,
                slotIndex < availableSlotCount,
                alertId,
                newAlerts.Contains(alertId));
            spots.Add(spot);
        }

        pendingAlerts.Clear();
        pendingAlerts.UnionWith(newAlerts);
        // Fills the new spots with the composer's current picks right away.
        RefreshSelections();
    }

    public void DismissAlert(string alertId)
    {
        if (!string.IsNullOrEmpty(alertId) && pendingAlerts.Remove(alertId))
        {
            composer?.AcknowledgeAlert(alertId);
            menu?.RefreshArmyButtonAlert();
        }
    }

    public void RefreshSelections()
    {
        if (composer == null)
        {
            return;
        }

        for (int i = 0; i < spots.Count; i++)
        {
            if (spots[i] != null)
            {
                // Spot i shows the composer's selection for slot i of this type, locked spots
                // included; a locked spot hides the icon itself.
                spots[i].SetSelection(composer.GetSelectedOption(optionType, i));
            }
        }
    }

    private void Clear()
    {
        for (int i = 0; i < spots.Count; i++)
        {
            if (spots[i] != null)
            {
                Destroy(spots[i].gameObject);
            }
        }
        spots.Clear();
    }
}
