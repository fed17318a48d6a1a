/*
 * Coordinates the army composition screen: drag grids offering options and dropoff grids holding
 * the chosen slots, each built with this menu as controller. Besides dragging, a click on a drag
 * slot and a click on an accepting dropoff spot, in either order, assign the option through
 * TryDrop. Two fields remember the pending click between those calls. While enabled, it listens to
 * the composer: selection changes refresh slot states and presentation changes rebuild every grid.
 * It also owns the hover-driven unit info panel and the army menu alert.
 */
using System;
using UnityEngine;

public sealed class ArmyComposerMenu : MonoBehaviour
{
    [SerializeField] private ArmyComposer armyComposer;
    /// <summary>
    /// Four entries by default; null entries are skipped when building and refreshing.
    /// </summary>
    [SerializeField] private ArmyComposerDragGrid[] dragGrids = new ArmyComposerDragGrid[4];
    [SerializeField] private ArmyComposerDropoffGrid[] dropoffGrids = new ArmyComposerDropoffGrid[4];
    [SerializeField] private UnitInfoPanel unitInfoPanel;

    public ArmyComposer Composer => armyComposer;

    /// <summary>
    /// The hover source that last opened the info panel; only that source can hide it.
    /// </summary>
    private MonoBehaviour hoveredUnitSource;
    private ArmyComposerDragSlot selectedDragSlot;
    private ArmyComposerDropoffSpot selectedDropoffSpot;

    private void Awake()
    {
        if (armyComposer == null)
            armyComposer = GetComponentInParent<ArmyComposer>();
    }

    private void OnEnable()
    {
        if (armyComposer == null)
            return;

        armyComposer.SelectionChanged += OnUnitSelectionChanged;
        armyComposer.SpellSelectionChanged += OnSpellSelectionChanged;
        armyComposer.SpecialUnitSelectionChanged += OnSpecialUnitSelectionChanged;
        armyComposer.AuraSelectionChanged += OnAuraSelectionChanged;
        armyComposer.PresentationChanged += Rebuild;

        // If the composer is not initialized yet, the grids are left unbuilt until a later
        // Rebuild, such as the one PresentationChanged triggers.
        if (armyComposer.IsInitialized)
            Rebuild();
    }

    private void OnDisable()
    {
        // Pending click selection and the hovered panel are reset so none survive while the menu
        // is hidden.
        ClearClickSelection();
        hoveredUnitSource = null;
        unitInfoPanel?.Hide();

        if (armyComposer == null)
            return;

        armyComposer.SelectionChanged -= OnUnitSelectionChanged;
        armyComposer.SpellSelectionChanged -= OnSpellSelectionChanged;
        armyComposer.SpecialUnitSelectionChanged -= OnSpecialUnitSelectionChanged;
        armyComposer.AuraSelectionChanged -= OnAuraSelectionChanged;
        armyComposer.PresentationChanged -= Rebuild;
    }

    public bool TryDrop(ArmyComposerOption option, ArmyComposerOptionType targetType, int slotIndex)
    {
        // Rejects a type mismatch and any unit already in the army, so one unit cannot fill two
        // slots.
        if (armyComposer == null || option == null || option.Type != targetType || IsOptionAlreadySelected(option))
            return false;

        bool selected = armyComposer.TrySelect(slotIndex, option);
        if (selected)
            ClearClickSelection();
        return selected;
    }

    public void OnDragSlotClicked(ArmyComposerDragSlot dragSlot)
    {
        if (dragSlot == null || !dragSlot.CanDrag)
            return;

        // An accepting pending dropoff completes the assignment. The method returns even if
        // TryDrop fails, so that selection is kept.
        if (selectedDropoffSpot != null && selectedDropoffSpot.CanAccept(dragSlot.Option))
        {
            ArmyComposerDropoffSpot dropoff = selectedDropoffSpot;
            if (TryDrop(dragSlot.Option, dropoff.OptionType, dropoff.SlotIndex))
                dropoff.NotifyClickAssignmentAccepted();
            return;
        }

        selectedDropoffSpot = null;
        // Clicking the selected slot again deselects it; choosing a drag slot drops any pending
        // dropoff.
        selectedDragSlot = selectedDragSlot == dragSlot ? null : dragSlot;
    }

