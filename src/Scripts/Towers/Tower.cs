using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Stacks its layers bottom to top, with each visible layer resting on the summed heights of the
/// visible layers below it. Hidden layers take no space. For example, base (height 1) and brick1
/// (height 0.5, offset y 0.2) put brick1 at y 1.2.
/// </summary>
public class Tower : MonoBehaviour
{
    [Header("Layers (bottom → top)")]
    public List<TowerLayer> layers = new List<TowerLayer>();

    protected Material copyMaterial;

    public AudioResource hitSound;
    public AudioResource growSound;

    public GameObject spriteMask;
    public GameObject smokeEffect;

    [Header("Debug")]
    public bool debug;

    [Header("Transform Animation")]
    [SerializeField] private float transformDuration = 0.45f;
    [SerializeField] private float transformRiseOffset = 1.25f;
    [SerializeField] private float transformScalePunch = 0.06f;
    [SerializeField] private float transformShakeAngle = 3f;
    [SerializeField] private float transformShakeFrequency = 26f;
    [Tooltip("Play a reverse transform animation when this tower's base is destroyed.")]
    public bool playDestructionAnimation;

    /// <summary>
    /// Target state, while layer.activeLayer is the state currently shown. A layer with no entry
    /// reads as hidden until EnsureDesiredVisibility seeds it.
    /// </summary>
    private readonly Dictionary<TowerLayer, bool> desiredVisibility = new Dictionary<TowerLayer, bool>();
    private readonly Dictionary<TowerLayer, Vector3> pendingLocalPositions = new Dictionary<TowerLayer, Vector3>();
    private readonly Dictionary<TowerLayer, Vector3> appliedLocalPositions = new Dictionary<TowerLayer, Vector3>();
    private Coroutine transformCoroutine;
    private Coroutine hitFlashCoroutine;
    private bool hasAppliedLayout;
    private bool isDestructing;
    /// <summary>
    /// Every animation works from these rest values rather than the live transform. This keeps an
    /// interrupted animation from turning its distorted pose into the new rest pose.
    /// </summary>
    private Vector3 restingLocalScale;
    private Quaternion restingLocalRotation;

    private void Awake()
    {
        restingLocalScale = transform.localScale;
        restingLocalRotation = transform.localRotation;
    }

    /// <summary>
    /// A flash cut off by disabling would otherwise leave the shrunk scale, a tilted rotation and
    /// the overlay in place, plus a stale coroutine handle.
    /// </summary>
    private void OnDisable()
    {
        hitFlashCoroutine = null;
        ResetHitFlashVisuals();
    }

    public void StartHitFlash()
    {
        // Needs the shared material from InitMaterial. Coroutines also cannot start on an inactive
        // object, and destruction owns the transform.
        if (copyMaterial == null || isDestructing || !isActiveAndEnabled) return;
        if (hitFlashCoroutine != null) StopCoroutine(hitFlashCoroutine);

        // Restart from the rest pose so a new flash does not begin from the previous flash's
        // wiggle.
        ResetHitFlashVisuals();
        hitFlashCoroutine = StartCoroutine(FlashOnHit());
    }

    /// <summary>
    /// Holds a 0.4 overlay and 95% x/y scale for 0.05 s, then fades the overlay to 0 over 0.2 s.
    /// Meanwhile it wiggles up to 3 degrees, damped linearly, so at t = 0.5 the swing is at most
    /// 1.5 degrees.
    /// </summary>
    IEnumerator FlashOnHit()
    {
        // Play hit sound
        AudioManager.Instance.PlayGameSound(hitSound, false);

        // Cache original values
        Vector3 originalScale = restingLocalScale;
        Quaternion originalRotation = restingLocalRotation;

        // Flash effect
        copyMaterial.SetFloat("_OverlayStrength", 0.4f);
        transform.localScale = new Vector3(originalScale.x * 0.95f, originalScale.y * 0.95f, originalScale.z);

        yield return new WaitForSeconds(0.05f);

        // Execute impact animation
        float elapsed = 0f;
        float duration = 0.2f;
        while (elapsed < duration)
        {
            // Leave the transform to the destruction routine and skip the final reset.
            if (isDestructing)
            {
                hitFlashCoroutine = null;
                yield break;
            }

            elapsed += Time.deltaTime;
            // elapsed is unclamped, so t can pass 1 on the last frame. Lerp clamps it, and the
            // reset after the loop overwrites the tiny overshoot.
            float t = elapsed / duration;

            // Fade flash
            float strength = Mathf.Lerp(0.4f, 0f, t);
            copyMaterial.SetFloat("_OverlayStrength", strength);

            // Wiggle rotation
            float wiggleAmount = Mathf.Sin(elapsed * 50f) * 3f * (1f - t); // Dampened wiggle
            transform.localRotation = originalRotation * Quaternion.Euler(0, 0, wiggleAmount);

            yield return null;
        }

        // Reset to original values
        transform.localScale = originalScale;
        transform.localRotation = originalRotation;
        copyMaterial.SetFloat("_OverlayStrength", 0f);
        hitFlashCoroutine = null;
    }

