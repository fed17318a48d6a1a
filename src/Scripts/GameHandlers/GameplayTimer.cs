/*
 * Singleton that adds real frame time to a running total every frame, unaffected by
 * Time.timeScale, and survives scene loads; after claiming Instance it calls
 * SaveSystem.ApplyLoadedPlaytimeToTimer.
 */
using UnityEngine;

/// <summary>Tracks elapsed gameplay time in unscaled seconds.</summary>
public class GameplayTimer : MonoBehaviour
{
    private float elapsedTime;

    public static GameplayTimer Instance { get; private set; }

    public float ElapsedTime => elapsedTime;

    private void Awake()
    {
        // A second copy destroys its own GameObject, so the first timer and its running total are
        // the ones kept.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        SaveSystem.ApplyLoadedPlaytimeToTimer();
    }

    public void SetTimer(float time)
    {
        elapsedTime = time;
    }

    private void Update()
    {
        elapsedTime += Time.unscaledDeltaTime;
    }

    public void ResetTimer()
    {
        elapsedTime = 0;
    }

    public float GetElaspedMinutes()
    {
        // Rounds to the nearest whole minute: 89 seconds gives 1.48 and returns 1, and 100 seconds
        // gives 1.67 and returns 2.
        return Mathf.RoundToInt(elapsedTime / 60f);
    }
}
