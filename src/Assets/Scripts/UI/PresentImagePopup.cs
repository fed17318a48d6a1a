/*
 * Shows a defender's icon and name in a CanvasGroup that fades in, holds, fades out on unscaled
 * time and then deactivates itself. Awake makes the group transparent, non-interactive and ignored
 * by raycasts. Play fills in the content, activates the object and restarts the sequence, cutting
 * off any running one. Each fade starts from the current alpha, so replaying during a fade-out
 * fades back in from that point.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Presents a newly unlocked defender: its icon and name fade in, stay a moment, then fade out.</summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasGroup))]
public sealed class PresentImagePopup : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Image image;
    [SerializeField] private TMP_Text nameText;

    [Header("Timing")]
    [SerializeField, Min(0f)] private float fadeInDuration = 0.3f;
    [SerializeField, Min(0f)] private float displayDuration = 2.5f;
    [SerializeField, Min(0f)] private float fadeOutDuration = 0.5f;

    private CanvasGroup canvasGroup;
    private Coroutine playRoutine;

    private void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        canvasGroup.alpha = 0f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
    }

    public void Play(DefenderDefinition definition)
    {
        image.sprite = definition.icon;
        nameText.text = definition.GetLocalizedName();
        // Activated before StartCoroutine, because Unity cannot start a coroutine on an inactive
        // object.
        gameObject.SetActive(true);

        if (playRoutine != null)
        {
            StopCoroutine(playRoutine);
        }

        playRoutine = StartCoroutine(PlayRoutine());
    }

    private IEnumerator PlayRoutine()
    {
        yield return Fade(1f, fadeInDuration);
        yield return new WaitForSecondsRealtime(displayDuration);
        yield return Fade(0f, fadeOutDuration);
        playRoutine = null;
        gameObject.SetActive(false);
    }

    private IEnumerator Fade(float targetAlpha, float duration)
    {
        float startAlpha = canvasGroup.alpha;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // With a duration of 0 the loop is skipped and the alpha snaps below.
            canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / duration);
            yield return null;
        }

        canvasGroup.alpha = targetAlpha;
    }
}
