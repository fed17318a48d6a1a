/*
 * Base for army composer slots that fade a UI Outline between a dim, thin grey look and a thicker
 * white look, and bob an optional item while highlighted. Subclasses call SetHighlighted and
 * SetHighlightedItem. Each frame, Update eases highlightAmount toward 0 or 1 with unscaled time,
 * so it still animates at a time scale of zero, then reapplies the outline and the item offset.
 * Disabling clears the highlight and returns the item to its stored base height.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Outline))]
public abstract class ArmyComposerOutlinedSlot : MonoBehaviour
{
    private static readonly Color NormalColor = new Color(0.4509804f, 0.4509804f, 0.4509804f, 0.5f);
    private static readonly Color HighlightedColor = Color.white;
    private static readonly Vector2 NormalDistance = new Vector2(1f, -1f);
    private static readonly Vector2 HighlightedDistance = new Vector2(2f, -2f);

    [SerializeField]
    private Outline outline;

    [SerializeField, Min(0f)]
    private float outlineTransitionDuration = 0.12f;

    private bool highlighted;
    /// <summary>
    /// Ranges from 0 (normal) to 1 (fully highlighted); ApplyOutline lerps colour and distance by
    /// it.
    /// </summary>
    private float highlightAmount;
    private RectTransform highlightedItem;
    /// <summary>
    /// Captured when the item is assigned, and all bobbing is measured from it, so other changes to
    /// the item's Y while it is set get overwritten.
    /// </summary>
    private float highlightedItemBaseY;

    protected virtual void Awake()
    {
        if (outline == null)
        {
            outline = GetComponent<Outline>();
        }

        ApplyOutline();
    }

    protected virtual void Update()
    {
        float targetAmount = highlighted ? 1f : 0f;
        // The per-frame step makes a full 0-to-1 change take outlineTransitionDuration seconds. At
        // 0.12 s with 0.016 s frames, each step is about 0.133, so it takes roughly 8 frames; a
        // duration of 0 jumps in one frame.
        float maxDelta = outlineTransitionDuration > 0f
            ? Time.unscaledDeltaTime / outlineTransitionDuration
            : 1f;

        highlightAmount = Mathf.MoveTowards(highlightAmount, targetAmount, maxDelta);
        ApplyOutline();
        ApplyHighlightedItemOffset();
    }

    protected void SetHighlighted(bool value)
    {
        highlighted = value;
    }

    protected void SetHighlightedItem(RectTransform item)
    {
        // Puts the previous item back at its base Y before switching, so it is not left mid-bob.
        ResetHighlightedItemOffset();
        highlightedItem = item;
        if (highlightedItem != null)
        {
            highlightedItemBaseY = highlightedItem.anchoredPosition.y;
        }
    }

    protected virtual void OnDisable()
    {
        highlighted = false;
        ResetHighlightedItemOffset();
    }

    private void ApplyHighlightedItemOffset()
    {
        if (highlightedItem == null)
        {
            return;
        }

        // A sine wave of one cycle per second with an amplitude of 2 units. The slot's own x
        // position shifts the phase, so neighbouring slots bob out of step. When not highlighted,
        // the offset snaps to 0 instead of easing.
        float offset = highlighted
            ? Mathf.Sin((Time.unscaledTime * Mathf.PI * 2f) +
                       GetComponent<RectTransform>().anchoredPosition.x) * 2
            : 0f;
        Vector2 position = highlightedItem.anchoredPosition;

        position.y = highlightedItemBaseY + offset;
        highlightedItem.anchoredPosition = position;
    }

    private void ResetHighlightedItemOffset()
    {
        if (highlightedItem == null)
        {
            return;
        }

        Vector2 position = highlightedItem.anchoredPosition;

        position.y = highlightedItemBaseY;
        highlightedItem.anchoredPosition = position;
    }

    private void ApplyOutline()
    {
        if (outline == null)
        {
            return;
        }

        outline.effectColor = Color.Lerp(NormalColor, HighlightedColor, highlightAmount);
        outline.effectDistance = Vector2.Lerp(
            NormalDistance,
            HighlightedDistance,
            highlightAmount
        );
    }

    protected virtual void OnValidate()
    {
        if (outline == null)
        {
            outline = GetComponent<Outline>();
        }

        // In edit mode, shows the unhighlighted outline so the scene preview matches the normal
        // state.
        if (!Application.isPlaying)
        {
            highlightAmount = 0f;
            ApplyOutline();
        }
    }
}
