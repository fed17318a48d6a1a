/*
 * Shows and hides a settings panel that stops game time while it is open. Start finds missing
 * toggles by their label text, binds each slider and toggle to a setting through a
 * SettingComponent, wires the buttons and hides the canvas. Display sets a zero time scale under
 * this screen's id, then fades the panel in while sliding it up from below. Hide removes that time
 * scale and plays the reverse animation, deactivating the canvas at the end. Both animations first
 * stop whatever animation is still running.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SettingsScreen : MonoBehaviour
{
    /// <summary>
    /// Hide resets the time scale under the same key that Display sets it with, so the two must
    /// stay equal.
    /// </summary>
    private const string SettingsTimeScaleId = "SettingsScreen.Pause";
    private const int SettingsTimeScalePriority = 1000;

    public GameObject settingsCanvas;
    public GameObject background;

    // Animation settings
    public float fadeDuration = 0.6f;
    public float slideDistance = 80f;

    public CanvasGroup canvasGroup;

    // This is set in the Unity Inspector.  It's used for animation.
    public RectTransform panelTransform;

    public Button closeSettingsButton;
    public Button endCurrentRunButton;
    public Button mainMenuButton;
    public Button exitGameButton;

    [SerializeField] private Slider masterVolumeSlider;
    [SerializeField] private Slider gameVolumeSlider;
    [SerializeField] private Slider musicVolumeSlider;
    [SerializeField] private Toggle bloodToggle;
    [SerializeField] private Toggle postProcessingToggle;
    [SerializeField] private Toggle shadowsToggle;
    [SerializeField] private Toggle muteWhenUnfocusedToggle;

    /// <summary>
    /// This flips as soon as Display or Hide is called, not when the animation ends, so Switch
    /// reverses a panel that is still mid-animation.
    /// </summary>
    private bool settingsShown = false;

    private Vector2 cachedAnchoredPos;   // cached UI anchoredPosition
    private void Awake()
    {
        // This is read before any animation moves the panel, so it is the resting position that
        // both animations slide to and from.
        cachedAnchoredPos = panelTransform.anchoredPosition;
    }

    private void Start()
    {
        // Both capitalisations of the label are tried, because the label text is matched exactly.
        if (muteWhenUnfocusedToggle == null)
        {
            muteWhenUnfocusedToggle = FindToggleByLabel("Mute When Unfocused");
        }

        if (muteWhenUnfocusedToggle == null)
        {
            muteWhenUnfocusedToggle = FindToggleByLabel("Mute when unfocused");
        }

        if (shadowsToggle == null)
        {
            shadowsToggle = FindToggleByLabel("Shadows");
        }

        ConfigureBinding(masterVolumeSlider, SettingType.MasterVolume);
        ConfigureBinding(gameVolumeSlider, SettingType.GameVolume);
        ConfigureBinding(musicVolumeSlider, SettingType.MusicVolume);
        ConfigureBinding(bloodToggle, SettingType.Blood);
        ConfigureBinding(postProcessingToggle, SettingType.PostProcessing);
        ConfigureBinding(shadowsToggle, SettingType.Shadows);
        ConfigureBinding(muteWhenUnfocusedToggle, SettingType.MuteWhenUnfocused);

        exitGameButton?.onClick.AddListener(ExitGameClicked);
        endCurrentRunButton?.onClick.AddListener(EndCurrentClicked);
        mainMenuButton?.onClick.AddListener(MainMenuClicked);
        closeSettingsButton?.onClick.AddListener(CloseSettingsClicked);

        settingsCanvas?.SetActive(false);
    }

    private Toggle FindToggleByLabel(string labelText)
    {
        // Only labels under the settings canvas, or under this object if there is no canvas, are
        // searched, and inactive ones are included.
        var root = settingsCanvas != null ? settingsCanvas : gameObject;
        var labels = root.GetComponentsInChildren<TextMeshProUGUI>(true);
        foreach (var label in labels)
        {
            if (label.text != labelText)
            {
                continue;
            }

            // The first label with matching text decides the result; a label without a parent ends
            // the search with null and does not go on to later labels.
            if (label.transform.parent == null)
            {
                return null;
            }

            // Returns the first Toggle anywhere under the label's parent, including inactive ones.
            return label.transform.parent.GetComponentInChildren<Toggle>(true);
        }

        return null;
    }

    private void ConfigureBinding(Slider targetSlider, SettingType settingType)
    {
        if (targetSlider == null)
        {
            return;
        }

        // An existing SettingComponent is reused, so binding the same control twice does not stack
        // components.
        var component = targetSlider.GetComponent<SettingComponent>();
        if (component == null)
        {
            component = targetSlider.gameObject.AddComponent<SettingComponent>();
        }

        component.Initialize(settingType, targetSlider);
    }

    private void ConfigureBinding(Toggle targetToggle, SettingType settingType)
    {
        if (targetToggle == null)
        {
            return;
        }

        var component = targetToggle.GetComponent<SettingComponent>();
        if (component == null)
        {
            component = targetToggle.gameObject.AddComponent<SettingComponent>();
        }

        component.Initialize(settingType, targetToggle);
    }

    private void CloseSettingsClicked()
    {
        Hide();

    }

    private void ExitGameClicked()
    {
        Application.Quit();
    }

    private void MainMenuClicked()
    {
        // The time scales held in TimeManager, this screen's pause among them, are cleared before
        // the menu scene loads, because Hide is not called on this path.
        TimeManager.Instance.ClearAllTimeScales();
        SceneManager.LoadScene("MenuScene");
    }

    public void EndCurrentClicked()
    {
        // Hide follows so that the pause is released after the run ends.
        GameManager.Instance.EndGame(false);
        Hide();
    }


    public void Switch()
    {
        if (settingsShown) Hide();
        else Display();
    }

    public void Display()
    {

        settingsShown = true;
        TimeManager.Instance.SetTimeScale(SettingsTimeScaleId, 0.0f, SettingsTimeScalePriority);

        if (endCurrentRunButton != null)
        {
            // The button is shown only when a GameManager exists and reports an active run.
            bool hasActiveRun = GameManager.Instance != null && GameManager.Instance.HasActiveRun;
            endCurrentRunButton.gameObject.SetActive(hasActiveRun);
        }
        
        // Set starting alpha and position
        canvasGroup.alpha = 0f;
        // Input stays off until AnimateIn finishes. The panel starts slideDistance below its
        // resting spot: with a resting position of (0, 0) and a distance of 80, it starts at (0,
        // -80).
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        panelTransform.anchoredPosition = cachedAnchoredPos - Vector2.up * slideDistance;
        settingsCanvas.SetActive(true);

        // Stop any previous animation before starting a new one
        StopAllCoroutines();
        StartCoroutine(AnimateIn());
    }

    private IEnumerator AnimateIn()
    {
        float t = 0f;
        Vector2 startPos = cachedAnchoredPos - Vector2.up * slideDistance;
        Vector2 targetPos = cachedAnchoredPos;

        while (t < fadeDuration)
        {
            // Unscaled time is needed because the game's time scale is zero while the panel is
            // open. For example, with fadeDuration 0.6 and t = 0.3, SmoothStep of 0.5 is 0.5, so
            // alpha is 0.5 and the panel sits at (0, -40). SmoothStep clamps any overshoot on the
            // last frame.
            t += Time.unscaledDeltaTime;
            float progress = Mathf.SmoothStep(0f, 1f, t / fadeDuration);

            // Apply alpha fade
            canvasGroup.alpha = progress;

            // Slide movement
            panelTransform.anchoredPosition = Vector2.Lerp(startPos, targetPos, progress);

            yield return null;
        }

        // Ensure final state is clean
        canvasGroup.alpha = 1f;
        // This final state also covers a fadeDuration of zero or less, when the loop never runs.
        // Interaction turns on only after the fade-in completes.
        panelTransform.anchoredPosition = targetPos;
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;
    }

    public void Hide()
    {
        // Time resumes at once, not after the fade-out.
        TimeManager.Instance.ResetTimeScale(SettingsTimeScaleId);
        settingsShown = false;

        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;

  // Stopping AnimateIn here keeps it from turning interaction back on during the hide.
  StopAllCoroutines();
  StartCoroutine(AnimateOut());

    }

    private IEnumerator AnimateOut()
    {
        float t = 0f;
        Vector2 startPos = cachedAnchoredPos;
        Vector2 targetPos = cachedAnchoredPos - Vector2.up * slideDistance;
        // The fade starts from the current alpha, so hiding mid-fade-in does not jump the panel
        // back to full opacity.
        float startAlpha = canvasGroup.alpha;

        while (t < fadeDuration)
        {
            t += Time.unscaledDeltaTime;
            float progress = Mathf.SmoothStep(0f, 1f, t / fadeDuration);

            // Fade out
            canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, progress);

            // Slide out
            panelTransform.anchoredPosition = Vector2.Lerp(startPos, targetPos, progress);

            yield return null;
        }

        // Final state
        canvasGroup.alpha = 0f;
        panelTransform.anchoredPosition = targetPos;
        // The canvas is switched off only after the fade-out, so the panel stays visible while it
        // animates.
        settingsCanvas.SetActive(false);
    }


}
