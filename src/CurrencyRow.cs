/*
 * Shows one currency's name and amount, opens its tooltip on hover and draws a pulsing outline
 * while highlighted. A highlight can come from the pointer being over this row or from a
 * skill-node hover passed in through SetSkillHighlighted, and either one is enough.
 * RefreshHighlightState turns that into a running or stopped outline coroutine and toggles the
 * text animator behaviours on the name. The row also reports its own hover to SkillNodeIcon and
 * withdraws that report when disabled.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Febucci.TextAnimatorForUnity.TextMeshPro;

public class CurrencyRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private CurrencyType currencyType;
    [SerializeField]
    private CurrencyTooltip currencyTooltip;
    [SerializeField]
    private TextMeshProUGUI currencyNameText;
    [SerializeField]
    private TextMeshProUGUI amountText;
    [SerializeField]
    private bool initiallyVisible;
    [Header("Hover Highlight")]
    [SerializeField]
    private Outline outline;
    [SerializeField]
    private float defaultOutlineAlpha = 0.05f;
    [SerializeField]
    private float minimumHighlightAlpha = 0.4f;
    [SerializeField]
    private float maximumHighlightAlpha = 0.8f;
    [SerializeField]
    private float highlightPulseSpeed = 1.5f;
    [SerializeField]
    private TextAnimator_TMP currencyTextAnimator;
    /// <summary>
    /// The localized name with a trailing colon. It is built in Refresh and reapplied whenever the
    /// highlight changes.
    /// </summary>
    private string currencyName;
    /// <summary>
    /// The highlight state last applied to the outline and name. It is compared with the wanted
    /// state to skip redundant work.
    /// </summary>
    private bool highlighted;
    private bool pointerHighlighted;
    private bool skillHighlighted;
    private Coroutine outlinePulseRoutine;

    public CurrencyType CurrencyType => currencyType;
    public bool InitiallyVisible => initiallyVisible;
    public RectTransform RectTransform => (RectTransform)transform;

    private void Awake()
    {
        EnsureTextReferences();
        SetOutlineAlpha(defaultOutlineAlpha);
    }

    public void Refresh(ResearchData research)
    {
        EnsureTextReferences();
        currencyName = LocalizationHelper.GetCurrencyText(currencyType) + ":";
        RefreshCurrencyName();

        if (amountText != null)
        {
            amountText.text = research.GetCurrency(currencyType).ToString();
            amountText.color = CurrencyHelper.GetColor(currencyType);
        }
    }

    private void EnsureTextReferences()
    {
        if (currencyNameText == null || amountText == null)
        {
            // Falls back by hierarchy order: the first text found, inactive ones included, becomes
            // the name, and the second becomes the amount.
            TextMeshProUGUI[] texts = GetComponentsInChildren<TextMeshProUGUI>(true);
            if (currencyNameText == null && texts.Length > 0)
            {
                currencyNameText = texts[0];
            }

            if (amountText == null && texts.Length > 1)
            {
                amountText = texts[1];
            }
        }

        // This branch runs only when no object was ever assigned. A destroyed outline fails only
        // the Unity null check below, and a replacement is then searched for in this object and
        // its children.
        if (ReferenceEquals(outline, null))
        {
            outline = GetComponent<Outline>();
        }

        if (outline == null)
        {
            outline = GetComponentInChildren<Outline>(true);
        }

        if (currencyTextAnimator == null && currencyNameText != null)
        {
            currencyTextAnimator = currencyNameText.GetComponent<TextAnimator_TMP>();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerHighlighted = true;
        SkillNodeIcon.SetCurrencyRowHovered(currencyType, true);
        RefreshHighlightState();

        if (currencyTooltip != null)
        {
            currencyTooltip.DisplayTooltip(currencyType);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerHighlighted = false;
        SkillNodeIcon.SetCurrencyRowHovered(currencyType, false);
        RefreshHighlightState();

        if (currencyTooltip != null)
        {
            currencyTooltip.HideTooltip(currencyType);
        }
    }

    private void OnDisable()
    {
        // Only a row that reported a hover withdraws it, which keeps the reports to SkillNodeIcon
        // paired.
        if (pointerHighlighted)
        {
            SkillNodeIcon.SetCurrencyRowHovered(currencyType, false);
        }

        pointerHighlighted = false;
        skillHighlighted = false;
        RefreshHighlightState();
    }

    public void SetSkillHighlighted(bool value)
    {
        skillHighlighted = value;
        RefreshHighlightState();
    }

    private void RefreshHighlightState()
    {
        EnsureTextReferences();
        bool shouldHighlight = pointerHighlighted || skillHighlighted;
        // Returns early when the state has not changed and the coroutine runs exactly when the row
        // is highlighted, or when there is no outline to pulse. A highlighted row whose coroutine
        // has stopped gets it restarted.
        if (highlighted == shouldHighlight && (shouldHighlight == (outlinePulseRoutine != null) || outline == null))
        {
            return;
        }

        highlighted = shouldHighlight;

        if (outlinePulseRoutine != null)
        {
            StopCoroutine(outlinePulseRoutine);
            outlinePulseRoutine = null;
        }

        if (highlighted && outline != null)
        {
            outlinePulseRoutine = StartCoroutine(PulseOutline());
        }
        else
        {
            SetOutlineAlpha(defaultOutlineAlpha);
        }

        RefreshCurrencyName();
    }

    private IEnumerator PulseOutline()
    {
        float elapsed = 0f;
        while (highlighted)
        {
            // Alpha swings between the minimum and maximum at highlightPulseSpeed cycles per
            // second. Unscaled time keeps it pulsing while the time scale is zero.
            float normalized = (Mathf.Sin(elapsed * highlightPulseSpeed * Mathf.PI * 2f) + 1f) * 0.5f;
            SetOutlineAlpha(Mathf.Lerp(minimumHighlightAlpha, maximumHighlightAlpha, normalized));
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        // Clears the handle when the loop ends because highlighting was turned off.
        outlinePulseRoutine = null;
    }

    private void SetOutlineAlpha(float alpha)
    {
        if (outline == null)
        {
            return;
        }

        Color color = outline.effectColor;
        // Only alpha is clamped to 0..1; the outline's colour channels are kept.
        color.a = Mathf.Clamp01(alpha);
        outline.effectColor = color;
    }

    private void RefreshCurrencyName()
    {
        if (currencyNameText == null)
        {
            return;
        }

        if (currencyTextAnimator != null)
        {
            currencyTextAnimator.SetText(currencyName);
            // Animator behaviours run only while the row is highlighted.
            currencyTextAnimator.SetBehaviorsActive(highlighted);
            return;
        }

        currencyNameText.text = currencyName;
    }
}
