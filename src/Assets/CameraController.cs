/*
 * Drives one camera rig each LateUpdate. The local position is smoothed toward a target blended
 * from the rig's origin, the cursor and an optional focus transform, and a decaying noise shake is
 * added on top. The zoom of every child camera eases toward either a focus zoom or a stored
 * default. Static entry points find the controller lazily on the main camera or any camera, so
 * callers need no reference. Position and zoom share one focus state: it expires by time, and when
 * it ends the zoom eases back to defaults captured before the focus began.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CameraController : MonoBehaviour
{
    /// <summary>
    /// Points at the last controller that ran Awake or the one EnsureInstance found. OnDisable
    /// clears it only if it still points at this controller.
    /// </summary>
    private static CameraController Instance;
    /// <summary>
    /// One queued shake: elapsed advances each frame, and the two seeds give it separate Perlin
    /// noise rows for X and Y.
    /// </summary>
    private struct ActiveShake
    {
        public float duration;
        public float elapsed;
        public float magnitude;
        public float noiseSeedX;
        public float noiseSeedY;
    }

    [Header("Weighted Movement")]
    [SerializeField] private bool enableWeightedMovement = true;
    [SerializeField, Min(0f)] private float cursorWeight = 0.35f;
    [SerializeField, Min(0f)] private float originWeight = 1f;
    [SerializeField, Min(0f)] private float movementSmoothTime = 0.18f;

    [Header("Default Attack Shake")]
    [SerializeField] private float attackShakeDuration = 0.08f;
    [SerializeField] private float attackShakeMagnitude = 0.06f;

    [Header("Sampling")]
    [SerializeField] private float noiseFrequency = 55f;
    [SerializeField] private float maxCombinedMagnitude = 0.12f;

    [Header("Focus Zoom")]
    [SerializeField, Min(0f)] private float focusZoomSmooth = 10f;

    /// <summary>
    /// Shakes stack: each adds its own decaying offset, and maxCombinedMagnitude clamps the sum.
    /// </summary>
    private readonly List<ActiveShake> activeShakes = new List<ActiveShake>(8);
    private Camera cachedCamera;
    /// <summary>
    /// Every Camera under this object, including inactive ones; the zoom arrays below are indexed
    /// in the same order.
    /// </summary>
    private Camera[] controlledCameras = Array.Empty<Camera>();
    private Vector3 originLocalPosition;
    private Vector3 smoothedLocalPosition;
    private Vector3 movementVelocity;
    private Vector3 appliedShakeOffset;
    private Transform weightedFocusTarget;
    private float weightedFocusWeight;
    private float weightedFocusZoom;
    private float weightedFocusEndTime;
    /// <summary>
    /// Zooms captured the first time a given camera count is seen. Focus zoom is scaled from these,
    /// not from the current values.
    /// </summary>
    private float[] initialZooms = Array.Empty<float>();
    private float initialZoom;
    /// <summary>
    /// Zooms to ease back to when no focus is active; they are recaptured whenever a focus starts
    /// from rest.
    /// </summary>
    private float[] defaultZooms = Array.Empty<float>();
    private float defaultZoom;
    /// <summary>
    /// True from the moment a focus starts until every camera has eased back to its default. This
    /// keeps a new focus that starts during that return from capturing a half-restored zoom as the
    /// default.
    /// </summary>
    private bool zoomAwayFromDefault;

    public bool IsAllowedToShowCinematicZooms()
    {
        return AllSettingsManager.Instance.Get<bool>(SettingType.Cinematics);
    }
    public bool IsAllowedToPlayShakes()
    {
        return AllSettingsManager.Instance.Get<bool>(SettingType.Screenshake);
    }

    public static void PlayAttackShake()
    {
        CameraController instance = EnsureInstance();
        if (instance == null)
        {
            return;
        }

        instance.EnqueueShake(instance.attackShakeDuration, instance.attackShakeMagnitude);
    }

    public static void PlayShake(float duration, float magnitude)
    {
        CameraController instance = EnsureInstance();
        if (instance == null)
        {
            return;
        }

        instance.EnqueueShake(duration, magnitude);
    }

    public static void SetWeightedMovementEnabled(bool enabled)
    {
        CameraController instance = EnsureInstance();
        if (instance == null)
        {
            return;
        }

        instance.enableWeightedMovement = enabled;
    }

    public static void FocusAndZoomOnTransform(Transform target, float weight, float zoom, float duration, bool cinematicZoom = true)
    {
        CameraController instance = EnsureInstance();
        if (instance == null)
        {
            return;
        }

        // When cinematicZoom is false, the call ignores the cinematics setting.
        if (cinematicZoom && !instance.IsAllowedToShowCinematicZooms())
        {
            return;
        }

        instance.SetFocusAndZoom(target, weight, zoom, duration);
    }

    public static void ResetFocusAndZoom(Transform target = null)
    {
        CameraController instance = EnsureInstance();
        if (instance == null)
        {
            return;
        }

        instance.ResetFocus(target);
    }

    public static void ResetZoom()
    {
        CameraController instance = EnsureInstance();
        if (instance == null)
        {
            return;
        }

        instance.ResetZoomToInitial();
    }

    public void SetWeightedMovement(bool enabled)
    {
        enableWeightedMovement = enabled;
    }

    public void SetFocusAndZoom(Transform target, float weight, float zoom, float duration)
    {
        if (target == null)
        {
            ClearFocusAndZoom();
            return;
        }

        if (cachedCamera == null)
        {
            cachedCamera = GetComponent<Camera>();
        }

        // Chained focus calls keep the defaults captured by the first one.
        if (!HasActiveFocus() && !zoomAwayFromDefault)
        {
            CacheCurrentZoomAsDefault();
        }

        zoomAwayFromDefault = true;

        weightedFocusTarget = target;
        weightedFocusWeight = Mathf.Max(0f, weight);
        // zoom is a magnification relative to the first camera's initial zoom. For example,
        // initialZoom 5 and zoom 2 give 2.5, a smaller size or field of view and so a closer view.
        // A zoom of 0 or less keeps the initial value.
        weightedFocusZoom = zoom > 0f ? initialZoom / zoom : initialZoom;
        // A duration of 0 or less holds the focus until it is reset.
        weightedFocusEndTime = duration > 0f ? Time.time + duration : float.PositiveInfinity;
    }

    public void ResetFocus(Transform target = null)
    {
        // A non-null target clears focus only if it is the current one, so an object ending its
        // own focus cannot cancel a focus set later by another caller.
        if (target != null && weightedFocusTarget != target)
        {
            return;
        }

        ClearFocusAndZoom();
    }

    public void ClearFocusAndZoom()
    {
        weightedFocusTarget = null;
        weightedFocusWeight = 0f;
        // Only read while a focus is active, so this value just marks the cleared state.
        weightedFocusZoom = 1f;
        weightedFocusEndTime = 0f;
    }

    /// <summary>
    /// Unlike ClearFocusAndZoom, this snaps every camera at once to its initial zoom and makes
    /// those zooms the new defaults.
    /// </summary>
    private void ResetZoomToInitial()
    {
        ClearFocusAndZoom();

        if (controlledCameras.Length == 0)
        {
            CacheControlledCameras();
        }

        CacheInitialZooms();

        if (defaultZooms.Length != controlledCameras.Length)
        {
            defaultZooms = new float[controlledCameras.Length];
        }

        for (int i = 0; i < controlledCameras.Length; i++)
        {
            float defaultCameraZoom = GetInitialZoom(i);
            defaultZooms[i] = defaultCameraZoom;

            if (controlledCameras[i] != null)
            {
                ApplyZoom(controlledCameras[i], defaultCameraZoom);
            }
        }

        defaultZoom = initialZoom;
    }

    /// <summary>
    /// Returns null when no camera exists or the camera found has no controller, and the static
    /// callers then do nothing.
    /// </summary>
    private static CameraController EnsureInstance()
    {
        if (Instance != null)
        {
            return Instance;
        }

        Camera targetCamera = Camera.main;
        if (targetCamera == null)
        {
            targetCamera = FindFirstObjectByType<Camera>();
        }

        if (targetCamera == null)
        {
            return null;
        }

        Instance = targetCamera.GetComponent<CameraController>();
        return Instance;
    }

    /// <summary>
    /// Unity runs Awake and then OnEnable on first activation, so the same setup repeats; OnEnable
    /// alone covers later re-enables.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        cachedCamera = GetComponent<Camera>();
        CacheControlledCameras();
        originLocalPosition = transform.localPosition;
        CacheInitialZooms();
        CacheCurrentZoomAsDefault();
        smoothedLocalPosition = originLocalPosition;
        movementVelocity = Vector3.zero;
        appliedShakeOffset = Vector3.zero;
    }

    private void OnEnable()
    {
        if (cachedCamera == null)
        {
            cachedCamera = GetComponent<Camera>();
        }

        CacheControlledCameras();
        originLocalPosition = transform.localPosition;
        CacheInitialZooms();
        CacheCurrentZoomAsDefault();
        smoothedLocalPosition = originLocalPosition;
        movementVelocity = Vector3.zero;
        appliedShakeOffset = Vector3.zero;
    }

    private void LateUpdate()
    {
        // Expired focus is cleared first, so the position and zoom steps below see the same focus
        // state.
        UpdateFocusState();

        Vector3 weightedLocalTarget = GetWeightedTargetLocalPosition();
        smoothedLocalPosition = SmoothTowardsTarget(smoothedLocalPosition, weightedLocalTarget);
        UpdateZoom();

        // Shake is added after smoothing and never stored in smoothedLocalPosition, so SmoothDamp
        // does not chase the shake.
        UpdateShakes();
        transform.localPosition = smoothedLocalPosition + appliedShakeOffset;
    }

    private void OnDisable()
    {
        // Restores the unshaken position and the default zooms, so a disabled rig is not left
        // offset or zoomed.
        transform.localPosition = smoothedLocalPosition;
        movementVelocity = Vector3.zero;
        appliedShakeOffset = Vector3.zero;
        activeShakes.Clear();
        ClearFocusAndZoom();
        ApplyDefaultZooms();

        if (Instance == this)
        {
            Instance = null;
        }
    }

    private Vector3 GetWeightedTargetLocalPosition()
    {
        Vector3 weightedPosition = originLocalPosition;

        if (!enableWeightedMovement)
        {
            if (HasActiveFocus())
            {
                // The blend toward the focus grows with weight but never reaches 1: a weight of 1
                // gives 0.5 and a weight of 3 gives 0.75.
                float focusBlend = weightedFocusWeight / (1f + weightedFocusWeight);
                Vector2 combinedPosition = Vector2.Lerp(new Vector2(weightedPosition.x, weightedPosition.y), weightedFocusTarget.position, focusBlend);
                weightedPosition = new Vector3(combinedPosition.x, combinedPosition.y, originLocalPosition.z);
            }

            return weightedPosition;
        }

        if (IsAllowedToPlayShakes())
        {
            float totalWeight = cursorWeight + originWeight;
            if (totalWeight > 0f)
            {
                Vector2 cursorWorldPosition = GetCursorWorldPosition();
                // Weighted average of cursor and origin. With weights 0.35 and 1, a cursor at x =
                // 10 and an origin at 0 give 3.5 / 1.35 ≈ 2.59.
                Vector2 weightedWorldPosition = (cursorWorldPosition * cursorWeight + new Vector2(originLocalPosition.x, originLocalPosition.y) * originWeight) / totalWeight;
                weightedPosition = new Vector3(weightedWorldPosition.x, weightedWorldPosition.y, originLocalPosition.z);
            }
        }

        if (HasActiveFocus())
        {
            float focusBlend = weightedFocusWeight / (1f + weightedFocusWeight);
            Vector2 combinedPosition = Vector2.Lerp(new Vector2(weightedPosition.x, weightedPosition.y), weightedFocusTarget.position, focusBlend);
            weightedPosition = new Vector3(combinedPosition.x, combinedPosition.y, originLocalPosition.z);
        }

        return weightedPosition;
    }

    private Vector2 GetCursorWorldPosition()
    {
        if (cachedCamera == null)
        {
            return Vector2.zero;
        }

        Vector3 cursorScreenPosition = CursorPositionManager.Instance.GetCursorPosition();
        // Depth is set to the camera's distance from z = 0, so a perspective camera maps the
        // cursor onto that plane; an orthographic camera ignores depth for X and Y.
        cursorScreenPosition.z = Mathf.Abs(cachedCamera.transform.position.z);
        Vector3 cursorWorldPosition = cachedCamera.ScreenToWorldPoint(cursorScreenPosition);
        return new Vector2(cursorWorldPosition.x, cursorWorldPosition.y);
    }

    private Vector3 SmoothTowardsTarget(Vector3 current, Vector3 target)
    {
        if (movementSmoothTime <= 0f)
        {
            return target;
        }

        // movementVelocity carries over between frames and is zeroed on enable and disable.
        return Vector3.SmoothDamp(current, target, ref movementVelocity, movementSmoothTime);
    }

    private void UpdateFocusState()
    {
        if (!HasActiveFocus())
        {
            ClearFocusAndZoom();
        }
    }

    private bool HasActiveFocus()
    {
        // Infinity marks a focus with no duration.
        return weightedFocusTarget != null && (float.IsPositiveInfinity(weightedFocusEndTime) || weightedFocusEndTime > Time.time);
    }

    private void UpdateZoom()
    {
        if (controlledCameras.Length == 0)
        {
            return;
        }

        // Smoothing of 0 or less snaps the zoom instantly, and the default flag resets in the same
        // frame.
        if (focusZoomSmooth <= 0f)
        {
            if (HasActiveFocus())
            {
                ApplyZoom(weightedFocusZoom);
            }
            else
            {
                ApplyDefaultZooms();
                zoomAwayFromDefault = false;
            }

            return;
        }

        // Frame-rate independent easing: with focusZoomSmooth 10 and a 0.016 s frame, t ≈ 0.148 of
        // the remaining gap closes each frame.
        float t = 1f - Mathf.Exp(-focusZoomSmooth * Time.deltaTime);
        bool reachedDefault = !HasActiveFocus();
        for (int i = 0; i < controlledCameras.Length; i++)
        {
            Camera controlledCamera = controlledCameras[i];
            if (controlledCamera == null)
            {
                continue;
            }

            float targetZoom = HasActiveFocus() ? GetFocusZoom(i) : GetDefaultZoom(i);
            float nextZoom = Mathf.Lerp(GetZoom(controlledCamera), targetZoom, t);
            ApplyZoom(controlledCamera, nextZoom);
            // The flag clears only once every camera is approximately at its default. While a
            // focus is active, reachedDefault starts false and stays false.
            reachedDefault &= Mathf.Approximately(nextZoom, targetZoom);
        }

        if (reachedDefault)
        {
            zoomAwayFromDefault = false;
        }
    }

    private void CacheInitialZooms()
    {
        if (controlledCameras.Length == 0)
        {
            return;
        }

        // Rebuilt only when the camera count changes, so values from the first capture persist
        // across re-enables.
        if (initialZooms.Length == controlledCameras.Length)
        {
            return;
        }

        initialZooms = new float[controlledCameras.Length];
        for (int i = 0; i < controlledCameras.Length; i++)
        {
            initialZooms[i] = GetZoom(controlledCameras[i]);
        }

        // The first camera's value is the reference for the focus zoom ratios.
        initialZoom = initialZooms[0];
    }

    private void CacheCurrentZoomAsDefault()
    {
        if (controlledCameras.Length == 0)
        {
            return;
        }

        if (defaultZooms.Length != controlledCameras.Length)
        {
            defaultZooms = new float[controlledCameras.Length];
        }

        for (int i = 0; i < controlledCameras.Length; i++)
        {
            defaultZooms[i] = GetZoom(controlledCameras[i]);
        }

        defaultZoom = defaultZooms[0];
    }

    private float GetCurrentZoom()
    {
        if (controlledCameras.Length == 0)
        {
            return 0f;
        }

        return GetZoom(controlledCameras[0]);
    }

    private void ApplyZoom(float zoom)
    {
        if (controlledCameras.Length == 0)
        {
            return;
        }

        for (int i = 0; i < controlledCameras.Length; i++)
        {
            if (controlledCameras[i] != null)
            {
                ApplyZoom(controlledCameras[i], zoom);
            }
        }
    }

    private void ApplyDefaultZooms()
    {
        if (controlledCameras.Length == 0)
        {
            return;
        }

        for (int i = 0; i < controlledCameras.Length; i++)
        {
            Camera controlledCamera = controlledCameras[i];
            if (controlledCamera == null)
            {
                continue;
            }

            ApplyZoom(controlledCamera, GetDefaultZoom(i));
        }
    }

    private void CacheControlledCameras()
    {
        controlledCameras = GetComponentsInChildren<Camera>(true);
        // Falls back to the already cached camera when the search finds none. The first camera
        // found becomes cachedCamera for cursor projection.
        if (controlledCameras.Length == 0 && cachedCamera != null)
        {
            controlledCameras = new Camera[] { cachedCamera };
        }

        if (controlledCameras.Length > 0)
        {
            cachedCamera = controlledCameras[0];
        }
    }

    /// <summary>
    /// Orthographic cameras zoom by size and perspective cameras by field of view; ApplyZoom writes
    /// the same property that this reads.
    /// </summary>
    private static float GetZoom(Camera camera)
    {
        if (camera == null)
        {
            return 0f;
        }

        if (camera.orthographic)
        {
            return camera.orthographicSize;
        }

        return camera.fieldOfView;
    }

    /// <summary>
    /// Out-of-range indices fall back to the first camera's value, which covers arrays not yet
    /// sized to the camera count.
    /// </summary>
    private float GetDefaultZoom(int index)
    {
        if (index < 0 || index >= defaultZooms.Length)
        {
            return defaultZoom;
        }

        return defaultZooms[index];
    }

    private float GetFocusZoom(int index)
    {
        float cameraInitialZoom = GetInitialZoom(index);
        if (initialZoom <= 0f)
        {
            return weightedFocusZoom;
        }

        // Keeps each camera's ratio to the first. For example, a camera starting at 10 when
        // initialZoom is 5 and weightedFocusZoom is 2.5 gets 10 × 0.5 = 5.
        return cameraInitialZoom * (weightedFocusZoom / initialZoom);
    }

    private float GetInitialZoom(int index)
    {
        if (index < 0 || index >= initialZooms.Length)
        {
            return initialZoom;
        }

        return initialZooms[index];
    }

    private static void ApplyZoom(Camera camera, float zoom)
    {
        if (camera == null)
        {
            return;
        }

        if (camera.orthographic)
        {
            camera.orthographicSize = zoom;
        }
        else
        {
            camera.fieldOfView = zoom;
        }
    }

    private void UpdateShakes()
    {
        if (activeShakes.Count == 0)
        {
            appliedShakeOffset = Vector3.zero;
            return;
        }

        float currentTime = Time.time;
        Vector3 shakeOffset = Vector3.zero;

        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = activeShakes.Count - 1; i >= 0; i--)
        {
            ActiveShake shake = activeShakes[i];
            shake.elapsed += Time.deltaTime;

            // A shake whose time is up is removed before it adds any offset.
            float normalizedTime = shake.duration <= 0f ? 1f : Mathf.Clamp01(shake.elapsed / shake.duration);
            if (normalizedTime >= 1f)
            {
                activeShakes.RemoveAt(i);
                continue;
            }

            float remaining = 1f - normalizedTime;
            // Linear decay: a magnitude of 0.06 gives 0.03 halfway through.
            float decayingMagnitude = shake.magnitude * remaining;

            float sampleTimeX = currentTime * noiseFrequency;
            float sampleTimeY = currentTime * noiseFrequency;

            // Perlin output in 0..1 is remapped to -1..1, so the offset centres on the rest
            // position.
            float sampleX = (Mathf.PerlinNoise(shake.noiseSeedX, sampleTimeX) - 0.5f) * 2f;
            float sampleY = (Mathf.PerlinNoise(shake.noiseSeedY, sampleTimeY) - 0.5f) * 2f;

            shakeOffset += new Vector3(sampleX, sampleY, 0f) * decayingMagnitude;
            // ActiveShake is a struct, so the updated elapsed must be written back into the list.
            activeShakes[i] = shake;
        }

        if (maxCombinedMagnitude > 0f)
        {
            // Caps the length of the summed offset; for example, two full 0.1 shakes pointing the
            // same way give at most 0.12.
            shakeOffset = Vector3.ClampMagnitude(shakeOffset, maxCombinedMagnitude);
        }

        appliedShakeOffset = shakeOffset;
    }

    private void EnqueueShake(float duration, float magnitude)
    {
        // Adds no new shake after game over, for non-positive input, or with the screenshake
        // setting off; shakes already running keep playing.
        if (GameManager.Instance.isGameOver) return;

        if (duration <= 0f || magnitude <= 0f)
        {
            return;
        }

        if (!IsAllowedToPlayShakes())
        {
            return;
        }

        activeShakes.Add(new ActiveShake
        {
            duration = duration,
            elapsed = 0f,
            magnitude = magnitude,
            noiseSeedX = UnityEngine.Random.value * 1000f,
            noiseSeedY = UnityEngine.Random.value * 1000f + 37f
        });
    }
}
