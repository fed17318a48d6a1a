/*
 * Counts kills toward a goal and shows the tally as pulsing text once a threshold is passed.
 * Reaching the goal plays particles and a sound once, and can give the main menu spawner a new
 * enemy pool and faster wave settings. AddKill drives all of this, and ResetCounter restores the
 * hidden zero state and the spawner's pool. Start caches the text's scale before the first reset,
 * so pulses return to that scale.
 */
using Febucci.TextAnimatorForUnity.TextMeshPro;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class ClownCounter : MonoBehaviour
{
    /// <summary>
    /// Set to the last instance that ran Awake.
    /// </summary>
    public static ClownCounter Instance;

    [Header("Counter")]
    [SerializeField] private int showCounterAtKills = 20;
    [SerializeField] private int killGoal = 1000;
    [SerializeField] private TextAnimator_TMP counterText;
    [SerializeField] private float pulseScaleMultiplier = 1.1f;
    [SerializeField] private float pulseUpDuration = 0.05f;
    [SerializeField] private float pulseDownDuration = 0.12f;

    [Header("Goal Reward")]
    [SerializeField] private ParticleSystem goalParticles;
    [SerializeField] private AudioResource goalSound;
    [SerializeField] private List<EnemyType> goalEnemyPool = new List<EnemyType>();

    private int kills;
    /// <summary>
    /// Makes ReachGoal fire only once until ResetCounter runs.
    /// </summary>
    private bool goalReached;
    private Vector3 counterTextOriginalScale = Vector3.one;
    private Coroutine counterPulseCoroutine;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        if (counterText != null)
        {
            counterTextOriginalScale = counterText.transform.localScale;
        }

        ResetCounter();
    }

    public void ResetCounter()
    {
        kills = 0;
        goalReached = false;

        if (counterText != null)
        {
            StopCounterPulse();
            counterText.gameObject.SetActive(false);
            // A stopped pulse can leave the text enlarged, so the scale is restored here.
            counterText.transform.localScale = counterTextOriginalScale;
            counterText.SetText(FormatCounter());
        }

        MainMenuSpawner.Instance?.ResetEnemyPool();
    }

    public void AddKill()
    {
        kills += 1;
        UpdateCounterText();

        if (!goalReached && kills >= killGoal)
        {
            ReachGoal();
        }
    }

    private void UpdateCounterText()
    {
        if (counterText == null)
        {
            return;
        }

        // The text stays hidden until showCounterAtKills is reached; from then on, every kill
        // refreshes and pulses it.
        if (kills >= showCounterAtKills && !counterText.gameObject.activeSelf)
        {
            counterText.gameObject.SetActive(true);
        }

        if (counterText.gameObject.activeSelf)
        {
            counterText.SetText(FormatCounter());
            PulseCounterText();
        }
    }

    private void PulseCounterText()
    {
        // A running pulse is stopped first so that two coroutines never write the scale at once.
        // The new pulse starts from whatever scale the old one left.
        StopCounterPulse();
        counterPulseCoroutine = StartCoroutine(PulseCounterTextRoutine());
    }

    private void StopCounterPulse()
    {
        if (counterPulseCoroutine == null)
        {
            return;
        }

        StopCoroutine(counterPulseCoroutine);
        counterPulseCoroutine = null;
    }

    private IEnumerator PulseCounterTextRoutine()
    {
        Transform textTransform = counterText.transform;
        Vector3 targetScale = counterTextOriginalScale * pulseScaleMultiplier;

        yield return LerpCounterScale(textTransform.localScale, targetScale, pulseUpDuration);
        yield return LerpCounterScale(textTransform.localScale, counterTextOriginalScale, pulseDownDuration);

        // Snaps exactly back to the original scale, then marks that no pulse is running.
        textTransform.localScale = counterTextOriginalScale;
        counterPulseCoroutine = null;
    }

    private IEnumerator LerpCounterScale(Vector3 from, Vector3 to, float duration)
    {
        // A duration of 0 or less jumps straight to the end scale.
        if (duration <= 0f)
        {
            counterText.transform.localScale = to;
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            counterText.transform.localScale = Vector3.Lerp(from, to, t);
            yield return null;
        }

        counterText.transform.localScale = to;
    }

    private string FormatCounter()
    {
        // The shown count is capped: 1200 kills with a goal of 1000 reads 1000/1000.
        return string.Format("{0}/{1}", Mathf.Min(kills, killGoal), killGoal);
    }

    private void ReachGoal()
    {
        goalReached = true;

        // If no particles are assigned here, the game manager's confetti and fireworks play
        // instead.
        if (goalParticles != null)
        {
            goalParticles.Play();
        }
        else
        {
            GameManager.Instance?.confettiParticles?.Play();
            GameManager.Instance?.fireworksParticles?.Play();
        }

        if (goalSound != null)
        {
            AudioManager.Instance?.PlayGameSoundHighPriority(goalSound);
        }

        // The spawner settings change only when a goal pool is configured.
        if (goalEnemyPool.Count > 0)
        {
            MainMenuSpawner.Instance?.SwapEnemyPool(goalEnemyPool);
            MainMenuSpawner.Instance.spawnInterval = 3;
            MainMenuSpawner.Instance.minEnemiesPerWave = 6;
            MainMenuSpawner.Instance.maxEnemiesPerWave = 10;
        }
    }
}