    private void ResetHitFlashVisuals()
    {
        transform.localScale = restingLocalScale;
        transform.localRotation = restingLocalRotation;

        if (copyMaterial != null) copyMaterial.SetFloat("_OverlayStrength", 0f);
    }

    public void StartWiggleOnSpawn()
    {
        if (!gameObject.activeInHierarchy || isDestructing) return;

        StartCoroutine(WiggleOnSpawn());
    }

    /// <summary>
    /// Scale peaks at 110% at t = 0.5 through sin(t·π)·0.1, returning to 100% at the end. The
    /// wiggle swings up to 5 degrees and is damped to zero.
    /// </summary>
    public IEnumerator WiggleOnSpawn()
    {
        // Cache original values
        Vector3 originalScale = restingLocalScale;
        Quaternion originalRotation = restingLocalRotation;

        // Execute squash animation
        float elapsed = 0f;
        float duration = 0.4f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            // Squash scale
            float scaleMultiplier = 1f + (Mathf.Sin(t * Mathf.PI) * 0.1f);
            transform.localScale = new Vector3(originalScale.x * scaleMultiplier, originalScale.y * scaleMultiplier, originalScale.z);

            // Wiggle rotation
            float wiggleAmount = Mathf.Sin(elapsed * 50f) * 5f * (1f - t); // Dampened wiggle
            transform.localRotation = originalRotation * Quaternion.Euler(0, 0, wiggleAmount);

            yield return null;
        }

