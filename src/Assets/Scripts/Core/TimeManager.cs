/*
 * Drives Unity's global Time.timeScale from a set of named requests, so several systems can slow
 * or stop time without overwriting each other. Each request is stored by id with a priority and an
 * increasing sequence number, and after every change the winning request is recomputed and written
 * to Time.timeScale, falling back to 1 when none remain. Timed requests remove themselves through
 * a realtime coroutine, and setting or resetting an id first cancels any removal still pending for
 * it. The first instance persists across scenes, and any later copy destroys its own GameObject in
 * Awake.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TimeManager : MonoBehaviour
{
    public static TimeManager Instance;

    private readonly Dictionary<string, TimeScaleRequest> activeRequests = new();
    private readonly Dictionary<string, Coroutine> resetCoroutines = new();
    /// <summary>
    /// Incremented before each store, so among requests of equal priority the most recently set one
    /// wins, and re-setting an existing id moves it to the front.
    /// </summary>
    private long nextSequence;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        // No requests exist yet, so this resets Time.timeScale to 1.
        ApplyActiveTimeScale();
    }

    private void OnDestroy()
    {
        // A duplicate destroyed in Awake returns here, so it cannot clear the scale the live
        // instance owns.
        if (Instance != this)
        {
            return;
        }

        ClearAllTimeScales();
        Instance = null;
    }

    public void SetTimeScale(string id, float timeScale, int priority)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            Debug.LogError($"{nameof(TimeManager)}.{nameof(SetTimeScale)} requires a non-empty {nameof(id)}.");
            return;
        }

        if (timeScale < 0f)
        {
            Debug.LogError($"{nameof(TimeManager)}.{nameof(SetTimeScale)} received a negative time scale for id '{id}'.");
            return;
        }

        // Stops an earlier SlowTime timer for this id from later removing this new request.
        CancelScheduledReset(id);
        activeRequests[id] = new TimeScaleRequest
        {
            Id = id,
            TimeScale = timeScale,
            Priority = priority,
            Sequence = ++nextSequence
        };

        ApplyActiveTimeScale();
    }

    public void SlowTime(string id, float duration, float timeScale, int priority)
    {
        SetTimeScale(id, timeScale, priority);
        CancelScheduledReset(id);
        // The removal waits real seconds, so the delay is not stretched by the scale it applies;
        // SlowTime("hit", 0.2f, 0.1f, 5) holds 0.1 for 0.2 unscaled seconds.
        resetCoroutines[id] = StartCoroutine(ResetTimeScaleAfterDelay(id, duration));
    }

    public void ResetTimeScale(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        CancelScheduledReset(id);
        activeRequests.Remove(id);
        ApplyActiveTimeScale();
    }

    public bool HasTimeScale(string id)
    {
        return !string.IsNullOrWhiteSpace(id) && activeRequests.ContainsKey(id);
    }

    public void ClearAllTimeScales()
    {
        // Pending timers are stopped so none fires after the clear and touches a request set
        // later.
        foreach (Coroutine coroutine in resetCoroutines.Values)
        {
            if (coroutine is not null)
            {
                StopCoroutine(coroutine);
            }
        }

        resetCoroutines.Clear();
        activeRequests.Clear();
        Time.timeScale = 1f;
    }

    private IEnumerator ResetTimeScaleAfterDelay(string id, float duration)
    {
        // A scaled wait would never end while Time.timeScale is 0.
        yield return new WaitForSecondsRealtime(duration);
        // The finished timer drops its own handle, so resetCoroutines holds only timers that are
        // still pending.
        resetCoroutines.Remove(id);
        activeRequests.Remove(id);
        ApplyActiveTimeScale();
    }

    private void CancelScheduledReset(string id)
    {
        if (!resetCoroutines.TryGetValue(id, out Coroutine coroutine))
        {
            return;
        }

        if (coroutine is not null)
        {
            StopCoroutine(coroutine);
        }

        resetCoroutines.Remove(id);
    }

    private void ApplyActiveTimeScale()
    {
        if (activeRequests.Count == 0)
        {
            Time.timeScale = 1f;
            return;
        }

        // Highest priority wins, and ties go to the higher sequence. With A (priority 2, scale
        // 0.5, seq 1), B (priority 2, scale 0, seq 2) and C (priority 1, scale 0.2, seq 3), the
        // result is 0.
        Time.timeScale = activeRequests.Values
            .OrderByDescending(request => request.Priority)
            .ThenByDescending(request => request.Sequence)
            .First()
            .TimeScale;
    }

    private sealed class TimeScaleRequest
    {
        public string Id;
        public float TimeScale;
        public int Priority;
        public long Sequence;
    }
}
