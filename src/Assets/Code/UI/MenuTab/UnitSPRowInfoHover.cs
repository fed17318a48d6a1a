/*
 * UnitSPRowInfoHover turns a DefenderStatComparison into a two-column stat preview. One column
 * holds stat names; the other holds colored "old -> new (±delta)" lines for each stat in
 * DirectStats whose value changes. If none of those change, a DPS change is shown instead. If
 * nothing changes or either side of the comparison is missing, the panel fades out and Show
 * returns false. All fading goes through one coroutine on the canvas group, which Show and Hide
 * restart; it snaps instantly when the object is inactive or the duration is zero.
 */
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;

public sealed class UnitSPRowInfoHover : MonoBehaviour
{
    /// <summary>
    /// Stats compared one by one, in this display order; Dps is not listed and serves only as a
    /// fallback.
    /// </summary>
    private static readonly DefenderStat[] DirectStats =
    {
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.Armor,
        DefenderStat.AttackCooldown,
        DefenderStat.AttackRange,
        DefenderStat.ProjectileCount,
        DefenderStat.CritChance,
        DefenderStat.RespawnSpeed,
        DefenderStat.RespawnChance,
        DefenderStat.Knockback,
        DefenderStat.Piercing,
        DefenderStat.Targets,
        DefenderStat.Upgraded
    };

    [SerializeField] private TMP_Text statText;
    [SerializeField] private TMP_Text changeText;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField, Min(0f)] private float fadeDuration = 0.15f;

    /// <summary>
    /// Only one fade runs at a time, because FadeTo stops the previous one first.
    /// </summary>
    private Coroutine fadeRoutine;

    private void Awake()
    {
        SetAlphaImmediately(0f);
    }

    public bool Show(DefenderStatComparison comparison)
    {
        if (comparison.Current == null || comparison.Adjusted == null)
        {
            Hide();
            return false;
        }

        StringBuilder statBuilder = new StringBuilder();
        StringBuilder changeBuilder = new StringBuilder();
        int changeCount = 0;

        for (int i = 0; i < DirectStats.Length; i++)
        {
            DefenderStat stat = DirectStats[i];
            float current = comparison.Current.GetValue(stat);
            float adjusted = comparison.Adjusted.GetValue(stat);
            // Approximately ignores float noise, so tiny differences do not produce a row.
            if (Mathf.Approximately(current, adjusted)) continue;

            AppendChange(statBuilder, changeBuilder, stat, current, adjusted, ref changeCount);
        }

        // DPS is consulted only when no direct stat changed, so it never appears alongside them.
        if (changeCount == 0)
        {
            float currentDps = comparison.Current.GetValue(DefenderStat.Dps);
            float adjustedDps = comparison.Adjusted.GetValue(DefenderStat.Dps);
            if (!Mathf.Approximately(currentDps, adjustedDps))
                AppendChange(statBuilder, changeBuilder, DefenderStat.Dps, currentDps, adjustedDps, ref changeCount);
        }

        if (changeCount == 0)
        {
            Hide();
            return false;
        }

        if (statText != null)
            statText.text = statBuilder.ToString();

        if (changeText != null)
        {
            // Rich text must be on for the color tags built in AppendChange.
            changeText.richText = true;
            changeText.text = changeBuilder.ToString();
        }

        // Visibility goes only through the canvas group, so the panel fades in even if a text
        // field is unassigned.
        FadeTo(1f);
        return true;
    }

    public void Hide()
    {
        FadeTo(0f);
    }

    private void OnDisable()
    {
        if (fadeRoutine != null)
        {
            StopCoroutine(fadeRoutine);
            fadeRoutine = null;
        }

        SetAlphaImmediately(0f);
    }

    private void FadeTo(float targetAlpha)
    {
        if (canvasGroup == null) return;

        if (fadeRoutine != null)
            StopCoroutine(fadeRoutine);

        // StartCoroutine cannot run on an inactive object, so inactive panels and zero durations
        // snap straight to the target.
        if (!isActiveAndEnabled || fadeDuration <= 0f)
        {
            SetAlphaImmediately(targetAlpha);
            fadeRoutine = null;
            return;
        }

        fadeRoutine = StartCoroutine(FadeRoutine(targetAlpha));
    }

    private IEnumerator FadeRoutine(float targetAlpha)
    {
        float startAlpha = canvasGroup.alpha;
        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            // Elapsed is increased before the lerp, so the first frame already moves: with a 0.15
            // s duration, a 0.05 s frame puts alpha a third of the way.
            canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, Mathf.Clamp01(elapsed / fadeDuration));
            yield return null;
        }

        canvasGroup.alpha = targetAlpha;
        fadeRoutine = null;
    }

    private void SetAlphaImmediately(float alpha)
    {
        if (canvasGroup == null) return;

        canvasGroup.alpha = Mathf.Clamp01(alpha);
    }

    private static void AppendChange(
        StringBuilder statBuilder,
        StringBuilder changeBuilder,
        DefenderStat stat,
        float oldValue,
        float newValue,
        ref int changeCount)
    {
        // Newlines go only between entries, so there is no trailing line and the two columns stay
        // aligned row for row.
        if (changeCount > 0)
        {
            statBuilder.AppendLine();
            changeBuilder.AppendLine();
        }

        // For old 10 and new 7.5, delta is -2.5, so sign is "-" and FormatValue receives 2.5.
        float delta = newValue - oldValue;
        string sign = delta >= 0f ? "+" : "-";
        // The stat's color, as RGBA hex, for the color tag.
        string colorHex = ColorUtility.ToHtmlStringRGBA(StatHelper.GetColor(stat));

        statBuilder.Append(StatHelper.GetDisplayName(stat));
        changeBuilder
            .Append("<color=#").Append(colorHex).Append('>')
            .Append(DefenderStatDisplayHelper.FormatValue(stat, oldValue))
            .Append(" -> ")
            .Append(DefenderStatDisplayHelper.FormatValue(stat, newValue))
            .Append(" (")
            .Append(sign)
            .Append(DefenderStatDisplayHelper.FormatValue(stat, Mathf.Abs(delta)))
            .Append(")</color>");
        changeCount++;
    }
}
