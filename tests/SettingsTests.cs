/*
 * Drives the settings screen through clicks and keys and checks both PlayerPrefs and the live
 * engine state. Settings opens slot 1 with Esc. Passing a DataPath from an earlier GameRun to a
 * new one simulates a restart, so stored choices can be checked after reloading. SavedBindings
 * uses the same trick to prepare keyboard binding overrides before a session starts. Other tests
 * cover defaults, Ctrl+R, language, pausing and blood decals.
 */
using Player;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class SettingsTests
    {
        /// <summary>A run of slot 1 with the settings screen open (Esc).</summary>
        private static GameRun Settings(string dataPath = null)
        {
            var run = new GameRun(dataPath: dataPath);
            run.Do("click Slot 1/Load", "wait 0.5", "key Escape", "wait 1");
            return run;
        }

        [Fact]
        public void SliderToggleAndValueFieldAreSavedAppliedAndKeptAfterARestart()
        {
            string path;
            using (var run = Settings())
            {
                path = run.DataPath;
                // Dragging the master slider to screen point 985,540 sets it to 0.75.
                run.Do("drag \"Master Volume\" 985,540", "click Gameplay", "click Blood", "click Video", "click \"Window Mode/Left\"");
                Assert.Equal(0.75f, PlayerPrefs.GetFloat("master_volume"), 3);
                ((AudioMixer)Build.Get(AllSettingsManager.Instance, "audioMixer")).GetFloat("MasterVolume", out float decibels);
                // The mixer stores volume in decibels: 20·log10(0.75) ≈ -2.50.
                Assert.Equal(20f * Mathf.Log10(0.75f), decibels, 2);
                Assert.Equal(0, PlayerPrefs.GetInt("blood"));
                // With blood off, the Blood layer is removed from the main camera's culling mask.
                Assert.Equal(0, Camera.main.cullingMask & (1 << LayerMask.NameToLayer("Blood")));
                Assert.Equal(SettingTypeExtensions.WindowModeWindowed, PlayerPrefs.GetInt("window_mode"));
                Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
            }
            // The second run opens the first one's data folder, so the choices must survive a
            // restart.
            using (var run = Settings(path))
            {
                Assert.Contains("Master Volume [slider 0.75]", run.Screen());
                run.Do("click Gameplay");
                Assert.Contains("Blood [toggle off]", run.Screen());
                run.Do("click Video");
                Assert.Contains("Value \"Windowed\"", run.Screen());
                Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
            }
        }

        [Fact]
        public void BloodOffStopsBloodDecals()
        {
            using GameRun run = RunTests.Saved(data => { });
            run.Do("key Escape", "wait 1", "click Gameplay", "click Blood", "click Close", "wait 1", "key Q");
            // Waits up to forty half-second steps until some damage has been dealt, so enemies
            // have been hit.
            for (int i = 0; i < 40 && GameManager.Instance.DamageBreakdown.Count == 0; i++) run.Do("wait 0.5");
            run.Do("wait 1");
            Assert.Empty(Object.FindObjectsByType<BloodDecal>(FindObjectsSortMode.None));
            // Turning blood back on makes new decals appear within two seconds.
            run.Do("key Escape", "wait 1", "click Gameplay", "click Blood", "click Close", "wait 2");
            Assert.NotEmpty(Object.FindObjectsByType<BloodDecal>(FindObjectsSortMode.None));
        }

        [Fact]
        public void AFreshProfileShowsTheDefaults()
        {
            using var run = Settings();
            string audio = run.Screen();
            Assert.Contains("Master Volume [slider 0.7]", audio);
            Assert.Contains("Game Volume [slider 0.5]", audio);
            Assert.Contains("Music Volume [slider 0.4]", audio);
            Assert.Contains("Mute When Unfocused [toggle off]", audio);
            run.Do("click Video");
            Assert.Contains("Value \"Automatic\"", run.Screen());
            Assert.Contains("Value \"Fullscreen\"", run.Screen());
            Assert.Contains("Vsync [toggle on]", run.Screen());
            // The default window mode is borderless fullscreen.
            Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
        }

        [Fact]
        public void AStoredLegacyWindowModeShowsAsFullscreen()
        {
            string path;
            using (var run = new GameRun())
            {
                path = run.DataPath;
                // A window mode of 0 is stored directly, and the next session shows it as
                // Fullscreen.
                PlayerPrefs.SetInt("window_mode", 0);
                PlayerPrefs.Save();
            }
            using (var run = Settings(path))
            {
                run.Do("click Video");
                Assert.Contains("Value \"Fullscreen\"", run.Screen());
            }
        }

        [Fact]
        public void CtrlRRestoresTheDefaultsAndLoadsTheMenu()
        {
            using var run = Settings();
            run.Do("click \"Master Volume\"", "click Gameplay", "click Screenshake");
            Assert.False(AllSettingsManager.Instance.Get<bool>(SettingType.Screenshake));
            // Ctrl+R deletes the stored keys, returns the settings to their defaults and reloads
            // the menu scene.
            run.Do("key LeftControl+R");
            Assert.False(PlayerPrefs.HasKey("master_volume"));
            Assert.False(PlayerPrefs.HasKey("screenshake"));
            Assert.Equal(0.7f, AllSettingsManager.Instance.Get<float>(SettingType.MasterVolume));
            Assert.True(AllSettingsManager.Instance.Get<bool>(SettingType.Screenshake));
            Assert.Equal("MenuScene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void LanguageButtonsSwitchTheTextsAndTheChoiceIsRestoredAtStart()
        {
            string path;
            using (var run = new GameRun())
            {
                path = run.DataPath;
                run.Do("click Deutsch");
                Assert.Contains("Title \"Neues Spiel\"", run.Screen());
            }
            using (var run = new GameRun(dataPath: path))
            {
                run.Do("wait 0.1");
                Assert.Contains("Title \"Neues Spiel\"", run.Screen());
                run.Do("click Slot 1/Load", "wait 0.5", "key Escape", "wait 1", "click Video");
                Assert.Contains("Name \"SPÄHER\"", run.Screen());
                Assert.Contains("Value \"Automatisch\"", run.Screen());
                run.Do("click Language", "click English", "click Video");
                Assert.Contains("Name \"SCOUT\"", run.Screen());
                Assert.Contains("Value \"Automatic\"", run.Screen());
            }
        }

        [Fact]
        public void EscPausesAndTheSettingsEndTheRunOrGoToTheMenu()
        {
            using var run = Settings();
            // Opening the settings pauses the game by setting the time scale to zero.
            Assert.Equal(0f, Time.timeScale);
            run.Do("click Close", "wait 1");
            Assert.Equal(1f, Time.timeScale);
            run.Do("key Escape", "wait 1", "click \"End Current Run\"", "wait 1");
            Assert.False(GameManager.Instance.HasActiveRun);
            Assert.Contains("Game Over", run.Screen());
            Assert.Contains("Scout Level Row", run.Screen());
            run.Do("key Escape", "wait 1", "click \"Main Menu\"");
            Assert.Equal("MenuScene", SceneManager.GetActiveScene().name);
            // Going to the main menu from the pause screen restores normal time.
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void TroopButtonsShowTheirKeyBinding()
        {
            using var run = new GameRun();
            run.Do("click Slot 1/Load", "wait 0.5");
            Assert.Contains("Key \"Q\"", run.Screen());
        }

        /// <summary>The data folder of an earlier session that saved these keyboard binding overrides (action, control path).</summary>
        private static string SavedBindings(params (string Action, string Control)[] bindings)
        {
            using var run = new GameRun();
            // Overrides are stored under one key per action, for the keyboard-and-mouse scheme.
            foreach ((string action, string control) in bindings) PlayerPrefs.SetString($"input.binding.v1.{action}.KeyboardMouse", control);
            PlayerPrefs.Save();
            return run.DataPath;
        }

        [Fact]
        public void ASpellSlotsPromptShowsItsSavedBinding()
        {
            using GameRun run = RunTests.Saved(data =>
            {
                data.research.SetLevel(Research.Tower, 1);
                data.research.SetLevel(Research.ArrowSpell, 1);
                data.armyData.spells.Add(SpellType.ArrowSpell);
            }, SavedBindings(("SpellSlot1", "<Keyboard>/space")));
            run.Do("click Continue", "wait 2");
            Assert.Contains("Spell 1\n      Cooldown\n        Input\n          Key \"Space\"", run.Screen());
        }

        [Fact]
        public void SavedBindingOverridesAreRestoredShownByTheirIconSetNameAndInvalidOnesDropped()
        {
            string path = SavedBindings(("Troop1", "<Keyboard>/space"), ("Troop2", "<Gamepad>/buttonSouth"));
            using (var run = new GameRun(dataPath: path))
            {
                // A gamepad control saved under the keyboard scheme is deleted at start-up.
                Assert.False(PlayerPrefs.HasKey("input.binding.v1.Troop2.KeyboardMouse"));
                run.Do("click Slot 1/Load", "wait 0.5");
                Assert.Contains("Key \"Space\"", run.Screen());
                run.Do("key Escape", "wait 1", "click Language", "click Deutsch");
                // The key name follows the language, so Space is shown as Leertaste in German.
                Assert.Contains("Key \"Leertaste\"", run.Screen());
            }
        }
    }
}
