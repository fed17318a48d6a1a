/*
 * Fades a bar overlay's CanvasGroup in and out. It turns its child objects on before a fade and
 * turns them off after fading to zero. A single static Instance is kept, and later copies destroy
 * their whole GameObject. Showing is skipped when the Cinematics setting is false, and
 * AnimateForDuration shows the bars, waits and hides them.
 */
using System.Collections;
using UnityEngine;

/// <summary>Animates cinematic bar UI over its canvas group alpha.</summary>
public class CinematicBars : MonoBehaviour
{
    private CanvasGroup canvasGroup;
    private Coroutine fadeRoutine;

    public static CinematicBars Instance { get; private set; }

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            // Read only on the first instance; a destroyed duplicate never reaches it.
            canvasGroup = GetComponent<CanvasGroup>();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public bool IsAllowedToShow()
    {
        return AllSettingsManager.Instance.Get<bool>(SettingType.Cinematics);
    }

    public void AnimateOn()
    {
        if (!IsAllowedToShow())
        {
            return;
        }
        if (fadeRoutine != null)
        {
            StopCoroutine(fadeRoutine);
        }
        // Stopping the previous fade first keeps two routines from writing alpha together.
        fadeRoutine = StartCoroutine(AnimateAlpha(0f, 1f, 0.5f));
    }

    public void AnimateOff()
    {
        fadeRoutine = StartCoroutine(AnimateAlpha(1f, 0f, 0.5f));
    }

    public void AnimateForDuration(float duration)
    {
        if (!IsAllowedToShow())
        {
            return;
        }
        StartCoroutine(AnimateForDurationRoutine(duration));
    }

    public bool IsShowing()
    {
        return canvasGroup != null && canvasGroup.alpha > 0f;
    }

    IEnumerator AnimateForDurationRoutine(float duration)
    {
        AnimateOn();
        // WaitForSeconds uses scaled time, so the hold pauses at time scale 0.
        yield return new WaitForSeconds(duration);
        AnimateOff();
    }

    IEnumerator AnimateAlpha(float startAlpha, float endAlpha, float duration)
    {
        // A fade whose end alpha is already set returns at once and leaves the children as they
        // are.
        if (endAlpha == canvasGroup.alpha)
        {
            yield break;
        }

        float elapsed = 0f;

        // Children are enabled first so a fade-in from a hidden state is visible.
        foreach (Transform child in transform)
        {
            child.gameObject.SetActive(true);
        }

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Uses scaled time, and Mathf.Lerp clamps t to 1, so an overshooting last frame still
            // lands on endAlpha.
            canvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, elapsed / duration);
            yield return null;
        }

        canvasGroup.alpha = endAlpha;

        // Only a full fade-out disables the children.
        if (endAlpha == 0f)
        {
            foreach (Transform child in transform)
            {
                child.gameObject.SetActive(false);
            }
        }
    }
}
