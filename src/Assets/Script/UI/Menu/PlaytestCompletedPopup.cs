/*
 * Shows and hides a modal popup by fading a CanvasGroup and sliding its panel up into place, and
 * opens the store page from a wishlist button. Awake records the panel's resting position. Start
 * hides everything and parks the panel slideDistance below that position. Display and Hide each
 * stop any running animation before starting AnimateIn or AnimateOut, so input turns on only when
 * AnimateIn finishes and turns off as soon as Hide begins. Both animations use unscaled time, so
 * they still advance when Time.timeScale is zero.
 */
using Steamworks;
using System.Collections;
using UnityEngine;

public class PlaytestCompletedPopup : MonoBehaviour
{

    public GameObject       popupCanvas;
    public CanvasGroup      canvasGroup;
    public RectTransform    panelTransform;
    public UnityEngine.UI.Button closeButton;

    public UnityEngine.UI.Button wishlistButton;
    public float                fadeDuration = 0.35f;
    public float                slideDistance = 48f;

    const uint StoreAppId = 0;

    /// <summary>
    /// This is the resting position, captured in Awake before Start offsets the panel; every hidden
    /// position is derived from it.
    /// </summary>
    Vector2 cachedAnchoredPos;
    bool    isVisible;

    void Awake()
    {
        if (panelTransform != null)
            cachedAnchoredPos = panelTransform.anchoredPosition;
    }

    void Start()
    {
        closeButton?.onClick.AddListener(Hide);
        wishlistButton?.onClick.AddListener(WishlistClicked);

        if (canvasGroup != null)
        {
            canvasGroup.alpha          = 0f;
            canvasGroup.interactable   = false;
            canvasGroup.blocksRaycasts = false;
        }

        if (panelTransform != null)
            panelTransform.anchoredPosition = cachedAnchoredPos - Vector2.up * slideDistance;

        popupCanvas?.SetActive(false);
    }

    void OnDestroy()
    {
        closeButton?.onClick.RemoveListener(Hide);
        wishlistButton?.onClick.RemoveListener(WishlistClicked);
    }

    public void Display()
    {
        isVisible = true;
        popupCanvas?.SetActive(true);

        // If either animation target is missing, the canvas is shown with no fade, no slide and no
        // change to interactability.
        if (canvasGroup == null || panelTransform == null)
            return;

        canvasGroup.alpha          = 0f;
        canvasGroup.interactable   = false;
        canvasGroup.blocksRaycasts = false;
        panelTransform.anchoredPosition = cachedAnchoredPos - Vector2.up * slideDistance;

        StopAllCoroutines();
        StartCoroutine(AnimateIn());
    }

    public void Hide()
    {
        // Returns early only when the popup is not flagged visible and its canvas is also
        // inactive, so Hide can still close a canvas that was activated some other way.
        if (!isVisible && (popupCanvas == null || !popupCanvas.activeSelf))
            return;

        isVisible = false;

        if (canvasGroup == null || panelTransform == null)
        {
            popupCanvas?.SetActive(false);
            return;
        }

        canvasGroup.interactable   = false;
        canvasGroup.blocksRaycasts = false;

        StopAllCoroutines();
        StartCoroutine(AnimateOut());
    }

    IEnumerator AnimateIn()
    {
        float   elapsed  = 0f;
        Vector2 startPos = cachedAnchoredPos - Vector2.up * slideDistance;

        while (elapsed < fadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            // SmoothStep clamps its input, so an elapsed value past fadeDuration still gives 1;
            // the final values are set again after the loop.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / fadeDuration);
            canvasGroup.alpha = t;
            panelTransform.anchoredPosition = Vector2.Lerp(startPos, cachedAnchoredPos, t);
            yield return null;
        }

        canvasGroup.alpha          = 1f;
        canvasGroup.interactable   = true;
        canvasGroup.blocksRaycasts = true;
        panelTransform.anchoredPosition = cachedAnchoredPos;
    }

    IEnumerator AnimateOut()
    {
        float   elapsed     = 0f;
        Vector2 targetPos   = cachedAnchoredPos - Vector2.up * slideDistance;
        // Starting from the current alpha and position means a Hide during AnimateIn carries on
        // smoothly instead of jumping.
        float   startAlpha  = canvasGroup.alpha;
        Vector2 startPos    = panelTransform.anchoredPosition;

        while (elapsed < fadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / fadeDuration);
            canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, t);
            panelTransform.anchoredPosition = Vector2.Lerp(startPos, targetPos, t);
            yield return null;
        }

        canvasGroup.alpha = 0f;
        panelTransform.anchoredPosition = targetPos;
        popupCanvas?.SetActive(false);
    }
    private void WishlistClicked()
    {
        // Uses the Steam overlay when Steamworks is initialized; otherwise it opens a Steam store
        // URL through Application.OpenURL.
        if (SteamManager.Initialized)
        {
            SteamFriends.ActivateGameOverlayToStore(new AppId_t(StoreAppId), EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
        }
        else
        {
            Application.OpenURL("steam://store/" + StoreAppId);
        }
    }
}
