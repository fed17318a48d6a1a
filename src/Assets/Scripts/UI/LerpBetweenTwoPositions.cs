/*
 * Moves the object back and forth between two local positions, using a speed and start delay drawn
 * at random each time it is enabled, so several copies move out of step.
 */
using UnityEngine;

public class LerpBetweenTwoPositions : MonoBehaviour
{
    [SerializeField] private Vector3 positionA;
    [SerializeField] private Vector3 positionB;
    [SerializeField] private float minSpeed = 1f;
    [SerializeField] private float maxSpeed = 3f;
    [SerializeField] private float minTimeOffset;
    [SerializeField] private float maxTimeOffset = 2f;
    private float duration = 1f;
    private float speed = 1f;
    private float elapsedTime = 0f;
    private float timeOffset = 0f;

    private void OnEnable()
    {
        timeOffset = UnityEngine.Random.Range(minTimeOffset, maxTimeOffset);
        speed = UnityEngine.Random.Range(minSpeed, maxSpeed);
        // Duration is one leg: speed 2 makes each pass from A to B take 0.5 seconds.
        duration = 1 / speed;
    }

    private void Update()
    {
        elapsedTime += Time.deltaTime;

        if (elapsedTime < timeOffset)
        {
            return;
        }
        else
        {
            float adjustedElapsedTime = elapsedTime - timeOffset;
            // Even legs run A to B and odd legs B to A; 1.3 seconds with duration 0.5 is leg 2 at
            // t 0.6.
            int cycle = Mathf.FloorToInt(adjustedElapsedTime / duration);
            float t = (adjustedElapsedTime % duration) / duration;

            Vector3 start;
            Vector3 end;

            if (cycle % 2 == 0)
            {
                // A → B
                start = positionA;
                end = positionB;
            }
            else
            {
                // B → A
                start = positionB;
                end = positionA;
            }

            transform.localPosition = Vector3.Lerp(start, end, t);
        }
    }
}
