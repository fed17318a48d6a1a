/*
 * Spawns copies of a prefab in a ring around this object, grows the ring inward while fading it
 * in, then "curses" each copy by driving a shader float per renderer, and later drops the copies
 * one after another. PlayAnimation builds the items and a shared material copy, shuffles them into
 * animationOrder with per-item curse delays, and starts AnimateRing. Each frame, Update advances
 * the orbit and bob, and UpdateItemTransforms rewrites every item's position, scale and alpha from
 * the shared fields that the coroutines change. Other code polls HasFinishedCursing before calling
 * PlayFallAnimation, then polls HasFinishedFalling to learn when the drop is done.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class OutroRing : MonoBehaviour
{
    [Header("Ring")]
    [SerializeField] private GameObject prefab;
    [SerializeField, Min(1)] private int instanceCount = 12;
    [SerializeField, Min(0f)] private float startRadius = 10f;
    [SerializeField, Min(0f)] private float finalRadius = 4f;
    [SerializeField, Min(0f)] private float startInstanceSize = 1f;
    [SerializeField, Min(0f)] private float finalInstanceSize = 0.5f;
    [SerializeField] private float startingAngleDegrees = 90f;

    [Header("Animation")]
    [SerializeField] private float orbitSpeedDegrees = 20f;
    [SerializeField, Min(0f)] private float bobAmplitude = 0.1f;
    [SerializeField, Min(0f)] private float bobCyclesPerSecond = 0.5f;
    [SerializeField, Min(0f)] private float startDelay = 1f;
    [SerializeField, Min(0f)] private float shrinkDuration = 2f;
    [SerializeField, Min(0f)] private float cursedDuration = 0.3f;
    [SerializeField, Min(0f)] private float cursedStartInterval = 0.3f;
    /// <summary>
    /// Both ranges are read through RandomInRange, which orders the bounds and clamps them at zero.
    /// </summary>
    [SerializeField] private Vector2 multiCrownStartOffsetRange = new(0f, 0.12f);
    [SerializeField] private Vector2 multiCrownPauseRange = new(0.1f, 0.3f);

    [Header("Fall Animation")]
    [SerializeField, Min(0f)] private float fallStartInterval = 0.12f;
    [SerializeField, Min(0f)] private float jumpHeight = 0.5f;
    [SerializeField, Min(0f)] private float jumpDuration = 0.15f;
    [SerializeField, Min(0f)] private float fallDuration = 0.8f;
    [SerializeField, Min(0f)] private float fallAcceleration = 12f;

    [Header("Material")]
    [SerializeField] private Material sourceMaterial;
    [SerializeField] private bool multiCrown;
    [SerializeField] private AudioResource cursedSound;

    /// <summary>
    /// The same id is written to the shared material and to each renderer's property block.
    /// </summary>
    private static readonly int CursedProperty = Shader.PropertyToID("_Cursed");

    private readonly List<RingItem> ringItems = new();
    /// <summary>
    /// Holds the same items as ringItems in shuffled order and fixes both the curse order and the
    /// fall order. ringItems keeps spawn order, which sets each item's angle slot.
    /// </summary>
    private readonly List<RingItem> animationOrder = new();
    private Material materialInstance;

    private float orbitAngleRadians;
    private float bobTime;
    private float currentRadius;
    private float currentInstanceSize;
    private float currentAlpha;
    /// <summary>
    /// Largest curse start delay, so the curse phase lasts this plus cursedDuration.
    /// </summary>
    private float finalCursedStartDelay;
    private bool hasStarted;
    /// <summary>
    /// Becomes true only after startDelay and false once the fall ends, so Update leaves the
    /// transforms untouched outside that span.
    /// </summary>
    private bool isPlaying;
    private bool hasStartedFalling;

    public bool HasFinishedCursing { get; private set; }
    public bool HasFinishedFalling { get; private set; }

    private void Update()
    {
        if (!isPlaying || ringItems.Count == 0)
        {
            return;
        }

        // Scaled time is used, so a Time.timeScale of 0 freezes the orbit and the bob.
        orbitAngleRadians += orbitSpeedDegrees * Mathf.Deg2Rad * Time.deltaTime;
        bobTime += Time.deltaTime;
        UpdateItemTransforms();
    }

    public void PlayAnimation()
    {
        // hasStarted is set once and not cleared here, so the animation runs only once per
        // component.
        if (hasStarted)
        {
            return;
        }

        ClearRing();

        // Both flags are raised at once so that code polling them does not wait forever.
        if (prefab == null || instanceCount <= 0)
        {
            HasFinishedCursing = true;
            HasFinishedFalling = true;
            return;
        }

        // Falls back to the prefab's own sprite material when none is assigned.
        Material shaderMaterial = sourceMaterial;
        if (shaderMaterial == null)
        {
            SpriteRenderer prefabRenderer = prefab.GetComponentInChildren<SpriteRenderer>();
            if (prefabRenderer != null)
            {
                shaderMaterial = prefabRenderer.sharedMaterial;
            }
        }

        if (shaderMaterial != null)
        {
            // The copy keeps _Cursed changes off the shared asset, and ClearRing or OnDestroy
            // destroys it.
            materialInstance = new Material(shaderMaterial)
            {
                name = shaderMaterial.name + " (Outro Ring Instance)"
            };
            materialInstance.SetFloat(CursedProperty, 0f);
        }

        orbitAngleRadians = startingAngleDegrees * Mathf.Deg2Rad;
        bobTime = 0f;
        currentRadius = startRadius;
        currentInstanceSize = startInstanceSize;
        currentAlpha = 0f;
        hasStarted = true;
        HasFinishedCursing = false;
        HasFinishedFalling = false;

        for (int i = 0; i < instanceCount; i++)
        {
            GameObject instance = Instantiate(prefab, transform);
            instance.name = $"{prefab.name} ({i + 1})";

            RingItem item = new()
            {
                transform = instance.transform,
                uprightRotation = instance.transform.localRotation,
                prefabScale = instance.transform.localScale
            };
            SpriteRenderer[] renderers = instance.GetComponentsInChildren<SpriteRenderer>();

            foreach (SpriteRenderer itemRenderer in renderers)
            {
                if (materialInstance != null)
                {
                    itemRenderer.sharedMaterial = materialInstance;
                }

                // Each item starts invisible, and UpdateItemTransforms later rewrites its alpha
                // from currentAlpha.
                Color color = itemRenderer.color;
                color.a = 0f;
                itemRenderer.color = color;

                // A per-renderer block lets each item be cursed at its own time while all items
                // share one material. The block is kept so SetCursedValue can reuse it.
                MaterialPropertyBlock propertyBlock = new();
                itemRenderer.GetPropertyBlock(propertyBlock);
                propertyBlock.SetFloat(CursedProperty, 0f);
                itemRenderer.SetPropertyBlock(propertyBlock);
                item.sprites.Add(new RingSprite
                {
                    renderer = itemRenderer,
                    propertyBlock = propertyBlock
                });
            }

            ringItems.Add(item);
        }

        // Delays must be assigned before AnimateRing reads them. Placing the items now keeps them
        // from showing at the prefab position for a frame.
        AssignRandomCursedOrder();
        UpdateItemTransforms();
        StartCoroutine(AnimateRing());
    }

    private void AssignRandomCursedOrder()
    {
        animationOrder.Clear();
        animationOrder.AddRange(ringItems);

        // Fisher–Yates shuffle: the integer Random.Range excludes its upper bound, so i + 1 lets
        // an item stay where it is.
        for (int i = animationOrder.Count - 1; i > 0; i--)
        {
            int swapIndex = Random.Range(0, i + 1);
            (animationOrder[i], animationOrder[swapIndex]) = (animationOrder[swapIndex], animationOrder[i]);
        }

        if (!multiCrown)
        {
            for (int i = 0; i < animationOrder.Count; i++)
            {
                // Evenly spaced; 12 items at 0.3 give delays 0, 0.3, … 3.3.
                animationOrder[i].cursedStartDelay = i * cursedStartInterval;
            }
        }
        else
        {
            AssignMultiCrownStartDelays();
        }

        finalCursedStartDelay = 0f;
        foreach (RingItem item in animationOrder)
        {
            finalCursedStartDelay = Mathf.Max(finalCursedStartDelay, item.cursedStartDelay);
        }
    }

    /// <summary>
    /// Splits the shuffled items into groups of 1 to 3, never more than remain. Items in a group
    /// start at the group's start plus a small random offset, and the next group waits for the
    /// latest item, then cursedDuration, then a random pause. For example, offsets 0.05 and 0.1
    /// from 0, with cursedDuration 0.3 and a pause of 0.2, start the next group at 0.6.
    /// </summary>
    private void AssignMultiCrownStartDelays()
    {
        float groupStartDelay = 0f;
        int itemIndex = 0;

        while (itemIndex < animationOrder.Count)
        {
            int remainingItems = animationOrder.Count - itemIndex;
            // The integer upper bound is exclusive, hence the + 1.
            int groupSize = Random.Range(1, Mathf.Min(3, remainingItems) + 1);
            float latestStartDelay = groupStartDelay;

            for (int i = 0; i < groupSize; i++)
            {
                float offset = RandomInRange(multiCrownStartOffsetRange);
                RingItem item = animationOrder[itemIndex++];
                item.cursedStartDelay = groupStartDelay + offset;
                latestStartDelay = Mathf.Max(latestStartDelay, item.cursedStartDelay);
            }

            groupStartDelay = latestStartDelay + cursedDuration + RandomInRange(multiCrownPauseRange);
        }
    }

    private static float RandomInRange(Vector2 range)
    {
        // (0.3, -0.1) becomes 0 to 0.3, and (-0.5, -0.2) always gives 0.
        float min = Mathf.Max(0f, Mathf.Min(range.x, range.y));
        float max = Mathf.Max(min, Mathf.Max(range.x, range.y));
        return Random.Range(min, max);
    }

    private void UpdateItemTransforms()
    {
        // Even spacing: 12 items are 30° apart. Both callers reach this only with at least one
        // item, so there is no division by zero.
        float angleStep = Mathf.PI * 2f / ringItems.Count;
        float bobAngularVelocity = bobCyclesPerSecond * Mathf.PI * 2f;

        for (int i = 0; i < ringItems.Count; i++)
        {
            RingItem item = ringItems[i];
            float angle = orbitAngleRadians + angleStep * i;
            // The per-item phase offset makes the bob ripple around the ring rather than move all
            // items in step.
            float bobOffset = Mathf.Sin(bobTime * bobAngularVelocity + angleStep * i) * bobAmplitude;
            Vector3 localPosition = new(
                Mathf.Cos(angle) * currentRadius,
                Mathf.Sin(angle) * currentRadius + bobOffset + item.verticalAnimationOffset,
                0f);

            item.transform.localPosition = localPosition;
            // Resetting to the spawn rotation keeps items upright instead of turning with the
            // orbit.
            item.transform.localRotation = item.uprightRotation;
            item.transform.localScale = item.prefabScale * currentInstanceSize;

            foreach (RingSprite sprite in item.sprites)
            {
                Color color = sprite.renderer.color;
                // Combines the ring-wide fade-in with each item's fade while it falls.
                color.a = currentAlpha * item.alphaMultiplier;
                sprite.renderer.color = color;
            }
        }
    }

    private IEnumerator AnimateRing()
    {
        if (startDelay > 0f)
        {
            yield return new WaitForSeconds(startDelay);
        }

        isPlaying = true;

        float elapsed = 0f;
        // Progress is taken before elapsed advances, so the last frame can stay below 1, and the
        // values are snapped afterward. A shrinkDuration of 0 skips the loop and avoids dividing
        // by zero.
        while (elapsed < shrinkDuration)
        {
            float progress = elapsed / shrinkDuration;
            currentRadius = Mathf.Lerp(startRadius, finalRadius, progress);
            currentInstanceSize = Mathf.Lerp(startInstanceSize, finalInstanceSize, progress);
            currentAlpha = Mathf.Lerp(0f, 1f, progress);
            elapsed += Time.deltaTime;
            yield return null;
        }

        currentRadius = finalRadius;
        currentInstanceSize = finalInstanceSize;
        currentAlpha = 1f;

        elapsed = 0f;
        // Each item ramps from 0 to 1 over cursedDuration, starting at its own delay: a delay of
        // 0.6, a duration of 0.3 and elapsed 0.75 give 0.5.
        while (elapsed < cursedDuration + finalCursedStartDelay)
        {
            for (int i = 0; i < ringItems.Count; i++)
            {
                RingItem item = ringItems[i];

                if (!item.hasPlayedCursedSound && elapsed >= item.cursedStartDelay)
                {
                    item.hasPlayedCursedSound = true;
                    // The sound plays once per item as its ramp begins and is skipped when
                    // AudioManager.Instance is null.
                    AudioManager.Instance?.PlayUISound(cursedSound, true);
                }

                // A zero duration turns the ramp into an instant switch and avoids dividing by
                // zero.
                float value = cursedDuration <= 0f
                    ? elapsed >= item.cursedStartDelay ? 1f : 0f
                    : Mathf.Clamp01((elapsed - item.cursedStartDelay) / cursedDuration);
                SetCursedValue(item, value);
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        // Covers items whose delay was not reached before the loop ended, as with a large frame
        // step, so every item ends fully cursed and has played its sound.
        foreach (RingItem item in ringItems)
        {
            if (!item.hasPlayedCursedSound)
            {
                AudioManager.Instance?.PlayUISound(cursedSound, true);
            }

            SetCursedValue(item, 1f);
        }

        HasFinishedCursing = true;
    }

    public void PlayFallAnimation()
    {
        // The fall can start only after cursing and only once.
        if (!HasFinishedCursing || hasStartedFalling)
        {
            return;
        }

        hasStartedFalling = true;
        StartCoroutine(AnimateFallSequence());
    }

    private IEnumerator AnimateFallSequence()
    {
        // Items fall in the same order they were cursed, staggered by fallStartInterval in scaled
        // time.
        foreach (RingItem item in animationOrder)
        {
            StartCoroutine(AnimateFallingItem(item));

            if (fallStartInterval > 0f)
            {
                yield return new WaitForSeconds(fallStartInterval);
            }
        }

        // Waits one item's jump plus fall after the last start, so the flag rises about when the
        // last item finishes.
        yield return new WaitForSeconds(jumpDuration + fallDuration);
        HasFinishedFalling = true;
        isPlaying = false;
    }

    private IEnumerator AnimateFallingItem(RingItem item)
    {
        float elapsed = 0f;

        while (elapsed < jumpDuration)
        {
            float progress = elapsed / jumpDuration;
            item.verticalAnimationOffset = Mathf.Lerp(0f, jumpHeight, progress);
            elapsed += Time.deltaTime;
            yield return null;
        }

        item.verticalAnimationOffset = jumpHeight;
        elapsed = 0f;
        float downwardSpeed = 0f;

        while (elapsed < fallDuration)
        {
            // Simple gravity: speed grows by fallAcceleration each second while alpha fades
            // linearly. With 12 over 0.8 s, the drop is about 3.8 units below the jump height.
            downwardSpeed += fallAcceleration * Time.deltaTime;
            item.verticalAnimationOffset -= downwardSpeed * Time.deltaTime;
            item.alphaMultiplier = 1f - Mathf.Clamp01(elapsed / fallDuration);

            elapsed += Time.deltaTime;
            yield return null;
        }

        item.alphaMultiplier = 0f;
        // The item is hidden rather than destroyed, and ClearRing or the parent's destruction
        // removes it.
        item.transform.gameObject.SetActive(false);
    }

    private static void SetCursedValue(RingItem item, float value)
    {
        // Reuses the item's stored blocks, so only this item's renderers change.
        foreach (RingSprite sprite in item.sprites)
        {
            sprite.propertyBlock.SetFloat(CursedProperty, value * 1.4f);
            sprite.renderer.SetPropertyBlock(sprite.propertyBlock);
        }
    }

    private void ClearRing()
    {
        foreach (RingItem item in ringItems)
        {
            // Unity reports destroyed objects as null, so items already gone are skipped.
            if (item.transform != null)
            {
                Destroy(item.transform.gameObject);
            }
        }

        ringItems.Clear();
        animationOrder.Clear();

        if (materialInstance != null)
        {
            Destroy(materialInstance);
            materialInstance = null;
        }
    }

    private void OnDestroy()
    {
        // Spawned items are children and go with this object, but the material copy must be
        // destroyed explicitly.
        if (materialInstance != null)
        {
            Destroy(materialInstance);
        }
    }

    /// <summary>
    /// Per-item state: rotation and scale are captured at spawn, and verticalAnimationOffset and
    /// alphaMultiplier are written by the fall coroutine and read by UpdateItemTransforms each
    /// frame.
    /// </summary>
    private sealed class RingItem
    {
        public Transform transform;
        public readonly List<RingSprite> sprites = new();
        public Quaternion uprightRotation;
        public Vector3 prefabScale;
        public float cursedStartDelay;
        public bool hasPlayedCursedSound;
        public float verticalAnimationOffset;
        public float alphaMultiplier = 1f;
    }

    private sealed class RingSprite
    {
        public SpriteRenderer renderer;
        public MaterialPropertyBlock propertyBlock;
    }
}
