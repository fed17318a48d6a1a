/*
 * Gold coin that drifts outward after spawning and then flies to a target until it is collected.
 * groundedPosition is the logical position: the launch drift and the homing move it, and
 * ApplyHoverMotion builds the rendered transform from it by adding a sine bob and raising the
 * shadow to match. GoldCoinPool activates a coin, calls SetOption and then ResetState. Update
 * counts down the collect delay, then magnetizes the coin when the cursor is within GameManager's
 * collect radius, or at once when automatic pickup research is on. Collect credits GameManager,
 * plays the pickup sound and returns the coin to the pool.
 */
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// A movable coin that keeps its last grounded position separate from the visual transform.
/// </summary>
public class GoldCoin : MonoBehaviour
{
    /// <summary>
    /// Gold granted on collection; SetOption clamps it to at least 1, and GoldCoinPool adds merged
    /// rewards onto it.
    /// </summary>
    public int value = 5;
    public float friction = 0.95f;
    /// <summary>
    /// Seconds after ResetState before the coin can be magnetized by the cursor or by automatic
    /// pickup.
    /// </summary>
    public float collectDelay = 0.5f;
    public float speed = 12f; // base motor speed (adjust to taste)
    [Header("Hover Motion")]
    [SerializeField] private float hoverAmplitude = 0.08f;
    [SerializeField] private float hoverFrequency = 0.75f;
    public bool isMagnetized = false;
    /// <summary>
    /// Phase of the scale pulse; Update advances it 6 radians per second and ResetState sets it
    /// back to 0.
    /// </summary>
    public float pulse = 0f;
    public Color color = Color.white;
    public AudioResource pickupSound;
    public ParticleSystem particles; // particle effect on formation
    public ParticleSystem particles2; //particle effect when goldcoin is active
    private Vector3 launchVelocity;
    private Vector3 mouseWorldPos; //position of mouse in world space

    /// <summary>
    /// Logical position that launch and homing update; transform.position is only this plus the
    /// hover offset.
    /// </summary>
    private Vector3 groundedPosition;
    /// <summary>
    /// Stored with a floor of 0.01 so the launch progress division never divides by zero.
    /// </summary>
    private float launchDuration;
    private float launchTimeRemaining;
    private float collectDelayRemaining;
    private float hoverPhase;
    /// <summary>
    /// Shadow height read in Awake; hover offsets are added to this baseline rather than to the
    /// current height.
    /// </summary>
    private float initialShadowHeight;
    private ShearedSpriteShadow shadowCaster;
    private SpriteRenderer spriteRenderer;
    private Sprite defaultSprite;
    public Vector3 GroundPosition => groundedPosition;

