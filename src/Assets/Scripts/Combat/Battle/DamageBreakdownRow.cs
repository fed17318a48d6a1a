/*
 * Shows one damage dealer as a row with a colour marker, icon, name and damage total. When the
 * base hover highlight turns on or off, the damage number fades between light grey and white. Bind
 * fills in the fixed parts and resets the number to 0; SetDamage then updates it as totals change.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class DamageBreakdownRow : DamageBreakdownHoverElement
{
    /// <summary>
    /// Resting colour of the damage number; Awake and OnDisable both reset to it so a row disabled
    /// mid-fade never keeps a partial colour.
    /// </summary>
    private static readonly Color DamageColor = new Color32(207, 207, 207, 255);
    private static readonly Color HighlightedDamageColor = Color.white;

    [SerializeField]
    private Image colourMarker;

    [SerializeField]
    private Image icon;

    [SerializeField]
    private TextMeshProUGUI nameText;

    [SerializeField]
    private TextMeshProUGUI damageText;

    [Header("Damage Highlight")]
    [Min(0f)]
    [SerializeField]
    private float damageColorTransitionDuration = 0.3f;

    private Coroutine damageColorRoutine;

    protected override void Awake()
    {
        base.Awake();
        SetDamageColor(DamageColor);
    }

    protected override void OnDisable()
    {
        // base.OnDisable calls OnHighlightChanged(false), but the object is no longer active and
        // enabled at that point, so no coroutine starts; the colour is therefore reset directly
        // afterwards.
        base.OnDisable();
        StopDamageColorAnimation();
        SetDamageColor(DamageColor);
    }

    public void Bind(Sprite dealerIcon, string dealerName, Color color)
    {
        if (colourMarker != null)
        {
            colourMarker.color = color;
        }

        if (icon != null)
        {
            icon.sprite = dealerIcon;
            // The Image is switched off when no sprite is given, since an enabled Image without a
            // sprite draws a plain rectangle.
            icon.enabled = dealerIcon != null;
        }

        if (nameText != null)
        {
            nameText.text = dealerName;
        }

        SetDamage(0L);
    }

    public void SetDamage(long damage)
    {
        if (damageText != null)
        {
            // "N0" adds group separators and no decimals in the player's culture, for example
            // 1234567 becomes "1,234,567" under en-US.
            damageText.text = damage.ToString("N0", CultureInfo.CurrentCulture);
        }
    }

    protected override void OnHighlightChanged(bool highlighted)
    {
        // AnimateDamageColor starts from the text's current colour, so an interrupted fade
        // continues from where it stopped.
        StopDamageColorAnimation();

        // Inactive objects cannot run coroutines; the colour is then left as is until OnDisable or
        // the next change.
        if (damageText != null && isActiveAndEnabled)
        {
            damageColorRoutine = StartCoroutine(
                AnimateDamageColor(highlighted ? HighlightedDamageColor : DamageColor)
            );
        }
    }

    private System.Collections.IEnumerator AnimateDamageColor(Color targetColor)
    {
        Color startingColor = damageText.color;
        float elapsed = 0f;

        // A duration of 0 skips the loop, and the target colour is applied at once below.
        while (elapsed < damageColorTransitionDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalizedTime = damageColorTransitionDuration <= 0f
                ? 1f
                : Mathf.Clamp01(elapsed / damageColorTransitionDuration);
            SetDamageColor(Color.Lerp(startingColor, targetColor, Mathf.SmoothStep(0f, 1f, normalizedTime)));
            yield return null;
        }

        SetDamageColor(targetColor);
        damageColorRoutine = null;
    }

    private void StopDamageColorAnimation()
    {
        if (damageColorRoutine == null)
        {
            return;
        }

        StopCoroutine(damageColorRoutine);
        damageColorRoutine = null;
    }

    private void SetDamageColor(Color color)
    {
        if (damageText != null)
        {
            damageText.color = color;
        }
    }
}
