// The settings as the scene files hold them: the Game scene's settings panel (SettingsPopupMenu tabs with a
// SettingComponent control per SettingType, the monitor, resolution and window-mode ValueFields, the LanguageMenu,
// ResetComponent), the language menu and reset of the first screen, and the input prompts (troop buttons, spell slots,
// the laser).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static Player.Build;

namespace Player
{
    public static class SettingsMenu
    {
        /// <summary>The tabs of the settings panel, the first one open.</summary>
        public static void Tabs(SettingsScreen screen)
        {
            Transform panel = screen.panelTransform;
            panel.gameObject.AddComponent<ResetComponent>();
            var entries = (List<SettingsPopupMenu.MenuEntry>)Get(panel.gameObject.AddComponent<SettingsPopupMenu>(), "menuEntries");
            RectTransform tabs = Rect("Tabs", panel);

            Transform audio = Tab(entries, tabs, "Audio");
            Control<Slider>(audio, "Master Volume", SettingType.MasterVolume);
            Control<Slider>(audio, "Game Volume", SettingType.GameVolume);
            Control<Slider>(audio, "Music Volume", SettingType.MusicVolume);
            Control<Toggle>(audio, "Mute When Unfocused", SettingType.MuteWhenUnfocused);

            Transform video = Tab(entries, tabs, "Video");
            Field(video, "Monitor", SettingType.Monitor, typeof(MonitorField));
            Field(video, "Resolution", SettingType.Resolution, typeof(ResolutionField));
            Field(video, "Window Mode", SettingType.WindowMode, null,
                new ValueField.Option { displayText = "Windowed", localizationKey = "setting.windowed", intValue = SettingTypeExtensions.WindowModeWindowed },
                new ValueField.Option { displayText = "Fullscreen", localizationKey = "setting.fullscreen", intValue = SettingTypeExtensions.WindowModeFullscreen });
            Control<Toggle>(video, "Vsync", SettingType.Vsync);
            Control<Toggle>(video, "Post Processing", SettingType.PostProcessing);
            Control<Toggle>(video, "Shadows", SettingType.Shadows);

            Transform gameplay = Tab(entries, tabs, "Gameplay");
            Control<Toggle>(gameplay, "Blood", SettingType.Blood);
            Control<Toggle>(gameplay, "Screenshake", SettingType.Screenshake);
            Control<Toggle>(gameplay, "Cinematics", SettingType.Cinematics);
            Control<Toggle>(gameplay, "Damage Numbers", SettingType.DamageNumbers);

            Languages(Tab(entries, tabs, "Language"));
        }

        /// <summary>The first screen's language buttons (its LanguageMenu restores the saved language at start) and Ctrl+R reset.</summary>
        public static void Menu(Transform canvas)
        {
            Languages(Rect("Language", canvas));
            canvas.gameObject.AddComponent<ResetComponent>();
        }

        /// <summary>A DisplayInput on each troop button showing its Troop1-4 binding.</summary>
        public static void InputPrompts(SpawnUnitButton[] troopButtons)
        {
            for (int i = 0; i < troopButtons.Length; i++) InputPrompt(troopButtons[i].transform, InputManager.UIInputAction.Troop1 + i);
        }

        /// <summary>A DisplayInput showing that action's binding.</summary>
        public static void InputPrompt(Transform parent, InputManager.UIInputAction action)
        {
            Image image = Image("Input", parent);
            Text("Key", image.transform);
            Set(image.gameObject.AddComponent<DisplayInput>(), "inputAction", action);
        }

        private static Transform Tab(List<SettingsPopupMenu.MenuEntry> entries, Transform tabs, string name)
        {
            RectTransform submenu = Rect(name + " Settings", tabs.parent);
            entries.Add(new SettingsPopupMenu.MenuEntry { button = Button(name, tabs, name), submenu = submenu.gameObject });
            return submenu;
        }

        private static void Control<T>(Transform parent, string name, SettingType type) where T : Selectable
        {
            RectTransform rect = Rect(name, parent);
            rect.gameObject.AddComponent<Image>();
            rect.gameObject.AddComponent<T>();
            Text("Label", rect, name);
            Set(rect.gameObject.AddComponent<SettingComponent>(), "settingType", type);
        }

        /// <summary>A ValueField (left, right, value text, a selection dot per option) bound to a setting once its options are filled.</summary>
        private static void Field(Transform parent, string name, SettingType type, System.Type options, params ValueField.Option[] fixedOptions)
        {
            RectTransform rect = Rect(name, parent);
            var field = rect.gameObject.AddComponent<ValueField>();
            Set(field, "leftButton", Button("Left", rect, "<"));
            Set(field, "rightButton", Button("Right", rect, ">"));
            Set(field, "valueText", Text("Value", rect));
            RectTransform indicator = Rect("Selection Indicator", rect);
            Set(field, "selectionIndicator", indicator);
            Set(field, "selectionPrefab", Image("Dot", indicator).gameObject.AddComponent<SelectionIndicatorElement>());
            ((List<ValueField.Option>)Get(field, "options")).AddRange(fixedOptions);
            if (options != null) rect.gameObject.AddComponent(options);
            Text("Label", rect, name);
            Set(rect.gameObject.AddComponent<SettingComponent>(), "settingType", type);
        }

        private static void Languages(Transform holder)
        {
            var buttons = (List<LanguageButton>)Get(holder.gameObject.AddComponent<LanguageMenu>(), "languageButtons");
            foreach ((string code, string name) in new[] { ("en", "English"), ("de", "Deutsch") })
            {
                var language = new LanguageButton();
                Set(language, "localeCode", code);
                buttons.Add(Set(language, "button", Button(name, holder, name)));
            }
        }
    }
}
