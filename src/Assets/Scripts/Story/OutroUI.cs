/*
 * Fades in the end-of-story choice panel and forwards the player's pick of main menu or endless
 * mode to OutroManager. The CanvasGroup starts hidden and non-interactive, accepts clicks only
 * after the fade completes, and hides again on the first click. hasConfirmed then ignores further
 * clicks until Show runs again. Button listeners are added in OnEnable and removed in OnDisable,
 * so they follow the object's active state.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasGroup))]
public class OutroUI : MonoBehaviour
{
    [SerializeField] private CanvasGroup canvasGroup;
    [FormerlySerializedAs("firstButton")]
    [SerializeField] private Button mainMenuButton;
    [FormerlySerializedAs("secondButton")]
    [SerializeField] private Button endlessButton;
    [SerializeField, Min(0f)] private float fadeDuration = 0.5f;

    private Coroutine fadeCoroutine;
    private bool hasConfirmed;

    private void Awake()
    {
        if (canvasGroup == null)
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        SetVisible(false);
    }

    private void OnEnable()
    {
        mainMenuButton?.onClick.AddListener(ReturnToMainMenu);
        endlessButton?.onClick.AddListener(StartEndlessMode);
    }

    private void OnDisable()
    {
        mainMenuButton?.onClick.RemoveListener(ReturnToMainMenu);
        endlessButton?.onClick.RemoveListener(StartEndlessMode);
    }

    public void Show()
    {
        // Activating first lets the coroutine start and lets OnEnable attach the button listeners.
        gameObject.SetActive(true);
        hasConfirmed = false;

        // A repeated Show restarts the fade instead of running two at once.
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }

        fadeCoroutine = StartCoroutine(FadeIn());
    }

    private IEnumerator FadeIn()
    {
        SetVisible(false);
        float elapsed = 0f;

        while (elapsed < fadeDuration)
        {
            canvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsed / fadeDuration);
            // Unscaled time keeps the fade running while Time.timeScale is 0, and a fadeDuration
            // of 0 skips the loop.
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        canvasGroup.alpha = 1f;
        // Clicks are enabled only at full opacity, so no choice can be made mid-fade.
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;
        fadeCoroutine = null;
    }

    private void ReturnToMainMenu()
    {
        if (!TryConfirm())
        {
            return;
        }

        OutroManager.Instance?.ConfirmMainMenu();
    }

    private void StartEndlessMode()
    {
        if (!TryConfirm())
        {
            return;
        }

        OutroManager.Instance?.ConfirmEndless();
    }

    /// <summary>
    /// The first click wins and hides the panel, and later clicks return false.
    /// </summary>
    private bool TryConfirm()
    {
        if (hasConfirmed)
        {
            return false;
        }

        hasConfirmed = true;
        SetVisible(false);
        return true;
    }

    private void SetVisible(bool visible)
    {
        if (canvasGroup == null)
        {
            return;
        }

        canvasGroup.alpha = visible ? 1f : 0f;
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;
    }
}
