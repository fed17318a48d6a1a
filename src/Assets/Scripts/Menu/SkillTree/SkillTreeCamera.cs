/*
 * Drives an orthographic camera over the skill tree. It pans from the keyboard, mouse drags, the
 * screen edges and a small cursor nudge; zooms from the scroll wheel or a slider; and can glide to
 * a world point on request. Update either runs the focus glide plus zoom easing only, or every
 * input handler followed by zoom easing, and each movement path ends in ClampToBounds, whose
 * limits shrink as the camera zooms out. Input and the slider set targetZoom, and SmoothZoom eases
 * orthographicSize toward it. After each zoom step the camera toggles a detail-line culling layer
 * and fades a post-processing volume. The static Camera field lets TryCenterOn reach the instance
 * without a reference.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

[RequireComponent(typeof(Camera))]
public class SkillTreeCamera : MonoBehaviour
{
    /// <summary>
    /// Assigned in both Awake and OnEnable, so with several instances it holds whichever assigned
    /// last; TryCenterOn finds the component through it.
    /// </summary>
    public static Camera Camera;

    [Header("Movement")]
    public float moveSpeed = 800f;
    public float dragSpeed = 1f;

    [Header("Focus Transition")]
    [SerializeField, Min(0.01f)] private float focusSmoothTime = 0.25f;
    
    [Header("Bounds")]
    [Tooltip("Minimum camera-position bounds at the minimum zoom.")]
    public Vector2 minBounds = new Vector2(-1000f, -1000f);

    [Tooltip("Maximum camera-position bounds at the minimum zoom.")]
    public Vector2 maxBounds = new Vector2(1000f, 1000f);
    
    [Header("Zoom")]
    [SerializeField]
    private UnityEngine.UI.Slider zoomSlider;
    public float zoomSpeed = 800f;
    public float zoomSmooth = 10f;
    [Min(0.01f)] public float minZoom = 2f;
    [Min(0.01f)] public float maxZoom = 50f;
    [Min(0.01f)] public float defaultZoom = 8f;

    [Header("Post Processing")]
    [SerializeField] private Volume processingVolume;
    /// <summary>
    /// The volume has weight 1 at minZoom and fades linearly to 0 at this size; with minZoom 2,
    /// size 401 gives InverseLerp 0.5 and weight 0.5.
    /// </summary>
    [SerializeField, Min(0f)] private float processingVolumeMaxZoom = 800f;
    
    [Header("Line LOD")]
    [SerializeField] private float detailLineMaxZoom = 10f;

    [Header("Edge Pan")]
    public float edgePanMargin = 100f;
    public float edgePanSpeed = 600f;
    public float edgePanSmooth = 8f;

    [Header("Cursor Nudge")]
    public float cursorNudgeStrength = 0.6f;
    public float cursorNudgeDamping = 10f;
    
    private bool dragging;
    private Vector3 lastMouseScreen;

    /// <summary>
    /// This is the orthographic size the camera eases toward; scroll, the slider and OnValidate
    /// write it, and SmoothZoom reads it.
    /// </summary>
    private float targetZoom;

    private Vector3 edgePanVelocity;
    private Vector3 cursorNudgeVelocity;

    private Vector3 focusTarget;
    private Vector3 focusVelocity;
    private bool focusing;

    /// <summary>
    /// This is the pointer position from the previous HandleCursorPan call. Awake seeds it so the
    /// first frame does not read the whole pointer offset as cursor movement.
    /// </summary>
    private Vector3 lastCursorScreen;

    /// <summary>
    /// -1 means the layer name was not found, and UpdateLineLod then skips that layer.
    /// </summary>
    private int closeLineLayer = -1;
    private int farLineLayer = -1;
    
    void Awake()
    {
        Camera = GetComponent<Camera>();
        Camera.orthographic = true;
        // Normalizing runs before defaultZoom is used so the starting size already lies within
        // [minZoom, maxZoom].
        NormalizeZoomSettings();
        targetZoom = defaultZoom;
        Camera.orthographicSize = targetZoom;
        ConfigureZoomSlider();
        lastCursorScreen = InputManager.Instance.GetPointerPosition();
        closeLineLayer = LayerMask.NameToLayer("SkillTree-Close");
        farLineLayer = LayerMask.NameToLayer("SkillTree-Far");
        UpdateLineLod();
        UpdateProcessingVolumeWeight();
    }

    void OnEnable()
    {
        // Reclaiming the static field makes a re-enabled instance the target of TryCenterOn again.
        Camera = GetComponent<Camera>();
        ConfigureZoomSlider();

        if (zoomSlider != null)
        {
            zoomSlider.onValueChanged.AddListener(OnZoomSliderChanged);
        }
        
        // Every enable puts the camera back at the origin and cancels any glide, but it keeps the
        // current zoom and targetZoom.
        transform.position = new Vector3(0f, 0f, -10f);
        focusing = false;
        focusVelocity = Vector3.zero;
        UpdateLineLod();
        UpdateProcessingVolumeWeight();
    }

    void OnDisable()
    {
        if (zoomSlider != null)
        {
            zoomSlider.onValueChanged.RemoveListener(OnZoomSliderChanged);
        }
    }

    /// <summary>
    /// Returns false when there is no static camera or its object lacks this component. Otherwise
    /// it only starts the glide, and the position changes over the following frames.
    /// </summary>
    public static bool TryCenterOn(Vector3 worldPosition)
    {
        if (Camera == null || !Camera.TryGetComponent(out SkillTreeCamera skillTreeCamera))
        {
            return false;
        }

        skillTreeCamera.CenterOn(worldPosition);
        return true;
    }

    private void CenterOn(Vector3 worldPosition)
    {
        // Drag and both pan momenta are cleared so they cannot resume and fight the glide once it
        // ends.
        dragging = false;
        edgePanVelocity = Vector3.zero;
        cursorNudgeVelocity = Vector3.zero;
        focusVelocity = Vector3.zero;
        // The target is clamped to the bounds for the current size. Zoom can keep easing during
        // the glide, and SmoothZoom's ClampToBounds then keeps the camera inside the shrinking or
        // growing limits.
        GetScaledMovementBounds(out Vector2 scaledMinBounds, out Vector2 scaledMaxBounds);
        focusTarget = new Vector3(
            Mathf.Clamp(worldPosition.x, scaledMinBounds.x, scaledMaxBounds.x),
            Mathf.Clamp(worldPosition.y, scaledMinBounds.y, scaledMaxBounds.y),
            transform.position.z
        );
        focusing = true;
    }

    void Update()
    {
        // While gliding, all pan and zoom input is ignored, but zoom easing still runs toward the
        // last targetZoom.
        if (focusing)
        {
            SmoothFocus();
            SmoothZoom();
            return;
        }

        HandleKeyboardMove();
        HandleMouseDrag();
        HandleZoom();
        HandleCursorPan();
        SmoothZoom();
    }

    private void SmoothFocus()
    {
        // Unscaled delta time lets the glide finish even when Time.timeScale is 0, which the
        // deltaTime-based input movement would not.
        transform.position = Vector3.SmoothDamp(
            transform.position,
            focusTarget,
            ref focusVelocity,
            focusSmoothTime,
            Mathf.Infinity,
            Time.unscaledDeltaTime
        );

        // The glide ends only when both the distance and the velocity are within 0.01 (squared
        // 0.0001). It then snaps exactly onto the target.
        if ((transform.position - focusTarget).sqrMagnitude <= 0.0001f && focusVelocity.sqrMagnitude <= 0.0001f)
        {
            transform.position = focusTarget;
            focusVelocity = Vector3.zero;
            focusing = false;
        }
    }

    void HandleKeyboardMove()
    {
        float h = InputManager.Instance.GetAxisRaw("Horizontal");
        float v = InputManager.Instance.GetAxisRaw("Vertical");

        // With no key held it returns early, so no clamp runs here.
        if (h == 0 && v == 0) return;

        // Normalizing keeps diagonal moves from being faster: h = v = 1 becomes about (0.707,
        // 0.707).
        Vector3 move = new Vector3(h, v, 0f).normalized;
        transform.position += move * moveSpeed * Time.deltaTime;

        ClampToBounds();
    }

    void HandleMouseDrag()
    {
        // A press of any of the three buttons starts a drag unless the pointer is over UI, in
        // which case any drag is cancelled.
        if (InputManager.Instance.WasMouseButtonPressedThisFrame(0)
            || InputManager.Instance.WasMouseButtonPressedThisFrame(1)
            || InputManager.Instance.WasMouseButtonPressedThisFrame(2))
        {
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
            {
                dragging = false;
                return;
            }

            dragging = true;
            lastMouseScreen = InputManager.Instance.GetPointerPosition();
        }
        else if (InputManager.Instance.WasMouseButtonReleasedThisFrame(0)
                 || InputManager.Instance.WasMouseButtonReleasedThisFrame(1)
                 || InputManager.Instance.WasMouseButtonReleasedThisFrame(2))
        {
            // Releasing any one of the buttons ends the drag, even if another is still held.
            dragging = false;
        }
        else if (dragging)
        {
            Vector3 mouseScreen = InputManager.Instance.GetPointerPosition();
            Vector3 deltaScreen = mouseScreen - lastMouseScreen;

            // Screen pixels per world unit
            float screenPerUnit = Screen.height / (Camera.orthographicSize * 2f);

            // Convert screen delta to world units
            Vector3 worldDelta = deltaScreen / screenPerUnit;


            // The delta is subtracted so the tree follows the pointer rather than the camera.
            transform.position -= worldDelta * dragSpeed;
            
            lastMouseScreen = mouseScreen;
            ClampToBounds();
        }
    }

    void HandleZoom()
    {
        float scroll = InputManager.Instance.GetScrollDelta().y;

        if (scroll != 0f)
        {
            // Positive scroll shrinks the size, which zooms in. The step is scaled by deltaTime,
            // so one wheel notch moves the zoom further at low frame rates.
            targetZoom -= scroll * zoomSpeed * Time.deltaTime;
            targetZoom = Mathf.Clamp(targetZoom, minZoom, maxZoom);
            UpdateZoomSlider();
        }
    }

    private void OnZoomSliderChanged(float value)
    {
        // This inverts the mapping in UpdateZoomSlider: with 2 and 50, a slider value of 44 gives
        // a target size of 8.
        targetZoom = Mathf.Clamp(minZoom + maxZoom - value, minZoom, maxZoom);
    }

    private void ConfigureZoomSlider()
    {
        if (zoomSlider == null)
        {
            return;
        }

        zoomSlider.minValue = minZoom;
        zoomSlider.maxValue = maxZoom;
        UpdateZoomSlider();
    }

    private void UpdateZoomSlider()
    {
        if (zoomSlider != null)
        {
            // Setting the value without notification keeps this from calling OnZoomSliderChanged
            // back.
            zoomSlider.SetValueWithoutNotify(minZoom + maxZoom - targetZoom);
        }
    }

    private void NormalizeZoomSettings()
    {
        minZoom = Mathf.Max(0.01f, minZoom);
        maxZoom = Mathf.Max(minZoom, maxZoom);
        defaultZoom = Mathf.Clamp(defaultZoom, minZoom, maxZoom);
    }

    private void OnValidate()
    {
        NormalizeZoomSettings();
        // targetZoom is still 0 when the inspector validates before Awake, so it falls back to
        // defaultZoom.
        targetZoom = Mathf.Clamp(targetZoom > 0f ? targetZoom : defaultZoom, minZoom, maxZoom);
        ConfigureZoomSlider();
    }

    void HandleCursorPan()
    {
        Vector3 edgeTargetVelocity = Vector3.zero;
        Vector3 mouseScreen = InputManager.Instance.GetPointerPosition();

        // While dragging, the edge target stays zero so edge velocity decays, and the nudge is
        // cleared outright.
        if (!dragging)
        {
            // ---- Edge-of-screen pan ----
            Vector3 m = mouseScreen;

            float x = GetEdgeAxis(m.x, 0f, Screen.width);
            float y = GetEdgeAxis(m.y, 0f, Screen.height);

            edgeTargetVelocity = new Vector3(x, y, 0f) * edgePanSpeed;

            // ---- Cursor micro-nudge ----
            Vector3 screenDelta = mouseScreen - lastCursorScreen;
            if (screenDelta.sqrMagnitude > 0.01f)
            {
                float screenPerUnit = Screen.height / (Camera.orthographicSize * 2f);
                Vector3 worldDelta = screenDelta / screenPerUnit;

                // The nudge is a velocity fed by pointer motion in world units, so the camera
                // drifts slightly in the direction the cursor moves until damping removes it.
                cursorNudgeVelocity += worldDelta * cursorNudgeStrength;
            }
        }
        else
        {
            cursorNudgeVelocity = Vector3.zero;
        }

        // This is updated even while dragging, so releasing the button does not turn the whole
        // drag into one large nudge.
        lastCursorScreen = mouseScreen;

        // Using 1 - exp(-k·dt) makes the easing independent of frame rate: k = 8 at 60 fps blends
        // about 12.5% per frame.
        edgePanVelocity = Vector3.Lerp(
            edgePanVelocity,
            edgeTargetVelocity,
            1f - Mathf.Exp(-edgePanSmooth * Time.deltaTime)
        );
        
        cursorNudgeVelocity = Vector3.Lerp(
            cursorNudgeVelocity,
            Vector3.zero,
            1f - Mathf.Exp(-cursorNudgeDamping * Time.deltaTime)
        );

        // ---- Apply combined motion ----
        transform.position += (edgePanVelocity + cursorNudgeVelocity) * Time.deltaTime;

        ClampToBounds();
    }

    /// <summary>
    /// Returns -1..0 inside the low margin, 0..1 inside the high margin and 0 between them. With a
    /// margin of 100, x = 50 gives -0.5, and positions past the screen edge clamp to ±1.
    /// </summary>
    float GetEdgeAxis(float mousePosition, float min, float max)
    {
        if (mousePosition <= min + edgePanMargin)
            return -Mathf.InverseLerp(min + edgePanMargin, min, mousePosition);

        if (mousePosition >= max - edgePanMargin)
            return Mathf.InverseLerp(max - edgePanMargin, max, mousePosition);

        return 0f;
    }

    void SmoothZoom()
    {
        float currentZoom = Camera.orthographicSize;
        currentZoom = Mathf.Lerp(
            currentZoom,
            targetZoom,
            1f - Mathf.Exp(-zoomSmooth * Time.deltaTime)
        );
        Camera.orthographicSize = currentZoom;

        // Clamping follows the size change because the bounds depend on the size.
        ClampToBounds();
        UpdateLineLod();
        UpdateProcessingVolumeWeight();
    }

    private void UpdateProcessingVolumeWeight()
    {
        if (processingVolume == null || Camera == null)
        {
            return;
        }

        processingVolume.weight = 1f - Mathf.InverseLerp(
            minZoom,
            processingVolumeMaxZoom,
            Camera.orthographicSize
        );
    }

    private void UpdateLineLod()
    {
        if (Camera == null)
        {
            return;
        }

        if (farLineLayer >= 0)
        {
            // The far layer is forced on every call, whatever the zoom.
            Camera.cullingMask |= 1 << farLineLayer;
        }

        if (closeLineLayer < 0)
        {
            return;
        }

        bool enableCloseLines = Camera.orthographicSize <= detailLineMaxZoom;
        int closeLineMask = 1 << closeLineLayer;
        // Leaves the mask untouched when the close layer is already in the wanted state.
        if (((Camera.cullingMask & closeLineMask) != 0) == enableCloseLines)
        {
            return;
        }

        if (enableCloseLines)
        {
            Camera.cullingMask |= closeLineMask;
        }
        else
        {
            Camera.cullingMask &= ~closeLineMask;
        }
    }
    void ClampToBounds()
    {
        GetScaledMovementBounds(out Vector2 scaledMinBounds, out Vector2 scaledMaxBounds);

        Vector3 pos = transform.position;
        pos.x = Mathf.Clamp(pos.x, scaledMinBounds.x, scaledMaxBounds.x);
        pos.y = Mathf.Clamp(pos.y, scaledMinBounds.y, scaledMaxBounds.y);
        transform.position = pos;
    }

    private void GetScaledMovementBounds(out Vector2 scaledMinBounds, out Vector2 scaledMaxBounds)
    {
        float currentZoom = Camera != null ? Camera.orthographicSize : minZoom;
        // The scale is minZoom / size, so the full bounds apply at minZoom and zooming out to four
        // times that size quarters them. A zero size falls back to scale 1.
        float boundsScale = currentZoom > Mathf.Epsilon
            ? Mathf.Abs(minZoom / currentZoom)
            : 1f;

        Vector2 transformedBoundsA = minBounds * boundsScale;
        Vector2 transformedBoundsB = maxBounds * boundsScale;

        // Taking the per-axis min and max keeps the clamp range valid even if minBounds exceeds
        // maxBounds on an axis.
        scaledMinBounds = Vector2.Min(transformedBoundsA, transformedBoundsB);
        scaledMaxBounds = Vector2.Max(transformedBoundsA, transformedBoundsB);
    }
}
