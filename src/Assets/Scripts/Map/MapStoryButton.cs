/*
 * Drives one story node button on the map from the state held by StoryManager. RefreshState shows
 * the button only for an available story that is not waiting on a reveal. It also shows an alert
 * bubble for an unread story, or for a read one whose resolution requirement is met. Refreshes
 * happen on enable, on start and whenever the subscribed research data changes. A click selects
 * the story, queues its dialog through DialogManager and can complete the story when the dialog
 * ends, while the StorySelected event fades the alert out. Pointer handlers only set hover and
 * press flags, which ApplyVisuals turns into image and shadow offsets.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
[RequireComponent(typeof(CanvasGroup))]
public sealed class MapStoryButton : MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerDownHandler,
    IPointerUpHandler
{
    [SerializeField] private StoryId storyId;
    [Header("Dialog")]
    [SerializeField]
    private UnityEngine.Localization.LocalizedString localizedDialog = new();
    [SerializeField] private DialogCharacter dialogCharacter;
    [SerializeField, TextArea]
    private string fallbackDialog;
    [Tooltip("Dialog shown when this story's interactive resolution requirement has been met.")]
    [SerializeField]
    private UnityEngine.Localization.LocalizedString localizedResolutionDialog = new();
    [SerializeField] private DialogCharacter resolutionDialogCharacter;
    [SerializeField, TextArea]
    private string fallbackResolutionDialog;
    [Tooltip("Permanently resolves this story node after its dialog finishes.")]
    [SerializeField]
    private bool resolveAfterDialog;
    [Header("Alert")]
    [SerializeField] private CanvasGroup alertBubble;
    [SerializeField, Min(0f)] private float alertFadeDuration = 0.25f;
    [SerializeField, Min(0f)] private float alertScaleUpDuration = 0.2f;
    [SerializeField, Min(0f)] private float alertScaleSettleDuration = 0.1f;
    [SerializeField, Min(0f)] private float alertBobDistance = 4f;
    [SerializeField, Min(0f)] private float alertBobFrequency = 2f;
    [Header("Button Motion")]
    [SerializeField] private float hoverMovePixels = 4f;
    [SerializeField] private float pressMovePixels = 4f;
    /// <summary>
    /// Added to the shadow's y offset on hover: an original distance of (2, -2) with the default -4
    /// becomes (2, -6).
    /// </summary>
    [SerializeField] private float hoverShadowMovePixels = -4f;

    private Button button;
    private CanvasGroup visibilityGroup;
    private RectTransform imageRect;
    private Shadow shadow;
    /// <summary>
    /// Rest values captured in Awake. ApplyVisuals always offsets from these, so repeated hover
    /// events do not accumulate.
    /// </summary>
    private Vector2 originalImagePosition;
    private Vector2 originalShadowDistance;
    private bool pointerInside;
    private bool pointerDown;
    /// <summary>
    /// Handles kept so a running fade or alert loop can be stopped before another starts or when
    /// the component is disabled.
    /// </summary>
    private Coroutine alertFadeCoroutine;
    private Coroutine alertAnimationCoroutine;
    private RectTransform alertRect;
    private Vector2 originalAlertPosition;
    /// <summary>
    /// Set once the alert is shown. Together with the bubble's active state, it stops
    /// SetAlertVisible from restarting the entrance on every refresh.
    /// </summary>
    private bool alertVisible;
    /// <summary>
    /// The research instance currently subscribed to, so unsubscribing reaches that same instance
    /// even if GameManager later holds another one.
    /// </summary>
    private ResearchData subscribedResearch;

    public StoryId StoryId => storyId;
    public RectTransform RectTransform => transform as RectTransform;

    public bool IsAvailable =>
        StoryManager.Instance != null &&
        (StoryManager.Instance.GetState(storyId) ==
            StoryState.AvailableUnread ||
         StoryManager.Instance.GetState(storyId) ==
            StoryState.AvailableRead);

    /// <summary>
    /// Any state other than Hidden counts, which is wider than IsAvailable's two available states.
    /// </summary>
    public bool HasBeenRevealed =>
        StoryManager.Instance != null &&
        StoryManager.Instance.GetState(storyId) != StoryState.Hidden;

    private void Awake()
    {
        button = GetComponent<Button>();
        visibilityGroup = GetComponent<CanvasGroup>();
        // The listener is removed again in OnDestroy.
        button.onClick.AddListener(SelectStory);

        // Only an Image on this same object gets hover motion. Otherwise imageRect and shadow stay
        // null, and ApplyVisuals skips them.
        if (TryGetComponent(out Image image))
        {
            imageRect = image.rectTransform;
            originalImagePosition = imageRect.anchoredPosition;
            shadow = image.GetComponent<Shadow>();
        }

        if (shadow != null)
            originalShadowDistance = shadow.effectDistance;

        if (alertBubble != null)
        {
            alertRect = alertBubble.transform as RectTransform;
            if (alertRect != null)
                originalAlertPosition = alertRect.anchoredPosition;
        }
    }

    /// <summary>
    /// If a manager instance was null during OnEnable, those subscriptions did nothing. Start tries
    /// again, and both subscribe methods tolerate being called twice.
    /// </summary>
    private void Start()
    {
        SubscribeToStoryManager();
        SubscribeToResearch();
        RefreshState();
    }

    private void OnEnable()
    {
        SubscribeToStoryManager();
        SubscribeToResearch();
        RefreshState();
    }

    private void OnDisable()
    {
        UnsubscribeFromStoryManager();
        UnsubscribeFromResearch();
        StopAlertFade();
        StopAlertAnimation();
        // Clearing the flag lets the next SetAlertVisible(true) replay the entrance instead of
        // returning early. Clearing the pointer flags returns the image and shadow to rest.
        alertVisible = false;
        pointerInside = false;
        pointerDown = false;
        ApplyVisuals();
    }

    private void OnDestroy()
    {
        if (button != null)
            button.onClick.RemoveListener(SelectStory);

        UnsubscribeFromStoryManager();
        UnsubscribeFromResearch();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Enter and down are ignored while the button is not interactable. Exit and up always
        // clear the flags, so the button cannot stay raised or pressed.
        if (button != null && !button.interactable)
            return;

        pointerInside = true;
        ApplyVisuals();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerInside = false;
        // Leaving while pressed also cancels the press.
        pointerDown = false;
        ApplyVisuals();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (button != null && !button.interactable)
            return;

        pointerDown = true;
        ApplyVisuals();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        pointerDown = false;
        ApplyVisuals();
    }

    /// <summary>
    /// A null argument defers to IsPendingReveal. Passing false shows an available story even while
    /// its reveal is pending, and passing true keeps it hidden.
    /// </summary>
    public void RefreshState(bool? holdHiddenForReveal = null)
    {
        var state = StoryManager.Instance != null
            ? StoryManager.Instance.GetState(storyId)
            : StoryState.Hidden;
        var available = state == StoryState.AvailableUnread ||
                        state == StoryState.AvailableRead;
        var holdHidden = holdHiddenForReveal ?? IsPendingReveal();
        var show = available && !holdHidden;

        if (visibilityGroup == null)
            visibilityGroup = GetComponent<CanvasGroup>();

        // A hidden button keeps its layout but is invisible and receives no clicks.
        visibilityGroup.alpha = show ? 1f : 0f;
        visibilityGroup.interactable = show;
        visibilityGroup.blocksRaycasts = show;
        button.interactable = show;

        // Any fade-out in progress is cancelled before the alert state is applied again.
        StopAlertFade();
        var showResolutionAlert = state == StoryState.AvailableRead &&
            StoryManager.Instance != null &&
            StoryManager.Instance.HasMetInteractiveResolutionRequirement(storyId);
        // The alert appears only on a shown button. An AvailableRead story whose resolution
        // requirement is met gets the alert again; one without it gets none.
        SetAlertVisible(show && (state == StoryState.AvailableUnread || showResolutionAlert), true);
    }

    /// <summary>
    /// A story is pending while it is listed in RecentlyAvailableStories, and the default
    /// RefreshState keeps its button hidden during that time.
    /// </summary>
    private bool IsPendingReveal()
    {
        if (StoryManager.Instance == null)
            return false;

        foreach (var recentStory in StoryManager.Instance.RecentlyAvailableStories)
        {
            if (recentStory == storyId)
                return true;
        }

        return false;
    }

    private void SelectStory()
    {
        // Nothing happens when StoryManager rejects the selection.
        if (StoryManager.Instance == null ||
            !StoryManager.Instance.SelectStory(storyId))
        {
            return;
        }

        var useResolutionDialog = StoryManager.Instance
            .HasMetInteractiveResolutionRequirement(storyId);
        // Meeting the resolution requirement completes the story after its dialog, even when
        // resolveAfterDialog is off.
        var shouldResolve = resolveAfterDialog || useResolutionDialog;
        var character = useResolutionDialog
            ? resolutionDialogCharacter
            : dialogCharacter;
        var dialogText = GetDialogText(useResolutionDialog);

        // When there is no dialog text, or no DialogManager, a story that should resolve is
        // completed at once instead of after a dialog.
        if (!string.IsNullOrWhiteSpace(dialogText))
        {
            if (DialogManager.Instance != null)
            {
                DialogManager.Instance.QueueDialog(
                    dialogText,
                    character,
                    allowWhileBlocked: true,
                    onDialogFinished: shouldResolve ? CompleteStory : null);
            }
            else if (shouldResolve)
            {
                CompleteStory();
            }
        }
        else if (shouldResolve)
        {
            CompleteStory();
        }
    }

    private void CompleteStory()
    {
        StoryManager.Instance?.CompleteStory(storyId);
    }

    /// <summary>
    /// Tries the localized resolution text, then the fallback resolution text, then the localized
    /// normal text, and finally fallbackDialog, which may itself be empty. The two resolution texts
    /// are only tried when the requirement is met.
    /// </summary>
    private string GetDialogText(bool resolutionRequirementMet)
    {
        if (resolutionRequirementMet)
        {
            if (localizedResolutionDialog != null &&
                !localizedResolutionDialog.IsEmpty)
            {
                var localizedResolution = localizedResolutionDialog
                    .GetLocalizedString();
                if (!string.IsNullOrWhiteSpace(localizedResolution))
                    return localizedResolution;
            }

            if (!string.IsNullOrWhiteSpace(fallbackResolutionDialog))
                return fallbackResolutionDialog;
        }

        if (localizedDialog != null && !localizedDialog.IsEmpty)
        {
            var localized = localizedDialog.GetLocalizedString();
            if (!string.IsNullOrWhiteSpace(localized))
                return localized;
        }

        return fallbackDialog;
    }

    /// <summary>
    /// Every button receives the same event, so each one filters for its own story. The fade starts
    /// only while the bubble is active and still partly visible.
    /// </summary>
    private void OnStorySelected(StoryId selectedStoryId)
    {
        if (selectedStoryId != storyId)
            return;

        StopAlertFade();
        StopAlertAnimation();

        var alertCanFade = alertBubble != null &&
                           alertBubble.gameObject.activeSelf &&
                           alertBubble.alpha > 0f;
        if (alertCanFade)
            alertFadeCoroutine = StartCoroutine(FadeOutAlert());
    }

    /// <summary>
    /// elapsed grows before each step, so the last frame lerps all the way to 0, because Lerp
    /// clamps past 1. The bubble is then deactivated and its transform reset. A zero duration hides
    /// it at once.
    /// </summary>
    private IEnumerator FadeOutAlert()
    {
        var startingAlpha = alertBubble.alpha;
        if (alertFadeDuration <= 0f)
        {
            SetAlertVisible(false, false);
            alertFadeCoroutine = null;
            yield break;
        }

        var elapsed = 0f;
        while (elapsed < alertFadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            alertBubble.alpha = Mathf.Lerp(
                startingAlpha,
                0f,
                elapsed / alertFadeDuration);
            yield return null;
        }

        SetAlertVisible(false, false);
        alertFadeCoroutine = null;
    }

    /// <summary>
    /// The bubble never takes input or blocks raycasts, so clicks over it still reach the button.
    /// </summary>
    private void SetAlertVisible(bool visible, bool animate)
    {
        if (alertBubble == null)
            return;

        alertBubble.interactable = false;
        alertBubble.blocksRaycasts = false;

        if (!visible)
        {
            StopAlertAnimation();
            alertVisible = false;
            alertBubble.alpha = 0f;
            alertBubble.gameObject.SetActive(false);
            ResetAlertTransform();
            return;
        }

        // If the alert is already shown and active, nothing restarts, so repeated RefreshState
        // calls do not replay the pop-in.
        if (alertVisible && alertBubble.gameObject.activeSelf)
            return;

        alertVisible = true;
        alertBubble.gameObject.SetActive(true);
        StopAlertAnimation();

        // A coroutine cannot start on an inactive or disabled behaviour, so in that case the
        // bubble appears at full alpha and rest transform instead.
        if (animate && isActiveAndEnabled)
            alertAnimationCoroutine = StartCoroutine(AnimateAlert());
        else
        {
            alertBubble.alpha = 1f;
            ResetAlertTransform();
        }
    }

    /// <summary>
    /// Pops the bubble in, then bobs it until another call stops the coroutine.
    /// </summary>
    private IEnumerator AnimateAlert()
    {
        alertBubble.alpha = 0f;
        if (alertRect != null)
        {
            alertRect.anchoredPosition = originalAlertPosition;
            alertRect.localScale = Vector3.zero;
        }

        // With the defaults this is max(0.25, 0.2 + 0.1) = 0.3 s. Alpha reaches 1 at 0.25 s. Scale
        // grows from 0 to 1.2 over the first 0.2 s, then settles back to 1 over 0.1 s, so it is
        // 1.1 at 0.25 s.
        var entranceDuration = Mathf.Max(
            alertFadeDuration,
            alertScaleUpDuration + alertScaleSettleDuration);
        var elapsed = 0f;
        while (elapsed < entranceDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            alertBubble.alpha = alertFadeDuration <= 0f
                ? 1f
                : Mathf.Clamp01(elapsed / alertFadeDuration);

            if (alertRect != null)
            {
                if (elapsed < alertScaleUpDuration && alertScaleUpDuration > 0f)
                {
                    var scaleProgress = elapsed / alertScaleUpDuration;
                    alertRect.localScale =
                        Vector3.one * Mathf.Lerp(0f, 1.2f, scaleProgress);
                }
                else if (alertScaleSettleDuration > 0f)
                {
                    var settleProgress = Mathf.Clamp01(
                        (elapsed - alertScaleUpDuration) /
                        alertScaleSettleDuration);
                    alertRect.localScale =
                        Vector3.one * Mathf.Lerp(1.2f, 1f, settleProgress);
                }
                else
                {
                    alertRect.localScale = Vector3.one;
                }
            }

            yield return null;
        }

        alertBubble.alpha = 1f;
        if (alertRect != null)
            alertRect.localScale = Vector3.one;

        // This loop never ends on its own; StopAlertAnimation stops it, and hiding the alert calls
        // that. Using the absolute sine moves the bubble only to the right of its rest position,
        // up to alertBobDistance pixels. It returns to rest every pi / alertBobFrequency seconds,
        // about 1.57 s at the default of 2.
        var bobTime = 0f;
        while (true)
        {
            bobTime += Time.unscaledDeltaTime;
            if (alertRect != null)
            {
                var offset =
                    Mathf.Abs(Mathf.Sin(bobTime * alertBobFrequency)) *
                    alertBobDistance;
                alertRect.anchoredPosition = originalAlertPosition +
                    Vector2.right * offset;
            }
            yield return null;
        }
    }

    private void StopAlertFade()
    {
        if (alertFadeCoroutine == null)
            return;

        StopCoroutine(alertFadeCoroutine);
        alertFadeCoroutine = null;
    }

    private void StopAlertAnimation()
    {
        if (alertAnimationCoroutine == null)
            return;

        StopCoroutine(alertAnimationCoroutine);
        alertAnimationCoroutine = null;
    }

    private void ResetAlertTransform()
    {
        if (alertRect == null)
            return;

        alertRect.anchoredPosition = originalAlertPosition;
        alertRect.localScale = Vector3.one;
    }

    private void SubscribeToStoryManager()
    {
        if (StoryManager.Instance == null)
            return;

        // Removing the handler before adding it keeps a single subscription when both OnEnable and
        // Start run.
        StoryManager.Instance.StorySelected -= OnStorySelected;
        StoryManager.Instance.StorySelected += OnStorySelected;
    }

    private void UnsubscribeFromStoryManager()
    {
        if (StoryManager.Instance != null)
            StoryManager.Instance.StorySelected -= OnStorySelected;
    }

    private void SubscribeToResearch()
    {
        var research = GameManager.Instance != null
            ? GameManager.Instance.research
            : null;
        // If the instance is unchanged there is nothing to do; otherwise the old one is released
        // before the new one is subscribed.
        if (ReferenceEquals(subscribedResearch, research))
            return;

        UnsubscribeFromResearch();
        subscribedResearch = research;
        if (subscribedResearch != null)
            subscribedResearch.Changed += OnResearchChanged;
    }

    private void UnsubscribeFromResearch()
    {
        if (subscribedResearch != null)
            subscribedResearch.Changed -= OnResearchChanged;

        subscribedResearch = null;
    }

    private void OnResearchChanged()
    {
        RefreshState();
    }

    /// <summary>
    /// Press wins over hover. Pressing moves the image down by pressMovePixels and sets the shadow
    /// offset to zero. Hovering moves the image up by hoverMovePixels and shifts the shadow by
    /// hoverShadowMovePixels. Otherwise both return to the values captured in Awake.
    /// </summary>
    private void ApplyVisuals()
    {
        if (imageRect != null)
        {
            var moveY = pointerDown ? -pressMovePixels :
                pointerInside ? hoverMovePixels : 0f;
            imageRect.anchoredPosition = originalImagePosition +
                new Vector2(0f, moveY);
        }

        if (shadow == null)
            return;

        if (pointerDown)
            shadow.effectDistance = Vector2.zero;
        else if (pointerInside)
            shadow.effectDistance = originalShadowDistance +
                new Vector2(0f, hoverShadowMovePixels);
        else
            shadow.effectDistance = originalShadowDistance;
    }
}
