/*
 * Binds one save slot button to a profile. Refresh reads SaveSystem to show a continue or
 * start-new title and the saved playtime, and a click makes the profile active and loads the game
 * scene. The click and locale listeners exist only while the component is enabled, and a locale
 * change re-runs Refresh so the texts follow the selected language.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>Save slot button: shows whether its profile has a save and starts the game on that profile.</summary>
[RequireComponent(typeof(Button))]
public sealed class LoadSaveButton : MonoBehaviour
{
    [Header("Save Slot")]
    [SerializeField] private string profileName = "profile1";
    [SerializeField] private string gameSceneName = "Game";

    [Header("References")]
    [SerializeField] private Button button;
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text detailText;

    public bool HasSaveData { get; private set; }

    private void Awake()
    {
        // Falls back to the Button on this object when none is assigned, so OnEnable has a button
        // to subscribe to.
        if (button == null)
        {
            button = GetComponent<Button>();
        }
    }

    private void OnEnable()
    {
        button.onClick.AddListener(LoadSave);
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
    }

    private void OnDisable()
    {
        button.onClick.RemoveListener(LoadSave);
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
    }

    private void OnSelectedLocaleChanged(Locale locale)
    {
        Refresh();
    }

    public void Refresh()
    {
        HasSaveData = SaveSystem.HasSaveData(profileName);

        if (titleText != null)
        {
            titleText.text = LocalizationHelper.GetLocalizedString(
                HasSaveData ? LocalizationHelper.MenuContinue : LocalizationHelper.MenuStartNew);
        }

        if (detailText != null)
        {
            // Playtime is read only when a save exists; otherwise the no-save text is shown.
            detailText.text = HasSaveData
                ? LocalizationHelper.GetLocalizedString(LocalizationHelper.MenuTimeOnSave) + " " +
                  FormatPlaytime(SaveSystem.GetSaveData(profileName).GetPlaytimeSeconds())
                : LocalizationHelper.GetLocalizedString(LocalizationHelper.MenuNoSave);
        }
    }

    public void DeleteSave()
    {
        SaveSystem.DeleteSave(profileName);
        Refresh();
    }

    private void LoadSave()
    {
        if (!SaveSystem.TrySetActiveProfile(profileName, out string error))
        {
            Debug.LogError(error, this);
            return;
        }

        // Reached only after the profile became active, so the game scene starts on it; on failure
        // the error is logged and the menu stays open.
        SceneManager.LoadScene(gameSceneName);
    }

    private static string FormatPlaytime(float seconds)
    {
        TimeSpan playtime = TimeSpan.FromSeconds(seconds);
        // Hours are not wrapped at a day: 3725 seconds gives "1:02:05" and 90000 gives "25:00:00".
        return $"{(int)playtime.TotalHours}:{playtime.Minutes:00}:{playtime.Seconds:00}";
    }
}
