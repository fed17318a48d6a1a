/*
 * Moves this object toward the world point under the cursor each frame, pushed slightly ahead in
 * the direction the cursor is moving. Update reads the cursor from CursorPositionManager and
 * derives a smoothed cursor velocity from the previous sample. It then offsets the target by that
 * velocity and eases toward it with frame-rate independent smoothing, holding z at fixedZ when
 * lockZ is set.
 */
using UnityEngine;

public class MouseFollower : MonoBehaviour
{
    public Camera targetCamera;
    public float followLerp = 14f;
    public float oversteerAmount = 0.18f;
    public float oversteerSmoothing = 20f;
    public float maxOversteerDistance = 1.5f;
    public bool lockZ = true;
    public float fixedZ = 0f;

    private Vector3 lastMouseWorld;
    private Vector3 smoothedMouseVelocity;
    private bool hasLastMouseSample;

    private void Awake()
    {
        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }

        if (lockZ)
        {
            transform.position = new Vector3(transform.position.x, transform.position.y, fixedZ);
        }
    }

    private void Update()
    {
        if (targetCamera == null)
        {
            return;
        }

        Vector3 mouseScreen = CursorPositionManager.Instance.GetCursorPosition();
        Vector3 mouseWorld = targetCamera.ScreenToWorldPoint(mouseScreen);

        if (lockZ)
        {
            mouseWorld.z = fixedZ;
        }

        // The floor keeps the velocity division finite on a zero-length frame.
        float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
        if (!hasLastMouseSample)
        {
            // The first sample seeds the previous position, so the first velocity is zero instead
            // of a jump from the origin.
            lastMouseWorld = mouseWorld;
            hasLastMouseSample = true;
        }

        Vector3 instantVelocity = (mouseWorld - lastMouseWorld) / deltaTime;
        // Blending by 1 - exp(-k·dt) smooths equally over time at any frame rate; e.g. k = 20 and
        // dt = 1/60 takes about 28% of the new velocity.
        smoothedMouseVelocity = Vector3.Lerp(smoothedMouseVelocity, instantVelocity, 1f - Mathf.Exp(-oversteerSmoothing * deltaTime));

        Vector3 oversteerOffset = smoothedMouseVelocity * oversteerAmount;
        // The lead is velocity times oversteerAmount, capped at maxOversteerDistance; e.g. 10
        // units/s × 0.18 = 1.8, clamped to 1.5.
        oversteerOffset = Vector3.ClampMagnitude(oversteerOffset, maxOversteerDistance);
        Vector3 targetPosition = mouseWorld + oversteerOffset;

        transform.position = Vector3.Lerp(transform.position, targetPosition, 1f - Mathf.Exp(-followLerp * deltaTime));

        if (lockZ)
        {
            transform.position = new Vector3(transform.position.x, transform.position.y, fixedZ);
        }

        lastMouseWorld = mouseWorld;
    }
}
