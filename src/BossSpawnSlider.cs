/*
 * Drives a boss bar from a BossSpawner, picking one of three states each frame. Before the boss
 * spawns, the slider fills with spawn progress, and the countdown text and skull shake harder as
 * time runs out. Once a boss has spawned, the countdown is hidden, the boss name appears and the
 * skull plays one scale pulse. While a crowned boss is alive, the slider tracks its health and the
 * skull pulses continuously. Every shake and pulse is applied on top of the positions and scales
 * captured in Awake, and later reset back to them. The spawner's Initialized event returns
 * everything to the countdown state.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BossSpawnSlider : MonoBehaviour
{
    [SerializeField]
    private BossSpawner bossSpawner;
    [SerializeField]
    private TextMeshProUGUI countdownText;
    [SerializeField]
    private TextMeshProUGUI bossNameText;
    [SerializeField]
    private Image skullIcon;
    /// <summary>
    /// At or above this many remaining seconds there is no shake. Below it, urgency rises linearly
    /// to 1 at zero.
    /// </summary>
    [SerializeField]
    private float shakeStartsAtSeconds = 6f;
    [SerializeField]
    private float maxShakeDistance = 12f;
    [SerializeField]
    private float minShakeFrequency = 1.5f;
    [SerializeField]
    private float maxShakeFrequency = 10f;
    [SerializeField]
    private float skullPulseDuration = 0.22f;
    [SerializeField]
    private float skullPulseScaleMultiplier = 1.4f;
    [SerializeField]
    private float skullAlivePulseSpeed = 1.6f;
    [SerializeField]
    private float skullAlivePulseScaleMultiplier = 1.12f;

    private Slider slider;
    private CanvasGroup canvasGroup;
    private RectTransform countdownRect;
    private RectTransform skullRect;
    private Vector2 countdownBasePosition;
    private Vector2 skullBasePosition;
    private Vector3 countdownBaseScale;
    private Vector3 skullBaseScale;
    /// <summary>
    /// Seconds left in the one-shot spawn pulse. While it is above zero, it overrides the idle and
    /// alive scales.
    /// </summary>
    private float skullPulseTimer;
    /// <summary>
    /// Set once the spawn pulse has started for the current boss, so the pulse is not restarted
    /// every frame. It is cleared when the countdown state returns or the spawner resets.
    /// </summary>
    private bool skullPulsePlayed;
    /// <summary>
    /// The description whose localized name is already in bossNameText, so the text is rewritten
    /// only when the boss changes.
    /// </summary>
    private EnemyDescription displayedBossDescription;

    private void Awake()
    {
        slider = GetComponent<Slider>();
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        countdownRect = countdownText != null ? countdownText.rectTransform : null;
        skullRect = skullIcon != null ? skullIcon.rectTransform : null;

        // Shake offsets and pulse scales are applied relative to these captured values and reset
        // back to them.
        if (countdownRect != null)
        {
            countdownBasePosition = countdownRect.anchoredPosition;
            countdownBaseScale = countdownRect.localScale;
        }

        if (skullRect != null)
        {
            skullBasePosition = skullRect.anchoredPosition;
            skullBaseScale = skullRect.localScale;
        }
    }

    private void OnEnable()
    {
        if (bossSpawner != null)
        {
            bossSpawner.Initialized += HandleBossSpawnerReset;
        }

        // Called directly so the bar starts in the countdown state even before the spawner raises
        // Initialized.
        HandleBossSpawnerReset();
    }

    private void Update()
    {
        // With no GameManager the bar stays visible. Otherwise it is hidden only while the level
        // mode equals the enum's default value.
        bool visible = GameManager.Instance == null || GameManager.Instance.GetCurrentLevelMode() != default(LevelMode);
        canvasGroup.alpha = visible ? 1f : 0f;
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;

        if (!visible)
        {
            return;
        }

        if (bossSpawner == null)
        {
            return;
        }

        float remainingSeconds = bossSpawner.RemainingSeconds;

        // A living crowned boss takes priority over both the spawned and countdown states.
        if (bossSpawner.CrownedBossAlive)
        {
            ResetShakeState();
            SetCountdownVisible(false);
            SetSkullVisible(true);
            UpdateBossName();
            slider.value = bossSpawner.CrownedBossHealthProgress;
            // If a spawn pulse is still running it finishes first, and then the continuous alive
            // pulse takes over.
            UpdateSkullVisuals(true);
            return;
        }

        if (bossSpawner.BossSpawned)
        {
            ResetShakeState();
            SetCountdownVisible(false);
            UpdateBossName();
            if (bossSpawner.CrownedBossDefeated)
            {
                slider.value = 0f;
                SetSkullVisible(false);
                ResetPulseState();
                return;
            }

            SetSkullVisible(true);
            slider.value = 1f;
            if (!skullPulsePlayed)
            {
                skullPulsePlayed = true;
                skullPulseTimer = skullPulseDuration;
            }

            UpdateSkullVisuals(false);
            return;
        }

        SetBossNameVisible(false);

        // A pulse cut off by a return to the countdown is cancelled, so the skull goes back to its
        // base scale.
        if (skullPulseTimer > 0f)
        {
            ResetPulseState();
        }

        skullPulsePlayed = false;
        slider.value = bossSpawner.SpawnProgress;
        SetCountdownVisible(true);
        SetSkullVisible(true);

        if (countdownText != null)
        {
            // Invariant culture keeps a period as the decimal separator in every locale; for
            // example, 7.5 shows as "7.50".
            countdownText.text = remainingSeconds.ToString("0.00", CultureInfo.InvariantCulture);
        }

        UpdateShakeState(remainingSeconds);
        UpdateSkullVisuals(false);
    }

    private void OnDisable()
    {
        if (bossSpawner != null)
        {
            bossSpawner.Initialized -= HandleBossSpawnerReset;
        }

        ResetShakeState();
        ResetPulseState();
    }

    private void UpdateShakeState(float remainingSeconds)
    {
        // With shakeStartsAtSeconds 6 and 3 seconds left, 3/6 = 0.5, so urgency is 1 − 0.5 = 0.5.
        // Six or more seconds gives 0, and zero seconds gives 1. The 0.01 floor prevents a
        // division by zero.
        float normalized = 1f - Mathf.Clamp01(remainingSeconds / Mathf.Max(0.01f, shakeStartsAtSeconds));
        ApplyShake(countdownRect, countdownBasePosition, normalized, 0f);
        // The 0.35 second phase offset keeps the skull from moving in step with the countdown
        // text.
        ApplyShake(skullRect, skullBasePosition, normalized, 0.35f);
    }

    private void ApplyShake(RectTransform target, Vector2 basePosition, float normalizedUrgency, float phaseOffset)
    {
        if (target == null)
        {
            return;
        }

        if (normalizedUrgency <= 0f)
        {
            target.anchoredPosition = basePosition;
            return;
        }

        // Distance grows with the square of urgency, while frequency grows linearly. At urgency
        // 0.5 with the defaults, the offset reaches 12 × 0.25 = 3 units at Lerp(1.5, 10, 0.5) =
        // 5.75 cycles per second.
        float intensity = maxShakeDistance * normalizedUrgency * normalizedUrgency;
        float frequency = Mathf.Lerp(minShakeFrequency, maxShakeFrequency, normalizedUrgency);
        float time = (Time.unscaledTime + phaseOffset) * frequency * Mathf.PI * 2f;
        // The y axis runs at 1.17 times the x rate, so the motion drifts instead of tracing a
        // fixed circle.
        Vector2 offset = new Vector2(Mathf.Sin(time), Mathf.Cos(time * 1.17f));
        target.anchoredPosition = basePosition + offset * intensity;
    }

    private void UpdateSkullVisuals(bool useAlivePulse)
    {
        if (skullRect == null)
        {
            return;
        }

        if (skullPulseTimer > 0f)
        {
            UpdateSpawnPulse();
            return;
        }

        if (useAlivePulse)
        {
            // Maps the sine from −1..1 to 0..1. The scale then swings between the base and
            // skullAlivePulseScaleMultiplier times it, at skullAlivePulseSpeed cycles per second
            // of unscaled time.
            float alivePulse = (Mathf.Sin(Time.unscaledTime * skullAlivePulseSpeed * Mathf.PI * 2f) + 1f) * 0.5f;
            float aliveScale = Mathf.Lerp(1f, skullAlivePulseScaleMultiplier, alivePulse);
            skullRect.localScale = skullBaseScale * aliveScale;
            return;
        }

        skullRect.localScale = skullBaseScale;
    }

    private void UpdateSpawnPulse()
    {
        if (skullRect == null)
        {
            return;
        }

        if (skullPulseTimer <= 0f)
        {
            skullRect.localScale = skullBaseScale;
            return;
        }

        skullPulseTimer = Mathf.Max(0f, skullPulseTimer - Time.unscaledDeltaTime);
        // normalized goes from 0 to 1 as the timer runs out. The first 35 percent scales up to the
        // multiplier and the remaining 65 percent scales back to 1. With the defaults and 0.11 s
        // left, normalized is 0.5, so the scale is Lerp(1.4, 1, 0.15 / 0.65) ≈ 1.31.
        float normalized = 1f - (skullPulseTimer / Mathf.Max(0.01f, skullPulseDuration));
        float pulseProgress = normalized < 0.35f
            ? Mathf.Lerp(1f, skullPulseScaleMultiplier, normalized / 0.35f)
            : Mathf.Lerp(skullPulseScaleMultiplier, 1f, (normalized - 0.35f) / 0.65f);
        skullRect.localScale = skullBaseScale * pulseProgress;
    }

    /// <summary>
    /// This also restores the countdown scale. The skull's scale is left to ResetPulseState.
    /// </summary>
    private void ResetShakeState()
    {
        if (countdownRect != null)
        {
            countdownRect.anchoredPosition = countdownBasePosition;
            countdownRect.localScale = countdownBaseScale;
        }

        if (skullRect != null)
        {
            skullRect.anchoredPosition = skullBasePosition;
        }
    }

    private void ResetPulseState()
    {
        skullPulseTimer = 0f;
        if (skullRect != null)
        {
            skullRect.localScale = skullBaseScale;
        }
    }

    private void HandleBossSpawnerReset()
    {
        slider.value = 0f;
        skullPulsePlayed = false;
        // Cleared so the next boss's name is written even if it shares a description with the last
        // one.
        displayedBossDescription = null;
        ResetShakeState();
        ResetPulseState();
        SetCountdownVisible(true);
        SetSkullVisible(true);
        SetBossNameVisible(false);

        if (bossNameText != null)
        {
            bossNameText.text = string.Empty;
        }

        if (countdownText != null && bossSpawner != null)
        {
            countdownText.text = bossSpawner.secondsUntilSpawn.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    private void SetCountdownVisible(bool visible)
    {
        if (countdownText != null)
        {
            countdownText.enabled = visible;
        }
    }

    private void SetSkullVisible(bool visible)
    {
        if (skullIcon != null)
        {
            skullIcon.enabled = visible;
        }
    }

    private void UpdateBossName()
    {
        if (bossNameText == null)
        {
            return;
        }

        EnemyDescription description = bossSpawner.SpawnedBossDescription;
        SetBossNameVisible(description != null);

        // Skips re-localizing while the same boss is still shown. The name stays visible only
        // while a description exists.
        if (description == null || description == displayedBossDescription)
        {
            return;
        }

        displayedBossDescription = description;
        bossNameText.text = description.GetLocalizedName();
    }

    private void SetBossNameVisible(bool visible)
    {
        if (bossNameText != null)
        {
            bossNameText.enabled = visible;
        }
    }
}
