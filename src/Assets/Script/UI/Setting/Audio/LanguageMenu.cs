/*
 * Lets the player pick a UI language from a list of buttons and marks the current one. Awake
 * prepares each LanguageButton and, once Localization has initialised, applies any locale code
 * saved in PlayerPrefs. A click looks up a Locale by its code, selects it and saves the code.
 * Every change to the selected locale, from here or elsewhere, repaints the buttons through
 * RefreshSelection. LanguageButton holds one button's code, colour target and Outline, and shows
 * the chosen state as a darkened colour plus an enabled outline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class LanguageMenu : MonoBehaviour
{
    [SerializeField]
    private List<LanguageButton> languageButtons = new List<LanguageButton>();
    [SerializeField]
    private Color selectedOutlineColor = Color.white;
    [SerializeField, Range(0f, 1f)]
    private float selectedColorMultiplier = 0.85f;
    [SerializeField]
    private Vector2 selectedOutlineDistance = new Vector2(4f, 4f);

    private const string SelectedLocalePlayerPrefsKey = "selected-locale";

    /// <summary>
    /// Keeps one undo action per added listener, because each lambda can only be removed by the
    /// exact delegate instance that was registered.
    /// </summary>
    private readonly List<Action> removeButtonListeners = new List<Action>();

    void Awake()
    {
        foreach (var button in languageButtons)
        {
            button.Initialize(selectedOutlineColor, selectedOutlineDistance);
        }

        StartCoroutine(ApplySavedLocaleCoroutine());
    }

    void OnEnable()
    {
        AddButtonListeners();
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
        RefreshSelection();
    }

    void OnDisable()
    {
        RemoveButtonListeners();
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
    }

    void AddButtonListeners()
    {
        // Clearing first stops repeated enables from stacking duplicate listeners.
        RemoveButtonListeners();

        foreach (var button in languageButtons)
        {
            var languageButton = button.Button;
            if (languageButton == null)
                continue;

            LanguageButton capturedButton = button;
            UnityEngine.Events.UnityAction listener = () => SelectLanguage(capturedButton);
            languageButton.onClick.AddListener(listener);
            // The removal closure captures the same listener delegate, so RemoveListener finds the
            // one that was added.
            removeButtonListeners.Add(() => languageButton.onClick.RemoveListener(listener));
        }
    }

    void RemoveButtonListeners()
    {
        foreach (var removeListener in removeButtonListeners)
        {
            removeListener();
        }

        removeButtonListeners.Clear();
    }

    void SelectLanguage(LanguageButton languageButton)
    {
        if (string.IsNullOrWhiteSpace(languageButton.LocaleCode))
            return;

        Locale locale = LocalizationSettings.AvailableLocales.GetLocale(new UnityEngine.Localization.LocaleIdentifier(languageButton.LocaleCode));
        if (locale == null)
        {
            Debug.LogWarning($"No locale found for language code '{languageButton.LocaleCode}'.", this);
            return;
        }

        StartCoroutine(SetLocaleCoroutine(locale));
        // The coroutine sets the locale after initialisation; OnSelectedLocaleChanged repaints
        // again once it does.
        RefreshSelection();
    }

    IEnumerator SetLocaleCoroutine(Locale locale)
    {
        // Waits for Localization to finish initialising before the locale is set.
        yield return LocalizationSettings.InitializationOperation;

        LocalizationSettings.SelectedLocale = locale;
        PlayerPrefs.SetString(SelectedLocalePlayerPrefsKey, locale.Identifier.Code);
        PlayerPrefs.Save();
        // Forces canvas layouts to rebuild right away after the locale switch.
        Canvas.ForceUpdateCanvases();
    }

    IEnumerator ApplySavedLocaleCoroutine()
    {
        yield return LocalizationSettings.InitializationOperation;

        // An empty or blank saved code means no choice was stored, so the current locale is left
        // unchanged.
        string savedLocaleCode = PlayerPrefs.GetString(SelectedLocalePlayerPrefsKey, string.Empty);
        if (string.IsNullOrWhiteSpace(savedLocaleCode))
        {
            RefreshSelection();
            yield break;
        }

        Locale savedLocale = LocalizationSettings.AvailableLocales.GetLocale(new UnityEngine.Localization.LocaleIdentifier(savedLocaleCode));
        if (savedLocale == null)
        {
            Debug.LogWarning($"No locale found for saved language code '{savedLocaleCode}'.", this);
            RefreshSelection();
            yield break;
        }

        // Unlike SetLocaleCoroutine, this does not write PlayerPrefs, because the code was just
        // read from there.
        LocalizationSettings.SelectedLocale = savedLocale;
        RefreshSelection();
    }

    void OnSelectedLocaleChanged(Locale locale)
    {
        RefreshSelection();
    }

    void RefreshSelection()
    {
        Locale selectedLocale = LocalizationSettings.SelectedLocale;
        string selectedCode = selectedLocale != null
            ? selectedLocale.Identifier.Code
            : string.Empty;

        foreach (var button in languageButtons)
        {
            // The comparison ignores case, so a button code of "EN" matches locale "en"; with no
            // selected locale, no button matches.
            bool isSelected = string.Equals(button.LocaleCode, selectedCode, StringComparison.OrdinalIgnoreCase);
            button.SetSelected(isSelected, selectedColorMultiplier);
        }
    }
}

[Serializable]
public class LanguageButton
{
    [SerializeField]
    private string localeCode;
    [SerializeField]
    private Button button;
    [SerializeField]
    private Graphic colorTarget;
    [SerializeField]
    private Outline outline;

    /// <summary>
    /// Holds the target's colour before any darkening, captured once so that repeated selection
    /// never darkens it further.
    /// </summary>
    private Color normalColor;
    private bool hasNormalColor;

    public string LocaleCode => localeCode;
    public Button Button => button;

    public void Initialize(Color outlineColor, Vector2 outlineDistance)
    {
        // Falls back to the button's target graphic, then to an Outline on that graphic, adding
        // one if none exists.
        if (button != null && colorTarget == null)
        {
            colorTarget = button.targetGraphic;
        }

        if (colorTarget != null && !hasNormalColor)
        {
            normalColor = colorTarget.color;
            hasNormalColor = true;
        }

        if (colorTarget != null && outline == null)
        {
            outline = colorTarget.GetComponent<Outline>();
        }

        if (colorTarget != null && outline == null)
        {
            outline = colorTarget.gameObject.AddComponent<Outline>();
        }

        if (outline == null)
            return;

        outline.effectColor = outlineColor;
        outline.effectDistance = outlineDistance;
        // The outline starts off; SetSelected turns it on only for the chosen language.
        outline.enabled = false;
    }

    public void SetSelected(bool isSelected, float selectedColorMultiplier)
    {
        if (colorTarget != null)
        {
            // Handles SetSelected being called before Initialize has captured the colour.
            if (!hasNormalColor)
            {
                normalColor = colorTarget.color;
                hasNormalColor = true;
            }

            colorTarget.color = isSelected
                ? DarkenColor(normalColor, selectedColorMultiplier)
                : normalColor;
        }

        if (outline != null)
        {
            outline.enabled = isSelected;
        }
    }

    /// <summary>
    /// Scales RGB but keeps alpha; for example, multiplier 0.85 turns (1,1,1,1) into
    /// (0.85,0.85,0.85,1).
    /// </summary>
    static Color DarkenColor(Color color, float multiplier)
    {
        return new Color(
            color.r * multiplier,
            color.g * multiplier,
            color.b * multiplier,
            color.a
        );
    }
}
