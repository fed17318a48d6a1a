/*
 * Shows dialog lines one at a time from a per-menu queue, each with a portrait character, an
 * optional fullscreen blocker and an optional completion callback. QueueDialog adds entries and
 * starts one only when nothing is on screen. StartNextDialog and PresentCurrentDialog fade and
 * slide the panel in, set the portrait and hand the text to the typewriter. Clicks, forwarded
 * clicks and the Submit action all go through HandleDialogClick. The first press while text is
 * still typing skips the typing, and the next press runs the callback and either advances or hides
 * the panel. Typewriter events drive the portrait's talking/idle state and play a letter sound for
 * each revealed character.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Febucci.TextAnimatorForUnity.TextMeshPro;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>Displays queued portrait dialog with staged transitions and blocked input.</summary>
[DisallowMultipleComponent]
public sealed class DialogMenu : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// One sound slot per letter A to Z, so index 0 is 'A' and 25 is 'Z'.
    /// </summary>
    private const int CharacterSoundCount = 26;
    // Random offset added to the character pitch for each revealed character while talking.
    private const float TalkingPitchVariation = 0.05f;

    [Header("Dialog")]
    [SerializeField]
    private Portrait portrait;
    [SerializeField]
    private TMP_Text dialogText;
    [SerializeField]
    private TextAnimator_TMP textAnimator;
    [SerializeField]
    private Febucci.TextAnimatorForUnity.TypewriterComponent typewriter;
    [SerializeField]
    private CanvasGroup canvasGroup;
    [SerializeField]
    private RectTransform dialogRectTransform;
    [SerializeField]
    private GameObject screenBlocker;
    [SerializeField]
    private bool startHidden;
    /// <summary>
    /// Seconds for both the fade and slide in and the fade and slide out; FormerlySerializedAs
    /// keeps values saved under the old field name.
    /// </summary>
    [FormerlySerializedAs("fadeOutDuration")]
    [SerializeField, Min(0f)]
    private float transitionDuration = 0.2f;
    [SerializeField, Min(0f)]
    private float slideDistance = 80f;

    [Header("Typewriter Audio")]
    [SerializeField]
    private AudioClip[] characterSounds = new AudioClip[CharacterSoundCount];

    [Header("Debug")]
    [SerializeField]
    private bool showDebugWindow;
    [SerializeField, TextArea(3, 6)]
    private string debugDialogText = "Enter dialog text here.";
    [SerializeField]
    private DialogCharacter debugCharacter;
    [SerializeField]
    private bool debugBlockScreen;

    // Dialog stays visible between entries. True from queue start until
    // every remaining queued line has been cleared.
    private bool isDisplayingDialog;
    /// <summary>
    /// Entries waiting behind the one on screen; duplicates by text and character are rejected in
    /// QueueDialog.
    /// </summary>
    private readonly Queue<QueuedDialog> queuedDialogs = new Queue<QueuedDialog>();
    /// <summary>
    /// QueuedDialog is a struct and can't be null, so this flag says whether currentDialog holds a
    /// live entry.
    /// </summary>
    private bool hasCurrentDialog;
    private QueuedDialog currentDialog;

    private Coroutine transitionCoroutine;
    /// <summary>
    /// Kept apart from currentDialog.OnComplete so CompleteCurrentDialog can clear it and the
    /// callback can never fire twice for one entry.
    /// </summary>
    private Action currentDialogCompleted;

    private static readonly Rect DebugWindowRect = new Rect(10f, 10f, 320f, 205f);

    /// <summary>
    /// On-screen rest position captured in Awake; every hidden position is derived from it.
    /// </summary>
    private Vector2 visibleAnchoredPosition;

    /// <summary>Gets the portrait shown by this dialog.</summary>
    public Portrait Portrait => portrait;

    /// <summary>Gets the TMP component used to display dialog text.</summary>
    public TMP_Text DialogText => dialogText;

    /// <summary>Gets the text animator controlling dialog motion and effects.</summary>
    public TextAnimator_TMP TextAnimator => textAnimator;

    /// <summary>Gets the typewriter used to reveal dialog text.</summary>
    public Febucci.TextAnimatorForUnity.TypewriterComponent Typewriter => typewriter;

    /// <summary>Gets whether a dialog line from any DialogMenu is active or queued.</summary>
    public static bool IsDialogActive { get; private set; }

    private void Awake()
    {
        ResolveReferences();

        if (dialogRectTransform != null)
        {
            // Must be read before HideImmediately moves the panel, or the hidden offset would
            // become the new rest position.
            visibleAnchoredPosition = dialogRectTransform.anchoredPosition;
        }

        if (portrait == null)
        {
            Debug.LogError("DialogMenu on " + name + " needs a Portrait reference.", this);
        }

        if (canvasGroup == null)
        {
            Debug.LogError("DialogMenu on " + name + " needs a CanvasGroup reference.", this);
        }

        if (dialogText == null || textAnimator == null || typewriter == null)
        {
            Debug.LogError("DialogMenu on " + name + " needs a TMP text with both TextAnimator_TMP and TypewriterComponent components.", this);
        }

        // Targets outside this component's hierarchy get a forwarder so their clicks still reach
        // this menu.
        RegisterExternalClickTarget(canvasGroup != null ? canvasGroup.gameObject : null);
        RegisterExternalClickTarget(screenBlocker);
        screenBlocker?.SetActive(false);

        if (startHidden)
        {
            HideImmediately();
        }
    }

    private void OnEnable()
    {
        if (typewriter == null)
        {
            return;
        }

        typewriter.onTypewriterStart.AddListener(OnTypewriterStarted);
        typewriter.onTextShowed.AddListener(OnTextShowed);
        typewriter.onCharacterVisible.AddListener(OnCharacterVisible);

        // An entry interrupted by disabling is shown again from the start of its text; the queue
        // itself is kept.
        if (hasCurrentDialog)
        {
            PresentCurrentDialog();
        }
    }

    private void OnDisable()
    {
        SetDialogActive(false);
        ReleaseSubmitAction();

        if (typewriter != null)
        {
            typewriter.onTypewriterStart.RemoveListener(OnTypewriterStarted);
            typewriter.onTextShowed.RemoveListener(OnTextShowed);
            typewriter.onCharacterVisible.RemoveListener(OnCharacterVisible);
        }

        portrait?.SetIdle();
        screenBlocker?.SetActive(false);
    }

    private void Update()
    {
        if (!isDisplayingDialog || InputManager.Instance == null)
        {
            return;
        }

        // Calls CaptureAction every frame with this component as the key, and reads the press with
        // the same key; ReleaseSubmitAction later uses that key too.
        InputManager.Instance.CaptureAction(InputManager.UIInputAction.Submit, this);

        if (InputManager.Instance.WasActionPressedThisFrame(InputManager.UIInputAction.Submit, this))
        {
            HandleDialogClick();
        }
    }

    /// <summary>Adds a dialog entry to the shared queue and opens the UI when needed.</summary>
    /// <param name="text">Text displayed by the typewriter.</param>
    /// <param name="character">Portrait character for this entry.</param>
    /// <param name="blockScreen">Whether this entry activates the fullscreen input blocker.</param>
    /// <param name="onComplete">Callback invoked after the entry completes, or when it advances.</param>
    public void QueueDialog(
        string text,
        DialogCharacter character,
        bool blockScreen = false,
        Action onComplete = null)
    {
        if (typewriter == null)
        {
            Debug.LogError("Cannot queue dialog because TypewriterComponent is missing.", this);
            return;
        }

        // Null becomes empty so duplicate checks and the typewriter always see a string.
        text ??= string.Empty;

        // A line with the same text and character as the current or a queued entry is dropped
        // silently, along with its onComplete.
        if (IsDialogQueuedOrPlaying(text, character))
        {
            return;
        }

        queuedDialogs.Enqueue(new QueuedDialog(text, character, blockScreen, onComplete));

        // isDisplayingDialog stays true between entries, so new lines only wait in the queue and
        // HandleDialogClick picks them up.
        if (!isDisplayingDialog && !typewriter.IsShowingText)
        {
            StartNextDialog();
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!WasDialogAreaClicked(eventData))
        {
            return;
        }

        HandleDialogClick();
    }

    internal void HandleDialogClick()
    {
        if (typewriter == null)
        {
            return;
        }

        // Two-step advance: a press while typing reveals the whole line, and only a press after
        // that completes it.
        if (typewriter.IsShowingText)
        {
            typewriter.SkipTypewriter();
            return;
        }

        // The callback runs before the Count check, and isDisplayingDialog is still true at that
        // point. A line queued from the callback is therefore only enqueued, and then started
        // right here instead of the panel hiding.
        CompleteCurrentDialog();

        if (queuedDialogs.Count > 0)
        {
            StartNextDialog();
        }
        else
        {
            HideDialog();
        }
    }

    private void StartNextDialog()
    {
        if (queuedDialogs.Count == 0)
        {
            return;
        }

        QueuedDialog queuedDialog = queuedDialogs.Dequeue();
        currentDialog = queuedDialog;
        hasCurrentDialog = true;
        currentDialogCompleted = queuedDialog.OnComplete;
        PresentCurrentDialog();
    }

    private void PresentCurrentDialog()
    {
        // The panel is shown and marked active before the text starts, so Submit and clicks
        // handled from the first revealed character advance this entry.
        ShowDialog();
        SetDialogActive(true);
        InputManager.Instance?.CaptureAction(InputManager.UIInputAction.Submit, this);
        // The blocker is set for each entry, so a non-blocking line after a blocking one turns it
        // off.
        screenBlocker?.SetActive(currentDialog.BlockScreen);
        portrait?.SetCharacter(currentDialog.Character);
        portrait?.SetTalking();
        typewriter.ShowText(currentDialog.Text);
    }

    private void CompleteCurrentDialog()
    {
        // State is cleared before the invoke, so a callback that queues the same text and
        // character again is not rejected as a duplicate.
        Action completed = currentDialogCompleted;
        currentDialogCompleted = null;
        hasCurrentDialog = false;
        completed?.Invoke();
    }

    private bool IsDialogQueuedOrPlaying(string text, DialogCharacter character)
    {
        if (hasCurrentDialog && currentDialog.Matches(text, character))
        {
            return true;
        }

        foreach (QueuedDialog queuedDialog in queuedDialogs)
        {
            if (queuedDialog.Matches(text, character))
            {
                return true;
            }
        }

        return false;
    }

    private void OnTypewriterStarted()
    {
        portrait?.SetTalking();
    }

    private void OnCharacterVisible(Febucci.TextAnimatorCore.Text.CharacterData character)
    {
        // Maps letters case-insensitively, e.g. 'b' gives 'B' - 'A' = 1. Digits, spaces and
        // punctuation below 'A' give a negative index and play nothing.
        int soundIndex = char.ToUpperInvariant(character.info.character) - 'A';

        if (soundIndex < 0)
        {
            return;
        }

        // Codes past 'Z' wrap, e.g. '[' gives 26 % 26 = 0, the 'A' slot.
        int characterIndex = soundIndex % CharacterSoundCount;

        // Missing or empty slots are skipped, so a partly filled array plays only the assigned
        // letters.
        if (characterSounds == null || characterIndex >= characterSounds.Length || characterSounds[characterIndex] == null)
        {
            return;
        }

        // Uses the character's own pitch, with a small random offset while talking.
        float pitch = portrait != null ? portrait.CharacterPitch : 1f;

        if (portrait != null && portrait.State == Portrait.PortraitState.Talking)
        {
            pitch += UnityEngine.Random.Range(-TalkingPitchVariation, TalkingPitchVariation);
        }

        AudioManager.Instance?.PlayDialogSound(characterSounds[characterIndex], pitch);
    }

    private void OnTextShowed()
    {
        portrait?.SetIdle();
    }

    private void ShowDialog()
    {
        if (canvasGroup == null)
        {
            return;
        }

        // Stops a running fade-out so two coroutines never write alpha and position at once.
        CancelTransition();
        // Input is enabled before the fade starts, so the panel takes clicks while it fades in.
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;

        if (transitionDuration <= 0f)
        {
            SetDialogVisuals(1f, visibleAnchoredPosition);
            return;
        }

        transitionCoroutine = StartCoroutine(AnimateDialog(1f, visibleAnchoredPosition));
    }

    private void HideDialog()
    {
        SetDialogActive(false);
        ReleaseSubmitAction();
        portrait?.SetIdle();
        screenBlocker?.SetActive(false);

        if (canvasGroup == null)
        {
            return;
        }

        // Input is disabled before the fade-out, so clicks during it no longer reach the panel.
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        CancelTransition();

        Vector2 hiddenPosition = GetHiddenAnchoredPosition();

        if (transitionDuration <= 0f)
        {
            SetDialogVisuals(0f, hiddenPosition);
            return;
        }

        transitionCoroutine = StartCoroutine(AnimateDialog(0f, hiddenPosition));
    }

    private void HideImmediately()
    {
        SetDialogActive(false);
        ReleaseSubmitAction();
        portrait?.SetIdle();
        screenBlocker?.SetActive(false);

        if (canvasGroup == null)
        {
            return;
        }

        CancelTransition();
        SetDialogVisuals(0f, GetHiddenAnchoredPosition());
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
    }

    /// <summary>
    /// Starts from the current alpha and position, not from fixed end points, so reversing in
    /// mid-transition continues from where the panel is. Unscaled time keeps it moving at time
    /// scale 0.
    /// </summary>
    private IEnumerator AnimateDialog(float targetAlpha, Vector2 targetPosition)
    {
        float startingAlpha = canvasGroup.alpha;
        Vector2 startingPosition = dialogRectTransform != null ? dialogRectTransform.anchoredPosition : targetPosition;
        float elapsed = 0f;

        while (elapsed < transitionDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            // With duration 0.2 and 0.1 s elapsed, progress is 0.5, SmoothStep keeps it at 0.5,
            // and a fade from 0 to 1 gives alpha 0.5.
            float progress = Mathf.Clamp01(elapsed / transitionDuration);
            float easedProgress = Mathf.SmoothStep(0f, 1f, progress);

            SetDialogVisuals(
                Mathf.Lerp(startingAlpha, targetAlpha, easedProgress),
                Vector2.Lerp(startingPosition, targetPosition, easedProgress));
            yield return null;
        }

        // Sets the exact target after the loop in case the last step stopped short.
        SetDialogVisuals(targetAlpha, targetPosition);
        transitionCoroutine = null;
    }

    private void SetDialogVisuals(float alpha, Vector2 anchoredPosition)
    {
        canvasGroup.alpha = alpha;

        if (dialogRectTransform != null)
        {
            dialogRectTransform.anchoredPosition = anchoredPosition;
        }
    }

    private Vector2 GetHiddenAnchoredPosition()
    {
        return visibleAnchoredPosition + Vector2.down * slideDistance;
    }

    private void CancelTransition()
    {
        if (transitionCoroutine == null)
        {
            return;
        }

        StopCoroutine(transitionCoroutine);
        transitionCoroutine = null;
    }

    private void ReleaseSubmitAction()
    {
        InputManager.Instance?.ReleaseAction(InputManager.UIInputAction.Submit, this);
    }

    private void SetDialogActive(bool active)
    {
        isDisplayingDialog = active;
        IsDialogActive = active;
    }

    private void OnGUI()
    {
        if (!showDebugWindow)
        {
            return;
        }

        GUILayout.BeginArea(DebugWindowRect, "Dialog Debug", GUI.skin.window);
        debugDialogText = GUILayout.TextArea(debugDialogText, GUILayout.Height(72f));
        // The toolbar index is cast straight to DialogCharacter, so it matches only while the
        // enum's values run 0, 1, 2 in declaration order.
        debugCharacter = (DialogCharacter)GUILayout.Toolbar((int)debugCharacter, Enum.GetNames(typeof(DialogCharacter)));
        debugBlockScreen = GUILayout.Toggle(debugBlockScreen, "Block Screen");

        if (GUILayout.Button("Queue", GUILayout.Height(28f)))
        {
            QueueDialog(debugDialogText, debugCharacter, debugBlockScreen);
        }

        GUILayout.EndArea();
    }

    private bool WasDialogAreaClicked(PointerEventData eventData)
    {
        // Uses the object under the pointer when the press began.
        Transform clickedTransform = eventData.pointerPressRaycast.gameObject?.transform;

        if (clickedTransform == null)
        {
            return false;
        }

        // A click on the canvas group, the blocker or any child of either counts as a dialog
        // click.
        bool clickedCanvas = canvasGroup != null && (clickedTransform == canvasGroup.transform || clickedTransform.IsChildOf(canvasGroup.transform));
        bool clickedBlocker = screenBlocker != null && (clickedTransform == screenBlocker.transform || clickedTransform.IsChildOf(screenBlocker.transform));

        return clickedCanvas || clickedBlocker;
    }

    private void RegisterExternalClickTarget(GameObject target)
    {
        // Targets on this GameObject or below it are skipped, since Unity already sends their
        // clicks up to OnPointerClick here.
        if (target == null || target == gameObject || target.transform.IsChildOf(transform))
        {
            return;
        }

        // An existing forwarder is reused and re-pointed at this menu, so repeated registration
        // adds no second component.
        DialogClickForwarder forwarder = target.GetComponent<DialogClickForwarder>();

        if (forwarder == null)
        {
            forwarder = target.AddComponent<DialogClickForwarder>();
        }

        forwarder.Initialize(this);
    }

    private void Reset()
    {
        ResolveReferences();
    }

    private void ResolveReferences()
    {
        // Searches children, including inactive ones, then fills each of text, animator and
        // typewriter from whichever of the others is already set. All three are expected on the
        // text's GameObject.
        if (dialogText == null)
        {
            dialogText = GetComponentInChildren<TMP_Text>(true);
        }

        if (dialogText != null)
        {
            textAnimator ??= dialogText.GetComponent<TextAnimator_TMP>();
            typewriter ??= dialogText.GetComponent<Febucci.TextAnimatorForUnity.TypewriterComponent>();
        }

        if (textAnimator != null)
        {
            dialogText ??= textAnimator.GetComponent<TMP_Text>();
            typewriter ??= textAnimator.GetComponent<Febucci.TextAnimatorForUnity.TypewriterComponent>();
        }

        if (typewriter != null)
        {
            dialogText ??= typewriter.GetComponent<TMP_Text>();
            textAnimator ??= typewriter.GetComponent<TextAnimator_TMP>();
        }

        // Needs dialogText and the serialized canvasGroup, which is never found automatically.
        dialogRectTransform ??= FindDialogRectTransform();

        portrait ??= GetComponentInChildren<Portrait>(true);
    }

    /// <summary>
    /// Walks up from the text to the ancestor that is a direct child of the canvas group, e.g.
    /// CanvasGroup &gt; Panel &gt; Text gives Panel. If the text isn't under the canvas group, the
    /// walk ends at null.
    /// </summary>
    private RectTransform FindDialogRectTransform()
    {
        if (dialogText == null || canvasGroup == null)
        {
            return null;
        }

        Transform current = dialogText.transform;

        while (current != null && current.parent != canvasGroup.transform)
        {
            current = current.parent;
        }

        return current as RectTransform;
    }

    private readonly struct QueuedDialog
    {
        public QueuedDialog(string text, DialogCharacter character, bool blockScreen, Action onComplete)
        {
            Text = text;
            Character = character;
            BlockScreen = blockScreen;
            OnComplete = onComplete;
        }

        public string Text { get; }

        public DialogCharacter Character { get; }

        public bool BlockScreen { get; }

        public Action OnComplete { get; }

        /// <summary>
        /// Only text (ordinal string equality) and character count; the blocker flag and callback
        /// are ignored.
        /// </summary>
        public bool Matches(string text, DialogCharacter character)
        {
            return Text == text && Character == character;
        }
    }
}
