/*
 * Shows a level-up banner that rolls from the old level number to the new one. ShowLevelUp writes
 * both numbers and puts the number container back at its start. It then stops any animation still
 * running and starts a coroutine. The coroutine fades the canvas group in and slides the container
 * up past its target while pulsing its scale. It then settles the container back onto the target,
 * holds, fades out and returns the container to its start. The container's start position is
 * captured once, in Start or the first ShowLevelUp, so every run begins from the same place.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public class LevelUpText : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI levelUpTextDisplay;
    [SerializeField]
    private TextMeshProUGUI oldLevelTextDisplay;
    [SerializeField]
    private TextMeshProUGUI newLevelTextDisplay;
    [SerializeField]
    private RectTransform levelNumberContainer;
    [SerializeField]
    private AudioResource levelUpSound;
    [SerializeField]
    private AudioResource dropSound;
    [SerializeField]
    private float displayDuration = 2f;
    [SerializeField]
    private float fadeInDuration = 0.2f;
    [SerializeField]
    private float moveDuration = 0.22f;
    [SerializeField]
    private float settleDuration = 0.12f;
    [SerializeField]
    private float fadeOutDuration = 0.2f;
    [SerializeField]
    private float overshootMultiplier = 1.12f;
    [SerializeField]
    private float pulseScaleMultiplier = 1.08f;

    /// <summary>
    /// Fades the whole banner through its alpha; EnsureCanvasGroup fetches or adds it on first use.
    /// </summary>
    private CanvasGroup canvasGroup;
    /// <summary>
    /// Counts down the hold phase between the end of the movement and the start of the fade-out.
    /// </summary>
    private float hideTimer;
    /// <summary>
    /// Handle to the running animation, kept so a new ShowLevelUp can stop it; set back to null
    /// when the animation finishes.
    /// </summary>
    private Coroutine animationRoutine;
    private Vector2 levelNumberContainerStartPosition;
    /// <summary>
    /// Separate flag because a start position of (0,0) is a valid captured value and cannot mark
    /// "not captured yet".
    /// </summary>
    private bool hasContainerStartPosition;

    private void Start()
    {
        EnsureCanvasGroup();

        if (levelNumberContainer != null)
        {
            // Captured before any animation moves the container, so it is the layout position.
            levelNumberContainerStartPosition = levelNumberContainer.anchoredPosition;
            hasContainerStartPosition = true;
        }

        // Hidden until ShowLevelUp is called.
        canvasGroup.alpha = 0f;
    }

    public void ShowLevelUp(int level)
    {
        // ShowLevelUp can run before this object's Start, so the canvas group is ensured here as
        // well.
        EnsureCanvasGroup();

        if (oldLevelTextDisplay != null)
        {
            oldLevelTextDisplay.text = $"{level}";
        }

        if (newLevelTextDisplay != null)
        {
            newLevelTextDisplay.text = $"{level + 1}";
        }

        if (levelNumberContainer != null)
        {
            // Same reason: if Start has not run yet, the untouched layout position is captured
            // here.
            if (!hasContainerStartPosition)
            {
                levelNumberContainerStartPosition = levelNumberContainer.anchoredPosition;
                hasContainerStartPosition = true;
            }

            // Snaps the container back in case an earlier animation was interrupted mid-move.
            levelNumberContainer.anchoredPosition = levelNumberContainerStartPosition;
            levelNumberContainer.localScale = Vector3.one;
        }

        // Only one animation may drive the alpha and container at a time, or they would fight each
        // frame.
        if (animationRoutine != null)
        {
            StopCoroutine(animationRoutine);
        }

        canvasGroup.alpha = 0f;
        animationRoutine = StartCoroutine(AnimateLevelUpRoutine(level));
    }

    private IEnumerator AnimateLevelUpRoutine(int currentLevel)
    {
        if (oldLevelTextDisplay != null)
        {
            oldLevelTextDisplay.text = $"{currentLevel}";
        }

        if (newLevelTextDisplay != null)
        {
            newLevelTextDisplay.text = $"{currentLevel + 1}";
        }

        AudioManager.Instance.PlayUISound(levelUpSound, false);

        // Falls back to zero without a container; these positions are only applied inside the
        // container branches.
        Vector2 containerStartPosition = hasContainerStartPosition && levelNumberContainer != null
            ? levelNumberContainerStartPosition
            : Vector2.zero;
        Vector2 targetPosition = containerStartPosition;
        Vector2 overshootPosition = containerStartPosition;

        if (levelNumberContainer != null)
        {
            // Example: old text at y=0 and new text at y=-40 give a travel of +40, and the
            // overshoot is 40 * 1.12 = 44.8.
            float travelDistance = GetContainerTravelDistance();
            targetPosition = containerStartPosition + (Vector2.up * travelDistance);
            overshootPosition = containerStartPosition + (Vector2.up * (travelDistance * overshootMultiplier));

            levelNumberContainer.anchoredPosition = containerStartPosition;
            levelNumberContainer.localScale = Vector3.one;
        }

        float elapsed = 0f;
        // Elapsed grows after the yield, so the first frame shows alpha 0; with a zero duration
        // the loop is skipped and the alpha snaps to 1 below.
        while (elapsed < fadeInDuration)
        {
            canvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsed / fadeInDuration);
            yield return null;
            elapsed += Time.deltaTime;
        }

        // The drop sound marks the end of the fade-in, just before the numbers move.
        AudioManager.Instance.PlayUISound(dropSound, false);

        canvasGroup.alpha = 1f;

        if (levelNumberContainer != null)
        {
            elapsed = 0f;
            while (elapsed < moveDuration)
            {
                // SmoothStep eases in and out, and sin(t*PI) rises from 0 to 1 at the midpoint and
                // back to 0. So the scale peaks at pulseScaleMultiplier halfway through and
                // returns to 1 at the end.
                float normalizedTime = Mathf.SmoothStep(0f, 1f, elapsed / moveDuration);
                levelNumberContainer.anchoredPosition = Vector2.LerpUnclamped(containerStartPosition, overshootPosition, normalizedTime);

                float pulseWeight = Mathf.Sin(normalizedTime * Mathf.PI);
                float scaleValue = Mathf.Lerp(1f, pulseScaleMultiplier, pulseWeight);
                levelNumberContainer.localScale = Vector3.one * scaleValue;

                yield return null;
                elapsed += Time.deltaTime;
            }

            // The loop exits on a partial value from the last frame, so the exact overshoot is set
            // before settling.
            levelNumberContainer.anchoredPosition = overshootPosition;

            elapsed = 0f;
            while (elapsed < settleDuration)
            {
                float normalizedTime = Mathf.SmoothStep(0f, 1f, elapsed / settleDuration);
                levelNumberContainer.anchoredPosition = Vector2.LerpUnclamped(overshootPosition, targetPosition, normalizedTime);
                // The settle eases the scale from pulseScaleMultiplier down to 1 while the
                // position drops from the overshoot to the target.
                levelNumberContainer.localScale = Vector3.LerpUnclamped(Vector3.one * pulseScaleMultiplier, Vector3.one, normalizedTime);

                yield return null;
                elapsed += Time.deltaTime;
            }

            levelNumberContainer.anchoredPosition = targetPosition;
            levelNumberContainer.localScale = Vector3.one;
        }

        // The old slot now also shows the new level, so once the container returns to its start it
        // still displays the new number.
        if (oldLevelTextDisplay != null)
        {
            oldLevelTextDisplay.text = $"{currentLevel + 1}";
        }

        // The movement time is not subtracted; with the defaults the hold is 2 - 0.2 - 0.2 = 1.6
        // s, and it is clamped at 0.
        float holdDuration = Mathf.Max(0f, displayDuration - fadeInDuration - fadeOutDuration);
        hideTimer = holdDuration;

        while (hideTimer > 0f)
        {
            hideTimer -= Time.deltaTime;
            yield return null;
        }

        // The fade-out starts from whatever alpha is current, normally 1 after the fade-in.
        float startingAlpha = canvasGroup.alpha;
        elapsed = 0f;

        while (elapsed < fadeOutDuration)
        {
            canvasGroup.alpha = Mathf.Lerp(startingAlpha, 0f, elapsed / fadeOutDuration);
            yield return null;
            elapsed += Time.deltaTime;
        }

        canvasGroup.alpha = 0f;

        if (levelNumberContainer != null)
        {
            levelNumberContainer.anchoredPosition = containerStartPosition;
            levelNumberContainer.localScale = Vector3.one;
        }

        // Marks that no animation is running.
        animationRoutine = null;
    }

    /// <summary>
    /// Reuses the cached group, else an existing CanvasGroup on this object, else adds a new one.
    /// </summary>
    private void EnsureCanvasGroup()
    {
        if (canvasGroup != null)
        {
            return;
        }

        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
    }

    /// <summary>
    /// Upward distance that moves the new number into the old one's place: the negative of their
    /// vertical spacing. It returns -40, a downward move, when either text is missing or both sit
    /// at the same height.
    /// </summary>
    private float GetContainerTravelDistance()
    {
        if (oldLevelTextDisplay == null || newLevelTextDisplay == null)
        {
            return -40f;
        }

        float levelSpacing = newLevelTextDisplay.rectTransform.anchoredPosition.y - oldLevelTextDisplay.rectTransform.anchoredPosition.y;

        if (Mathf.Approximately(levelSpacing, 0f))
        {
            return -40f;
        }

        return -levelSpacing;
    }
}
