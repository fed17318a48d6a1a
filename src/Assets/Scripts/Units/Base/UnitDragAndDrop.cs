/*
 * Lets the player pick up a living unit with the primary click, carry it under the pointer and
 * drop it on release. A static reference allows only one drag at a time across all units. While
 * dragging, the unit is under external movement control, switched to flying movement, and its
 * shadow is raised. The earlier move set, flying flag and shadow height come back on drop or when
 * the component is disabled. The position is written in both Update and LateUpdate, and the late
 * execution order makes these writes land after most other scripts each frame.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Unit))]
[DefaultExecutionOrder(1000)]
public class UnitDragAndDrop : MonoBehaviour
{
    [Header("Drag")]
    [SerializeField, Min(0f)] private float dragShadowHeightOffset = 0.8f;
    [Header("Audio")]
    public UnityEngine.Audio.AudioResource pickupSound;
    public UnityEngine.Audio.AudioResource dropSound;


    /// <summary>
    /// Shared by all instances. It is non-null while any unit is being carried, which stops every
    /// other unit from starting a drag.
    /// </summary>
    private static UnitDragAndDrop activeDrag;

    private Unit unit;
    private Collider2D[] colliders;
    private ShearedSpriteShadow shadowCaster;
    private Camera pointerCamera;
    /// <summary>
    /// Offset from the grab point to the unit pivot, kept flat in z, so the unit does not jump to
    /// centre itself on the cursor.
    /// </summary>
    private Vector3 pointerOffset;
    private float originalShadowHeight;
    private UnitMoveSet originalMoveSet;
    private bool originalFlying;
    private bool isDragging;

    public bool IsDragging => isDragging;

    private void Awake()
    {
        unit = GetComponent<Unit>();
        colliders = GetComponentsInChildren<Collider2D>(true);
        shadowCaster = GetComponentInChildren<ShearedSpriteShadow>(true);
    }

    private void Update()
    {
        if (!isDragging)
        {
            if (WasPrimaryClickPressedThisFrame() && CanBeginDrag())
                BeginDrag();

            return;
        }

        if (WasPrimaryClickReleasedThisFrame())
            EndDrag();
        else
            MoveToPointer();
    }

    /// <summary>
    /// Repeats the move after other scripts' Update, so movement code running this frame cannot
    /// leave the unit away from the pointer.
    /// </summary>
    private void LateUpdate()
    {
        if (isDragging)
            MoveToPointer();
    }

    private bool CanBeginDrag()
    {
        if (activeDrag != null || unit == null || !unit.IsAlive())
            return false;

        if (CursorPositionManager.IsPointerOverUI())
            return false;

        Vector3 pointer = GetPointerWorldPosition();
        // Colliders are checked first; the sprite bounds test below is a fallback that compares x
        // and y only.
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider2D collider = colliders[i];
            if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy && collider.OverlapPoint(pointer))
                return true;
        }

        SpriteRenderer spriteRenderer = unit.spriteRenderer;
        if (spriteRenderer == null || !spriteRenderer.enabled || spriteRenderer.sprite == null)
            return false;

        Bounds spriteBounds = spriteRenderer.bounds;
        return pointer.x >= spriteBounds.min.x &&
               pointer.x <= spriteBounds.max.x &&
               pointer.y >= spriteBounds.min.y &&
               pointer.y <= spriteBounds.max.y;
    }

    private void BeginDrag()
    {
        activeDrag = this;
        isDragging = true;

        Vector3 pointer = GetPointerWorldPosition();
        pointerOffset = transform.position - pointer;
        pointerOffset.z = 0f;

        // These values are saved before being overwritten so EndDrag can restore them exactly.
        originalMoveSet = unit.moveSet;
        originalFlying = unit.flying;

        unit.BeginExternalMovementControl();
        unit.moveSet = UnitMoveSet.Flying;
        unit.flying = true;

        if (shadowCaster != null)
        {
            originalShadowHeight = shadowCaster.HeightAboveGround;
            shadowCaster.SetHeightAboveGround(originalShadowHeight + dragShadowHeightOffset);
        }

        AudioManager.Instance?.PlayGameSound(pickupSound, false);
        MoveToPointer();
    }

    private void EndDrag()
    {
        // Snaps to the final pointer position before releasing control, so the drop spot matches
        // the release frame.
        MoveToPointer();
        isDragging = false;

        if (activeDrag == this)
            activeDrag = null;

        if (unit != null)
        {
            unit.moveSet = originalMoveSet;
            unit.flying = originalFlying;
            unit.EndExternalMovementControl();
        }

        if (shadowCaster != null)
            shadowCaster.SetHeightAboveGround(originalShadowHeight);

        AudioManager.Instance?.PlayGameSound(dropSound, false);
    }

    private void MoveToPointer()
    {
        Vector3 position = GetPointerWorldPosition() + pointerOffset;
        position.z = transform.position.z;
        transform.position = position;
        // Keeps the spatial index in step with the manual transform write.
        UnitSpatialWorld.PositionChanged(unit, position);
    }

    private Vector3 GetPointerWorldPosition()
    {
        if (pointerCamera == null)
            pointerCamera = Camera.main;

        if (pointerCamera == null)
            return transform.position;

        // Prefers the cursor manager's position and falls back to the raw input manager.
        Vector3 screenPosition = (Vector3)(CursorPositionManager.Instance != null
            ? CursorPositionManager.Instance.GetCursorPosition()
            : InputManager.Instance.GetPointerPosition());
        // ScreenToWorldPoint needs the depth from the camera to the unit's plane; with a
        // perspective camera a wrong depth would misplace the unit.
        screenPosition.z = Mathf.Abs(transform.position.z - pointerCamera.transform.position.z);

        Vector3 world = pointerCamera.ScreenToWorldPoint(screenPosition);
        world.z = transform.position.z;
        return world;
    }

    private bool WasPrimaryClickPressedThisFrame()
    {
        return CursorPositionManager.Instance != null
            ? CursorPositionManager.Instance.WasPrimaryClickPressedThisFrame()
            : InputManager.Instance != null && InputManager.Instance.WasMouseButtonPressedThisFrame(0);
    }

    private bool WasPrimaryClickReleasedThisFrame()
    {
        return CursorPositionManager.Instance != null
            ? CursorPositionManager.Instance.WasPrimaryClickReleasedThisFrame()
            : InputManager.Instance != null && InputManager.Instance.WasMouseButtonReleasedThisFrame(0);
    }

    /// <summary>
    /// Ending the drag here clears the static lock and restores movement; otherwise a disabled
    /// carried unit would block all further drags.
    /// </summary>
    private void OnDisable()
    {
        if (isDragging)
            EndDrag();
    }
}
