/*
 * Drives the skill tree's continue button, whose label and action both come from the current menu,
 * pending Army alerts and the selected level. The label key is recomputed when the menu changes,
 * when an Army alert changes, or when the locale changes. A click computes the same key again, so
 * the action matches the label's rule: configure the army, go back to the map, or start a battle.
 * Event subscriptions made in Start are removed in OnDestroy.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class SkillTreeUI : MonoBehaviour
{
    public static SkillTreeUI Instance { get; private set; }

    public Button continueButton;

    [SerializeField] private TextMeshProUGUI continueButtonText;

    private void Awake()
    {
        // Set without checks, so the most recently awakened instance wins.
        Instance = this;
    }

    private void Start()
    {
        if (continueButton != null)
        {
            continueButton.onClick.AddListener(ContinueClicked);
        }

        if (GameMenuUI.Instance != null)
        {
            GameMenuUI.Instance.CurrentMenuChanged += HandleCurrentMenuChanged;
            GameMenuUI.Instance.MenuAlertChanged += HandleMenuAlertChanged;
        }

        LocalizationSettings.SelectedLocaleChanged += HandleSelectedLocaleChanged;
        RefreshContinueButtonText();
    }

    private void OnDestroy()
    {
        // Cleared only if still this instance, so a newer one is not lost.
        if (Instance == this)
        {
            Instance = null;
        }

        if (continueButton != null)
        {
            continueButton.onClick.RemoveListener(ContinueClicked);
        }

        if (GameMenuUI.Instance != null)
        {
            GameMenuUI.Instance.CurrentMenuChanged -= HandleCurrentMenuChanged;
            GameMenuUI.Instance.MenuAlertChanged -= HandleMenuAlertChanged;
        }

        LocalizationSettings.SelectedLocaleChanged -= HandleSelectedLocaleChanged;
    }

    private void HandleCurrentMenuChanged(GameMenuUI.MenuType? menuType)
    {
        RefreshContinueButtonText();
    }

    private void HandleMenuAlertChanged(GameMenuUI.MenuType menuType, bool active)
    {
        // Only Army alerts change the key, so other alerts are ignored.
        if (menuType == GameMenuUI.MenuType.Army)
        {
            RefreshContinueButtonText();
        }
    }

    private void HandleSelectedLocaleChanged(UnityEngine.Localization.Locale locale)
    {
        RefreshContinueButtonText();
    }

    private void RefreshContinueButtonText()
    {
        if (continueButtonText == null)
        {
            return;
        }

        continueButtonText.text = LocalizationHelper.GetLocalizedString(GetContinueButtonLocalizationKey());
    }

    private static string GetContinueButtonLocalizationKey()
    {
        GameMenuUI gameMenu = GameMenuUI.Instance;
        bool isSkilltreeActive = gameMenu?.CurrentMenuType == GameMenuUI.MenuType.Skilltree;
        bool isJournalActive = gameMenu?.CurrentMenuType == GameMenuUI.MenuType.Journal;
        // gameMenu cannot be null here, since a null menu makes both comparisons false.
        if ((isSkilltreeActive || isJournalActive) && gameMenu.IsMenuAlertActive(GameMenuUI.MenuType.Army))
        {
            return "game.configure";
        }

        // With no GameMenuUI the comparison is true, so a completed level can still yield
        // "game.explore".
        if (gameMenu?.CurrentMenuType != GameMenuUI.MenuType.Map && IsSelectedLevelCompleted())
        {
            return "game.explore";
        }

        return "game.battle";
    }

    private static bool IsSelectedLevelCompleted()
    {
        // A map selection takes priority; without a map, the level manager's current level is
        // used.
        Level selectedLevel = MapUI.Instance != null
            ? MapUI.Instance.SelectedLevel
            : LevelManager.Instance != null
                ? LevelManager.Instance.CurrentLevel
                : null;
        return selectedLevel != null
            && LevelManager.Instance != null
            && LevelManager.Instance.IsCompleted(selectedLevel.levelId);
    }

    private void ContinueClicked()
    {
        // Uses the same rule as the label, so the action matches what the button shows.
        string continueKey = GetContinueButtonLocalizationKey();

        if (continueKey == "game.explore")
        {
            GameManager.Instance?.ShowMap();
            return;
        }

        if (continueKey == "game.configure")
        {
            GameMenuUI.Instance?.DisplayMenu(GameMenuUI.MenuType.Army);
            return;
        }

        // On the map the map starts its own selection; otherwise the level is looked up in
        // StartBattle.
        if (GameMenuUI.Instance?.CurrentMenuType == GameMenuUI.MenuType.Map)
        {
            if (MapUI.Instance != null)
            {
                MapUI.Instance.StartSelectedLevel();
            }
            else
            {
                ShowArmySelectionOrStart();
            }
            return;
        }

        ShowArmySelectionOrStart();
    }

    public void ShowArmySelectionOrStart()
    {
        StartBattle();
    }

    public void StartBattle()
    {
        // Same lookup as IsSelectedLevelCompleted, so the started level is the one the label was
        // judged on.
        Level selectedLevel = MapUI.Instance != null
            ? MapUI.Instance.SelectedLevel
            : LevelManager.Instance != null
                ? LevelManager.Instance.CurrentLevel
                : null;

        if (selectedLevel != null)
        {
            GameManager.Instance.StartLevel(selectedLevel);
            return;
        }

        // With no level to start, the whole game restarts; with a game menu it is shown and the
        // game saved, otherwise the game manager shows the game.
        GameManager.Instance.RestartGame();
        if (GameMenuUI.Instance != null)
        {
            GameMenuUI.Instance.DisplayGame();
            GameManager.Instance.Save();
        }
        else
        {
            GameManager.Instance.ShowGame();
        }
    }
}
