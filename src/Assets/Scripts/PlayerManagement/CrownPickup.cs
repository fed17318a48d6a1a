/*
 * Drives a crown that is collected after three clicks. Each Update polls hover and press/release,
 * then sets the sprite scale to the initial size times a click multiplier times an eased hover
 * multiplier. It also fades in an idle prompt and drifts the crown toward a circle around the
 * world origin. Unless the crown is flagged as the intro crown, Start sets up the run: camera
 * focus, cinematic bars, a time scale request and a per-click listener. On the third click that
 * listener collects the crown and pops it away before destroying it. OnDestroy and OnDisable undo
 * the focus.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.UI;

public class CrownPickup : MonoBehaviour
{
    /// <summary>
    /// Caps the count of clicks. Listeners receive the zero-based indices 0, 1 and 2, and
    /// HandleClicked ignores any later click.
    /// </summary>
    private const int MaxClicks = 3;
    /// <summary>
    /// The same key is passed to SetTimeScale and ResetTimeScale, so this crown removes only its
    /// own time scale request.
    /// </summary>
    private const string RunTimeScaleId = "CrownPickup.Run";
    private const int RunTimeScalePriority = 200;

    [SerializeField]
    private float clickGrowDuration = 0.18f;

    [SerializeField]
    private float settleDuration = 0.22f;

    /// <summary>
    /// A release farther than this from the press position, in pointer screen units, counts as a
    /// drag and not as a click.
    /// </summary>
    [SerializeField]
    private float dragThreshold = 10f;

    [SerializeField]
    private float hoverScaleMultiplier = 1.08f;

    [SerializeField]
    private float hoverScaleLerpSpeed = 10f;

    [SerializeField]
    private CanvasGroup inactivityCanvasGroup;

    [SerializeField, Min(0f)]
    private float runFocusWeight = 4f;

    [SerializeField, Min(0f)]
    private float runFocusZoom = 1.35f;

    [SerializeField, Min(0f)]
    private float centerMoveSpeed = 0.5f;

    [SerializeField, Min(0f)]
    private float centerStopRadius = 2f;

    [SerializeField, Min(0f)]
    private float inactivityFadeDelay = 2f;

    [SerializeField, Min(0f)]
    private float inactivityFadeDuration = 0.5f;

    [SerializeField]
    private List<AudioResource> clickSounds = new List<AudioResource>(MaxClicks);

    [SerializeField]
    private AudioResource collectSound;

    /// <summary>
    /// Each click raises the settled multiplier by 0.2, and the overshoot sits 0.4 above it. After
    /// click two, for example, the crown settles at 1.4 via a peak of 1.8.
    /// </summary>
    private const float ClickSettleStepMultiplier = 0.2f;
    private const float ClickOvershootStepMultiplier = 0.4f;

    private int clickCount;
    private Coroutine clickScaleRoutine;
    /// <summary>
    /// This default is overwritten in Awake with the sprite's authored scale.
    /// </summary>
    private Vector3 initialSize = new Vector3(5f, 5f, 5f);
    private float currentClickScaleMultiplier = 1f;
    private float currentHoverScaleMultiplier = 1f;
    private bool pointerDownOnThis;
    private bool isHovered;
    /// <summary>
    /// EndInteraction sets this flag, which stops the drift and the idle prompt.
    /// </summary>
    private bool interactionEnded;
    /// <summary>
    /// The idle timer uses unscaled time, so it keeps counting while the run's time scale request
    /// is active.
    /// </summary>
    private float lastClickTime;
    private Vector2 pointerDownScreenPosition;
    private Collider2D cachedCollider2D;

    public bool introCrown = false;
    public ParticleSystem clickParticles;
    public SpriteRenderer crownSpriteRenderer;

    /// <summary>
    /// The listener receives the click index before clickCount is incremented.
    /// </summary>
    public UnityEvent<int> OnClicked = new UnityEvent<int>();

    void Awake()
    {
        // Awake requires crownSpriteRenderer to be assigned.
        initialSize = crownSpriteRenderer.transform.localScale;
        currentClickScaleMultiplier = 1f;
        currentHoverScaleMultiplier = 1f;
        // Starting the idle timer at spawn lets the prompt appear after the delay even if the
        // crown is never clicked.
        lastClickTime = Time.unscaledTime;
        cachedCollider2D = GetComponent<Collider2D>();
        SetInactivityCanvasGroupAlpha(0f);
    }

    private void Start()
    {
        // An intro crown skips the run setup here, so DuringRun must be called on it from
        // elsewhere if that setup is wanted.
        if (!introCrown)
        {
            DuringRun();
        }
    }

    public void DuringRun()
    {
        OnClicked.AddListener(ClickedDuringRun);
        CameraController.FocusAndZoomOnTransform(transform, runFocusWeight, runFocusZoom, 0f);
        CinematicBars.Instance.AnimateOn();
        // Requests a time scale equal to ClickSettleStepMultiplier (0.2) under this crown's key at
        // priority 200.
        TimeManager.Instance.SetTimeScale(RunTimeScaleId, ClickSettleStepMultiplier, RunTimeScalePriority);
    }

    private void OnDestroy()
    {
        // The null guards let the crown be destroyed after those singletons are gone.
        if (CinematicBars.Instance != null)
        {
            CinematicBars.Instance.AnimateOff();
        }
        CameraController.ResetFocusAndZoom(transform);
        if (TimeManager.Instance != null)
        {
            TimeManager.Instance.ResetTimeScale(RunTimeScaleId);
        }
    }

    /// <summary>
    /// The second shake argument rises by click: 0.25, 0.35, then 0.45. The third click releases
    /// the time scale and focus, reports the collection, plays the collect sound if one is set, and
    /// starts the pop-away.
    /// </summary>
    public void ClickedDuringRun(int clickIndex)
    {
        if (clickIndex == 0)
        {
            CameraController.PlayShake(0.15f, 0.25f);
        }
        else if (clickIndex == 1)
        {
            CameraController.PlayShake(0.15f, 0.35f);
        }
        else if (clickIndex == 2)
        {
            TimeManager.Instance.ResetTimeScale(RunTimeScaleId);
            CameraController.PlayShake(0.15f, 0.45f);
            CameraController.ResetFocusAndZoom(transform);
            GameManager.Instance.CrownCollected();
            if (collectSound != null)
            {
                AudioManager.Instance?.PlayGameSound(collectSound);
            }
            StartCoroutine(PopAwayAndDestroy());
        }
    }

    /// <summary>
    /// Over 0.5 scaled seconds, the crown rises 2 units while the sprite shrinks to zero, and then
    /// the object is destroyed.
    /// </summary>
    IEnumerator PopAwayAndDestroy()
    {
        float duration = 0.5f;
        float t = 0f;
        Vector3 startPos = transform.position;
        Vector3 endPos = startPos + new Vector3(0f, 2f, 0f);
        Vector3 startScale = crownSpriteRenderer.transform.localScale;
        Vector3 endScale = Vector3.zero;

        while (t < duration)
        {
            // The check runs each frame, not once. HandleClicked invokes OnClicked, and so starts
            // this coroutine, before it starts a new growth routine. That growth routine only
            // exists from the second pass onward, and it would otherwise keep overwriting the
            // shrink.
            if (clickScaleRoutine != null)
            {
                StopCoroutine(clickScaleRoutine);
                clickScaleRoutine = null;
            }
            float normalized = t / duration;
            transform.position = Vector3.Lerp(startPos, endPos, normalized);
            // Coroutines resume after Update, so this write lands after the ApplyCurrentScale call
            // from UpdateHoverScale in the same frame.
            crownSpriteRenderer.transform.localScale = Vector3.Lerp(startScale, endScale, normalized);
            t += Time.deltaTime;
            yield return null;
        }

        Destroy(gameObject);
    }

    /// <summary>
    /// Hover is refreshed before clicks are handled, and scale is eased after them. If a click ends
    /// the interaction, the hover multiplier starts easing back to 1 in that same frame.
    /// </summary>
    private void Update()
    {
        UpdateHoverState();
        HandleClickState();
        UpdateHoverScale();
        UpdateInactivityCanvasGroup();
        MoveTowardsCenter();
    }

    /// <summary>
    /// Moves the crown toward the point at centerStopRadius from the world origin along its current
    /// direction. It uses unscaled time, so the drift ignores the time scale. At (6, 8) with a
    /// radius of 2, the distance is 10 and the target is (1.2, 1.6). A distance of zero returns
    /// early, so it never divides by zero.
    /// </summary>
    private void MoveTowardsCenter()
    {
        if (interactionEnded)
        {
            return;
        }
        Vector2 position = transform.position;
        float currentDistance = position.magnitude;
        if (currentDistance <= centerStopRadius)
        {
            return;
        }
        Vector2 targetPosition = position / currentDistance * centerStopRadius;
        Vector2 nextPosition = Vector2.MoveTowards(position, targetPosition, centerMoveSpeed * Time.unscaledDeltaTime);
        transform.position = new Vector3(nextPosition.x, nextPosition.y, transform.position.z);
    }

    private void OnDisable()
    {
        pointerDownOnThis = false;
        SetInactivityCanvasGroupAlpha(0f);
        // The cursor is reset only if this crown set it to Clickable.
        if (isHovered)
        {
            CursorManager.Instance.SetCursor(CursorManager.CursorState.Default);
        }
        isHovered = false;
        OnClicked.RemoveListener(ClickedDuringRun);
        CameraController.ResetFocusAndZoom(transform);
    }

    /// <summary>
    /// Scales the sprite from zero up to initialSize over 0.5 scaled seconds.
    /// </summary>
    public void Grow()
    {
        StartCoroutine(GrowRoutine());
    }

    /// <summary>
    /// A click counts only when three things hold: the press began on the collider and not over UI,
    /// the release is also over the collider, and the pointer moved less than dragThreshold. A
    /// press and a release in the same frame are both handled here.
    /// </summary>
    private void HandleClickState()
    {
        if (WasPrimaryClickPressedThisFrame())
        {
            if (IsPointerOverBlockingUI())
            {
                // A press over UI also cancels any press that was pending.
                pointerDownOnThis = false;
                return;
            }
            if (!IsPointerOverTarget(GetPointerWorldPosition()))
            {
                return;
            }
            pointerDownOnThis = true;
            pointerDownScreenPosition = GetPointerScreenPosition();
        }
        if (!WasPrimaryClickReleasedThisFrame())
        {
            return;
        }
        if (pointerDownOnThis && IsPointerOverTarget(GetPointerWorldPosition()) && Vector2.Distance(GetPointerScreenPosition(), pointerDownScreenPosition) < dragThreshold)
        {
            HandleClicked();
        }
        pointerDownOnThis = false;
    }

    private void HandleClicked()
    {
        if (clickCount >= MaxClicks)
        {
            return;
        }
        // The click is invoked before the increment, so listeners and PlayClickSound see the same
        // index, 0 to 2.
        OnClicked.Invoke(clickCount);
        clickCount++;
        lastClickTime = Time.unscaledTime;
        SetInactivityCanvasGroupAlpha(0f);
        PlayClickSound(clickCount - 1);
        // Stopping the running growth keeps two routines from fighting. The new one starts from
        // whatever multiplier the last one had reached.
        if (clickScaleRoutine != null)
        {
            StopCoroutine(clickScaleRoutine);
        }
        clickParticles.Play();
        clickScaleRoutine = StartCoroutine(AnimateClickGrowth());
        // The third click still starts its growth routine before the interaction ends.
        if (clickCount >= MaxClicks)
        {
            EndInteraction();
        }
    }

    /// <summary>
    /// Clears hover and pending press state, snaps the hover multiplier to 1 and hides the prompt.
    /// It also disables the collider and restores the default cursor.
    /// </summary>
    private void EndInteraction()
    {
        pointerDownOnThis = false;
        isHovered = false;
        interactionEnded = true;
        currentHoverScaleMultiplier = 1f;
        ApplyCurrentScale();
        SetInactivityCanvasGroupAlpha(0f);
        if (cachedCollider2D != null)
        {
            cachedCollider2D.enabled = false;
        }
        if (CursorManager.Instance != null)
        {
            CursorManager.Instance.SetCursor(CursorManager.CursorState.Default);
        }
    }

    private IEnumerator AnimateClickGrowth()
    {
        float startClickScaleMultiplier = currentClickScaleMultiplier;
        // This reads clickCount after the increment. After the first click, the crown settles at
        // 1.2 via a peak of 1.6, growing over clickGrowDuration and settling over settleDuration.
        float settledClickScaleMultiplier = 1f + ClickSettleStepMultiplier * clickCount;
        float overshootClickScaleMultiplier = settledClickScaleMultiplier + ClickOvershootStepMultiplier;
        yield return LerpClickScale(startClickScaleMultiplier, overshootClickScaleMultiplier, clickGrowDuration);
        yield return LerpClickScale(overshootClickScaleMultiplier, settledClickScaleMultiplier, settleDuration);
        currentClickScaleMultiplier = settledClickScaleMultiplier;
        ApplyCurrentScale();
        clickScaleRoutine = null;
    }

    private void UpdateHoverState()
    {
        bool nextHoverState = false;
        // A pointer over blocking UI counts as not hovering.
        if (!IsPointerOverBlockingUI())
        {
            nextHoverState = IsPointerOverTarget(GetPointerWorldPosition());
        }
        // SetCursor is called only when the hover state changes, not every frame.
        if (nextHoverState == isHovered)
        {
            return;
        }
        isHovered = nextHoverState;
        CursorManager.Instance.SetCursor(isHovered ? CursorManager.CursorState.Clickable : CursorManager.CursorState.Default);
    }

    private void UpdateHoverScale()
    {
        float targetHoverScaleMultiplier = isHovered ? hoverScaleMultiplier : 1f;
        // This is exponential easing. At 60 fps and a speed of 10, each frame closes about 16% of
        // the gap. The clamp stops a long frame from overshooting the target.
        float lerpAmount = Mathf.Clamp01(Time.deltaTime * hoverScaleLerpSpeed);
        currentHoverScaleMultiplier = Mathf.Lerp(currentHoverScaleMultiplier, targetHoverScaleMultiplier, lerpAmount);
        ApplyCurrentScale();
    }

    private Vector3 GetInteractiveScale(float clickScaleMultiplier)
    {
        float hoverScaleMultiplierForState = isHovered ? hoverScaleMultiplier : 1f;
        return initialSize * clickScaleMultiplier * hoverScaleMultiplierForState;
    }

    private void ApplyCurrentScale()
    {
        ApplyScale(currentClickScaleMultiplier, currentHoverScaleMultiplier);
    }

    private void ApplyScale(float clickScaleMultiplier, float hoverScaleMultiplierForState)
    {
        crownSpriteRenderer.transform.localScale = initialSize * clickScaleMultiplier * hoverScaleMultiplierForState;
    }

    private void UpdateInactivityCanvasGroup()
    {
        if (inactivityCanvasGroup == null || interactionEnded)
        {
            return;
        }
        // With a delay of 2 and a duration of 0.5, alpha is 0 before 2 seconds, 0.5 at 2.25
        // seconds and 1 from 2.5 seconds on.
        float inactivityDuration = Time.unscaledTime - lastClickTime;
        if (inactivityDuration < inactivityFadeDelay)
        {
            SetInactivityCanvasGroupAlpha(0f);
            return;
        }
        // A zero fade duration jumps straight to full alpha and avoids dividing by zero.
        if (inactivityFadeDuration <= 0f)
        {
            SetInactivityCanvasGroupAlpha(1f);
            return;
        }
        float alpha = Mathf.Clamp01((inactivityDuration - inactivityFadeDelay) / inactivityFadeDuration);
        SetInactivityCanvasGroupAlpha(alpha);
    }

    private void SetInactivityCanvasGroupAlpha(float alpha)
    {
        if (inactivityCanvasGroup == null)
        {
            return;
        }
        inactivityCanvasGroup.alpha = alpha;
        // The prompt takes input only once it is fully visible.
        inactivityCanvasGroup.interactable = alpha >= 1f;
        inactivityCanvasGroup.blocksRaycasts = alpha >= 1f;
    }

    private void PlayClickSound(int clickIndex)
    {
        // Missing or null sounds are skipped, so fewer than three sounds may be set.
        if (clickIndex < 0 || clickIndex >= clickSounds.Count)
        {
            return;
        }
        AudioResource clickSound = clickSounds[clickIndex];
        if (clickSound == null)
        {
            return;
        }
        AudioManager.Instance?.PlayUISound(clickSound);
    }

    private Vector3 GetPointerWorldPosition()
    {
        Camera pointerCamera = ResolvePointerCamera();
        if (pointerCamera == null)
        {
            // Without a main camera, the crown's own position stands in for the pointer.
            return transform.position;
        }
        Vector3 pointerWorldPosition = pointerCamera.ScreenToWorldPoint(GetPointerScreenPosition());
        // The z value is copied from the crown.
        pointerWorldPosition.z = transform.position.z;
        return pointerWorldPosition;
    }

    private bool IsPointerOverTarget(Vector3 pointerWorldPosition)
    {
        return cachedCollider2D != null && cachedCollider2D.OverlapPoint(pointerWorldPosition);
    }

    private bool IsPointerOverBlockingUI()
    {
        return CursorPositionManager.IsPointerOverUI();
    }

    private Vector2 GetPointerScreenPosition()
    {
        // CursorPositionManager takes priority over InputManager. With neither present, the
        // position is zero.
        if (CursorPositionManager.Instance != null)
        {
            return CursorPositionManager.Instance.GetCursorPosition();
        }
        if (InputManager.Instance != null)
        {
            return InputManager.Instance.GetPointerPosition();
        }
        return Vector2.zero;
    }

    private bool WasPrimaryClickPressedThisFrame()
    {
        if (CursorPositionManager.Instance != null)
        {
            return CursorPositionManager.Instance.WasPrimaryClickPressedThisFrame();
        }
        // Without either manager, no press is ever reported. Button 0 is the primary button.
        return InputManager.Instance != null && InputManager.Instance.WasMouseButtonPressedThisFrame(0);
    }

    private bool WasPrimaryClickReleasedThisFrame()
    {
        if (CursorPositionManager.Instance != null)
        {
            return CursorPositionManager.Instance.WasPrimaryClickReleasedThisFrame();
        }
        return InputManager.Instance != null && InputManager.Instance.WasMouseButtonReleasedThisFrame(0);
    }

    private Camera ResolvePointerCamera()
    {
        return Camera.main;
    }

    IEnumerator GrowRoutine()
    {
        float duration = 0.5f;
        float t = 0f;
        Vector3 startSize = Vector3.zero;
        Vector3 endSize = initialSize;

        while (t < duration)
        {
            crownSpriteRenderer.transform.localScale = Vector3.Lerp(startSize, endSize, t / duration);
            t += Time.deltaTime;
            yield return null;
        }

        // The final write sets the exact size, because the loop can exit before t reaches the full
        // duration.
        crownSpriteRenderer.transform.localScale = endSize;
    }

    private IEnumerator LerpClickScale(float from, float to, float duration)
    {
        // A non-positive duration jumps straight to the target and avoids dividing by zero.
        if (duration <= 0f)
        {
            currentClickScaleMultiplier = to;
            ApplyCurrentScale();
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float normalized = Mathf.Clamp01(elapsed / duration);
            currentClickScaleMultiplier = Mathf.Lerp(from, to, normalized);
            ApplyCurrentScale();
            yield return null;
        }

        // Snaps to the exact target after the last clamped step.
        currentClickScaleMultiplier = to;
        ApplyCurrentScale();
    }
}
