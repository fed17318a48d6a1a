/*
 * Shows a single popup with a level's name and biome sprite next to a given button. LateUpdate
 * keeps it pinned to that button while it moves. Show and Hide are paired by button: Hide is
 * ignored unless it names the button currently tracked, so an earlier button's Hide cannot close a
 * popup already shown for another one. Fades run over 0.2 seconds of unscaled time, and only a
 * fade to zero deactivates the root. On each axis the pivot flips toward the screen half the
 * button is in, so the popup opens toward the screen centre.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Показывает всплывающее окно с данными уровня прямо возле выбранной кнопки.
/// </summary>
public class LevelPopup : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private RectTransform root;
    [SerializeField] private TextMeshProUGUI levelNameText;
    [SerializeField] private Image biomeImage;

    [System.Serializable]
    private class BiomeSprite
    {
        public LevelBiome biome;
        public Sprite sprite;
    }

    [Header("Biome Sprites")]
    [SerializeField] private List<BiomeSprite> biomeSprites = new List<BiomeSprite>();

    [Header("Layout")]
    [SerializeField] private Vector2 screenOffset = new Vector2(0f, 20f);
    /// <summary>
    /// Half-width of the dead zone around the screen centre in which the pivot keeps its current
    /// side.
    /// </summary>
    [SerializeField, Range(0f, 0.2f)] private float pivotHysteresis = 0.05f;

    private CanvasGroup canvasGroup;
    private Canvas rootCanvas;
    private RectTransform rootParent;
    private RectTransform trackedButton;

    public static LevelPopup Instance { get; private set; }

    private void Awake()
    {
        // The last LevelPopup to run Awake becomes Instance.
        Instance = this;
        canvasGroup = GetComponent<CanvasGroup>();
        rootCanvas = GetComponentInParent<Canvas>();
        rootParent = root != null ? root.parent as RectTransform : null;

        if (canvasGroup != null)
        {
            // The popup never takes input or blocks raycasts to the buttons beneath it.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        if (root != null)
        {
            root.gameObject.SetActive(false);
        }
    }

    private void LateUpdate()
    {
        // Stops following as soon as Hide clears trackedButton, so a fading-out popup stays where
        // it was.
        if (root == null || !root.gameObject.activeSelf || trackedButton == null)
        {
            return;
        }

        PositionFromButton(trackedButton);
    }

    public void Show(Level level, RectTransform buttonRect)
    {
        if (level == null || buttonRect == null || root == null)
        {
            return;
        }

        trackedButton = buttonRect;

        if (levelNameText != null)
        {
            levelNameText.text = GetLevelName(level);
        }

        if (biomeImage != null)
        {
            biomeImage.sprite = GetBiomeSprite(level.biome);
        }

        // Cancels a running fade-out so it cannot deactivate the root after this Show.
        StopAllCoroutines();

        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0f;
            StartCoroutine(AnimateFade(0f, 1f));
        }

        root.gameObject.SetActive(true);
        // Placed immediately so the first visible frame is not drawn at a stale position.
        PositionFromButton(buttonRect);
    }

    public void Hide(RectTransform buttonRect)
    {
        if (trackedButton != buttonRect)
        {
            return;
        }

        trackedButton = null;

        StopAllCoroutines();

        // Without a CanvasGroup there is no fade, so the root is hidden at once.
        if (canvasGroup == null)
        {
            root.gameObject.SetActive(false);
            return;
        }

        StartCoroutine(AnimateFade(1f, 0f));
    }

    private void PositionFromButton(RectTransform buttonRect)
    {
        // Uses the button's own canvas camera, since the button may sit on a different canvas from
        // the popup.
        Vector3 referenceScreenPoint = RectTransformUtility.WorldToScreenPoint(
            GetButtonCanvasCamera(buttonRect),
            buttonRect.position);

        // Turns pixels into 0–1 fractions of the screen for the pivot choice.
        float viewportX = referenceScreenPoint.x / Screen.width;
        float viewportY = referenceScreenPoint.y / Screen.height;

        float pivotX = ResolvePivotAxis(viewportX, root.pivot.x);
        float pivotY = ResolvePivotAxis(viewportY, root.pivot.y);
        root.pivot = new Vector2(pivotX, pivotY);

        // The offset points the way the popup grows. With the default (0, 20), pivot Y 0 moves it
        // up 20 and pivot Y 1 moves it down 20.
        float offsetX = pivotX == 0f ? screenOffset.x : -screenOffset.x;
        float offsetY = pivotY == 0f ? screenOffset.y : -screenOffset.y;

        RectTransform popupParent = rootParent != null ? rootParent : root.parent as RectTransform;
        if (popupParent != null
            && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                popupParent,
                referenceScreenPoint,
                GetRootCanvasCamera(),
                out Vector2 localPoint))
        {
            float scaleFactor = rootCanvas != null ? rootCanvas.scaleFactor : 1f;
            // Dividing by the canvas scale keeps screenOffset in screen pixels; at scaleFactor 2,
            // a 20-pixel offset becomes 10 local units.
            root.anchoredPosition = localPoint + new Vector2(offsetX, offsetY) / scaleFactor;
        }
    }

    /// <summary>
    /// With hysteresis 0.05 the thresholds are 0.45 and 0.55. A value of 0.3 gives 0 and 0.7 gives
    /// 1, while 0.5 keeps the current side, so the popup does not flicker near the centre.
    /// </summary>
    private float ResolvePivotAxis(float viewportValue, float currentPivot)
    {
        float lowerThreshold = 0.5f - pivotHysteresis;
        float upperThreshold = 0.5f + pivotHysteresis;

        if (viewportValue < lowerThreshold)
        {
            return 0f;
        }

        if (viewportValue > upperThreshold)
        {
            return 1f;
        }

        return currentPivot >= 0.5f ? 1f : 0f;
    }

    private IEnumerator AnimateFade(float fromAlpha, float toAlpha)
    {
        if (canvasGroup == null)
        {
            yield break;
        }

        float duration = 0.2f;
        float t = 0f;

        while (t < duration)
        {
            // Alpha is set before time advances, so the first frame shows exactly fromAlpha; after
            // the loop, alpha is set to toAlpha exactly.
            canvasGroup.alpha = Mathf.Lerp(fromAlpha, toAlpha, t / duration);
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        canvasGroup.alpha = toAlpha;

        if (toAlpha == 0f && root != null)
        {
            root.gameObject.SetActive(false);
        }
    }

    private Camera GetRootCanvasCamera()
    {
        // Screen-space overlay canvases need a null camera for RectTransformUtility conversions.
        if (rootCanvas == null || rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }

        return rootCanvas.worldCamera;
    }

    private Camera GetButtonCanvasCamera(RectTransform buttonRect)
    {
        Canvas buttonCanvas = buttonRect.GetComponentInParent<Canvas>();
        if (buttonCanvas == null || buttonCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }

        return buttonCanvas.worldCamera;
    }

    /// <summary>
    /// Falls back from levelName to levelId to the asset name, skipping blank strings.
    /// </summary>
    private static string GetLevelName(Level level)
    {
        if (!string.IsNullOrWhiteSpace(level.levelName))
        {
            return level.levelName;
        }

        if (!string.IsNullOrWhiteSpace(level.levelId))
        {
            return level.levelId;
        }

        return level.name;
    }

    /// <summary>
    /// The first matching entry wins; with no match the image gets a null sprite.
    /// </summary>
    private Sprite GetBiomeSprite(LevelBiome biome)
    {
        foreach (var biomeSprite in biomeSprites)
        {
            if (biomeSprite != null && biomeSprite.biome == biome)
            {
                return biomeSprite.sprite;
            }
        }

        return null;
    }
}
