/*
 * Glides this object to a per-click local position with a smoothed ease on unscaled time. Each
 * call stops any glide in progress and starts from wherever the object currently is. A click count
 * outside the list is ignored.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Outro scenery that glides to a new local position on each crown click.</summary>
public class OutroElement : MonoBehaviour
{
    [Tooltip("Local position reached after each crown click (index = clicks before this one).")]
    [SerializeField] private List<Vector3> clickPositions = new List<Vector3>();
    [SerializeField, Min(0f)] private float moveDuration = 0.4f;

    private Coroutine moveRoutine;

    public void MoveToClickPosition(int clickCount)
    {
        if (clickCount < 0 || clickCount >= clickPositions.Count)
        {
            return;
        }

        if (moveRoutine != null)
        {
            StopCoroutine(moveRoutine);
        }

        moveRoutine = StartCoroutine(MoveTo(clickPositions[clickCount]));
    }

    private IEnumerator MoveTo(Vector3 target)
    {
        Vector3 start = transform.localPosition;
        float elapsed = 0f;

        while (elapsed < moveDuration)
        {
            // Unscaled time keeps the glide moving while Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            // SmoothStep eases both ends; halfway through the time it is exactly halfway.
            transform.localPosition = Vector3.Lerp(start, target, Mathf.SmoothStep(0f, 1f, elapsed / moveDuration));
            yield return null;
        }

        // Snaps to the exact target, which also covers a zero duration where the loop never runs.
        transform.localPosition = target;
        moveRoutine = null;
    }
}
