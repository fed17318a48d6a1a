/*
 * Shows a sliding panel with the chosen level's name and biome picture. When the level sits well
 * above the player's current dynamic difficulty, it also shows a localized warning whose strip
 * grows open. Show fills the fields and restarts a slide-in from below, while Hide snaps the panel
 * away at once. Instance is set in Awake, so callers reach whichever panel woke last. Both
 * animations run on unscaled time and are restarted, not stacked, when triggered again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MapLevelInfoPanel : MonoBehaviour
{
    /// <summary>
    /// How far a level's difficulty may lie above the player's: more than 400 is very hard, and 200
    /// up to 400 inclusive is hard.
    /// </summary>
    private const float HardDifficultyDifference = 200f;
    private const float VeryHardDifficultyDifference = 400f;
    /// <summary>
    /// Heights of the warning strip when collapsed and when open.
    /// </summary>
    private const float HiddenDifficultyWarningHeight = 20f;
    private const float ShownDifficultyWarningHeight = 120f;

    [System.Serializable]
    private class BiomeSprite
    {
        public LevelBiome biome;
        public Sprite sprite;
    }

    [Header("UI References")]
    [SerializeField] private RectTransform root;
    [SerializeField] private TextMeshProUGUI levelNameText;
    [SerializeField] private Image biomeImage;
    [SerializeField] private RectTransform difficultyWarningPanel;
    [SerializeField] private TextMeshProUGUI difficultyWarningText;
    [Header("Biome Sprites")]
    [SerializeField] private List<BiomeSprite> biomeSprites = new List<BiomeSprite>();

    [Header("Animation")]
    [SerializeField] private float slideDistance = 120f;
    [SerializeField] private float slideDuration = 0.25f;

    private CanvasGroup canvasGroup;
    private Vector2 shownPosition;
    private Coroutine animationCoroutine;
    private Coroutine difficultyWarningAnimationCoroutine;

    public static MapLevelInfoPanel Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        canvasGroup = GetComponent<CanvasGroup>();

        if (root != null)
        {
            // The designed position is recorded as the resting point before the panel is hidden,
            // and all slides are measured from it.
            shownPosition = root.anchoredPosition;
            root.gameObject.SetActive(false);
        }
    }

    public void Show(Level level)
    {
        if (level == null || root == null)
        {
            return;
        }

        if (levelNameText != null)
        {
            levelNameText.text = GetLevelName(level);
        }

        if (biomeImage != null)
        {
            biomeImage.sprite = GetBiomeSprite(level.biome);
        }

        UpdateDifficultyWarning(level);

        if (canvasGroup != null)
        {
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
        }

        root.gameObject.SetActive(true);

        // Stopping the running slide first makes a repeated Show restart from the hidden position
        // instead of two coroutines fighting over it.
        if (animationCoroutine != null)
        {
            StopCoroutine(animationCoroutine);
        }

        animationCoroutine = StartCoroutine(AnimateIn());
    }

    public void Hide()
    {
        if (animationCoroutine != null)
        {
            StopCoroutine(animationCoroutine);
            animationCoroutine = null;
        }

        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        if (root != null)
        {
            // Leaves the panel at its hidden offset, which is where AnimateIn starts.
            root.anchoredPosition = shownPosition + Vector2.down * slideDistance;
            root.gameObject.SetActive(false);
        }
    }

    private IEnumerator AnimateIn()
    {
        Vector2 hiddenPosition = shownPosition + Vector2.down * slideDistance;
        root.anchoredPosition = hiddenPosition;

        // The 0.01 s floor avoids dividing by zero when slideDuration is 0 or negative.
        float duration = Mathf.Max(0.01f, slideDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            // Unscaled time keeps the slide moving while the time scale is zero.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // SmoothStep eases in and out; halfway through the duration the panel is exactly
            // halfway there.
            float smoothed = Mathf.SmoothStep(0f, 1f, t);
            root.anchoredPosition = Vector2.Lerp(hiddenPosition, shownPosition, smoothed);
            yield return null;
        }

        root.anchoredPosition = shownPosition;
        animationCoroutine = null;
    }

    /// <summary>
    /// Falls back from display name to level id to asset name, treating blank strings as missing.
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

    private Sprite GetBiomeSprite(LevelBiome biome)
    {
        // The first entry for the biome wins. With no match, the image is given no sprite.
        foreach (BiomeSprite biomeSprite in biomeSprites)
        {
            if (biomeSprite != null && biomeSprite.biome == biome)
            {
                return biomeSprite.sprite;
            }
        }

        return null;
    }

    private void UpdateDifficultyWarning(Level level)
    {
        if (difficultyWarningText == null)
        {
            return;
        }

        DynamicDifficultyManager difficultyManager = GameManager.Instance != null
            ? GameManager.Instance.dynamicDifficultyManager
            : null;

        if (difficultyManager == null)
        {
            HideDifficultyWarning();
            return;
        }

        // A base difficulty of 0 or less counts as unset, and the minimum is used instead.
        // Example: a level at 900 with the player at 600 is 300 above, which gives the hard
        // warning; at 1100 it is 500 above, which gives the very hard warning.
        float levelDifficulty = level.baseDifficulty > 0f ? level.baseDifficulty : level.minDifficulty;
        float difficultyDifference = levelDifficulty - difficultyManager.CurrentDifficulty;

        if (difficultyDifference > VeryHardDifficultyDifference)
        {
            difficultyWarningText.text = LocalizationHelper.GetLocalizedString("game.veryhardlevel");
            ShowDifficultyWarning();
            return;
        }

        if (difficultyDifference >= HardDifficultyDifference)
        {
            difficultyWarningText.text = LocalizationHelper.GetLocalizedString("game.hardlevel");
            ShowDifficultyWarning();
            return;
        }

        HideDifficultyWarning();
    }

    private void ShowDifficultyWarning()
    {
        difficultyWarningText.gameObject.SetActive(true);

        // Without a panel the text still shows, just without the growing strip.
        if (difficultyWarningPanel == null)
        {
            return;
        }

        if (difficultyWarningAnimationCoroutine != null)
        {
            StopCoroutine(difficultyWarningAnimationCoroutine);
        }

        difficultyWarningAnimationCoroutine = StartCoroutine(AnimateDifficultyWarningPanel());
    }

    private void HideDifficultyWarning()
    {
        if (difficultyWarningAnimationCoroutine != null)
        {
            StopCoroutine(difficultyWarningAnimationCoroutine);
            difficultyWarningAnimationCoroutine = null;
        }

        difficultyWarningText.gameObject.SetActive(false);

        if (difficultyWarningPanel != null)
        {
            // Collapsing is instant; only opening is animated.
            difficultyWarningPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, HiddenDifficultyWarningHeight);
        }
    }

    private IEnumerator AnimateDifficultyWarningPanel()
    {
        // Grows linearly from the strip's current height, so showing it again while open does not
        // collapse it first.
        float startingHeight = difficultyWarningPanel.rect.height;
        float duration = Mathf.Max(0.01f, slideDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float height = Mathf.Lerp(startingHeight, ShownDifficultyWarningHeight, t);
            difficultyWarningPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            yield return null;
        }

        difficultyWarningPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ShownDifficultyWarningHeight);
        difficultyWarningAnimationCoroutine = null;
    }
}
