/*
 * Fills a tooltip for one currency from the localization table and shows it. The tooltip is hidden
 * only when that same currency asks.
 */
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class CurrencyTooltip : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI tooltipText;
    [SerializeField]
    private CanvasGroup canvasGroup;

    private static readonly Regex LocalizationPlaceholder = new Regex(@"\$\{(?<key>[^{}]+)\}", RegexOptions.Compiled);
    private CurrencyType currentCurrencyType;

    public void DisplayTooltip(CurrencyType currencyType)
    {
        currentCurrencyType = currencyType;
        string currencyKey = LocalizationHelper.GetCurrencyKey(currencyType);
        string tooltipKey = currencyKey + ".tooltip";
        string colorHex = ColorUtility.ToHtmlStringRGB(CurrencyHelper.GetColor(currencyType));
        var tooltipEntry = LocalizationSettings.StringDatabase.GetTableEntry("StringTable", tooltipKey);
        string localizedTooltip = tooltipEntry.Entry != null ? tooltipEntry.Entry.LocalizedValue : string.Empty;
        // Each ${key} becomes that key's localized string, with no braces allowed inside. {color}
        // is replaced afterwards, so it also works inside substituted text, using an RGB hex with
        // no leading '#'.
        localizedTooltip = LocalizationPlaceholder.Replace(localizedTooltip, match => LocalizationHelper.GetLocalizedString(match.Groups["key"].Value));
        tooltipText.text = localizedTooltip.Replace("{color}", colorHex);
        canvasGroup.alpha = 1f;
    }

    public void HideTooltip(CurrencyType currencyType)
    {
        // Leaving an old row after entering a new one keeps the new tooltip open.
        if (currencyType != currentCurrencyType)
        {
            return;
        }

        canvasGroup.alpha = 0f;
    }
}
