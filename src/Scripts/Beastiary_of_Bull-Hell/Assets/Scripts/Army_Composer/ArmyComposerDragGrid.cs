/*
 * Fills a container with one drag slot per composer option of the configured type, unlocked
 * options first. It also tracks which options still carry an unacknowledged alert. Build must run
 * first, since it stores the menu and composer that DismissAlert reports to and the slot list that
 * RefreshAvailability walks. Slots call DismissAlert when hovered, which acknowledges the alert in
 * the composer and asks the menu to refresh its army-button alert.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Automated army-composer population for dragoon options, unlocked ones first.
/// </summary>
public sealed class ArmyComposerDragGrid : MonoBehaviour
{
    [SerializeField] private ArmyComposerOptionType optionType;
    [SerializeField] private Transform content;
    [SerializeField] private ArmyComposerDragSlot dragSlotPrefab;

    private readonly List<ArmyComposerDragSlot> slots = new List<ArmyComposerDragSlot>();
    private readonly HashSet<string> pendingAlerts = new HashSet<string>();
    private ArmyComposerMenu menu;
    private ArmyComposer composer;

    public ArmyComposerOptionType OptionType => optionType;
    public bool HasAlerts => pendingAlerts.Count > 0;

    public void Build(ArmyComposerMenu currentMenu, ArmyComposer composer)
    {
        Clear();
        menu = currentMenu;
        this.composer = composer;

        if (composer == null || dragSlotPrefab == null)
        {
            return;
        }

        Transform parent = content != null ? content : transform;
        List<ArmyComposerOption> options = composer.GetOptions(optionType);
        // Comparing right to left puts unlocked options first: left unlocked with right locked
        // gives false.CompareTo(true), which is -1, so left stays ahead.
        options.Sort((left, right) => right.IsUnlocked.CompareTo(left.IsUnlocked));
        var newAlerts = new HashSet<string>();
        for (int i = 0; i < options.Count; i++)
        {
            ArmyComposerOption option = options[i];
            string alertId = option.AlertId;

            // Only unlocked options with a non-empty, unacknowledged ID raise an alert; locked
            // options never show one.
            if (option.IsUnlocked &&
                !string.IsNullOrEmpty(alertId) &&
                !composer.IsAlertAcknowledged(alertId))
            {
                newAlerts.Add(alertId);
            }

            ArmyComposerDragSlot slot = Instantiate(dragSlotPrefab, parent);
            slot.Initialize(
                option,
                menu,
                this,
                alertId,
                newAlerts.Contains(alertId));
            slots.Add(slot);
        }

        // Pending alerts are replaced rather than merged, so HasAlerts reflects only the latest
        // build.
        pendingAlerts.Clear();
        pendingAlerts.UnionWith(newAlerts);
    }

    public void DismissAlert(string alertId)
    {
        // Remove succeeds once per ID, so each alert is acknowledged and reported at most once;
        // unknown or already dismissed IDs are ignored.
        if (!string.IsNullOrEmpty(alertId) && pendingAlerts.Remove(alertId))
        {
            composer?.AcknowledgeAlert(alertId);
            menu?.RefreshArmyButtonAlert();
        }
    }

    public void RefreshAvailability()
    {
        for (int i = 0; i < slots.Count; i++)
        {
            if (slots[i] != null)
            {
                slots[i].RefreshAvailability();
            }
        }
    }

    private void Clear()
    {
        for (int i = 0; i < slots.Count; i++)
        {
            if (slots[i] != null)
            {
                Destroy(slots[i].gameObject);
            }
        }
        slots.Clear();
    }
}
