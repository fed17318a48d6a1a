/*
 * Gives a UI element an Outline that eases up when either the pointer is over it or its linked
 * partner is hovered. While highlighted, the outline pulses between two alphas, and it eases back
 * to a resting alpha once neither hover holds. Pointer enter and exit set the local flag, push a
 * linked flag onto the partner, and raise PointerHoverChanged. Each change goes through
 * RefreshHighlight, which restarts one coroutine and calls the OnHighlightChanged hook that
 * subclasses override. Linking is one-way, so two elements must each be linked to the other to
 * highlight together. All timing uses unscaled time, so the effect keeps running when the time
 * scale is zero.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public abstract class DamageBreakdownHoverElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Hover Highlight")]
    [SerializeField]
    private Outline outline;

    [SerializeField]
    private float defaultOutlineAlpha = 0.05f;

    [SerializeField]
    private float minimumHighlightAlpha = 0.4f;

    [SerializeField]
    private float maximumHighlightAlpha = 0.8f;

    [SerializeField]
    private float highlightPulseSpeed = 1.5f;

    [Min(0f)]
    [SerializeField]
    private float highlightTransitionDuration = 0.3f;

    /// <summary>
    /// Partner that receives this element's pointer hover as a linked highlight; set only by Link
    /// and may be null.
    /// </summary>
    private DamageBreakdownHoverElement linkedElement;
    /// <summary>
    /// Pointer and linked hover are tracked separately, so a partner's exit does not cancel this
    /// element's own hover, and the reverse.
    /// </summary>
    private bool pointerHighlighted;
    private bool linkedHighlighted;
    /// <summary>
    /// Handle of the one running fade or pulse coroutine, null when idle; RefreshHighlight stops it
    /// before starting another.
    /// </summary>
    private Coroutine outlinePulseRoutine;

    public event System.Action<DamageBreakdownHoverElement, bool> PointerHoverChanged;

    private bool IsHighlighted => pointerHighlighted || linkedHighlighted;

    protected virtual void Awake()
    {
        SetOutlineAlpha(defaultOutlineAlpha);
    }

    /// <summary>
    /// A disabled element gets no pointer-exit event, so if it was hovered, the partner is released
    /// and listeners are told here. Flags and the outline then return to rest so a later enable
    /// starts clean.
    /// </summary>
    protected virtual void OnDisable()
    {
        if (pointerHighlighted)
        {
            linkedElement?.SetLinkedHighlighted(false);
            PointerHoverChanged?.Invoke(this, false);
        }

        pointerHighlighted = false;
        linkedHighlighted = false;
        StopOutlinePulse();
        SetOutlineAlpha(defaultOutlineAlpha);
        OnHighlightChanged(false);
    }

    public void Link(DamageBreakdownHoverElement element)
    {
        linkedElement = element;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerHighlighted = true;
        RefreshHighlight();
        linkedElement?.SetLinkedHighlighted(true);
        PointerHoverChanged?.Invoke(this, true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerHighlighted = false;
        RefreshHighlight();
        linkedElement?.SetLinkedHighlighted(false);
        PointerHoverChanged?.Invoke(this, false);
    }

    private void SetLinkedHighlighted(bool value)
    {
        linkedHighlighted = value;
        RefreshHighlight();
    }

    private void RefreshHighlight()
    {
        // AnimateOutline starts from the outline's current alpha, so stopping a half-done fade and
        // starting a new one continues without a jump.
        StopOutlinePulse();
        OnHighlightChanged(IsHighlighted);

        // Coroutines cannot start on an inactive object; then only the hook runs and the alpha
        // stays where it was.
        if (outline != null && isActiveAndEnabled)
        {
            outlinePulseRoutine = StartCoroutine(AnimateOutline(IsHighlighted));
        }
    }

    protected virtual void OnHighlightChanged(bool highlighted)
    {
    }

    private System.Collections.IEnumerator AnimateOutline(bool highlighted)
    {
        float startingAlpha = outline.effectColor.a;
        float targetAlpha = highlighted ? minimumHighlightAlpha : defaultOutlineAlpha;
        float elapsed = 0f;

        // With a duration of 0 the loop never runs (0 < 0 is false) and the alpha is set to the
        // target straight away. Example with defaults: from 0.05 toward 0.4 over 0.3 s, at elapsed
        // 0.15 SmoothStep gives 0.5 and the alpha is 0.225.
        while (elapsed < highlightTransitionDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalizedTime = highlightTransitionDuration <= 0f
                ? 1f
                : Mathf.Clamp01(elapsed / highlightTransitionDuration);
            SetOutlineAlpha(Mathf.Lerp(startingAlpha, targetAlpha, Mathf.SmoothStep(0f, 1f, normalizedTime)));
            yield return null;
        }

        SetOutlineAlpha(targetAlpha);

        // The pulse phase only follows a fade-in, and only if the element is still highlighted
        // when the fade ends.
        if (!highlighted || !IsHighlighted)
        {
            outlinePulseRoutine = null;
            yield break;
        }

        elapsed = 0f;

        while (IsHighlighted)
        {
            // The sine is mapped from -1..1 to 0..1. A speed of 1.5 gives 1.5 full cycles per
            // second. At elapsed 0 the value is 0.5, so with the default 0.4–0.8 range the pulse
            // starts at 0.6.
            float pulse = (Mathf.Sin(elapsed * highlightPulseSpeed * Mathf.PI * 2f) + 1f) * 0.5f;
            SetOutlineAlpha(Mathf.Lerp(minimumHighlightAlpha, maximumHighlightAlpha, pulse));
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        outlinePulseRoutine = null;
    }

    private void StopOutlinePulse()
    {
        if (outlinePulseRoutine == null)
        {
            return;
        }

        StopCoroutine(outlinePulseRoutine);
        outlinePulseRoutine = null;
    }

    private void SetOutlineAlpha(float alpha)
    {
        if (outline == null)
        {
            return;
        }

        Color color = outline.effectColor;
        // Clamping keeps inspector values outside 0..1 from producing an invalid alpha.
        color.a = Mathf.Clamp01(alpha);
        outline.effectColor = color;
    }
}
