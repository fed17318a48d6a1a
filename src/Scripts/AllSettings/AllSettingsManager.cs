/*
 * Keeps one loaded value per SettingType in a dictionary filled from PlayerPrefs in Awake, and
 * pushes the values to the audio mixer, the screen, vsync and the AudioListener. Set writes a
 * change through: it stores the value, saves PlayerPrefs, applies only that setting and raises
 * both events. ResetToDefaults deletes every key, reloads, reapplies everything and raises the
 * events for each setting. The first instance survives scene loads and any later instance destroys
 * itself. Get and Set cast to the stored type, so T must match how the setting was loaded; TryGet
 * returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Holds every <see cref="SettingType"/> value, stores them in PlayerPrefs and applies
/// the audio, display and focus settings that no other component reads.
/// </summary>
[DefaultExecutionOrder(-200)]
[DisallowMultipleComponent]
public class AllSettingsManager : MonoBehaviour
{
    /// <summary>
    /// This value is sent instead of the log curve when the volume is 0.0001 or less, where log10
    /// heads toward minus infinity.
    /// </summary>
    private const float MutedVolumeDb = -80f;

    [Header("Audio Mixer")]
    [SerializeField]
    private AudioMixer audioMixer;
    [Tooltip("Exposed mixer parameters, in decibels.")]
    [SerializeField]
    private string masterVolumeParameter = "MasterVolume";
    [SerializeField]
    private string gameVolumeParameter = "GameVolume";
    [SerializeField]
    private string musicVolumeParameter = "MusicVolume";

    private readonly Dictionary<SettingType, ISettingValue> values = new Dictionary<SettingType, ISettingValue>();

    public static AllSettingsManager Instance { get; private set; }

    public static event Action OnSettingsChanged;
    public static event Action<SettingType> OnSettingChanged;

    private void Awake()
    {
        // A second instance destroys its whole GameObject, so the first instance's loaded values
        // stay in use.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        LoadAll();
    }

    private void Start()
    {
        // Mixer parameters can't be set before Start.
        if (Instance == this)
        {
            ApplyAll();
        }
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (Instance == this)
        {
            ApplyMute(hasFocus);
        }
    }

    public T Get<T>(SettingType settingType)
    {
        // Throws KeyNotFoundException for a setting that isn't loaded. Throws InvalidCastException
        // when T differs from the stored type, for example Get<int> on a float volume.
        return ((SettingValue<T>)values[settingType]).Value;
    }

    public bool TryGet(SettingType settingType, out float value)
    {
        return TryGetValue(settingType, out value);
    }

    public bool TryGet(SettingType settingType, out bool value)
    {
        return TryGetValue(settingType, out value);
    }

    public bool TryGet(SettingType settingType, out int value)
    {
        return TryGetValue(settingType, out value);
    }

    public bool TryGet(SettingType settingType, out string value)
    {
        return TryGetValue(settingType, out value);
    }

    public void Set<T>(SettingType settingType, T value)
    {
        // When SetValue returns false, the call ends before anything is saved, applied or
        // announced.
        if (!((SettingValue<T>)values[settingType]).SetValue(value))
        {
            return;
        }

        // The steps run in order: persist, flush PlayerPrefs to disk, apply to the engine, then
        // notify. Listeners therefore see the value already in effect.
        settingType.SaveValue(value);
        PlayerPrefs.Save();
        Apply(settingType);
        OnSettingChanged?.Invoke(settingType);
        OnSettingsChanged?.Invoke();
    }

    public void ResetToDefaults()
    {
        // With the keys gone, the following LoadAll gets whatever LoadValue returns for a missing
        // key.
        foreach (SettingType settingType in Enum.GetValues(typeof(SettingType)))
        {
            PlayerPrefs.DeleteKey(settingType.GetPlayerPrefsKey());
        }

        PlayerPrefs.Save();
        LoadAll();
        ApplyAll();

        // The per-setting events fire only after ApplyAll, once for each loaded setting, and then
        // the general event fires once.
        foreach (SettingType settingType in values.Keys)
        {
            OnSettingChanged?.Invoke(settingType);
        }

        OnSettingsChanged?.Invoke();
    }

    private bool TryGetValue<T>(SettingType settingType, out T value)
    {
        // The type pattern returns false instead of throwing when T is wrong. A key missing from
        // the dictionary still throws.
        if (values[settingType] is SettingValue<T> setting)
        {
            value = setting.Value;
            return true;
        }

        value = default;
        return false;
    }

    private void LoadAll()
    {
        foreach (SettingType settingType in Enum.GetValues(typeof(SettingType)))
        {
            // Writes an entry for every enum value, so after LoadAll each SettingType has a key.
            values[settingType] = settingType.LoadValue();
        }
    }

    private void ApplyAll()
    {
        ApplyVolume(masterVolumeParameter, SettingType.MasterVolume);
        ApplyVolume(gameVolumeParameter, SettingType.GameVolume);
        ApplyVolume(musicVolumeParameter, SettingType.MusicVolume);
        ApplyDisplay();
        ApplyVsync();
        ApplyMute(Application.isFocused);
    }

    private void Apply(SettingType settingType)
    {
        // A SettingType with no case here is still saved and announced by Set; only the apply step
        // is skipped.
        switch (settingType)
        {
            case SettingType.MasterVolume:
                ApplyVolume(masterVolumeParameter, settingType);
                break;

            case SettingType.GameVolume:
                ApplyVolume(gameVolumeParameter, settingType);
                break;

            case SettingType.MusicVolume:
                ApplyVolume(musicVolumeParameter, settingType);
                break;

            case SettingType.Monitor:
            case SettingType.Resolution:
            case SettingType.WindowMode:
                ApplyDisplay();
                break;

            case SettingType.Vsync:
                ApplyVsync();
                break;

            case SettingType.MuteWhenUnfocused:
                ApplyMute(Application.isFocused);
                break;
        }
    }

    private void ApplyVolume(string parameter, SettingType settingType)
    {
        if (audioMixer == null)
        {
            return;
        }

        float volume = Mathf.Clamp01(Get<float>(settingType));
        // Converts a linear 0 to 1 volume to decibels: 1 gives 0 dB, 0.5 gives about -6 dB and 0.1
        // gives -20 dB.
        audioMixer.SetFloat(parameter, volume > 0.0001f ? 20f * Mathf.Log10(volume) : MutedVolumeDb);
    }

    private void ApplyDisplay()
    {
        var layout = new List<DisplayInfo>();
        Screen.GetDisplayLayout(layout);
        // Only the windowed value selects Windowed. Every other stored value becomes
        // FullScreenWindow.
        FullScreenMode mode = Get<int>(SettingType.WindowMode) == SettingTypeExtensions.WindowModeWindowed
            ? FullScreenMode.Windowed
            : FullScreenMode.FullScreenWindow;
        DisplayInfo display = Screen.mainWindowDisplayInfo;

        if (layout.Count > 0)
        {
            // The Monitor setting counts from 1: 1 selects layout[0], and out-of-range values are
            // clamped, so 5 with two displays picks layout[1].
            DisplayInfo target = layout[Mathf.Clamp(Get<int>(SettingType.Monitor) - 1, 0, layout.Count - 1)];
            if (!target.Equals(display))
            {
                // The window moves before SetResolution, so the fallback width and height below
                // come from the target display.
                Screen.MoveMainWindowTo(target, Vector2Int.zero);
                display = target;
            }
        }

        int width = display.width;
        int height = display.height;
        // Expects text such as "1920 X 1080", split on a capital X with each side trimmed. Any
        // other form, such as a lowercase x, keeps the display's own size.
        string[] size = Get<string>(SettingType.Resolution).Split('X');
        if (size.Length == 2 &&
            int.TryParse(size[0].Trim(), out int parsedWidth) &&
            int.TryParse(size[1].Trim(), out int parsedHeight))
        {
            width = parsedWidth;
            height = parsedHeight;
        }

        Screen.SetResolution(width, height, mode);
    }

    private void ApplyVsync()
    {
        // A vSyncCount of 1 waits for every display refresh; 0 turns vsync off.
        QualitySettings.vSyncCount = Get<bool>(SettingType.Vsync) ? 1 : 0;
    }

    private void ApplyMute(bool hasFocus)
    {
        // Silences audio only when the window is unfocused and the setting is on. Otherwise it
        // sets the volume back to 1, overwriting any other value.
        AudioListener.volume = !hasFocus && Get<bool>(SettingType.MuteWhenUnfocused) ? 0f : 1f;
    }
}
