/*
 * UnitSPRow shows one defender type's icon, localized name, and the research currency amount for
 * that type. While highlighted it pulses its outline. The row counts as highlighted while the
 * pointer is over it or after SetResearchHighlighted(true). RefreshHighlightState folds both flags
 * into one, starts or stops PulseOutline, and toggles the name animator's behaviors. Pointer enter
 * and exit tell SkillNodeIcon which defender type is hovered and raise HoverEntered or
 * HoverExited; left clicks raise Clicked. ShowResearchChange passes a stat comparison to the
 * attached UnitSPRowInfoHover.
 */
using System;
using System.Collections;
using Febucci.TextAnimatorForUnity.TextMeshPro;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UnitSPRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    [SerializeField] private Image icon;
    [SerializeField] private TextMeshProUGUI unitNameText;
    [SerializeField] private TextMeshProUGUI amountText;
    [SerializeField] private UnitSPRowInfoHover infoHover;

    [Header("Hover Highlight")]
    [SerializeField] private Outline outline;
    /// <summary>
    /// Outline alpha when not highlighted; pulsing swings between the minimum and maximum below.
    /// </summary>
    [SerializeField] private float defaultOutlineAlpha = 0.05f;
    [SerializeField] private float minimumHighlightAlpha = 0.4f;
    [SerializeField] private float maximumHighlightAlpha = 0.8f;
    /// <summary>
    /// Pulse cycles per second of unscaled time: 1.5 gives one full low-high-low cycle about every
    /// 0.67 s.
    /// </summary>
    [SerializeField] private float highlightPulseSpeed = 1.5f;
    [SerializeField] private TextAnimator_TMP unitNameTextAnimator;

    private DefenderDefinition definition;
    private string unitName;
    /// <summary>
    /// Last applied combined highlight, compared in RefreshHighlightState to skip redundant
    /// restarts.
    /// </summary>
    private bool highlighted;
    private bool pointerHighlighted;
    private bool researchHighlighted;
    private Coroutine outlinePulseRoutine;

    public event Action<UnitSPRow> HoverEntered;
    public event Action<UnitSPRow> HoverExited;
    public event Action<UnitSPRow> Clicked;

    public DefenderDefinition Definition => definition;

    /// <summary>
    /// Falls back to Knight when unbound, so currency lookups still resolve to a type.
    /// </summary>
    public DefenderType DefenderType => definition != null
        ? definition.type
        : DefenderType.Knight;

    public RectTransform RectTransform => (RectTransform)transform;

    private void Awake()
    {
        EnsureReferences();
        SetOutlineAlpha(defaultOutlineAlpha);
    }

    public void Bind(DefenderDefinition defenderDefinition, ResearchData research)
    {
        definition = defenderDefinition;
        EnsureReferences();
        // Rebinding hides any stat preview left over from the previous defender.
        infoHover?.Hide();

        if (icon != null)
        {
            icon.sprite = definition != null ? definition.icon : null;
            icon.enabled = icon.sprite != null;
        }

        unitName = definition != null
            ? definition.GetLocalizedName() + ":"
            : string.Empty;

        RefreshUnitName();

        if (amountText != null)
        {
            // Defender type maps to a skill point type, then to the currency whose amount and
            // color are shown.
            CurrencyType currencyType = SkillPointTypeHelper.ToCurrencyType(
                SkillPointTypeHelper.FromDefenderType(DefenderType));
            amountText.text = research != null
                ? research.GetCurrency(currencyType).ToString()
                : "0";
            amountText.color = CurrencyHelper.GetColor(currencyType);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerHighlighted = true;
        // Enter and exit set and clear the same SkillNodeIcon hover flag for this defender type.
        if (definition != null)
            SkillNodeIcon.SetDefenderRowHovered(definition.type, true);
        RefreshHighlightState();
        HoverEntered?.Invoke(this);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerHighlighted = false;
        if (definition != null)
            SkillNodeIcon.SetDefenderRowHovered(definition.type, false);
        RefreshHighlightState();
        HoverExited?.Invoke(this);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only left clicks on a bound row are reported.
        if (eventData.button != PointerEventData.InputButton.Left || definition == null) return;
        Clicked?.Invoke(this);
    }

    /// <summary>
    /// Fills unset references from children. The first TextMeshProUGUI found becomes the name and
    /// the second the amount, so child order matters. The outline comes from this object or,
    /// failing that, a child.
    /// </summary>
    private void EnsureReferences()
    {
        if (unitNameText == null || amountText == null)
        {
            TextMeshProUGUI[] texts = GetComponentsInChildren<TextMeshProUGUI>(true);
            if (unitNameText == null && texts.Length > 0)
                unitNameText = texts[0];
            if (amountText == null && texts.Length > 1)
                amountText = texts[1];
        }

        // ReferenceEquals is true only for a never-assigned field; the Unity null check below also
        // catches a destroyed or missing Outline and searches children.
        if (ReferenceEquals(outline, null))
            outline = GetComponent<Outline>();

        if (outline == null)
            outline = GetComponentInChildren<Outline>(true);

        if (unitNameTextAnimator == null && unitNameText != null)
            unitNameTextAnimator = unitNameText.GetComponent<TextAnimator_TMP>();
    }

    private void OnDisable()
    {
        // Clears the SkillNodeIcon hover flag this row set, then resets both highlight sources so
        // the row comes back unhighlighted.
        if (pointerHighlighted && definition != null)
            SkillNodeIcon.SetDefenderRowHovered(definition.type, false);

        pointerHighlighted = false;
        researchHighlighted = false;
        infoHover?.Hide();
        RefreshHighlightState();
    }

    public void SetResearchHighlighted(bool value)
    {
        researchHighlighted = value;
        RefreshHighlightState();
    }

    public void ShowResearchChange(Research researchType, ResearchData research, DefenderProgressData progression)
    {
        if (infoHover == null || definition == null) return;

        // Stats before and after the given research, for this row's defender.
        DefenderStatComparison comparison = DefenderStatCalculator.CompareResearchChange(
            definition,
            research,
            progression,
            researchType);
        infoHover.Show(comparison);
    }

    public void HideResearchChange()
    {
        infoHover?.Hide();
    }

    private void RefreshHighlightState()
    {
        EnsureReferences();

        bool shouldHighlight = pointerHighlighted || researchHighlighted;
        // Returns early only when the flag is unchanged and the coroutine state already matches
        // it, or there is no outline. Otherwise a stale or missing pulse routine is corrected even
        // if the flag is unchanged.
        if (highlighted == shouldHighlight && (shouldHighlight == (outlinePulseRoutine != null) || outline == null))
            return;

        highlighted = shouldHighlight;
        if (outlinePulseRoutine != null)
        {
            StopCoroutine(outlinePulseRoutine);
            outlinePulseRoutine = null;
        }

        if (highlighted && outline != null)
        {
            // Only one pulse runs, since any previous one was stopped just above.
            outlinePulseRoutine = StartCoroutine(PulseOutline());
        }
        else
        {
            SetOutlineAlpha(defaultOutlineAlpha);
        }

        RefreshUnitName();
    }

    private IEnumerator PulseOutline()
    {
        float elapsed = 0f;
        while (highlighted)
        {
            // The sine is mapped from [-1, 1] to [0, 1]; at elapsed 0, t is 0.5, so with 0.4 and
            // 0.8 the alpha starts at 0.6.
            float t = (Mathf.Sin(elapsed * highlightPulseSpeed * Mathf.PI * 2f) + 1f) * 0.5f;
            SetOutlineAlpha(Mathf.Lerp(minimumHighlightAlpha, maximumHighlightAlpha, t));
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        // Clears the handle when the loop ends on its own.
        outlinePulseRoutine = null;
    }

    private void SetOutlineAlpha(float alpha)
    {
        if (outline == null) return;

        Color color = outline.effectColor;
        // Clamping keeps serialized alphas outside 0..1 valid.
        color.a = Mathf.Clamp01(alpha);
        outline.effectColor = color;
    }

    private void RefreshUnitName()
    {
        if (unitNameText == null)
            return;

        if (unitNameTextAnimator != null)
        {
            unitNameTextAnimator.SetText(unitName);
            // Text animator behaviors run only while the row is highlighted.
            unitNameTextAnimator.SetBehaviorsActive(highlighted);
        }
        else
        {
            unitNameText.text = unitName;
        }
    }
}
