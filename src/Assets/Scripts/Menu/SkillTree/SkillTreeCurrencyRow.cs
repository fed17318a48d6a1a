/*
 * Displays one currency cost as an icon and a localized name followed by "current / cost". Both
 * numbers use the currency's own color when skills are free or the balance covers the cost, and
 * the given warning color otherwise.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Tables;

public class SkillTreeCurrencyRow : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private TextMeshProUGUI text;

    private CurrencyType currencyType;

    public CurrencyType CurrencyType => currencyType;
    public RectTransform RectTransform => (RectTransform)transform;

    public void Refresh(
        CurrencyType type,
        ResearchData research,
        int cost,
        bool freeSkills,
        Color unaffordableColor
    )
    {
        currencyType = type;

        int current = research.GetCurrency(currencyType);
        Color currencyColor = CurrencyHelper.GetColor(currencyType);
        // With 3 held and a cost of 5, and skills not free, both numbers take unaffordableColor.
        Color textColor = freeSkills || current >= cost ? currencyColor : unaffordableColor;
        string textHex = ColorUtility.ToHtmlStringRGB(textColor);

        if (icon != null)
        {
            icon.sprite = GetCurrencyIcon(currencyType);
            // The image is hidden when no sprite is found, rather than drawing an empty one.
            icon.enabled = icon.sprite != null;
            icon.color = Color.white;
        }

        if (text != null)
        {
            text.text =
                LocalizationHelper.GetCurrencyText(currencyType)
                + " "
                + $"<color=#{textHex}>{current}</color> / "
                + $"<color=#{textHex}>{cost}</color>";
        }
    }

    /// <summary>
    /// Currencies that map to a skill-point type use the icon of the matching defender from the
    /// army composer; the others use CurrencyHelper. It returns null when no GameManager or army
    /// composer is available.
    /// </summary>
    private static Sprite GetCurrencyIcon(CurrencyType type)
    {
        if (!SkillPointTypeHelper.TryFromCurrencyType(type, out SkillPointType skillPointType))
        {
            return CurrencyHelper.GetIcon(type);
        }

        ArmyComposer armyComposer = GameManager.Instance != null
            ? GameManager.Instance.armyComposer
            : null;
        if (armyComposer == null)
        {
            return null;
        }

        DefenderType defenderType = SkillPointTypeHelper.ToDefenderType(skillPointType);
        DefenderDefinition definition = armyComposer.GetDefinition(defenderType);
        // A golden knight without its own definition borrows the knight's icon.
        if (definition == null && defenderType == DefenderType.GoldenKnight)
        {
            definition = armyComposer.GetDefinition(DefenderType.Knight);
        }

        return definition != null ? definition.icon : null;
    }
}
