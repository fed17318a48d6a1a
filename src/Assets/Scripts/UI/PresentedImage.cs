/*
 * Makes a UI element float by adding three independent sine waves: a vertical offset and small Y
 * and Z rotations, each mapped into its own range. Awake records the base position and rotation
 * and, if enabled, random phases so copies do not move in lockstep. Update adds the offsets to
 * that base each frame, and OnDisable restores the base pose.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(RectTransform))]
public sealed class PresentedImage : MonoBehaviour
{
    [Header("Vertical Movement")]
    [SerializeField]
    private Vector2 verticalOffsetRange = new Vector2(-10f, 10f);
    [SerializeField]
    [Min(0f)]
    private float verticalCyclesPerSecond = 0.5f;

    [Header("Y Rotation")]
    [SerializeField]
    private Vector2 yRotationRange = new Vector2(-4f, 9f);
    [SerializeField]
    [Min(0f)]
    private float yRotationCyclesPerSecond = 0.35f;

    [Header("Z Rotation")]
    [SerializeField]
    private Vector2 zRotationRange = new Vector2(-2f, 10f);
    [SerializeField]
    [Min(0f)]
    private float zRotationCyclesPerSecond = 0.25f;

    [Header("Timing")]
    [SerializeField]
    private bool randomizeTimeOffsets = true;
    [SerializeField]
    private bool useUnscaledTime = true;

    /// <summary>
    /// One full sine period, used both for phases and to turn cycles per second into radians.
    /// </summary>
    private const float FullCircleRadians = Mathf.PI * 2f;

    private RectTransform rectTransform;
    private Vector2 baseAnchoredPosition;
    private Quaternion baseLocalRotation;
    private float verticalPhase;
    private float yRotationPhase;
    private float zRotationPhase;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        baseAnchoredPosition = rectTransform.anchoredPosition;
        baseLocalRotation = rectTransform.localRotation;

        if (randomizeTimeOffsets)
        {
            // Each wave gets its own random starting point in its cycle.
            verticalPhase = UnityEngine.Random.Range(0f, FullCircleRadians);
            yRotationPhase = UnityEngine.Random.Range(0f, FullCircleRadians);
            zRotationPhase = UnityEngine.Random.Range(0f, FullCircleRadians);
        }
    }

    private void Update()
    {
        // Unscaled time keeps the motion going when Time.timeScale is 0.
        float currentTime = useUnscaledTime ? Time.unscaledTime : Time.time;

        Vector2 anchoredPosition = baseAnchoredPosition;
        anchoredPosition.y += EvaluateWave(verticalOffsetRange, verticalCyclesPerSecond, verticalPhase, currentTime);
        rectTransform.anchoredPosition = anchoredPosition;

        float yRotationOffset = EvaluateWave(yRotationRange, yRotationCyclesPerSecond, yRotationPhase, currentTime);
        float zRotationOffset = EvaluateWave(zRotationRange, zRotationCyclesPerSecond, zRotationPhase, currentTime);
        // The offset rotation is multiplied after the base, so it is applied in the base
        // rotation's local frame.
        rectTransform.localRotation = baseLocalRotation * Quaternion.Euler(0f, yRotationOffset, zRotationOffset);
    }

    private void OnDisable()
    {
        if (rectTransform == null)
        {
            return;
        }

        rectTransform.anchoredPosition = baseAnchoredPosition;
        rectTransform.localRotation = baseLocalRotation;
    }

    /// <summary>
    /// Maps a sine from -1..1 to 0..1 and lerps across the range. Example: range (-10,10) with the
    /// sine at 0 gives 0.5, so the offset is 0. At 0.5 cycles per second one full swing takes 2 s.
    /// </summary>
    private static float EvaluateWave(Vector2 range, float cyclesPerSecond, float phase, float currentTime)
    {
        float normalizedWave = Mathf.Sin((currentTime * cyclesPerSecond * FullCircleRadians) + phase);
        return Mathf.Lerp(range.x, range.y, (normalizedWave + 1f) * 0.5f);
    }
}
