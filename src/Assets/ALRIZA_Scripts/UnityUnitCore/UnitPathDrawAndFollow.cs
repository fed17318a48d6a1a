/*
 * Lets the player press on a unit, drag a line with the pointer and release, then steers that unit
 * along the recorded points. Update polls the primary click: a press over the unit's colliders or
 * sprite bounds starts recording, each later frame adds pointer points spaced at least
 * minimumPointDistance apart, and release ends recording and starts following when more than one
 * point exists. The static activeDrawer lets only one instance record at a time. While following,
 * GetDesiredDirection skips reached waypoints, returns a unit-length direction to the next one and
 * trims the drawn line to what remains. The CanControl, CanAttack and
 * OverridesCurrentBehaviourDirection overrides report when this component claims movement and
 * blocks attacks.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws a player-dragged path with the mouse. While following it, unit input
/// is replaced with waypoint movement.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Unit))]
[RequireComponent(typeof(UnitTargetController))]
[RequireComponent(typeof(LineRenderer))]
[DefaultExecutionOrder(-100)]
public sealed class UnitPathDrawAndFollow : UnitBehaviour
{
    [Header("Path Drawing")]
    [SerializeField, Min(0.01f)] private float minimumPointDistance = 0.15f;
    /// <summary>
    /// Once this many points exist, further pointer movement is ignored, but release still finishes
    /// the path normally.
    /// </summary>
    [SerializeField, Min(2)] private int maximumPathPoints = 256;
    [SerializeField, Min(0.001f)] private float lineWidth = 0.08f;
    [SerializeField] private Color lineColor = new Color(0.2f, 0.9f, 1f, 0.9f);

    [Header("Path Following")]
    [SerializeField, Min(0.01f)] private float waypointReachDistance = 0.1f;
    /// <summary>
    /// When true, this component claims control and direction even while idle, and
    /// GetDesiredDirection then yields zero.
    /// </summary>
    [SerializeField] private bool onlyMoveAlongDrawnPath = true;
    [SerializeField] private bool canAttackWhileFollowing = true;
    [SerializeField] private bool clearLineWhenComplete = true;

    private static readonly int YDirectionParameter = Animator.StringToHash("yDirection");
    /// <summary>
    /// Shared by all instances; FinishDrawing and CancelPath release it so another unit can start
    /// drawing.
    /// </summary>
    private static UnitPathDrawAndFollow activeDrawer;

    private readonly List<Vector3> path = new List<Vector3>();
    private Unit unit;
    private LineRenderer pathRenderer;
    private DirectionalAttackCone attackCone;
    private Animator animator;
    /// <summary>
    /// Cached so SetBool is never called for a parameter the controller lacks.
    /// </summary>
    private bool hasYDirectionParameter;
    private Collider2D[] selectionColliders;
    private Camera pointerCamera;
    private Material runtimeLineMaterial;
    /// <summary>
    /// Index into path of the next target; it starts at 1 because path[0] is the unit's own
    /// starting position.
    /// </summary>
    private int waypointIndex;
    private bool isDrawing;
    private bool isFollowing;

    public bool IsDrawing => isDrawing;
    public bool IsFollowing => isFollowing;

    private void Awake()
    {
        // Priority is raised to at least 100, so 40 becomes 100 while 150 stays 150.
        priority = Mathf.Max(priority, 100);
        unit = GetComponent<Unit>();
        pathRenderer = GetComponent<LineRenderer>();
        attackCone = GetComponent<DirectionalAttackCone>();
        animator = unit.animator;
        hasYDirectionParameter = HasBoolParameter(animator, YDirectionParameter);
        // Inactive children are included here; CanBeginDrawing filters out disabled or inactive
        // colliders at click time.
        selectionColliders = GetComponentsInChildren<Collider2D>(true);
        ConfigureLineRenderer();
    }

    private void Update()
    {
        if (!isDrawing)
        {
            // BeginDrawing already records the first pointer point, so the press frame returns
            // without sampling again.
            if (WasPrimaryClickPressedThisFrame() && CanBeginDrawing())
            {
                BeginDrawing();
            }

            return;
        }

        // Sampling comes before the release check so the last movement is kept, and FinishDrawing
        // forces one more point.
        AddPointerPointIfNeeded();
        if (WasPrimaryClickReleasedThisFrame())
        {
            FinishDrawing();
        }
    }

    public override bool CanControl(Unit owner)
    {
        // The base check must also pass before this component's own conditions apply.
        return base.CanControl(owner)
            && (onlyMoveAlongDrawnPath || isDrawing || isFollowing);
    }

    public override bool CanAttack(Unit owner)
    {
        // Attacks are blocked while drawing, and while following only if canAttackWhileFollowing
        // is set.
        return !isDrawing && (!isFollowing || canAttackWhileFollowing);
    }

    public override bool OverridesCurrentBehaviourDirection
    {
        get { return onlyMoveAlongDrawnPath || isDrawing || isFollowing; }
    }

    public override Vector3 GetDesiredDirection(Unit owner, Vector3 currentBehaviourDirection)
    {
        if (isDrawing || !isFollowing || path.Count == 0)
        {
            return Vector3.zero;
        }

        Vector3 currentPosition = owner.GetTransform().position;
        // Several waypoints can be skipped in one call, for example points 0.05 apart with a reach
        // distance of 0.1.
        while (waypointIndex < path.Count
            && Vector2.Distance(currentPosition, path[waypointIndex]) <= waypointReachDistance)
        {
            waypointIndex++;
        }

        if (waypointIndex >= path.Count)
        {
            // With every waypoint reached, the path is cleared and zero is returned on the same
            // frame.
            CompletePath();
            return Vector3.zero;
        }

        Vector3 toWaypoint = path[waypointIndex] - currentPosition;
        // Flattened so steering stays in the XY plane.
        toWaypoint.z = 0f;
        UpdateAttackDirection(toWaypoint);
        UpdateRemainingLine(currentPosition);
        // A vector shorter than 0.01 (squared length 0.0001) returns zero instead of a normalized
        // jitter.
        return toWaypoint.sqrMagnitude > 0.0001f ? toWaypoint.normalized : Vector3.zero;
    }

    /// <summary>Clears any in-progress or running path without killing the unit.</summary>
    public void CancelPath()
    {
        isDrawing = false;
        isFollowing = false;
        path.Clear();
        waypointIndex = 0;
        if (pathRenderer != null)
        {
            pathRenderer.positionCount = 0;
        }
        if (activeDrawer == this)
        {
            activeDrawer = null;
        }
    }

    private bool CanBeginDrawing()
    {
        // Refused while another unit is drawing, this unit is dead, or the pointer is over UI.
        if (activeDrawer != null || unit == null || !unit.IsAlive() || CursorPositionManager.IsPointerOverUI())
        {
            return false;
        }

        Vector3 pointerPosition = GetPointerWorldPosition();
        for (int i = 0; i < selectionColliders.Length; i++)
        {
            Collider2D candidate = selectionColliders[i];
            if (candidate != null && candidate.enabled && candidate.gameObject.activeInHierarchy
                && candidate.OverlapPoint(pointerPosition))
            {
                return true;
            }
        }

        // When no collider contains the pointer, the sprite's bounds are tested instead, comparing
        // X and Y only.
        SpriteRenderer spriteRenderer = unit.spriteRenderer;
        if (spriteRenderer == null || !spriteRenderer.enabled || spriteRenderer.sprite == null)
        {
            return false;
        }

        Bounds bounds = spriteRenderer.bounds;
        return pointerPosition.x >= bounds.min.x && pointerPosition.x <= bounds.max.x
            && pointerPosition.y >= bounds.min.y && pointerPosition.y <= bounds.max.y;
    }

    private void BeginDrawing()
    {
        activeDrawer = this;
        isDrawing = true;
        isFollowing = false;
        waypointIndex = 1;
        path.Clear();
        // The path starts at the unit so the line visibly leaves from it.
        path.Add(unit.GetTransform().position);
        AddPointerPointIfNeeded(true);
        RefreshWholeLine();
    }

    private void FinishDrawing()
    {
        AddPointerPointIfNeeded(true);
        isDrawing = false;
        if (activeDrawer == this)
        {
            activeDrawer = null;
        }

        // A press and release at the unit's own position leaves a single point, so nothing is
        // followed and the path is cleared.
        isFollowing = path.Count > 1;
        waypointIndex = 1;
        if (!isFollowing)
        {
            CompletePath();
        }
    }

    private void AddPointerPointIfNeeded(bool force = false)
    {
        if (path.Count >= maximumPathPoints)
        {
            return;
        }

        Vector3 pointerPosition = GetPointerWorldPosition();
        pointerPosition.z = unit.GetTransform().position.z;
        // Forcing bypasses the spacing rule but not the near-duplicate check below.
        if (!force && path.Count > 0 && Vector2.Distance(path[path.Count - 1], pointerPosition) < minimumPointDistance)
        {
            return;
        }

        // A point within 0.001 of the last one is skipped even when forced, which avoids
        // zero-length segments.
        if (path.Count > 0 && Vector2.Distance(path[path.Count - 1], pointerPosition) <= 0.001f)
        {
            return;
        }

        path.Add(pointerPosition);
        if (path.Count > 1)
        {
            // While drawing, facing follows the most recent segment.
            UpdateAttackDirection(path[path.Count - 1] - path[path.Count - 2]);
        }

        RefreshWholeLine();
    }

    private void UpdateAttackDirection(Vector3 direction)
    {
        attackCone?.SetDirection(direction);
        // A near-zero Y leaves the animator bool as it was, so horizontal movement keeps the last
        // vertical facing.
        if (hasYDirectionParameter && Mathf.Abs(direction.y) > 0.0001f)
        {
            animator.SetBool(YDirectionParameter, direction.y > 0f);
        }
    }

    private static bool HasBoolParameter(Animator candidate, int parameterHash)
    {
        if (candidate == null || candidate.runtimeAnimatorController == null)
        {
            return false;
        }

        AnimatorControllerParameter[] parameters = candidate.parameters;
        for (int i = 0; i < parameters.Length; i++)
        {
            // Both the hash and the Bool type must match; a same-named trigger or float does not
            // count.
            if (parameters[i].nameHash == parameterHash && parameters[i].type == AnimatorControllerParameterType.Bool)
            {
                return true;
            }
        }

        return false;
    }

    private void CompletePath()
    {
        isFollowing = false;
        waypointIndex = 0;
        // With clearLineWhenComplete off, the renderer keeps the last trimmed line.
        if (clearLineWhenComplete && pathRenderer != null)
        {
            pathRenderer.positionCount = 0;
        }
        path.Clear();
    }

    private void RefreshWholeLine()
    {
        if (pathRenderer == null)
        {
            return;
        }

        pathRenderer.positionCount = path.Count;
        pathRenderer.SetPositions(path.ToArray());
    }

    private void UpdateRemainingLine(Vector3 currentPosition)
    {
        if (pathRenderer == null)
        {
            return;
        }

        // With 5 points and waypointIndex 2, 3 waypoints remain, so the line has 4 positions
        // starting at the unit.
        int remainingWaypoints = path.Count - waypointIndex;
        pathRenderer.positionCount = remainingWaypoints + 1;
        pathRenderer.SetPosition(0, currentPosition);
        for (int i = 0; i < remainingWaypoints; i++)
        {
            pathRenderer.SetPosition(i + 1, path[waypointIndex + i]);
        }
    }

    private void ConfigureLineRenderer()
    {
        pathRenderer.useWorldSpace = true;
        pathRenderer.startWidth = lineWidth;
        pathRenderer.endWidth = lineWidth;
        pathRenderer.startColor = lineColor;
        pathRenderer.endColor = lineColor;
        pathRenderer.positionCount = 0;
        pathRenderer.numCapVertices = 3;
        pathRenderer.numCornerVertices = 3;

        // A material is created only when none is assigned, and OnDestroy releases it.
        if (pathRenderer.sharedMaterial == null)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                runtimeLineMaterial = new Material(shader);
                pathRenderer.sharedMaterial = runtimeLineMaterial;
            }
        }
    }

    private Vector3 GetPointerWorldPosition()
    {
        if (pointerCamera == null)
        {
            pointerCamera = Camera.main;
        }

        if (pointerCamera == null)
        {
            // Without a camera, the pointer maps to the unit's position.
            return unit.GetTransform().position;
        }

        // CursorPositionManager is preferred, with InputManager as the fallback.
        Vector3 screenPosition = (Vector3)(CursorPositionManager.Instance != null
            ? CursorPositionManager.Instance.GetCursorPosition()
            : InputManager.Instance.GetPointerPosition());
        // The depth from the camera to the unit's plane lets ScreenToWorldPoint land on that plane
        // under a perspective camera.
        screenPosition.z = Mathf.Abs(unit.GetTransform().position.z - pointerCamera.transform.position.z);

        Vector3 worldPosition = pointerCamera.ScreenToWorldPoint(screenPosition);
        worldPosition.z = unit.GetTransform().position.z;
        return worldPosition;
    }

    private static bool WasPrimaryClickPressedThisFrame()
    {
        if (CursorPositionManager.Instance != null)
        {
            return CursorPositionManager.Instance.WasPrimaryClickPressedThisFrame();
        }

        // Button 0 is the primary mouse button.
        return InputManager.Instance != null && InputManager.Instance.WasMouseButtonPressedThisFrame(0);
    }

    private static bool WasPrimaryClickReleasedThisFrame()
    {
        if (CursorPositionManager.Instance != null)
        {
            return CursorPositionManager.Instance.WasPrimaryClickReleasedThisFrame();
        }

        return InputManager.Instance != null && InputManager.Instance.WasMouseButtonReleasedThisFrame(0);
    }

    private void OnDisable()
    {
        // Disabling drops any path and releases the activeDrawer lock so other units can still
        // draw.
        CancelPath();
    }

    private void OnDestroy()
    {
        // Only the material this component created is destroyed, never an assigned one.
        if (runtimeLineMaterial != null)
        {
            Destroy(runtimeLineMaterial);
        }
    }
}
