/*
 * Keeps a unit's facing direction and attack cone, answers whether a world point lies inside that
 * cone, and draws the cone as a child LineRenderer outline. Awake finds or creates the outline and
 * builds it once. LateUpdate then reapplies width, colour and rotation every frame, but rebuilds
 * the arc points only when the range or angle has changed since the last build. The points are
 * built in local space around +X, so SetDirection only has to rotate the outline's transform.
 * Contains, the outline rotation and the editor gizmo all treat a near-zero direction as +X.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Unit))]
public sealed class DirectionalAttackCone : MonoBehaviour
{
    [Header("Attack Direction")]
    [SerializeField] private Vector2 direction = Vector2.right;
    /// <summary>
    /// Full width of the cone in degrees, split evenly to each side of the direction, so 90 means
    /// 45 degrees either way.
    /// </summary>
    [SerializeField, Range(1f, 360f)] private float coneAngle = 90f;

    [SerializeField] private LineRenderer coneOutline;
    [Header("Cone Outline")]
    [SerializeField] private bool showOutline = true;
    /// <summary>
    /// Zero means the outline length comes from the unit, as the larger of maxAttackDistance and
    /// attackRange.
    /// </summary>
    [SerializeField] [Min(0f)] private float outlineRangeOverride;
    /// <summary>
    /// The arc is drawn with this many segments, which is one more point than segments.
    /// </summary>
    [SerializeField, Min(2)] private int outlineArcSegments = 20;
    [SerializeField, Min(0.001f)] private float outlineWidth = 0.04f;
    [SerializeField] private Color outlineColor = new Color(1f, 0.55f, 0.1f, 0.8f);
    [SerializeField] private int outlineSortingOrder = 1;

    private Unit unit;
    private Material runtimeOutlineMaterial;
    /// <summary>
    /// Both caches start at -1 so that no real range or angle matches them before the first build.
    /// </summary>
    private float lastOutlineRange = -1f;
    private float lastOutlineAngle = -1f;

    public Vector2 Direction => direction;

    public float ConeAngle => coneAngle;

    private void Awake()
    {
        unit = GetComponent<Unit>();
        EnsureOutlineRenderer();
        RefreshOutline(force: true);
    }

    private void LateUpdate()
    {
        RefreshOutline();
    }

    public void SetDirection(Vector2 newDirection)
    {
        // Near-zero vectors are ignored and the previous direction is kept, because normalizing
        // them would not give a usable facing.
        if (newDirection.sqrMagnitude > 0.0001f)
        {
            direction = newDirection.normalized;
            UpdateOutlineRotation();
        }
    }

    public bool Contains(Vector3 worldPosition)
    {
        // Only x and y are compared, so height differences in z never affect the result.
        Vector2 toTarget = (Vector2)worldPosition - (Vector2)transform.position;
        // A target on the unit's own position has no angle to measure, so it counts as inside, as
        // does anything when the cone is a full 360. For example, with a 90 degree cone facing
        // right, an offset of (1,1) is 45 degrees away and is inside, while (0,1) is 90 degrees
        // away and is outside.
        if (toTarget.sqrMagnitude <= 0.0001f || coneAngle >= 360f)
        {
            return true;
        }

        Vector2 facing = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.right;
        return Vector2.Angle(facing, toTarget) <= coneAngle * 0.5f;
    }

    private void OnValidate()
    {
        coneAngle = Mathf.Clamp(coneAngle, 1f, 360f);

        if (direction.sqrMagnitude <= 0.0001f)
        {
            direction = Vector2.right;
        }
        else
        {
            direction.Normalize();
        }

        outlineArcSegments = Mathf.Max(2, outlineArcSegments);
        outlineWidth = Mathf.Max(0.001f, outlineWidth);
        // The rebuild is forced because segment count or width edits do not change the cached
        // range or angle that would otherwise trigger it.
        RefreshOutline(force: true);
    }

    private void EnsureOutlineRenderer()
    {
        if (coneOutline == null)
        {
            // A child created earlier under this exact name is reused, so a second call does not
            // add another outline object.
            Transform existing = transform.Find("Attack Cone Outline");
            if (existing != null)
            {
                coneOutline = existing.GetComponent<LineRenderer>();
            }
        }

        if (coneOutline == null)
        {
            var outlineObject = new GameObject("Attack Cone Outline");
            outlineObject.transform.SetParent(transform, false);
            coneOutline = outlineObject.AddComponent<LineRenderer>();
        }

        // Local space makes the points follow this object and the child's rotation, which is how
        // the cone is turned to face the direction.
        coneOutline.useWorldSpace = false;
        coneOutline.loop = false;
        coneOutline.numCapVertices = 2;
        coneOutline.numCornerVertices = 2;
        coneOutline.sortingOrder = outlineSortingOrder;

        // A material is created only when none is assigned, and runtimeOutlineMaterial remembers
        // it so OnDestroy destroys only a material this component made.
        if (coneOutline.sharedMaterial == null)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                runtimeOutlineMaterial = new Material(shader);
                coneOutline.sharedMaterial = runtimeOutlineMaterial;
            }
        }
    }

    private void RefreshOutline(bool force = false)
    {
        if (coneOutline == null)
        {
            return;
        }

        // A hidden outline has its renderer disabled, and the point rebuild is skipped.
        coneOutline.enabled = showOutline;
        if (!showOutline)
        {
            return;
        }

        float range = outlineRangeOverride > 0f
            ? outlineRangeOverride
            : unit != null
                ? Mathf.Max(unit.maxAttackDistance, unit.attackRange)
                : 1f;

        coneOutline.startWidth = outlineWidth;
        coneOutline.endWidth = outlineWidth;
        coneOutline.startColor = outlineColor;
        coneOutline.endColor = outlineColor;

        // Rotation is reapplied on every refresh, even when the cached points are kept.
        UpdateOutlineRotation();

        // Approximately is used so that tiny float differences in range or angle do not cause a
        // rebuild every frame.
        if (!force && Mathf.Approximately(range, lastOutlineRange) && Mathf.Approximately(coneAngle, lastOutlineAngle))
        {
            return;
        }

        lastOutlineRange = range;
        lastOutlineAngle = coneAngle;

        int arcSegments = Mathf.Max(2, outlineArcSegments);
        // The outline runs from the apex, along the arc and back to the apex, so it needs
        // arcSegments + 3 positions. With 20 segments that is 23: index 0 is the apex, 1 to 21 are
        // the arc, and 22 is the apex again.
        coneOutline.positionCount = arcSegments + 3;
        coneOutline.SetPosition(0, Vector3.zero);

        for (int i = 0; i <= arcSegments; i++)
        {
            float progress = i / (float)arcSegments;
            // The angle sweeps from minus half to plus half the cone around local +X. With 90
            // degrees and 20 segments, i = 0 gives -45, i = 10 gives 0 and i = 20 gives 45.
            float angle = Mathf.Lerp(-coneAngle * 0.5f, coneAngle * 0.5f, progress) * Mathf.Deg2Rad;
            Vector3 point = new Vector3(Mathf.Cos(angle) * range, Mathf.Sin(angle) * range, 0f);
            coneOutline.SetPosition(i + 1, point);
        }

        coneOutline.SetPosition(arcSegments + 2, Vector3.zero);
    }

    private void UpdateOutlineRotation()
    {
        if (coneOutline == null)
        {
            return;
        }

        Vector2 facing = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.right;
        // Atan2 gives the facing as a Z rotation, so a direction of (0,1) becomes 90 degrees and
        // turns the +X outline to point up.
        float angle = Mathf.Atan2(facing.y, facing.x) * Mathf.Rad2Deg;

        coneOutline.transform.localPosition = Vector3.zero;
        coneOutline.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
    }

    private void OnDestroy()
    {
        if (runtimeOutlineMaterial != null)
        {
            // Only the material this component created at runtime is destroyed here.
            Destroy(runtimeOutlineMaterial);
        }
    }

    private void OnDrawGizmosSelected()
    {
        Vector2 facing = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.right;
        // The gizmo draws rays of a fixed length of 2: the two cone edges and the centre line.
        float range = 2f;
        Vector3 origin = transform.position;
        Vector3 left = Quaternion.Euler(0f, 0f, -coneAngle * 0.5f) * facing;
        Vector3 right = Quaternion.Euler(0f, 0f, coneAngle * 0.5f) * facing;

        Gizmos.color = new Color(1f, 0.55f, 0.1f, 0.8f);
        Gizmos.DrawLine(origin, origin + left * range);
        Gizmos.DrawLine(origin, origin + right * range);
        Gizmos.DrawLine(origin, origin + (Vector3)facing * range);
    }
}