    public void OnDropoffSpotClicked(ArmyComposerDropoffSpot dropoffSpot)
    {
        if (dropoffSpot == null || !dropoffSpot.IsAvailable)
            return;

        if (selectedDragSlot != null && selectedDragSlot.CanDrag && dropoffSpot.CanAccept(selectedDragSlot.Option))
        {
            if (TryDrop(selectedDragSlot.Option, dropoffSpot.OptionType, dropoffSpot.SlotIndex))
                dropoffSpot.NotifyClickAssignmentAccepted();
            return;
        }

        selectedDragSlot = null;
        // Mirrors OnDragSlotClicked: toggles the dropoff and clears the drag selection.
        selectedDropoffSpot = selectedDropoffSpot == dropoffSpot ? null : dropoffSpot;
    }

    public bool ShouldHighlight(ArmyComposerDragSlot dragSlot)
    {
        // Highlights the slot that was clicked, or every slot the pending dropoff could take.
        return dragSlot != null
            && dragSlot.CanDrag
            && (selectedDragSlot == dragSlot
                || (selectedDropoffSpot != null && selectedDropoffSpot.CanAccept(dragSlot.Option)));
    }

    public bool ShouldHighlight(ArmyComposerDropoffSpot dropoffSpot)
    {
        return dropoffSpot != null
            && (selectedDropoffSpot == dropoffSpot
                || (selectedDragSlot != null
                    && selectedDragSlot.CanDrag
                    && dropoffSpot.CanAccept(selectedDragSlot.Option)));
    }

    public bool IsOptionAlreadySelected(ArmyComposerOption option)
    {
        // Only Unit options count as duplicates; spells and special units can appear in several
        // slots.
        return armyComposer != null
            && option != null
            && option.Type == ArmyComposerOptionType.Unit
            && option.DefenderDefinition != null
            && armyComposer.IsUnitSelected(option.DefenderDefinition.type);
    }

    public void ClearClickSelection()
    {
        selectedDragSlot = null;
        selectedDropoffSpot = null;
    }

    public void ShowUnitInfo(MonoBehaviour source, ArmyComposerOption option)
    {
        // Only unlocked Unit or SpecialUnit options with a defender definition get the panel;
        // anything else hides it.
        if (source == null || option?.DefenderDefinition == null || !option.IsUnlocked
            || (option.Type != ArmyComposerOptionType.Unit && option.Type != ArmyComposerOptionType.SpecialUnit))
        {
            HideUnitInfo(source);
            return;
        }

        hoveredUnitSource = source;
        unitInfoPanel?.Bind(option.DefenderDefinition,
            GameManager.Instance != null ? GameManager.Instance.research : null,
            GameManager.Instance != null ? GameManager.Instance.defenderProgress : null);
        unitInfoPanel?.Show();
    }

    public void HideUnitInfo(MonoBehaviour source)
    {
        // Ignores hide requests from a source that no longer owns the panel, so leaving an old
        // slot after entering a new one keeps the new info showing.
        if (source != hoveredUnitSource)
            return;

        hoveredUnitSource = null;
        unitInfoPanel?.Hide();
    }

    [ContextMenu("Rebuild Army Composer Menu")]
    public void Rebuild()
    {
        if (armyComposer == null)
            return;

        // Grids are rebuilt, so a remembered click selection could point at slots that no longer
        // apply.
        ClearClickSelection();

        for (int i = 0; i < dragGrids.Length; i++)
        {
            if (dragGrids[i] != null)
                dragGrids[i].Build(this, armyComposer);
        }

        for (int i = 0; i < dropoffGrids.Length; i++)
        {
            if (dropoffGrids[i] != null)
                dropoffGrids[i].Build(this, armyComposer);
        }

        RefreshArmyButtonAlert();
    }

    public void RefreshArmyButtonAlert()
    {
        GameMenuUI.Instance?.SetMenuAlert(GameMenuUI.MenuType.Army, armyComposer != null && armyComposer.HasPendingAlerts());
    }

    private void RefreshSelections()
    {
        // Lighter than Rebuild: updates existing slots in place instead of rebuilding the grids.
        for (int i = 0; i < dropoffGrids.Length; i++)
        {
            if (dropoffGrids[i] != null)
                dropoffGrids[i].RefreshSelections();
        }

        for (int i = 0; i < dragGrids.Length; i++)
        {
            if (dragGrids[i] != null)
                dragGrids[i].RefreshAvailability();
        }
    }

    /// <summary>
    /// Every selection handler ignores its arguments and refreshes all grids.
    /// </summary>
    private void OnUnitSelectionChanged(int slotIndex, DefenderType type) { RefreshSelections(); }
    private void OnSpellSelectionChanged(int slotIndex, SpellDefinition definition) { RefreshSelections(); }
    private void OnSpecialUnitSelectionChanged(int slotIndex, DefenderDefinition definition) { RefreshSelections(); }
    private void OnAuraSelectionChanged(AuraDefinition definition) { RefreshSelections(); }
}
