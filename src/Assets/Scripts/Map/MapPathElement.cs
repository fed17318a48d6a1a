/*
 * Picks one of eight direction sprites for a path marker from where it sits relative to its
 * previous and next path elements, and plays a drop-in reveal for it. Refresh can link neighbours
 * by sibling name, computes the path angle folded into 0 to 180 degrees, and prefers a nearby
 * sprite that differs from the neighbours' current ones. Because it reads the neighbours' stored
 * ImageId, results can depend on which element refreshed first. CacheVisualState captures position
 * and alpha once, and SetVisibleImmediate and AnimateReveal use them as the rest state.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
[RequireComponent(typeof(Image))]
public class MapPathElement : MonoBehaviour
{
    private const int DirectionCount = 8;
    /// <summary>
    /// Each sprite covers 180 / 8 = 22.5 degrees. Directions 180 degrees apart share a sprite, so a
    /// half turn covers every case.
    /// </summary>
    private const float DegreesPerImage = 180f / DirectionCount;

    [Header("Connections")]
    [SerializeField] private bool autoAssign;
    [SerializeField] private RectTransform previousElement;
    [SerializeField] private RectTransform nextElement;
    
    [Header("Manual Override")]
    [SerializeField] private bool manualAlignement;
    [SerializeField, Range(0, DirectionCount - 1)] private int imageId;
    [Header("Direction Sprites")]
    [SerializeField] private Sprite[] sprites = new Sprite[DirectionCount];
    /// <summary>
    /// A sprite up to this many degrees further from the path angle than the nearest one may still
    /// be chosen, so that a neighbour's sprite is not repeated.
    /// </summary>
    [SerializeField, Range(0f, DegreesPerImage / 2f)]
    private float imageReuseAngleMargin = 5f;
    [Header("Unlock Animation")]
    [SerializeField] private float revealDuration = 0.4f;
    [SerializeField] private float revealStartHeight = 36f;
    [SerializeField] private float revealBouncePixels = 10f;
    [SerializeField] private float revealBounceCycles = 2f;

    private Image image;
    private RectTransform rectTransform;
    /// <summary>
    /// Rest position and alpha, captured once so that hiding and revealing always return to the
    /// state before any animation.
    /// </summary>
    private Vector2 baseAnchoredPosition;
    private float visibleAlpha = 1f;
    private bool isVisible = true;
    private bool hasCachedVisualState;
    /// <summary>
    /// -1 means no sprite has been applied yet. Refresh skips the sprite write when the chosen id
    /// equals this value.
    /// </summary>
    private int appliedImageId = -1;
    
    /// <summary>
    /// Neighbouring elements read this through HasImageId to avoid showing the same sprite twice in
    /// a row.
    /// </summary>
    public int ImageId => imageId;
    public RectTransform PreviousElement => previousElement;
    public RectTransform NextElement => nextElement;
    public bool IsVisible => isVisible;
    
    private void OnEnable()
    {
        CacheVisualState();
        Refresh();
    }

    private void OnValidate()
    {        
        imageId = Mathf.Clamp(imageId, 0, DirectionCount - 1);
        // Resetting to -1 forces the next Refresh to reassign the sprite even when the id is
        // unchanged, so edits to the sprites array show up.
        appliedImageId = -1;
        CacheImage();
        Refresh();
    }

    [ContextMenu("Refresh")]
    public void Refresh()
    {        
        if (autoAssign)
            AutoAssignConnections();

        var nextImageId = manualAlignement
            ? Mathf.Clamp(imageId, 0, DirectionCount - 1)
            : CalculateImageId();
        // The computed id is written back even in automatic mode, so neighbours and the inspector
        // see the current choice.
        imageId = nextImageId;

        if (nextImageId == appliedImageId)
            return;

        appliedImageId = nextImageId;
        CacheImage();

        if (image == null || sprites == null || nextImageId >= sprites.Length)
            return;
            
        image.sprite = sprites[nextImageId];
    }

    public void SetVisibleImmediate(bool visible)
    {
        CacheVisualState();
        isVisible = visible;
        // Snaps back to the cached rest position in case a reveal left the element displaced. A
        // hidden element gets alpha 0 but keeps its layout.
        rectTransform.anchoredPosition = baseAnchoredPosition;
        SetAlpha(visible ? visibleAlpha : 0f);
    }

    public IEnumerator AnimateReveal()
    {
        CacheVisualState();
        Refresh();
        isVisible = true;

        // The floor of 0.01 seconds avoids dividing by zero when revealDuration is 0 or negative.
        var duration = Mathf.Max(0.01f, revealDuration);
        // Unscaled time keeps the reveal running while the time scale is 0. On the first frame
        // elapsed is 0, so the element starts revealStartHeight above rest with alpha 0.
        for (var elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            var progress = Mathf.Clamp01(elapsed / duration);
            var eased = Mathf.SmoothStep(0f, 1f, progress);
            var fall = Mathf.Lerp(revealStartHeight, 0f, eased);
            var damping = 1f - progress;
            // With the defaults (2 cycles, 10 px), progress 0.125 adds sin(pi/2) * 10 * 0.875 =
            // 8.75 px. The bounce is 0 at every quarter of progress and shrinks as progress nears
            // 1.
            var bounce = Mathf.Sin(progress * Mathf.PI * 2f * revealBounceCycles)
                         * revealBouncePixels * damping;

            rectTransform.anchoredPosition = baseAnchoredPosition
                                             + Vector2.up * (fall + bounce);
            SetAlpha(Mathf.Lerp(0f, visibleAlpha, eased));
            yield return null;
        }

        // The loop exits before progress reaches exactly 1, so the final position and alpha are
        // set explicitly.
        rectTransform.anchoredPosition = baseAnchoredPosition;
        SetAlpha(visibleAlpha);
    }

    /// <summary>
    /// With both neighbours this uses the bisector of the incoming and outgoing directions,
    /// otherwise the single available segment. It returns 0 when there are no neighbours or the
    /// direction has zero length.
    /// </summary>
    private int CalculateImageId()
    {
        var currentPosition = (Vector2)transform.position;
        Vector2 direction;

        if (previousElement != null && nextElement != null)
        {
            var fromPrevious = currentPosition - (Vector2)previousElement.position;
            var toNext = (Vector2)nextElement.position - currentPosition;
            // Summing unit vectors gives the bisector: arriving along +x and leaving along +y
            // gives (1,1), which is 45 degrees. If the path doubles back the sum is zero, so it
            // falls back to a raw segment.
            direction = fromPrevious.normalized + toNext.normalized;

            if (direction.sqrMagnitude <= Mathf.Epsilon)
                direction = toNext.sqrMagnitude > Mathf.Epsilon
                    ? toNext
                    : fromPrevious;
        }
        else if (nextElement != null)
        {
            direction = (Vector2)nextElement.position - currentPosition;
        }
        else if (previousElement != null)
        {
            direction = currentPosition - (Vector2)previousElement.position;
        }
        else
        {
            return 0;
        }

        if (direction.sqrMagnitude <= Mathf.Epsilon)
            return 0;

        var angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        // Folding into 0 to 180 makes opposite directions equal, so -45 and 135 both become 135.
        var normalizedAngle = Mathf.Repeat(angle, 180f);
        return SelectImageId(normalizedAngle);
    }

    /// <summary>
    /// The limit is the nearest direction's difference plus the margin. Among candidates within it,
    /// the lowest penalty wins and ties go to the closer one. With margin 5, angle 33 gives nearest
    /// id 1 (22.5, off by 10.5) and a limit of 15.5. Id 2 (45, off by 12) then qualifies and wins
    /// if a neighbour already shows id 1.
    /// </summary>
    private int SelectImageId(float angle)
    {
        // The modulo maps angles near 180 back to id 0: 175 / 22.5 rounds to 8, which becomes 0.
        var preferredId = Mathf.RoundToInt(angle / DegreesPerImage) % DirectionCount;
        var preferredDifference = GetUndirectedAngleDifference(
            angle,
            preferredId * DegreesPerImage);
        var maximumDifference = preferredDifference + imageReuseAngleMargin;

        var selectedId = preferredId;
        var selectedPenalty = GetImageIdPenalty(preferredId);
        var selectedDifference = preferredDifference;

        for (var candidateId = 0; candidateId < DirectionCount; candidateId++)
        {
            var candidateDifference = GetUndirectedAngleDifference(
                angle,
                candidateId * DegreesPerImage);
            if (candidateDifference > maximumDifference)
                continue;

            var candidatePenalty = GetImageIdPenalty(candidateId);
            var isBetterCandidate = candidatePenalty < selectedPenalty
                                    || (candidatePenalty == selectedPenalty
                                        && candidateDifference < selectedDifference);

            if (!isBetterCandidate)
                continue;

            selectedId = candidateId;
            selectedPenalty = candidatePenalty;
            selectedDifference = candidateDifference;
        }

        return selectedId;
    }

    /// <summary>
    /// The penalty counts the neighbours already showing this id, plus one extra for ids 0 and 4 (0
    /// and 90 degrees). Within the margin, any other id with the same reuse count therefore beats
    /// those two.
    /// </summary>
    private int GetImageIdPenalty(int candidateId)
    {
        var penalty = GetNeighbourReuseCount(candidateId);
        if (candidateId == 0 || candidateId == 4)
            penalty++;

        return penalty;
    }

    private int GetNeighbourReuseCount(int candidateId)
    {
        var reuseCount = 0;
        if (HasImageId(previousElement, candidateId))
            reuseCount++;
        if (HasImageId(nextElement, candidateId))
            reuseCount++;

        return reuseCount;
    }

    private static bool HasImageId(RectTransform element, int candidateId)
    {
        return element != null
               && element.TryGetComponent(out MapPathElement pathElement)
               && pathElement.ImageId == candidateId;
    }

    /// <summary>
    /// Doubling both angles before DeltaAngle and halving afterwards compares them modulo 180, so
    /// 170 and 0 differ by 10, not 170.
    /// </summary>
    private static float GetUndirectedAngleDifference(float first, float second)
    {
        return Mathf.Abs(Mathf.DeltaAngle(first * 2f, second * 2f)) * 0.5f;
    }

    /// <summary>
    /// Fills only unset links. A sibling named like "Path (3)" is linked to "Path (2)" and "Path
    /// (4)", and manually assigned links are kept. If an index repeats, the first matching sibling
    /// in child order wins.
    /// </summary>
    private void AutoAssignConnections()
    {
        if (transform.parent == null || !TryGetPathIndex(name, out var currentIndex))
            return;

        var needsPrevious = previousElement == null;
        var needsNext = nextElement == null;
        if (!needsPrevious && !needsNext)
            return;

        var expectedPreviousIndex = currentIndex - 1;
        var expectedNextIndex = currentIndex + 1;

        foreach (Transform sibling in transform.parent)
        {
            if (sibling == transform)
                continue;
            if (sibling is not RectTransform siblingRect)
                continue;
            if (!TryGetPathIndex(sibling.name, out var siblingIndex))
                continue;

            if (needsPrevious && siblingIndex == expectedPreviousIndex)
            {
                previousElement = siblingRect;
                needsPrevious = false;
            }
            else if (needsNext && siblingIndex == expectedNextIndex)
            {
                nextElement = siblingRect;
                needsNext = false;
            }

            // Stops scanning once both links are found.
            if (!needsPrevious && !needsNext)
                return;
        }
    }

    /// <summary>
    /// "Path" counts as index 0, so "Path (1)" links back to it. An empty, non-numeric or negative
    /// value inside the parentheses is rejected and gives -1.
    /// </summary>
    private static bool TryGetPathIndex(string elementName, out int index)
    {
        if (elementName == "Path")
        {
            index = 0;
            return true;
        }

        const string prefix = "Path (";
        const string suffix = ")";
        if (elementName.StartsWith(prefix)
            && elementName.EndsWith(suffix)
            && int.TryParse(
                elementName.Substring(
                    prefix.Length,
                    elementName.Length - prefix.Length - suffix.Length),
                out index)
            && index >= 0)
        {
            return true;
        }

        index = -1;
        return false;
    }

    private void CacheImage()
    {
        if (image == null)
            image = GetComponent<Image>();
    }

    private void CacheVisualState()
    {
        CacheImage();
        if (rectTransform == null)
            rectTransform = transform as RectTransform;

        // Values are cached only once, so calls during or after an animation keep the original
        // rest state. If the image or RectTransform is missing, caching is retried on the next
        // call.
        if (hasCachedVisualState || image == null || rectTransform == null)
            return;

        baseAnchoredPosition = rectTransform.anchoredPosition;
        visibleAlpha = image.color.a;
        hasCachedVisualState = true;
    }

    private void SetAlpha(float alpha)
    {
        if (image == null)
            return;

        var color = image.color;
        color.a = alpha;
        image.color = color;
    }
}
