/*
 * Draws one vertical slice of a stacked bar. Bind stretches the slice between two normalised
 * heights, colours it, and labels it with its share as a whole percentage. The label starts fully
 * transparent and only appears when a caller drives SetPercentageFade with a 0–1 progress. It is
 * also only shown when the slice is tall enough, as checked by RefreshPercentageVisibility.
 * SetDimmed fades the image to a fixed 0.2 alpha or back to the bound colour's alpha, while the
 * hover outline comes from the base class.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class DamageBreakdownSegment : DamageBreakdownHoverElement
{
    [SerializeField]
    private RectTransform rectTransform;

    [SerializeField]
    private Image image;

    [SerializeField]
    private TextMeshProUGUI percentageText;

    [Min(0f)]
    [SerializeField]
    private float minimumHeightToShowPercentage = 32f;

    [Min(0f)]
    [SerializeField]
    private float dimTransitionDuration = 0.3f;

    /// <summary>
    /// Share of the parent's height this slice covers, 0..1.
    /// </summary>
    private float percentage;
    /// <summary>
    /// Alpha of the colour given to Bind; undimming and OnDisable return the image to it.
    /// </summary>
    private float normalAlpha = 1f;
    private float percentageTextAlpha = 1f;
    /// <summary>
    /// The label's designed alpha is read only on the first Bind, because each Bind then sets the
    /// label alpha to 0; reading it again would cache 0.
    /// </summary>
    private bool hasCachedPercentageTextAlpha;
    private Coroutine dimRoutine;

    public void Bind(float start, float end, Color color)
    {
        StopDimAnimation();

        // The anchors span the full width and the band from start to end, and zero offsets make
        // the rect fill exactly that band. Example: start 0.25 and end 0.75 give the middle half,
        // a share of 0.5 and the label "50%".
        rectTransform.anchorMin = new Vector2(0f, start);
        rectTransform.anchorMax = new Vector2(1f, end);
        rectTransform.offsetMin = Vector2.zero;
        rectTransform.offsetMax = Vector2.zero;

        image.color = color;
        normalAlpha = color.a;

        // If end is below start, the negative difference clamps to 0.
        percentage = Mathf.Clamp01(end - start);

        if (percentageText != null)
        {
            percentageText.text = $"{Mathf.RoundToInt(percentage * 100f)}%";

            if (!hasCachedPercentageTextAlpha)
            {
                percentageTextAlpha = percentageText.color.a;
                hasCachedPercentageTextAlpha = true;
            }

            SetPercentageFade(0f);
        }

        RefreshPercentageVisibility();
    }

    public void SetDimmed(bool dimmed)
    {
        StopDimAnimation();

        if (image != null && isActiveAndEnabled)
        {
            // 0.2 is the fixed dim alpha; undimming restores the alpha stored at the last Bind.
            dimRoutine = StartCoroutine(AnimateAlpha(dimmed ? 0.2f : normalAlpha));
        }
    }

    public void RefreshPercentageVisibility()
    {
        if (percentageText == null)
        {
            return;
        }

        // With a parent, the height is the parent's height times the share, for example 200 × 0.1
        // = 20, which is below the default 32, so the label is hidden. Without a parent, the
        // slice's own rect height is used.
        RectTransform parent = rectTransform.parent as RectTransform;
        float segmentHeight = parent != null
            ? parent.rect.height * percentage
            : rectTransform.rect.height;

        percentageText.gameObject.SetActive(segmentHeight >= minimumHeightToShowPercentage);
    }

    public void SetPercentageFade(float progress)
    {
        if (percentageText == null)
        {
            return;
        }

        Color color = percentageText.color;
        // The fade scales the cached alpha, for example progress 0.5 with a cached 0.8 gives 0.4.
        color.a = percentageTextAlpha * Mathf.Clamp01(progress);
        percentageText.color = color;
    }

    protected override void OnDisable()
    {
        // The dim state is dropped on disable, and the image is restored to its bound alpha before
        // the base class resets the outline.
        StopDimAnimation();

        if (image != null)
        {
            Color color = image.color;
            color.a = normalAlpha;
            image.color = color;
        }

        base.OnDisable();
    }

    private System.Collections.IEnumerator AnimateAlpha(float targetAlpha)
    {
        float startingAlpha = image.color.a;
        float elapsed = 0f;

        // A duration of 0 skips the loop, and the final alpha is set directly below.
        while (elapsed < dimTransitionDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalizedTime = dimTransitionDuration <= 0f
                ? 1f
                : Mathf.Clamp01(elapsed / dimTransitionDuration);
            Color color = image.color;
            color.a = Mathf.Lerp(startingAlpha, targetAlpha, Mathf.SmoothStep(0f, 1f, normalizedTime));
            image.color = color;
            yield return null;
        }

        Color finalColor = image.color;
        finalColor.a = targetAlpha;
        image.color = finalColor;
        dimRoutine = null;
    }

    private void StopDimAnimation()
    {
        if (dimRoutine == null)
        {
            return;
        }

        StopCoroutine(dimRoutine);
        dimRoutine = null;
    }
}