        // Reset to original values to prevent permanent drift
        transform.localScale = originalScale;
        transform.localRotation = originalRotation;
    }

    /// <summary>
    /// Initializes this tower's layers based on the current research state, then applies the resulting layout.
    /// </summary>
    public void Init()
    {
        // Lets a tower that ran its destruction animation animate again.
        isDestructing = false;
        // The material must exist before any hit flash can run.
        InitMaterial();

        bool showBottom = GameManager.Instance.research.GetBool(Research.Tower);
        // Passing false defers layout so it is computed once at the end of Init instead of once
        // per layer.
        ShowLayer("shadow", showBottom, false);
        ShowLayer("base", showBottom, false);
        ShowLayer("roof", showBottom, false);

        bool showBrick1 = GameManager.Instance.research.GetBool(Research.TowerHealth);
        ShowLayer("brick1", showBrick1, false);

        bool showBrick2 = GameManager.Instance.research.GetBool(Research.TowerHealth2);
        ShowLayer("brick2", showBrick2, false);

        bool showFort = GameManager.Instance.research.GetBool(Research.TowerFort);
        ShowLayer("fort", showFort, false);

        bool showArrows = GameManager.Instance.research.GetBool(Research.UnlockTowerShot);
        // ShowLayer returns null when no layer has this id. Init resets the attacking layer's
        // damage and cooldown before research modifiers apply.
        ShowLayer("arrows", showArrows, false)?.Init();

        bool showFireball = GameManager.Instance.research.GetBool(Research.TowerShotFireball);
        ShowLayer("canons", showFireball, false)?.Init();

        bool showOrb = GameManager.Instance.research.GetBool(Research.TeslaTower);
        ShowLayer("orb", showOrb, false)?.Init();

        bool showSpikes = GameManager.Instance.research.GetBool(Research.TowerSpikes);
        ShowLayer("spikes", showSpikes, false)?.Init();

        RecalculateLayout();
    }

    /// <summary>
    /// Changes the desired visibility of one layer and, if needed, recalculates the whole layout.
    /// </summary>
    public TowerLayer ShowLayer(string id, bool visible, bool recalculate = true)
    {
        // Only the first layer with a matching id is affected. An unknown id changes nothing.
        TowerLayer layer = layers.Find(l => l.id == id);
        if (layer == null) return null;

        desiredVisibility[layer] = visible;

        if (recalculate)
        {
            RecalculateLayout();
        }

        return layer;
    }

    /// <summary>
    /// Recomputes target positions for all layers and either snaps immediately or starts the growth animation.
    /// </summary>
    public void RecalculateLayout()
    {
        // Seeding first keeps layers never passed to ShowLayer at their current state instead of
        // hiding them.
        EnsureDesiredVisibility();
        pendingLocalPositions.Clear();

        float height = 0f;
        // The first layout a tower gets always counts as a change.
        bool needsAnimation = !hasAppliedLayout;

        foreach (TowerLayer layer in layers)
        {
            // Check if the layer is active
            bool targetVisible = GetTargetVisibility(layer);
            // Check if the layer visibility will change
            if (layer.activeLayer != targetVisible) needsAnimation = true;

            if (!targetVisible) continue;

            // Must match TowerLayer.Apply's placement. Otherwise the position check below would
            // always find a difference.
            Vector3 targetLocalPosition = new Vector3(layer.spriteOffset.x, height + layer.spriteOffset.y, 0f);
            pendingLocalPositions[layer] = targetLocalPosition;

            // Check if the layer position will change
            if (!needsAnimation)
            {
                float deltaSqr = (layer.transform.localPosition - targetLocalPosition).sqrMagnitude;
                // 0.0001 squared distance means a tolerance of 0.01 units.
                if (deltaSqr > 0.0001f) needsAnimation = true;
            }

            // Store the position for the next layer
            height += layer.height;
        }

        // No layer will be visible
        if (pendingLocalPositions.Count == 0)
        {
            ApplyLayoutImmediate();
            return;
        }

        // Nothing changes, so no animation is needed
        if (!needsAnimation)
        {
            ApplyLayoutImmediate();
            return;
        }

        TransformTower();
    }

    /// <summary>
    /// Ignored during destruction so layout changes cannot interrupt it. An inactive object cannot
    /// run coroutines, so it snaps instead.
    /// </summary>
    public void TransformTower()
    {
        if (isDestructing) return;

        // Check if the tower is active
        if (!isActiveAndEnabled)
        {
            ApplyLayoutImmediate();
            return;
        }

        // Stop the animation if it is currently running
        if (transformCoroutine != null) StopCoroutine(transformCoroutine);
        transformCoroutine = StartCoroutine(TransformTowerRoutine());
    }

    public void StartDestructionAnimation()
    {
        // Opt-in per tower. Once started, isDestructing blocks flashes, spawn wiggles and
        // transforms until Init runs again.
        if (!playDestructionAnimation || !isActiveAndEnabled || isDestructing) return;

        if (hitFlashCoroutine != null)
        {
            StopCoroutine(hitFlashCoroutine);
            hitFlashCoroutine = null;
        }
        ResetHitFlashVisuals();

        isDestructing = true;
        if (transformCoroutine != null) StopCoroutine(transformCoroutine);
        transformCoroutine = StartCoroutine(DestructTowerRoutine());
    }

    /// <summary>
    /// Creates one shared material instance so all tower layers can use the same hit-flash/overlay controls.
    /// </summary>
    private void InitMaterial()
    {
        // One copy per tower, built from the first layer with a SpriteRenderer and given to every
        // layer. This lets a single overlay value flash the whole stack without changing the
        // source asset.
        if (copyMaterial != null) return;
        if (layers.Count == 0) return;

        SpriteRenderer copyRenderer = null;

        // Get the first renderer
        foreach (TowerLayer layer in layers)
        {
            SpriteRenderer renderer = layer.GetComponent<SpriteRenderer>();
            if (renderer != null)
            {
                copyRenderer = renderer;
                break;
            }
        }

        if (copyRenderer == null) return;

        // Copy and assign the shared material
        copyMaterial = Instantiate(copyRenderer.sharedMaterial);
        copyMaterial.SetColor("_OverlayColor", Color.white);

        foreach (TowerLayer layer in layers)
        {
            SpriteRenderer renderer = layer.GetComponent<SpriteRenderer>();
            if (renderer != null)
            {
                renderer.material = copyMaterial;
            }
        }
    }

    IEnumerator TransformTowerRoutine()
    {
        CinematicBars.Instance?.AnimateOn();
        CameraController.FocusAndZoomOnTransform(transform, 1.25f, 1.3f, transformDuration, true);

        AudioManager.Instance?.PlayGameSound(growSound, false);

        SetEffectActive(spriteMask, true);
        SetEffectActive(smokeEffect, true);

        // Cache initial visibility and set temporary visibility for layers that will be visible at the end
        Dictionary<TowerLayer, bool> initialVisibility = new Dictionary<TowerLayer, bool>();
        foreach (TowerLayer layer in layers)
        {
            // Captured before SetVisible changes activeLayer. ApplyAnimatedLayout needs the old
            // state to know which layers start in the stack.
            initialVisibility[layer] = layer.activeLayer;

            // Hide the layer that will not be visible
            if (!GetTargetVisibility(layer)) layer.SetVisible(false);
            // Show the layer for the animation
            else if (!layer.activeLayer) layer.SetVisible(true);
        }

        // Execute the animation
        float elapsed = 0f;
        while (elapsed < transformDuration)
        {
            elapsed += Time.deltaTime;
            // Clamping makes the last frame land exactly on t = 1.
            float t = Mathf.Clamp01(elapsed / transformDuration);

            // rise move with cubic ease-out
            float easeOutBack = 1f - Mathf.Pow(1f - t, 3f);

            // Calc and apply the height travel from initial to final position
            ApplyAnimatedLayout(initialVisibility, easeOutBack);

            float shakeDamp = 1f - t;
            float rotationShake = Mathf.Sin(elapsed * transformShakeFrequency) * transformShakeAngle * shakeDamp;

            // Calc and apply the scale and shake rotation
            float scaleMultiplier = 1f + (Mathf.Sin(t * Mathf.PI) * transformScalePunch);

            transform.localRotation = restingLocalRotation * Quaternion.Euler(0, 0, rotationShake);
            transform.localScale = restingLocalScale * scaleMultiplier;

            yield return null;
        }

        // Apply the final layout and hide unavailable layers
        ApplyLayoutImmediate();
        transform.localRotation = restingLocalRotation;
        transform.localScale = restingLocalScale;
        SetEffectActive(smokeEffect, false);
        SetEffectActive(spriteMask, false);

        transformCoroutine = null;
        CinematicBars.Instance?.AnimateOff();
    }

    IEnumerator DestructTowerRoutine()
    {
        CinematicBars.Instance?.AnimateOn();
        CameraController.FocusAndZoomOnTransform(transform, 1.25f, 1.3f, transformDuration, true);

        SetEffectActive(spriteMask, true);
        SetEffectActive(smokeEffect, true);

        // Only layers showing at the start drop, each measured from where it stood then.
        Dictionary<TowerLayer, Vector3> initialPositions = new Dictionary<TowerLayer, Vector3>();
        foreach (TowerLayer layer in layers)
        {
            if (layer != null && layer.activeLayer)
            {
                initialPositions[layer] = layer.transform.localPosition;
            }
        }

        float elapsed = 0f;
        while (elapsed < transformDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / transformDuration);
            float easeInCubic = t * t * t;

            // Lower each layer toward its final state for the destruction animation.
            foreach (var kvp in initialPositions)
            {
                TowerLayer layer = kvp.Key;
                Vector3 initialPos = kvp.Value;

                // Sinks the layer past its own top, but at least transformRiseOffset. For stack
                // height 2, height 0.5 and offset y 0.2, initialPos.y is 2.2 and the drop is
                // max(1.25, 2.5) = 2.5. Ease-in covers 12.5% of that at t = 0.5.
                float targetDrop = Mathf.Max(transformRiseOffset, initialPos.y - layer.spriteOffset.y + layer.height);
                SetLayerTransform(layer, initialPos + (Vector3.down * targetDrop * easeInCubic));
            }

            float shakeDamp = 1f - t;
            float rotationShake = Mathf.Sin(elapsed * transformShakeFrequency) * transformShakeAngle * shakeDamp;

            // Squash the tower down and back over time
            float squashScale = 1f - (Mathf.Sin(t * Mathf.PI) * transformScalePunch);

            transform.localRotation = restingLocalRotation * Quaternion.Euler(0, 0, rotationShake);
            transform.localScale = restingLocalScale * squashScale;

            yield return null;
        }

        // Hide all layers after the destruction animation finishes
        foreach (TowerLayer layer in initialPositions.Keys)
        {
            // desiredVisibility is left as it was, so a later layout shows these layers again as
            // new ones.
            layer.SetVisible(false);
        }

        transform.localRotation = restingLocalRotation;
        transform.localScale = restingLocalScale;
        SetEffectActive(smokeEffect, false);
        SetEffectActive(spriteMask, false);

        transformCoroutine = null;
        CinematicBars.Instance?.AnimateOff();
    }

    /// <summary>
    /// Interpolates each layer between its initial visual stack and its final layout.
    /// </summary>
    private void ApplyAnimatedLayout(Dictionary<TowerLayer, bool> initialVisibility, float progress)
    {
        Dictionary<TowerLayer, float> initialStackedPositions = new Dictionary<TowerLayer, float>();
        Dictionary<TowerLayer, float> finalStackedPositions = new Dictionary<TowerLayer, float>();
        Dictionary<TowerLayer, float> animatedHeights = new Dictionary<TowerLayer, float>();

        float initialStackHeight = 0f;
        float finalStackHeight = 0f;

        // Stack the layers to get the final height
        foreach (TowerLayer layer in layers)
        {
            bool targetVisible = GetTargetVisibility(layer);
            bool initialVisible = initialVisibility.TryGetValue(layer, out bool wasVisible) && wasVisible;

            if (!targetVisible) continue;

            if (initialVisible)
            {
                initialStackedPositions[layer] = initialStackHeight;
                // Keep the position for the next layer
                initialStackHeight += layer.height;
            }

            finalStackedPositions[layer] = finalStackHeight;

            // Keep the position for the next layer
            finalStackHeight += layer.height;
        }

        // Calc the height for every layer
        float previousAnimatedHeight = 0f;
        bool hasPreviousAnimatedHeight = false;

        // Reverse direction to keep the correct order
        for (int i = layers.Count - 1; i >= 0; i--)
        {
            TowerLayer layer = layers[i];
            bool targetVisible = GetTargetVisibility(layer);
            bool initialVisible = initialVisibility.TryGetValue(layer, out bool wasVisible) && wasVisible;

            if (!targetVisible) continue;

            float animatedHeight;

            if (initialVisible)
            {
                // Animate between the initial and final position
                animatedHeight = Mathf.Lerp(initialStackedPositions[layer], finalStackedPositions[layer], progress);
            }
            else if (hasPreviousAnimatedHeight)
            {
                // Place from top to bottom
                animatedHeight = previousAnimatedHeight - layer.height;
            }
            else
            {
                // The topmost new layer has nothing above it, so it rises from at least 0.1 below
                // its own height.
                float newLayerTravel = Mathf.Max(transformRiseOffset, layer.height + 0.1f);
                animatedHeight = finalStackedPositions[layer] - ((1f - progress) * newLayerTravel);
            }

            animatedHeights[layer] = animatedHeight;
            previousAnimatedHeight = animatedHeight;
            hasPreviousAnimatedHeight = true;
        }

        // Apply the calculated heights
        foreach (TowerLayer layer in layers)
        {
            if (!GetTargetVisibility(layer))
            {
                layer.SetVisible(false);
                continue;
            }

            // The reverse pass filled an entry for every layer that is target-visible.
            Vector3 localPosition = new Vector3(layer.spriteOffset.x, animatedHeights[layer] + layer.spriteOffset.y, 0f);

            // Set the final transform for the layer
            SetLayerTransform(layer, localPosition);
        }
    }

    /// <summary>
    /// Makes the currently visible layers match their desired visibility and final stacking without animating.
    /// </summary>
    private void ApplyLayoutImmediate()
    {
        // Also resets the tower's rotation and scale, so calling this cuts short any flash pose.
        EnsureDesiredVisibility();

        float height = 0f;
        foreach (TowerLayer layer in layers)
        {
            bool visible = GetTargetVisibility(layer);
            layer.SetVisible(visible);

            if (!visible)
            {
                appliedLocalPositions.Remove(layer);
                continue;
            }

            // Shadow height is the stack height below the layer, excluding spriteOffset.
            layer.Apply(height);
            appliedLocalPositions[layer] = layer.transform.localPosition;

            // Store the position for the next layer
            height += layer.height;
        }

        transform.localRotation = restingLocalRotation;
        transform.localScale = restingLocalScale;
        hasAppliedLayout = true;
    }

    /// <summary>
    /// Seeds any layer that has not explicitly defined a visibility target with its current active state.
    /// </summary>
    private void EnsureDesiredVisibility()
    {
        foreach (TowerLayer layer in layers)
        {
            if (!desiredVisibility.ContainsKey(layer))
            {
                desiredVisibility[layer] = layer.activeLayer;
            }
        }
    }

    /// <summary>
    /// Reads the desired visibility for a layer, treating a layer without an entry as hidden.
    /// </summary>
    private bool GetTargetVisibility(TowerLayer layer)
    {
        return desiredVisibility.TryGetValue(layer, out bool visible) && visible;
    }

    /// <summary>
    /// Draws a simple debug overlay for switching individual layers on and off at runtime.
    /// </summary>
    void OnGUI()
    {
        if (!debug) return;

        EnsureDesiredVisibility();
        // Title 32, the recalculate button 30, plus 25 for each layer button.
        float height = 32f + 30f + (layers.Count * 25f);
        GUILayout.BeginArea(new Rect(10, 10, 190, height), "Tower Layers", GUI.skin.window);

        for (int i = 0; i < layers.Count; i++)
        {
            TowerLayer layer = layers[i];
            if (layer == null) continue;

            bool targetVisible = GetTargetVisibility(layer);
            string label = string.IsNullOrEmpty(layer.id) ? $"Layer {i}" : layer.id;

            if (GUILayout.Button($"{label}: {(targetVisible ? "ON" : "OFF")}"))
            {
                desiredVisibility[layer] = !targetVisible;
                RecalculateLayout();
            }
        }

        if (GUILayout.Button("Recalculate Layout"))
        {
            RecalculateLayout();
        }

        GUILayout.EndArea();
    }

    /// <summary>
    /// Applies the local position, sorting order and shadow height for one layer.
    /// </summary>
    private void SetLayerTransform(TowerLayer layer, Vector3 localPosition)
    {
        layer.transform.localPosition = localPosition;

        SpriteRenderer spriteRenderer = layer.GetComponent<SpriteRenderer>();
        if (spriteRenderer != null)
        {
            spriteRenderer.sortingOrder = layer.sortingOrder;
        }

        ShearedSpriteShadow shadow = layer.GetComponent<ShearedSpriteShadow>();
        if (shadow != null)
        {
            // Subtracting the offset gives the same shadow height that Apply uses.
            shadow.SetHeightAboveGround(localPosition.y - layer.spriteOffset.y);
        }
    }

    private void SetEffectActive(GameObject effect, bool active)
    {
        if (effect == null) return;

        effect.SetActive(active);

        // Includes inactive children. Clearing on stop removes smoke particles that were already
        // emitted.
        ParticleSystem[] particles = effect.GetComponentsInChildren<ParticleSystem>(true);
        foreach (ParticleSystem particle in particles)
        {
            if (active) particle.Play(true);
            else particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>
    /// Exposes whether the tower has already received an initial layout application.
    /// </summary>
    public bool HasAppliedLayout()
    {
        return hasAppliedLayout;
    }
}
