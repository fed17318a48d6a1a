/*
 * Whenever it is enabled, validated or reaches LateUpdate, the component resolves its line
 * renderer, head sprite and anchor, then places five world-space points along the anchor's local X
 * axis. The sprite's flipX and the extendBehindHead setting decide which way along that axis the
 * points go. Each of the three inner points is raised or lowered by Perlin noise sampled at
 * coordinates fixed by the seed and its index, then scaled by a sine taper. As a result, the same
 * settings always give the same curve, and both ends stay on the axis. The points are rebuilt
 * every frame so the neck follows the anchor as it moves or rotates.
 */
using UnityEngine;

/// <summary>
/// Procedurally renders the Dragon head's neck as a five-position line.
/// The generated curve remains stable between frames and is controlled by serialized authoring settings.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(LineRenderer))]
public sealed class DragonNeck : MonoBehaviour
{
    private const int NeckPositionCount = 5;

    [Header("References")]
    [Tooltip("The transform at which the neck meets the dragon's head. Defaults to the head renderer's transform.")]
    [SerializeField] private Transform headAnchor;
    [Tooltip("The head sprite whose flip state controls the neck direction.")]
    [SerializeField] private SpriteRenderer headRenderer;

    [Header("Shape")]
    [Tooltip("Length of the neck in world units.")]
    [SerializeField, Min(0.01f)] private float neckLength = 15f;
    [Tooltip("Maximum vertical displacement of the three middle neck positions.")]
    [SerializeField, Min(0f)] private float verticalVariance = 1f;
    [Tooltip("Changes the generated curve while keeping it stable between frames.")]
    [SerializeField] private int shapeSeed = 1;
    [Tooltip("When enabled, the neck extends behind the direction in which the head sprite faces.")]
    [SerializeField] private bool extendBehindHead = true;

    private readonly Vector3[] positions = new Vector3[NeckPositionCount];
    private LineRenderer neckRenderer;

    private void Awake()
    {
        ResolveReferences();
        ConfigureRenderer();
        UpdateNeck();
    }

    private void OnEnable()
    {
        ResolveReferences();
        ConfigureRenderer();
        UpdateNeck();
    }

    private void LateUpdate()
    {
        UpdateNeck();
    }

    private void OnValidate()
    {
        neckLength = Mathf.Max(0.01f, neckLength);
        verticalVariance = Mathf.Max(0f, verticalVariance);

        ResolveReferences();
        ConfigureRenderer();
        UpdateNeck();
    }

    private void ResolveReferences()
    {
        if (neckRenderer == null)
        {
            neckRenderer = GetComponent<LineRenderer>();
        }

        if (headRenderer == null)
        {
            // The head sprite is looked up first on the parent Unit's spriteRenderer, then on any
            // SpriteRenderer found by GetComponentInParent.
            Unit ownerUnit = GetComponentInParent<Unit>();
            if (ownerUnit != null)
            {
                headRenderer = ownerUnit.spriteRenderer;
            }

            if (headRenderer == null)
            {
                headRenderer = GetComponentInParent<SpriteRenderer>();
            }
        }

        if (headAnchor == null)
        {
            // If no anchor is assigned, it falls back to the head sprite's transform, and
            // otherwise to this object.
            headAnchor = headRenderer != null ? headRenderer.transform : transform;
        }
    }

    private void ConfigureRenderer()
    {
        if (neckRenderer == null)
        {
            return;
        }

        // World space is required because the points are computed from the anchor's world
        // position.
        neckRenderer.useWorldSpace = true;
        neckRenderer.positionCount = NeckPositionCount;
    }

    private void UpdateNeck()
    {
        if (neckRenderer == null || headAnchor == null)
        {
            return;
        }

        float horizontalDirection = headRenderer != null && headRenderer.flipX ? -1f : 1f;
        // For example, an unflipped head gives 1, and with extendBehindHead set this becomes -1,
        // so the neck runs along the anchor's negative right axis.
        float neckDirection = extendBehindHead ? -horizontalDirection : horizontalDirection;

        Vector3 start = headAnchor.position;
        Vector3 xAxis = headAnchor.right.normalized * neckDirection;
        Vector3 yAxis = headAnchor.up.normalized;

        for (int index = 0; index < NeckPositionCount; index++)
        {
            // Progress runs 0, 0.25, 0.5, 0.75, 1, so a length of 15 puts the points at x = 0,
            // 3.75, 7.5, 11.25 and 15.
            float progress = index / (float)(NeckPositionCount - 1);
            float xPosition = neckLength * progress;
            float yPosition = GetVerticalOffset(index, progress);

            positions[index] = start + (xAxis * xPosition) + (yAxis * yPosition);
        }

        neckRenderer.SetPositions(positions);
    }

    private float GetVerticalOffset(int index, float progress)
    {
        if (index == 0 || index == NeckPositionCount - 1 || verticalVariance <= 0f)
        {
            return 0f;
        }

        // The taper is 1 at the middle point and about 0.707 at the quarter points, so the offset
        // is largest mid-neck.
        float taper = Mathf.Sin(progress * Mathf.PI);
        // Perlin noise returns roughly 0 to 1, which is mapped to roughly -1 to 1. Because the
        // coordinates depend only on the seed and the index, the value does not change from frame
        // to frame.
        float noise = Mathf.PerlinNoise(
            (shapeSeed * 0.173f) + (index * 0.619f),
            shapeSeed * 0.071f) * 2f - 1f;

        return noise * verticalVariance * taper;
    }
}
