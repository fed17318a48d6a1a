/*
 * Each update counts the enemies and defenders within captureRadius of the centre. A 0-to-1
 * capture value rises while only enemies are there and falls while only defenders are, and
 * UpdateCapture returns true once it reaches 1. Init enables this only for levels whose mode uses
 * King of the Hill, and shows or hides the UI to match.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// King of the Hill levels: enemies standing in the centre with no defender there capture it over time;
/// defenders alone in the centre win it back. A full capture ends the run.
/// </summary>
public class KingOfTheHillManager : MonoBehaviour
{
    [Header("Capture Area")]
    [SerializeField] private Vector2 captureCenterPosition;
    [SerializeField, Min(0.1f)] private float captureRadius = 2f;
    [Tooltip("Seconds enemies must hold the centre, uncontested, to capture it.")]
    [SerializeField, Min(0.1f)] private float captureDuration = 15f;
    [Tooltip("Seconds defenders alone in the centre need to win back a full capture.")]
    [SerializeField, Min(0.1f)] private float recoverDuration = 10f;

    [Header("UI")]
    [SerializeField] private Slider captureSlider;
    [SerializeField] private TextMeshProUGUI captureText;

    /// <summary>
    /// Reused buffers, filled by the managers' range queries on every UpdateCapture.
    /// </summary>
    private readonly List<Enemy> enemiesInArea = new List<Enemy>(16);
    private readonly List<Defender> defendersInArea = new List<Defender>(16);
    private bool active;
    private float captureProgress;

    public Vector2 CaptureCenterPosition => captureCenterPosition;

    public void Init()
    {
        Level level = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;
        active = level != null && level.mode.UsesKingOfTheHill();
        captureProgress = 0f;
        if (captureSlider != null)
        {
            captureSlider.gameObject.SetActive(active);
        }

        if (captureText != null)
        {
            captureText.gameObject.SetActive(active);
        }

        UpdateUI();
    }

    // True once the enemies have captured the centre.
    public bool UpdateCapture()
    {
        if (!active)
        {
            return false;
        }

        EnemyManager.Instance.GetEnemiesInRange(captureCenterPosition, captureRadius, enemiesInArea);
        DefenderManager.Instance.GetDefendersInRange(captureCenterPosition, captureRadius, defendersInArea);
        // Example: with captureDuration 15, each second with only enemies present adds 1/15, so an
        // uncontested centre falls in 15 seconds. With recoverDuration 10, a full capture drains
        // in 10 seconds.
        if (enemiesInArea.Count > 0 && defendersInArea.Count == 0)
        {
            captureProgress = Mathf.Min(1f, captureProgress + Time.deltaTime / captureDuration);
        }
        else if (defendersInArea.Count > 0 && enemiesInArea.Count == 0)
        {
            captureProgress = Mathf.Max(0f, captureProgress - Time.deltaTime / recoverDuration);
        }

        // A centre that is contested or empty skips both branches and leaves the progress where it
        // was.
        UpdateUI();
        return captureProgress >= 1f;
    }

    private void UpdateUI()
    {
        if (captureSlider != null)
        {
            captureSlider.value = captureProgress;
        }

        if (captureText != null)
        {
            // Floored, so 0.996 shows 99%, and 100% appears only on a full capture.
            captureText.text = $"{Mathf.FloorToInt(captureProgress * 100f)}%";
        }
    }
}
