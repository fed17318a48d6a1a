/*
 * Acts as a draggable source tile for one composer option. It shows the option's icon and
 * highlights on hover or when the menu asks. An unlocked option that is not already placed can be
 * dragged as a floating copy of its icon. While a drag runs, the static ActiveDrag points at this
 * slot so drop spots can highlight matching targets. A spot that takes the drop calls
 * NotifyDropAccepted, and OnEndDrag then removes the copy and plays the wrong-drop sound if no
 * spot accepted.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>
/// Source option that can be dragged from an automated selection grid.
/// </summary>
public sealed class ArmyComposerDragSlot : ArmyComposerOutlinedSlot, 
    IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// About 0.098: the faded alpha for an option already placed in the army.
    /// </summary>
    private const float SelectedItemAlpha = 25f / 255f;

    [SerializeField] private Image backgroundImage;
    [SerializeField] private Image itemImage;
    [SerializeField] private AudioResource pickupSound;
    [SerializeField] private AudioResource wrongDropSound;
    [SerializeField, Min(0f)] private float selectedAlphaFadeDuration = 0.15f;
    [SerializeField] private AlertIndicator alertIndicator;

    private ArmyComposerOption option;
    private Canvas rootCanvas;
    private CanvasGroup canvasGroup;
    private Image dragImage;
    private ArmyComposerMenu menu;
    private ArmyComposerDragGrid ownerGrid;
    private string alertId;
    private bool dragStarted;
    private bool dropAccepted;
    private bool pointerHovered;
    private bool isAlreadySelected;

    /// <summary>
    /// Shared by all slots, so only one drag is tracked at a time; OnEndDrag and OnDisable clear it
    /// only while it still points at this slot.
    /// </summary>
    public static ArmyComposerDragSlot ActiveDrag { get; private set; }

    public ArmyComposerOption Option => option;
    public bool CanDrag => option != null && option.IsUnlocked && !isAlreadySelected;
    protected override void Update()
    {
        SetHighlighted(CanDrag &&
            (pointerHovered || (menu != null && menu.ShouldHighlight(this))));
        UpdateItemAlpha();
        base.Update();
    }

    public void Initialize(
        ArmyComposerOption newOption,
        ArmyComposerMenu currentMenu,
        ArmyComposerDragGrid currentOwnerGrid,
        string currentAlertId,
        bool showAlert)
    {
        option = newOption;
        menu = currentMenu;
        ownerGrid = currentOwnerGrid;
        alertId = currentAlertId;
        alertIndicator?.SetActive(showAlert);

        if (backgroundImage != null)
        {
            // The background shows the icon even for locked options, while the item image below
            // shows it only once the option is unlocked.
            backgroundImage.sprite = option != null ? option.Icon : null;
            backgroundImage.enabled = option != null && option.Icon != null;
        }

        if (itemImage == null)
        {
            return;
        }

        itemImage.sprite = option != null ? option.Icon : null;
        itemImage.enabled = option != null && option.IsUnlocked && option.Icon != null;
        SetHighlightedItem(itemImage.rectTransform);
        gameObject.name = option != null ? $"Drag Slot - {option.DisplayName}" : "Drag Slot";
        RefreshAvailability();
    }

    public void RefreshAvailability()
    {
        // Called again whenever selections change, so a placed option stops being draggable and
        // Update fades its icon.
        isAlreadySelected = menu != null && menu.IsOptionAlreadySelected(option);
        if (pointerHovered)
        {
            SetCursor();
        }

        if (itemImage == null)
        {
            return;
        }

        itemImage.raycastTarget = CanDrag;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (!CanDrag || itemImage == null || itemImage.sprite == null)
        {
            return;
        }

        menu?.ClearClickSelection();
        rootCanvas = GetComponentInParent<Canvas>();
        if (rootCanvas == null)
        {
            return;
        }

        // dragStarted marks a real drag, so a begin that bailed out earlier plays no wrong-drop
        // sound when it ends.
        dragStarted = true;
        dropAccepted = false;
        ActiveDrag = this;
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
        // With raycasts off on this slot and on the floating image, the pointer's raycast during
        // the drag passes through both to the spot underneath.
        canvasGroup.blocksRaycasts = false;

        var imageObject = new GameObject(
            "Army Composer Drag Image",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image));
        // Parented to the root canvas and moved last so it draws above that canvas's other
        // elements.
        imageObject.transform.SetParent(rootCanvas.rootCanvas.transform, false);
        imageObject.transform.SetAsLastSibling();
        dragImage = imageObject.GetComponent<Image>();
        dragImage.sprite = itemImage.sprite;
        dragImage.preserveAspect = itemImage.preserveAspect;
        dragImage.raycastTarget = false;
        RectTransform source = itemImage.rectTransform;
        // A new RectTransform has centred anchors, so setting sizeDelta here gives the copy the
        // source icon's visible size.
        dragImage.rectTransform.sizeDelta = source.rect.size;
        SetDragPosition(eventData);
        AudioManager.Instance?.PlayUISound(pickupSound);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (dragImage != null)
        {
            SetDragPosition(eventData);
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // The event system sends OnDrop to the target before OnEndDrag to the source, so
        // dropAccepted is already set when a spot accepted the drop.
        if (dragStarted && !dropAccepted)
        {
            AudioManager.Instance?.PlayUISound(wrongDropSound);
        }

        if (ActiveDrag == this)
        {
            ActiveDrag = null;
        }
        if (canvasGroup != null)
        {
            canvasGroup.blocksRaycasts = true;
        }

        if (dragImage != null)
        {
            Destroy(dragImage.gameObject);
        }
        dragImage = null;
        rootCanvas = null;
        dragStarted = false;
        dropAccepted = false;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerHovered = true;
        SetCursor();
        alertIndicator?.SetActive(false);
        // Hovering counts as seeing the alert: the alert is hidden here and acknowledged through
        // the grid.
        ownerGrid?.DismissAlert(alertId);
        menu?.ShowUnitInfo(this, option);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerHovered = false;
        CursorManager.Instance?.SetCursor(CursorManager.CursorState.Default);
        menu?.HideUnitInfo(this);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            menu?.OnDragSlotClicked(this);
        }
    }

    public void NotifyDropAccepted()
    {
        dropAccepted = true;
    }

    protected override void OnDisable()
    {
        // Clearing here stops drop spots from highlighting for a slot disabled mid-drag.
        if (ActiveDrag == this)
        {
            ActiveDrag = null;
        }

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
        CursorManager.Instance?.SetCursor(CanDrag
            ? CursorManager.CursorState.Clickable
            : CursorManager.CursorState.Inactive);
    }

    private void UpdateItemAlpha()
    {
        if (itemImage == null)
        {
            return;
        }

        // Example: with a 0.15 s fade and a 1/60 s frame, the step is (1 - 0.098) × 0.0167 / 0.15
        // ≈ 0.10, so a full fade takes about nine frames. A zero duration gives a step of 1 and
        // snaps at once. Unscaled time keeps the icon fading while the game is paused.
        var targetAlpha = isAlreadySelected ? SelectedItemAlpha : 1f;
        var maximumAlphaDelta = selectedAlphaFadeDuration > 0f
            ? (1f - SelectedItemAlpha) * Time.unscaledDeltaTime / selectedAlphaFadeDuration
            : 1f;
        var color = itemImage.color;
        color.a = Mathf.MoveTowards(
            color.a,
            targetAlpha,
            maximumAlphaDelta);
        itemImage.color = color;
    }

    private void SetDragPosition(PointerEventData eventData)
    {
        RectTransform parent = rootCanvas.rootCanvas.transform as RectTransform;
        RectTransform drag = dragImage.rectTransform;
        // RectTransformUtility expects a null camera for Screen Space Overlay canvases; other
        // render modes use the canvas's world camera.
        Camera eventCamera = rootCanvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : rootCanvas.rootCanvas.worldCamera;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent,
                eventData.position,
                eventCamera,
                out Vector2 localPoint))
        {
            // If the screen point can't be mapped onto the canvas plane, the image keeps its last
            // position.
            drag.localPosition = localPoint;
        }
    }
}
