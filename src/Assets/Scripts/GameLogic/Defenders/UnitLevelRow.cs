/*
 * Shows one defender's level label, XP progress bar and gained-XP text in a UI row, and animates
 * level-ups and XP gains. Bind stores the definition and resets the row, then SetDisplayedXp turns
 * a total XP into a level and a 0–1 bar fraction. When a higher level arrives with animation
 * requested, a coroutine slides and crossfades the old label into the new one.
 * BeginXpGainAnimation records rest positions and colour, ApplyXpGainAnimation is driven each
 * frame with the elapsed time to shake the bar and icon and cycle the fill colour, and
 * EndXpGainAnimation restores them. The level-up glow writes its strength to a per-row copy of the
 * effect image's material.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UnitLevelRow : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private Image levelUpEffectImage;
    [SerializeField] private TextMeshProUGUI levelText;
    [SerializeField] private TextMeshProUGUI newLevelText;
    [SerializeField] private TextMeshProUGUI gainedXpText;
    [SerializeField] private Slider levelProgressSlider;
    /// <summary>
    /// Seconds of unscaled time for the label swap; the coroutine clamps it to 0.01 again.
    /// </summary>
    [SerializeField] [Min(0.01f)] private float levelTextAnimationDuration = 0.3f;
    /// <summary>
    /// If left unassigned, CacheReferences falls back to the Graphic on the slider's fill rect.
    /// </summary>
    [SerializeField] private Graphic sliderColorTarget;

    private DefenderDefinition definition;
    private RectTransform sliderRect;
    private RectTransform iconRect;
    private RectTransform levelTextRect;
    private RectTransform newLevelTextRect;
    private Vector2 sliderRestPosition;
    private Vector2 iconRestPosition;
    private Vector2 levelTextRestPosition;
    private Vector2 newLevelTextRestPosition;
    private Color sliderRestColor = Color.white;
    /// <summary>
    /// Zero means nothing has been shown since Bind, which keeps the first SetDisplayedXp from
    /// playing a level-up.
    /// </summary>
    private int displayedLevel;
    private bool displayedUnlocked;
    private Coroutine levelTextAnimationRoutine;
    private bool animationStateCached;
    /// <summary>
    /// Set once both label rest positions are captured; ResetLevelTextAnimation does nothing before
    /// that, because the rest positions would still be zero.
    /// </summary>
    private bool levelTextLayoutCached;
    private Material levelUpEffectMaterialInstance;
    private static readonly int StrengthProperty = Shader.PropertyToID("_Strength");

    public RectTransform RectTransform => (RectTransform)transform;
    /// <summary>
    /// With no definition bound this reports Knight.
    /// </summary>
    public DefenderType DefenderType => definition != null ? definition.type : DefenderType.Knight;

    private void Awake()
    {
        CacheReferences();
        GetLevelUpEffectMaterialInstance();
        ResetLevelUpStrength();
    }

    /// <summary>
    /// A coroutine stopped mid-swap would leave the labels offset and faded, so they are snapped
    /// back to the last displayed level here.
    /// </summary>
    private void OnDisable()
    {
        EndXpGainAnimation();
        ResetLevelUpStrength();
        StopLevelTextAnimation();
        ResetLevelTextAnimation(GetLevelLabel(displayedLevel, displayedUnlocked));
    }

    private void OnDestroy()
    {
        // Only the copy made in GetLevelUpEffectMaterialInstance is destroyed; it belongs to this
        // row.
        if (levelUpEffectMaterialInstance != null)
            Destroy(levelUpEffectMaterialInstance);
    }

    public void Bind(DefenderDefinition defenderDefinition, long totalXp, bool unlocked)
    {
        CacheReferences();
        StopLevelTextAnimation();
        // Clears any half-finished swap using the current text; SetDisplayedXp below then writes
        // the real label.
        ResetLevelTextAnimation(levelText != null ? levelText.text : string.Empty);

        definition = defenderDefinition;
        // Resetting to zero makes the SetDisplayedXp call below set the label directly instead of
        // animating from a previous defender's level.
        displayedLevel = 0;
        displayedUnlocked = unlocked;

        if (icon != null)
            icon.sprite = definition != null ? definition.icon : null;

        if (gainedXpText != null)
            gainedXpText.text = string.Empty;

        SetDisplayedXp(totalXp, unlocked, false);
    }

    public void SetGainedXp(long gainedXp) {
        if (gainedXpText != null)
            gainedXpText.text = gainedXp <= 0L ? string.Empty : string.Format("+{0}", gainedXp);
    }

    public void SetProgressFull() {
        levelProgressSlider?.SetValueWithoutNotify(1f);
    }

    public void SetLevelUpStrength(float strength) {
        Material material = GetLevelUpEffectMaterialInstance();
        if (material == null)
            return;

        // Strength is clamped to 0–5, and SetMaterialDirty makes the image redraw with the changed
        // property.
        material.SetFloat(StrengthProperty, Mathf.Clamp(strength, 0f, 5f));
        levelUpEffectImage.SetMaterialDirty();
    }

    public void SetDisplayedXp(long totalXp, bool unlocked, bool animateLevelChange) {
        // Negative totals are treated as 0.
        totalXp = Math.Max(0L, totalXp);

        int level = definition != null
            ? definition.GetLevelForTotalXp(totalXp)
            : DefenderDefinition.GetDefaultLevelForTotalXp(totalXp);
        if (levelProgressSlider != null)
        {
            // Example: floors of 100 and 250 with 160 total XP give a range of 150 and a bar value
            // of (160 - 100) / 150 = 0.4. The Max(1, ...) guard avoids dividing by zero when two
            // floors are equal. When the next floor is long.MaxValue, the bar is shown full.
            long currentLevelFloor = GetTotalXpRequiredForLevel(level);
            long nextLevelFloor = GetTotalXpRequiredForLevel(level + 1);
            double progressRange = Math.Max(1d, (double)nextLevelFloor - currentLevelFloor);
            float sliderValue = nextLevelFloor == long.MaxValue
                ? 1f
                : (float)Math.Clamp((totalXp - currentLevelFloor) / progressRange, 0d, 1d);
            levelProgressSlider.SetValueWithoutNotify(sliderValue);
        }

        // Animates only for an unlocked row that already showed a level and has now gone up; first
        // binds, drops and locked rows just set the text.
        bool playLevelUp = animateLevelChange && unlocked && displayedLevel > 0 && level > displayedLevel;

        string label = GetLevelLabel(level, unlocked);
        if (playLevelUp)
            PlayLevelTextAnimation(label);
        else if (levelTextAnimationRoutine == null && levelText != null)
            levelText.text = label;

        displayedLevel = level;
        displayedUnlocked = unlocked;
    }

    public void BeginXpGainAnimation()
    {
        CacheReferences();

        // Rest state must be captured before ApplyXpGainAnimation moves anything; Apply calls this
        // lazily if needed.
        sliderRestPosition = sliderRect != null ? sliderRect.anchoredPosition : Vector2.zero;
        iconRestPosition = iconRect != null ? iconRect.anchoredPosition : Vector2.zero;
        sliderRestColor = sliderColorTarget != null ? sliderColorTarget.color : Color.white;
        animationStateCached = true;
    }

    public void ApplyXpGainAnimation(
        float elapsed,
        float vibrationStrength,
        float vibrationFrequency,
        Color blue,
        Color white,
        float colorCycleSpeed)
    {
        if (!animationStateCached)
            BeginXpGainAnimation();

        // The phase is in radians at vibrationFrequency cycles per second. For example, frequency
        // 10 at elapsed 0.025 gives π/2, so the bar sits at +vibrationStrength.
        float phase = elapsed * vibrationFrequency * Mathf.PI * 2f;
        if (sliderRect != null)
            sliderRect.anchoredPosition = sliderRestPosition + Vector2.right * (Mathf.Sin(phase) * vibrationStrength);

        if (iconRect != null)
        {
            // Different rates for x (1.17) and y (0.93) make the icon wander in two dimensions
            // instead of along a line.
            Vector2 offset = new Vector2(Mathf.Sin(phase * 1.17f), Mathf.Cos(phase * 0.93f));
            iconRect.anchoredPosition = iconRestPosition + offset * vibrationStrength;
        }

        if (sliderColorTarget != null) {
            // PingPong runs 0→1→0. At colorCycleSpeed 2, the fill reaches white at 0.5 s and is
            // back to blue at 1 s.
            float colorPercent = Mathf.PingPong(elapsed * colorCycleSpeed, 1f);
            sliderColorTarget.color = Color.Lerp(blue, white, colorPercent);
        }
    }

    public void EndXpGainAnimation()
    {
        // Without Begin there are no captured rest values, so restoring would move things to zero.
        if (!animationStateCached)
            return;

        if (sliderRect != null)
            sliderRect.anchoredPosition = sliderRestPosition;
        if (iconRect != null)
            iconRect.anchoredPosition = iconRestPosition;
        if (sliderColorTarget != null) {
            sliderColorTarget.color = sliderRestColor;
        }

        animationStateCached = false;
    }

    private void PlayLevelTextAnimation(string newLabel)
    {
        // Without both labels and both rects no swap can play, so the new label is written
        // directly.
        if (levelText == null || newLevelText == null || levelTextRect == null || newLevelTextRect == null) {
            if (levelText != null)
                levelText.text = newLabel;

            return;
        }

        // A restart first snaps back to the old label. displayedLevel still holds the previous
        // level here, because SetDisplayedXp updates it after this call.
        if (levelTextAnimationRoutine != null) {
            StopCoroutine(levelTextAnimationRoutine);
            levelTextAnimationRoutine = null;
            ResetLevelTextAnimation(GetLevelLabel(displayedLevel, displayedUnlocked));
        }

        newLevelText.text = newLabel;
        // Starting state: the old label is opaque at its rest spot, and the new label is invisible
        // at its own spot.
        ResetLevelTextTransforms();
        SetTextAlpha(levelText, 1f);
        SetTextAlpha(newLevelText, 0f);
        levelTextAnimationRoutine = StartCoroutine(AnimateLevelText(newLabel));
    }

    private IEnumerator AnimateLevelText(string newLabel)
    {
        float duration = Mathf.Max(0.01f, levelTextAnimationDuration);
        // Both labels move by this amount, so the new label ends where the old one rested and the
        // old one moves the same distance past it.
        float travelY = levelTextRestPosition.y - newLevelTextRestPosition.y;
        // Unscaled time keeps the swap running when Time.timeScale is 0.
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            float percent = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            SetAnchoredY(levelTextRect, levelTextRestPosition.y + travelY * percent);
            SetAnchoredY(newLevelTextRect, newLevelTextRestPosition.y + travelY * percent);
            SetTextAlpha(levelText, 1f - percent);
            SetTextAlpha(newLevelText, percent);
            yield return null;
        }

        // Final state: both labels hold the new text, are at their rest positions, and only the
        // main label is visible.
        ResetLevelTextAnimation(newLabel);
        levelTextAnimationRoutine = null;
    }

    public long GetTotalXpRequiredForLevel(int level)
    {
        return definition != null
            ? definition.GetTotalXpRequiredForLevel(level)
            : DefenderDefinition.GetDefaultTotalXpRequiredForLevel(level);
    }

    /// <summary>
    /// Safe to call repeatedly from Awake, Bind and BeginXpGainAnimation; each lookup runs only
    /// while its field is still null.
    /// </summary>
    private void CacheReferences()
    {
        if (sliderRect == null)
            sliderRect = levelProgressSlider != null ? levelProgressSlider.transform as RectTransform : null;

        if (iconRect == null)
            iconRect = icon != null ? icon.rectTransform : null;

        if (levelTextRect == null)
            levelTextRect = levelText != null ? levelText.rectTransform : null;

        if (newLevelTextRect == null)
            newLevelTextRect = newLevelText != null ? newLevelText.rectTransform : null;

        if (sliderColorTarget == null && levelProgressSlider != null && levelProgressSlider.fillRect != null)
            sliderColorTarget = levelProgressSlider.fillRect.GetComponent<Graphic>();

        // Rest positions are captured the first time both rects exist, before any swap can move
        // them.
        if (!levelTextLayoutCached && levelTextRect != null && newLevelTextRect != null) {
            levelTextRestPosition = levelTextRect.anchoredPosition;
            newLevelTextRestPosition = newLevelTextRect.anchoredPosition;
            levelTextLayoutCached = true;
            ResetLevelTextAnimation(levelText != null ? levelText.text : string.Empty);
        }

        // The slider is forced to a continuous 0–1 range because SetDisplayedXp writes fractions.
        if (levelProgressSlider != null) {
            levelProgressSlider.minValue = 0f;
            levelProgressSlider.maxValue = 1f;
            levelProgressSlider.wholeNumbers = false;
        }
    }

    private Material GetLevelUpEffectMaterialInstance()
    {
        if (levelUpEffectMaterialInstance != null)
            return levelUpEffectMaterialInstance;

        // Returns null with no image, no material, or a material without _Strength;
        // SetLevelUpStrength then does nothing.
        if (levelUpEffectImage == null || levelUpEffectImage.material == null || !levelUpEffectImage.material.HasProperty(StrengthProperty))
            return null;

        // The copy is named after the source material plus this row's name, and replaces the
        // image's material.
        levelUpEffectMaterialInstance = new Material(levelUpEffectImage.material)
        {
            name = levelUpEffectImage.material.name + " (" + name + ")"
        };
        levelUpEffectImage.material = levelUpEffectMaterialInstance;
        return levelUpEffectMaterialInstance;
    }

    private void ResetLevelUpStrength()
    {
        if (levelUpEffectMaterialInstance == null)
            return;

        levelUpEffectMaterialInstance.SetFloat(StrengthProperty, 0f);
        levelUpEffectImage?.SetMaterialDirty();
    }

    private void StopLevelTextAnimation()
    {
        if (levelTextAnimationRoutine == null)
            return;

        StopCoroutine(levelTextAnimationRoutine);
        levelTextAnimationRoutine = null;
    }

    /// <summary>
    /// Both labels receive the same text, and newLevelText is hidden at alpha 0, so only levelText
    /// shows between swaps.
    /// </summary>
    private void ResetLevelTextAnimation(string currentLabel)
    {
        if (!levelTextLayoutCached)
            return;

        if (levelText != null)
            levelText.text = currentLabel;
        if (newLevelText != null)
            newLevelText.text = currentLabel;

        ResetLevelTextTransforms();
        SetTextAlpha(levelText, 1f);
        SetTextAlpha(newLevelText, 0f);
    }

    private void ResetLevelTextTransforms()
    {
        if (levelTextRect != null)
            levelTextRect.anchoredPosition = levelTextRestPosition;
        if (newLevelTextRect != null)
            newLevelTextRect.anchoredPosition = newLevelTextRestPosition;
    }


    /// <summary>
    /// Locked rows show the localized "locked" string; unlocked rows show at least level 1.
    /// </summary>
    private string GetLevelLabel(int level, bool unlocked) {
        if (!unlocked)
            return LocalizationHelper.GetLocalizedString("locked");

        return LocalizationHelper.GetLocalizedStringWithNumber("game.levelWithNumber", Mathf.Max(1, level));
    }

    private static void SetAnchoredY(RectTransform rectTransform, float y)
    {
        Vector2 anchoredPosition = rectTransform.anchoredPosition;
        anchoredPosition.y = y;
        rectTransform.anchoredPosition = anchoredPosition;
    }

    private static void SetTextAlpha(TextMeshProUGUI text, float alpha)
    {
        if (text != null)
            text.alpha = Mathf.Clamp01(alpha);
    }
}