    private void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        defaultSprite = spriteRenderer != null ? spriteRenderer.sprite : null;
        shadowCaster = GetComponentInChildren<ShearedSpriteShadow>(true);
        initialShadowHeight = shadowCaster != null ? shadowCaster.HeightAboveGround : 0f;
        groundedPosition = transform.position;
        // Random phase so coins spawned together do not bob in step.
        hoverPhase = Random.Range(0f, Mathf.PI * 2f);
        // Base scale; Update later pulses it between 0.21 and 0.27.
        transform.localScale = Vector3.one * 0.24f;
        ApplyParticleColor();
        ApplyParticleColor2();
        // Positions the transform from groundedPosition right away, so the first rendered frame
        // already includes the hover.
        ApplyHoverMotion();
    }

    public void SetOption(int optionValue, Sprite optionSprite, Color optionColor)
    {
        value = Mathf.Max(1, optionValue);
        color = optionColor;

        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        if (spriteRenderer != null)
        {
            // A null option sprite falls back to the prefab's original sprite, so reused coins do
            // not keep an earlier variant's look.
            spriteRenderer.sprite = optionSprite != null ? optionSprite : defaultSprite;
        }

        ApplyParticleColor();
        ApplyParticleColor2();
    }

    private void ApplyParticleColor()
    {
        if (particles == null)
        {
            return;
        }

        ParticleSystem.MainModule main = particles.main;
        main.startColor = color;
    }

    private void ApplyParticleColor2()
    {
        if (particles2 == null)
        {
            return;
        }

        ParticleSystem.MainModule main = particles2.main;
        main.startColor = color;
    }

    public void ResetState()
    {
        Vector2 randomDirection = Random.insideUnitCircle;
        // insideUnitCircle can return a zero vector, and normalizing that would give no direction,
        // so it falls back to right.
        if (randomDirection.sqrMagnitude <= Mathf.Epsilon)
        {
            randomDirection = Vector2.right;
        }

        // Drifts outward at 0.8 units per second for 0.25 seconds.
        ResetState(randomDirection.normalized * 0.8f, 0.25f);
    }

    public void ResetState(Vector3 initialVelocity, float initialLaunchDuration)
    {
        launchVelocity = initialVelocity;
        launchDuration = Mathf.Max(0.01f, initialLaunchDuration);
        // Unlike launchDuration this may be 0, meaning the coin starts with no launch drift.
        launchTimeRemaining = Mathf.Max(0f, initialLaunchDuration);
        collectDelayRemaining = collectDelay;
        // Takes the grounded position from the transform, so callers must place the coin before
        // calling this; the pool does.
        groundedPosition = transform.position;
        hoverPhase = Random.Range(0f, Mathf.PI * 2f);
        isMagnetized = false;
        pulse = 0f;
        // Resets the homing speed that an earlier magnetized flight may have ramped up.
        speed = 12f;

        if (shadowCaster != null)
        {
            shadowCaster.SetHeightAboveGround(initialShadowHeight);
        }

        ApplyHoverMotion();
    }

    private void Update()
    {
        if (gameObject == null || !gameObject.activeInHierarchy)
        {
            return; // Skip update if the coin is inactive, has been destroyed, or is in an inactive container.
        }
        if (Camera.main == null || CursorPositionManager.Instance == null)
        {
            return;
        }

        //Mouse World Position Conversion
        mouseWorldPos = Camera.main.ScreenToWorldPoint(CursorPositionManager.Instance.GetCursorPosition());
        // Flattens the target onto the 2D plane so distances ignore the camera's depth.
        mouseWorldPos.z = 0f;

        if (collectDelayRemaining > 0f)
        {
            collectDelayRemaining = Mathf.Max(0f, collectDelayRemaining - Time.deltaTime);
        }

        bool canCollect = collectDelayRemaining <= 0f;
        // With automatic pickup, the target becomes the world origin instead of the cursor, and
        // the coin homes there once the delay ends.
        if (canCollect && GameManager.Instance.research.GetBool(Research.AutomaticGoldPickup))
        {
            mouseWorldPos = Vector2.zero;
            isMagnetized = true;
        }

        //Cursor detection stage
        if (!isMagnetized)
        {
            // Launch drift only runs while not magnetized, so homing cancels any remaining drift.
            if (launchTimeRemaining > 0f)
            {
                // Velocity fades from full to zero along a smoothstep; with duration 0.35 and
                // 0.175 remaining, progress is 0.5, SmoothStep gives 0.5 and the coin moves at
                // half speed.
                float launchProgress = Mathf.Clamp01((launchDuration - launchTimeRemaining) / launchDuration);
                float launchMultiplier = 1f - Mathf.SmoothStep(0f, 1f, launchProgress);
                groundedPosition += launchVelocity * launchMultiplier * Time.deltaTime;
                launchTimeRemaining = Mathf.Max(0f, launchTimeRemaining - Time.deltaTime);
            }

            // Measured from the hovered transform position, not from groundedPosition.
            float dist = Vector3.Distance(transform.position, mouseWorldPos);
            if (canCollect && dist < GameManager.Instance.GetCollectRadius())
            {
                isMagnetized = true;
            }
        }
        else
        {
            // Move toward the mouse while grounded motion remains the source of truth.
            Vector3 toTargetEnd = mouseWorldPos - transform.position;
            // Speed grows by 20 per second, clamped to 12 through 40, so from 12 it reaches the
            // cap after 1.4 seconds.
            float dist = toTargetEnd.magnitude;
            // Simple constant acceleration ramp
            speed = Mathf.Clamp(speed + Time.deltaTime * 20f, 12f, 40f);

            float step = speed * Time.deltaTime;
            // When this frame's step would reach or pass the target, the coin is collected instead
            // of overshooting it.
            if (step >= dist)
            {
                Collect();
                // Returns before the scale and hover code, because the coin has just been
                // deactivated and pooled.
                return;
            }

            groundedPosition += toTargetEnd.normalized * step;
        }

        //Unique Effects
        pulse += Time.deltaTime * 6f;
        // Scale oscillates by 0.03 around 0.24.
        float temp_scale = 0.24f + Mathf.Sin(pulse) * 0.03f;
        transform.localScale = Vector3.one * temp_scale;

        ApplyHoverMotion();
    }

    private void ApplyHoverMotion()
    {
        // hoverFrequency is in cycles per second, so 0.75 gives one bob about every 1.33 seconds,
        // up to 0.08 units above or below the grounded position.
        float hoverOffset = Mathf.Sin((Time.time * hoverFrequency * Mathf.PI * 2f) + hoverPhase) * hoverAmplitude;
        Vector3 visualPosition = groundedPosition;
        visualPosition.y += hoverOffset;
        transform.position = visualPosition;

        if (shadowCaster != null)
        {
            // The shadow height changes twice as much as the sprite's offset, so at the top of a
            // bob the shadow sits 0.16 above its baseline.
            shadowCaster.SetHeightAboveGround(initialShadowHeight + (hoverOffset * 2f));
        }
    }

    private void Collect()
    {
        // Credits the coin before ReturnCoin deactivates it and removes it from the grid.
        GameManager.Instance.CollectCoin(this);
        AudioManager.Instance.PlayGameSound(pickupSound, true);
        GoldCoinPool.Instance.ReturnCoin(this);
    }
}
