/*
 * A clickable collectible that drifts toward the world origin and is collected either by a click
 * on it or, when the configured research is unlocked, automatically when it reaches the origin.
 * Each frame Update refreshes hover, handles the click, then scales the visual and moves the
 * object. Collect runs once per pickup: it disables the collider, raises OnCollected, credits
 * GameManager, unregisters from GoldCoinPool, plays effects and starts a rise-and-shrink coroutine
 * that destroys the object. Pointer position and clicks come from CursorPositionManager when
 * present, otherwise from InputManager.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

[RequireComponent(typeof(Collider2D))]
public class Pickup : MonoBehaviour
{
    /// <summary>
    /// Kept at least 1 both in the inspector and by SetValue.
    /// </summary>
    [SerializeField, Min(1)]
    private int value = 1;
    [SerializeField] private Transform visual;
    /// <summary>
    /// Largest pointer movement in screen pixels between press and release that still counts as a
    /// click.
    /// </summary>
    [SerializeField] private float dragThreshold = 10f;
    [SerializeField] private float hoverScaleMultiplier = 1.08f;
    [SerializeField] private float hoverScaleLerpSpeed = 10f;
    [SerializeField, Min(0f)] private float centerMoveSpeed = 0.5f;
    /// <summary>
    /// Without the automatic research, pickups stop on a circle of this radius around the origin
    /// and wait to be clicked.
    /// </summary>
    [SerializeField, Min(0f)] private float centerStopRadius = 2f;
    [SerializeField] private Research automaticPickupResearch = Research.AutomaticRubyPickup;
    [SerializeField] private ParticleSystem collectParticles;
    [SerializeField, Min(0f)] private float collectDuration = 0.25f;
    [SerializeField, Min(0f)] private float collectRiseDistance = 0.5f;
    [SerializeField] private AudioResource collectSound;

    public UnityEvent<int> OnCollected = new UnityEvent<int>();
    public int Value => value;

    private Collider2D cachedCollider2D;
    private Vector3 initialVisualScale;
    private bool isHovered;
    private Vector2 pointerDownScreenPosition;
    private bool pointerDownOnThis;
    private bool collected;
    /// <summary>
    /// Read once in Awake, so research unlocked later does not change pickups that already exist.
    /// </summary>
    private bool IsAutomaticPickupUnlocked;

    private void Awake()
    {
        cachedCollider2D = GetComponent<Collider2D>();

        if (visual == null)
        {
            var spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            // Without an assigned visual, the first child SpriteRenderer is scaled, or this
            // object's own transform if there is none.
            visual = spriteRenderer != null ? spriteRenderer.transform : transform;
        }

        initialVisualScale = visual.localScale;
        IsAutomaticPickupUnlocked = GameManager.Instance != null &&
            GameManager.Instance.research != null &&
            GameManager.Instance.research.GetBool(automaticPickupResearch);
    }

    public void SetValue(int pickupValue)
    {
        value = Mathf.Max(1, pickupValue);
    }

    private void Update()
    {
        if (collected)
        {
            return;
        }

        UpdateHoverState();
        HandleClickState();
        // HandleClickState may have collected the pickup this frame; stopping here keeps hover
        // scaling and movement from fighting the collect animation.
        if (collected)
        {
            return;
        }

        UpdateHoverScale();
        MoveTowardsCenter();
    }

    private void HandleClickState()
    {
        if (WasPrimaryClickPressedThisFrame())
        {
            // The press must start on this collider and not over UI. The release below needs only
            // to be over the collider.
            pointerDownOnThis = !CursorPositionManager.IsPointerOverUI() && IsPointerOverTarget(GetPointerWorldPosition());

            if (pointerDownOnThis)
            {
                pointerDownScreenPosition = GetPointerScreenPosition();
            }
        }

        if (!WasPrimaryClickReleasedThisFrame())
        {
            return;
        }

        if (pointerDownOnThis && IsPointerOverTarget(GetPointerWorldPosition()))
        {
            // Example: press at (100, 100) and release at (105, 103) is about 5.8 pixels, under
            // the default 10, so it collects; release at (112, 100) is 12 pixels and is ignored as
            // a drag.
            float mouseMoveDistance = Vector2.Distance(GetPointerScreenPosition(), pointerDownScreenPosition);
            if (mouseMoveDistance < dragThreshold)
            {
                Collect(true);
            }
        }

        // Cleared on every release so a later release cannot complete an earlier press.
        pointerDownOnThis = false;
    }

    private void Collect(bool showValuePopup = false)
    {
        // Set our flag to prevent it from double-collecting if clicked multiple times before destroying
        collected = true;
        pointerDownOnThis = false;
        SetHovered(false);

        // Turn off the collider to stop it from intercepting clicks/hovers instantly
        if (cachedCollider2D != null)
        {
            cachedCollider2D.enabled = false;
        }

        OnCollected?.Invoke(value);
        // The popup shows the amount GameManager returns, which can differ from value, and falls
        // back to the raw value when there is no GameManager.
        int? collectedValue = GameManager.Instance?.CollectCoinValue(value);
        GoldCoinPool.Instance?.UnregisterPickup(this);

        if (showValuePopup)
        {
            DamageNumberSpawner.Instance?.SpawnDamageNumber(transform.position, collectedValue ?? value, parent: null, hitType: GetPickupHitType());
        }

        if (collectParticles != null)
        {
            collectParticles.Play();
        }

        if (collectSound != null)
        {
            AudioManager.Instance?.PlayGameSound(collectSound);
        }

        StartCoroutine(AnimateCollected());
    }

    private DamageNumberHitType GetPickupHitType()
    {
        return automaticPickupResearch == Research.AutomaticDiamondPickup
            ? DamageNumberHitType.DiamondPickup
            : DamageNumberHitType.RubyPickup;
    }

    /// <summary>
    /// Example with the defaults of 0.25 seconds and 0.5 rise: at 0.125 seconds t is 0.5, so the
    /// object is 0.25 units up and the visual is at half scale. Time.deltaTime is scaled, so with a
    /// time scale of 0 the animation holds and the object is not destroyed until time runs again.
    /// </summary>
    private IEnumerator AnimateCollected()
    {
        Vector3 startPosition = transform.position;
        Vector3 endPosition = startPosition + Vector3.up * collectRiseDistance;
        Vector3 startScale = visual.localScale;

        if (collectDuration <= 0f)
        {
            Destroy(gameObject);
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < collectDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / collectDuration);

            transform.position = Vector3.Lerp(startPosition, endPosition, t);
            visual.localScale = Vector3.Lerp(startScale, Vector3.zero, t);

            yield return null;
        }

        Destroy(gameObject);
    }

    private void UpdateHoverState()
    {
        bool hovered = !CursorPositionManager.IsPointerOverUI() && IsPointerOverTarget(GetPointerWorldPosition());
        SetHovered(hovered);
    }

    /// <summary>
    /// The cursor is changed only on a transition, so several pickups do not reset it every frame.
    /// </summary>
    private void SetHovered(bool hovered)
    {
        if (isHovered == hovered)
        {
            return;
        }

        isHovered = hovered;

        if (CursorManager.Instance != null)
        {
            CursorManager.Instance.SetCursor(isHovered ? CursorManager.CursorState.Clickable : CursorManager.CursorState.Default);
        }
    }

    private void UpdateHoverScale()
    {
        float targetScaleMultiplier = isHovered ? hoverScaleMultiplier : 1f;
        // Frame-rate based easing, clamped so a long frame cannot overshoot; at 60 fps with speed
        // 10, t is about 0.17 of the remaining gap per frame.
        float t = Mathf.Clamp01(Time.deltaTime * hoverScaleLerpSpeed);

        visual.localScale = Vector3.Lerp(
            visual.localScale,
            initialVisualScale * targetScaleMultiplier,
            t
        );
    }

    /// <summary>
    /// Distance is measured from the world origin in x and y only, and z is kept. Example without
    /// the research at (4, 3) with radius 2: distance 5, target (1.6, 1.2) on the same ray. With
    /// the research the target is the origin and the speed doubles. Unscaled time keeps pickups
    /// moving while the game is paused.
    /// </summary>
    private void MoveTowardsCenter()
    {
        Vector2 position = transform.position;
        float distanceFromCenter = position.magnitude;
        float targetDistanceFromCenter = IsAutomaticPickupUnlocked ? 0f : centerStopRadius;

        if (distanceFromCenter <= targetDistanceFromCenter)
        {
            if (IsAutomaticPickupUnlocked)
            {
                Collect(false);
            }

            return;
        }

        Vector2 targetPosition = IsAutomaticPickupUnlocked
            ? Vector2.zero
            : (position / distanceFromCenter) * centerStopRadius;

        float moveSpeed = IsAutomaticPickupUnlocked ? centerMoveSpeed * 2f : centerMoveSpeed;

        Vector2 newPosition = Vector2.MoveTowards(
            position,
            targetPosition,
            moveSpeed * Time.unscaledDeltaTime
        );

        transform.position = new Vector3(newPosition.x, newPosition.y, transform.position.z);

        // MoveTowards lands exactly on the target once the step covers the remaining distance, so
        // this equality test fires on arrival.
        if (IsAutomaticPickupUnlocked && newPosition == Vector2.zero)
        {
            Collect(false);
        }
    }

    private Vector3 GetPointerWorldPosition()
    {
        // Without a main camera, the pickup's own position is used as the pointer position.
        if (Camera.main == null)
        {
            return transform.position;
        }

        Vector3 pointerWorldPosition = Camera.main.ScreenToWorldPoint(GetPointerScreenPosition());
        pointerWorldPosition.z = transform.position.z;
        return pointerWorldPosition;
    }

    private bool IsPointerOverTarget(Vector3 pointerWorldPosition)
    {
        return cachedCollider2D != null && cachedCollider2D.OverlapPoint(pointerWorldPosition);
    }

    private Vector2 GetPointerScreenPosition()
    {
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

    /// <summary>
    /// Restores the default cursor if the pickup is disabled while hovered, and forgets any press
    /// in progress.
    /// </summary>
    private void OnDisable()
    {
        pointerDownOnThis = false;
        SetHovered(false);
    }

    private void OnDestroy()
    {
        GoldCoinPool.Instance?.UnregisterPickup(this);
    }
}
