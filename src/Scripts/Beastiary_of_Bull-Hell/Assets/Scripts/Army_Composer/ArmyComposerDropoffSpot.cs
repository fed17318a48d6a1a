/*
 * Represents one numbered army slot of a single option type. It accepts a dragged option of that
 * type, or a click, and hands the assignment to the menu. It highlights when hovered, when the
 * menu asks, or while a draggable option of the matching type is being dragged anywhere. It learns
 * about the drag by reading ArmyComposerDragSlot.ActiveDrag every frame. Locked spots still give
 * hover feedback and unit info but never show an icon or a highlight.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>
/// Fixed selection slot for exactly one dragoon option type.
/// </summary>
public sealed class ArmyComposerDropoffSpot : ArmyComposerOutlinedSlot, 
    IDropHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private Image backgroundImage;
    [SerializeField] private Image itemImage;
    [SerializeField] private Image lockedImage;
    [SerializeField] private AudioResource dropSound;
    [SerializeField] private AlertIndicator alertIndicator;

    private ArmyComposerMenu menu;
    private ArmyComposerDropoffGrid ownerGrid;
    private ArmyComposerOptionType optionType;
    private int slotIndex;
    private string alertId;
    private bool isAvailable;
    private bool pointerHovered;
    private ArmyComposerOption selection;

    public ArmyComposerOptionType OptionType => optionType;
    public int SlotIndex => slotIndex;
    public bool IsAvailable => isAvailable;

    protected override void Update()
    {
        ArmyComposerDragSlot activeDrag = ArmyComposerDragSlot.ActiveDrag;
        // These checks only add the matching-drag case; hover and menu highlighting are already
        // covered in the call below.
        bool compatibleDrag = isAvailable &&
            !pointerHovered &&
            (menu == null || !menu.ShouldHighlight(this)) &&
            activeDrag != null &&
            activeDrag.CanDrag &&
            activeDrag.Option.Type == optionType;
        SetHighlighted(isAvailable &&
            (pointerHovered || (menu != null && menu.ShouldHighlight(this)) || compatibleDrag));
        base.Update();
    }

    public void Initialize(
        ArmyComposerMenu currentMenu,
        ArmyComposerDropoffGrid currentOwnerGrid,
        ArmyComposerOptionType currentOptionType,
        int currentSlotIndex,
        bool available,
        string currentAlertId,
        bool showAlert)
    {
        menu = currentMenu;
        ownerGrid = currentOwnerGrid;
        optionType = currentOptionType;
        slotIndex = currentSlotIndex;
        isAvailable = available;
        alertId = currentAlertId;
        alertIndicator?.SetActive(showAlert);

        if (itemImage != null)
        {
            SetHighlightedItem(itemImage.rectTransform);
        }

        if (lockedImage != null)
        {
            lockedImage.enabled = !isAvailable;
            // The lock overlay catches no raycasts, so it never intercepts pointer events meant
            // for the spot.
            lockedImage.raycastTarget = false;
        }
        // Names are one-based: slot index 0 becomes "Dropoff Spot 1".
        gameObject.name = $"{optionType} Dropoff Spot {slotIndex + 1}";
    }

    public void SetSelection(ArmyComposerOption option)
    {
        selection = option;
        // A hovered spot refreshes the unit info at once, so the panel shows the new selection.
        if (pointerHovered)
        {
            menu?.ShowUnitInfo(this, selection);
        }

        if (itemImage == null)
        {
            return;
        }

        // A locked spot never shows an icon, even if the composer holds a selection for it.
        itemImage.sprite = isAvailable && option != null ? option.Icon : null;
        itemImage.enabled = isAvailable && option != null && option.Icon != null;
        itemImage.raycastTarget = false;
    }

    public void OnDrop(PointerEventData eventData)
    {
        if (eventData.pointerDrag == null)
        {
            return;
        }

        // GetComponentInParent finds the slot whether pointerDrag is the slot itself or one of its
        // children.
        ArmyComposerDragSlot source = eventData.pointerDrag.GetComponentInParent<ArmyComposerDragSlot>();
        // Local availability and type checks run before TryDrop, so the menu is asked only about
        // matching drops. NotifyDropAccepted then reaches the source before its OnEndDrag, which
        // silences the wrong-drop sound.
        if (isAvailable &&
            menu != null &&
            source != null &&
            source.CanDrag &&
            source.Option.Type == optionType &&
            menu.TryDrop(source.Option, optionType, slotIndex))
        {
            source.NotifyDropAccepted();
            AudioManager.Instance?.PlayUISound(dropSound);
        }
    }

    public bool CanAccept(ArmyComposerOption option)
    {
        // Unlike OnDrop, this checks IsUnlocked rather than CanDrag, so an option already placed
        // elsewhere still passes.
        return isAvailable && option != null && option.IsUnlocked && option.Type == optionType;
    }

    public void NotifyClickAssignmentAccepted()
    {
        AudioManager.Instance?.PlayUISound(dropSound);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            menu?.OnDropoffSpotClicked(this);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerHovered = true;
        SetCursor();
        alertIndicator?.SetActive(false);
        // A locked spot has no pending alert, so DismissAlert does nothing for it.
        ownerGrid?.DismissAlert(alertId);
        menu?.ShowUnitInfo(this, selection);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerHovered = false;
        CursorManager.Instance?.SetCursor(CursorManager.CursorState.Default);
        menu?.HideUnitInfo(this);
    }

    protected override void OnDisable()
    {
        // Puts back the default cursor and hides unit info if the spot is disabled while hovered.
        if (pointerHovered)
        {
            CursorManager.Instance?.SetCursor(CursorManager.CursorState.Default);
            menu?.HideUnitInfo(this);
        }
        pointerHovered = false;
        base.OnDisable();
    }

    private void SetCursor()
    {
        CursorManager.Instance?.SetCursor(isAvailable
            ? CursorManager.CursorState.Clickable
            : CursorManager.CursorState.Inactive);
    }
}
