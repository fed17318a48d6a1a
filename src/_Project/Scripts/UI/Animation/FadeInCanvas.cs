using System.Collections;
using UnityEngine;

/// <summary>
/// Attach to a UI Canvas GameObject to fade it to transparent over 1s on Start.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class FadeInCanvas : MonoBehaviour
{
    private const float FadeDuration = 1f;
    private CanvasGroup canvasGroup;

    void Start()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        StartCoroutine(FadeToTransparent());
    }

    IEnumerator FadeToTransparent()
    {
        float startAlpha = canvasGroup.alpha;
        float elapsed = 0f;

        while (elapsed < FadeDuration)
        {
            // Unscaled time keeps the fade running while paused.
            elapsed += Time.unscaledDeltaTime;
            canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, elapsed / FadeDuration);
            yield return null;
        }

        // The alpha lands on exactly zero even if the loop never ran.
        canvasGroup.alpha = 0f;
    }
}
