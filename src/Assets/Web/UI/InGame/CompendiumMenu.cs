using UnityEngine;

/// <summary>
/// Enemy compendium menu: rebuilds the grid after each battle and keeps the compendium
/// button, its indicator and the journal menu alert in step with unseen discoveries.
/// </summary>
public sealed class CompendiumMenu : MonoBehaviour
{
    [SerializeField] private CompendiumGrid grid;
    [SerializeField] private CompendiumMenuButton compendiumButton;
    [SerializeField] private CompendiumMenuButtonIndicator buttonIndicator;

    public static CompendiumMenu Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        grid.AlertsChanged += RefreshAlerts;
    }

    private void Start()
    {
        grid.Build();
    }

    private void OnDestroy()
    {
        grid.AlertsChanged -= RefreshAlerts;
    }

    /// <summary>Shows the alert and points the indicator at the compendium button while discoveries are unseen.</summary>
    public void RefreshAlerts()
    {
        bool hasAlerts = grid.HasAlerts;
        compendiumButton?.SetAlert(hasAlerts);
        if (buttonIndicator != null)
        {
            buttonIndicator.gameObject.SetActive(hasAlerts);
            if (hasAlerts && compendiumButton != null)
            {
                buttonIndicator.SetTarget(compendiumButton.RectTransform);
            }
        }

        GameMenuUI.Instance?.SetMenuAlert(GameMenuUI.MenuType.Journal, hasAlerts);
    }

    public void RecalculateAfterBattle()
    {
        grid.Build();
    }
}
