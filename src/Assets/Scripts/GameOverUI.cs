/*
 * Fills the end-of-run texts from the values given to Display and refreshes the damage chart.
 * Continue hides the screen and opens the GameManager's skill tree.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>End-of-run screen: result, kills, currencies earned and the damage breakdown.</summary>
public class GameOverUI : MonoBehaviour
{
    [Header("Texts")]
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI messageText;
    [SerializeField] private TextMeshProUGUI killsText;
    [SerializeField] private TextMeshProUGUI earnedText;

    [Header("References")]
    [SerializeField] private DamageBreakdownChart damageBreakdownChart;
    [SerializeField] private Button continueButton;

    private void Awake()
    {
        // Paired with the removal in OnDestroy, so the button keeps no listener pointing at a
        // destroyed screen.
        continueButton.onClick.AddListener(Continue);
    }

    private void OnDestroy()
    {
        continueButton.onClick.RemoveListener(Continue);
    }

    // breakdown is the GameManager's DamageBreakdown, which the chart reads itself.
    public void Display(
        int kills,
        Dictionary<CurrencyType, int> earned,
        IReadOnlyList<DamageDealerResult> breakdown,
        bool levelWon,
        bool researchNotUnlocked,
        bool firstCompletion)
    {
        gameObject.SetActive(true);

        // A loss gives the defeat title. A win gives the first-win title only when firstCompletion
        // is set, and the repeat-win title otherwise.
        string titleKey = !levelWon
            ? LocalizationHelper.GameOverDefeat
            : firstCompletion ? LocalizationHelper.GameOverWin : LocalizationHelper.GameSubsequentWin;
        titleText.text = LocalizationHelper.GetLocalizedString(titleKey);
        // Wins show no message; losses pick one of two texts depending on researchNotUnlocked.
        messageText.text = levelWon
            ? string.Empty
            : LocalizationHelper.GetLocalizedString(
                researchNotUnlocked ? LocalizationHelper.GameOverFirst : LocalizationHelper.GameOverLost);
        killsText.text = kills.ToString();
        earnedText.text = FormatEarned(earned);

        damageBreakdownChart?.RefreshFromGameManager();
    }

    private void Continue()
    {
        gameObject.SetActive(false);
        GameManager.Instance.ShowSkillTree();
    }

    private static string FormatEarned(Dictionary<CurrencyType, int> earned)
    {
        var text = new StringBuilder();
        foreach (KeyValuePair<CurrencyType, int> entry in earned)
        {
            // Zero and negative amounts are left out.
            if (entry.Value <= 0)
            {
                continue;
            }

            // The newline goes only between entries, so an entry of 25 followed by one of 40 gives
            // two lines, "+25 …" and "+40 …", with no trailing break.
            if (text.Length > 0)
            {
                text.Append('\n');
            }

            text.Append('+').Append(entry.Value).Append(' ').Append(LocalizationHelper.GetCurrencyText(entry.Key));
        }

        return text.ToString();
    }
}
