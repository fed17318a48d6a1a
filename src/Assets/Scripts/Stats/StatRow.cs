/*
 * Displays one stat as a name label and a formatted, colored value, using helpers to pick the text
 * and the color.
 */
using TMPro;
using UnityEngine;

public sealed class StatRow : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI statNameText;
    [SerializeField] private TextMeshProUGUI amountText;

    public DefenderStat Stat { get; private set; }
    public RectTransform RectTransform => (RectTransform)transform;

    public void Bind(DefenderStat stat, float value)
    {
        Stat = stat;
        EnsureReferences();

        if (statNameText != null)
            statNameText.text = StatHelper.GetDisplayName(stat);

        if (amountText != null)
        {
            amountText.text = DefenderStatDisplayHelper.FormatValue(stat, value);
            amountText.color = StatHelper.GetColor(stat);
        }
    }

    private void EnsureReferences()
    {
        if (statNameText != null && amountText != null)
            return;

        // Missing labels fall back to the child TextMeshPro labels in hierarchy order: the first
        // becomes the name and the second becomes the amount.
        TextMeshProUGUI[] labels = GetComponentsInChildren<TextMeshProUGUI>(true);

        if (statNameText == null && labels.Length > 0)
            statNameText = labels[0];

        if (amountText == null && labels.Length > 1)
            amountText = labels[1];
    }
}
