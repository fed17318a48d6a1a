/*
 * In-game developer console that only does work in the Unity Editor or development builds.
 * LateUpdate toggles the panel with the period key and, while the panel is closed, pauses or
 * resumes with P. OnGUI draws the input field and, when Enter is pressed, passes the line to
 * ExecuteConsoleCommand, which matches the leading command word and calls one handler. Each
 * handler edits singleton game state through GameManager, LevelManager, EnemyManager or
 * DynamicSkillTree and reports its result in consoleMessage, which is shown under the field.
 * OnDisable closes the panel and clears the testing flags, so they do not outlast the component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class DebugConsole : MonoBehaviour
{
    [Header("Spawn Commands")]
    [Tooltip("Enemy Type assets available to the /spawn command. The command uses the asset name.")]
    [SerializeField] private List<EnemyType> consoleEnemies = new();

    [Tooltip("Defender prefabs available to the /spawn command. The command uses the prefab name.")]
    [SerializeField] private List<Defender> consoleDefenders = new();

    /// <summary>
    /// Used as the radius of the disc that defenders are scattered in, and of the ring used for
    /// enemies when no EnemyManager exists.
    /// </summary>
    [SerializeField, Min(0f)] private float spawnRadius = 8f;
    /// <summary>
    /// Upper limit for the count in /spawn. ExecuteSpawnCommand also raises it to at least 1 before
    /// comparing.
    /// </summary>
    [SerializeField, Min(1)] private int maxCommandSpawnCount = 10000;

    [Header("Display")]
    [SerializeField] private int guiFontSize = 16;

    /// <summary>
    /// Every unit created by /spawn is added here.
    /// </summary>
    private readonly List<Unit> spawnedUnits = new();
    /// <summary>
    /// Links the SetNextControlName call to the later FocusControl call, so keyboard focus reaches
    /// the text field.
    /// </summary>
    private const string ConsoleControlName = "DebugConsoleInput";

    private bool isConsoleOpen;
    /// <summary>
    /// Holds a focus request until the next Repaint event, when OnGUI applies it and clears the
    /// flag.
    /// </summary>
    private bool focusConsoleInput;
    private string consoleInput = "";
    private string consoleMessage = "Type /help for commands";
    /// <summary>
    /// Holds the time scale in use before P paused the game, so resuming restores that speed
    /// instead of assuming 1.
    /// </summary>
    private float timeScaleBeforePause = 1f;

    /// <summary>
    /// Set only by /invincible. ApplyTestingFlags combines it with testingMode to decide tower
    /// invincibility.
    /// </summary>
    private bool consoleInvincible;
    private bool testingMode;
    /// <summary>
    /// Makes sure the unsupported-build warning is logged only once, not every frame.
    /// </summary>
    private bool hasLoggedUnsupportedBuildWarning;

    private static bool IsSupportedRuntime
    {
        get => Application.isEditor || Debug.isDebugBuild;
    }

    /// <summary>
    /// Static, so every DebugConsole instance writes the same flag and the last call to
    /// SetConsoleOpen decides its value.
    /// </summary>
    public static bool IsAnyConsoleOpen { get; private set; }

    private void Awake()
    {
        // Turning the component off stops LateUpdate and OnGUI in release builds.
        if (!IsSupportedRuntime)
        {
            enabled = false;
        }
    }

    private void LateUpdate()
    {
        if (!CanRunDebugTools())
            return;

        // The period key is read with the unfiltered query, while P below uses the filtered one.
        // The return means a frame that toggles the panel never also toggles pause.
        if (InputManager.Instance != null && InputManager.Instance.WasKeyPressedThisFrameUnfiltered(KeyCode.Period))
        {
            SetConsoleOpen(!isConsoleOpen);
            return;
        }

        // Pausing is checked only while the panel is closed, so typing a "p" into the field cannot
        // pause the game.
        if (!isConsoleOpen && InputManager.Instance != null && InputManager.Instance.WasKeyPressedThisFrame(KeyCode.P))
        {
            TogglePause();
        }
    }

    private void OnGUI()
    {
        if (!isConsoleOpen)
            return;

        // Submit and close are read from the event before any GUI controls are drawn, so they
        // reflect the key as it arrived, before the layout calls could use the event.
        Event currentEvent = Event.current;
        bool submitPressed =
            currentEvent.type == EventType.KeyDown &&
            (currentEvent.keyCode == KeyCode.Return || currentEvent.keyCode == KeyCode.KeypadEnter);
        bool closePressed =
            currentEvent.type == EventType.KeyDown &&
            currentEvent.keyCode == KeyCode.Escape;

        // A new style is built on each OnGUI call. It copies the skin's box style and applies the
        // font size from the Inspector.
        GUIStyle style = new GUIStyle(GUI.skin.box)
        {
            fontSize = guiFontSize
        };

        style.normal.textColor = Color.white;

        // The panel is 720 pixels wide, capped at the screen width minus 20. For example, a
        // 600-pixel-wide screen gives a 580-pixel panel.
        float panelWidth = Mathf.Min(720f, Screen.width - 20f);

        // The area starts 125 pixels above the bottom edge and is 115 pixels tall, which leaves a
        // 10-pixel margin under the panel.
        GUILayout.BeginArea(
            new Rect(10f, Screen.height - 125f, panelWidth, 115f),
            style
        );

        GUILayout.Label("DEBUG CONSOLE");
        GUI.SetNextControlName(ConsoleControlName);
        consoleInput = GUILayout.TextField(consoleInput);
        GUILayout.Label(consoleMessage);

        GUILayout.EndArea();

        // Focus is applied only on Repaint, after the named field has been laid out in this pass.
        // Clearing the flag stops focus from being forced back every frame.
        if (focusConsoleInput && currentEvent.type == EventType.Repaint)
        {
            GUI.FocusControl(ConsoleControlName);
            focusConsoleInput = false;
        }

        // After running the command, the field is cleared and focus is requested again, so the
        // next command can be typed at once. Use() marks the key event as handled.
        if (submitPressed)
        {
            ExecuteConsoleCommand(consoleInput);
            consoleInput = "";
            focusConsoleInput = true;
            currentEvent.Use();
        }
        else if (closePressed)
        {
            SetConsoleOpen(false);
            currentEvent.Use();
        }
    }

    private void ExecuteConsoleCommand(string rawCommand)
    {
        // Spaces before and after the command are removed, so the exact-match checks below accept
        // " /help ".
        string command = rawCommand.Trim();

        if (command.Equals("/help", System.StringComparison.OrdinalIgnoreCase))
        {
            consoleMessage = "/save name | /load name/new | /spawn name [count] | /set zero/plenty | /set resource amount | /set research name level | /set unit name level/sp amount | /freeskills true/false | /unlock all/levelId | /complete all/levelId | /uncomplete all/levelId | /invincible | /testing | /killall";
            return;
        }

        // Each command matches either the exact word or the word followed by whitespace, so
        // "/saves" is not taken as "/save". The prefix length is then cut off, leaving only the
        // arguments. For example, "/SAVE run1" passes "run1".
        if (command.Equals("/save", System.StringComparison.OrdinalIgnoreCase) || CommandHasArguments(command, "/save"))
        {
            ExecuteSaveCommand(command.Substring("/save".Length).Trim());
            return;
        }

        if (command.Equals("/load", System.StringComparison.OrdinalIgnoreCase) || CommandHasArguments(command, "/load"))
        {
            ExecuteLoadCommand(command.Substring("/load".Length).Trim());
            return;
        }

        if (command.Equals("/spawn", System.StringComparison.OrdinalIgnoreCase) || CommandHasArguments(command, "/spawn"))
        {
            ExecuteSpawnCommand(command.Substring("/spawn".Length).Trim());
            return;
        }

        if (command.Equals("/set", System.StringComparison.OrdinalIgnoreCase) || CommandHasArguments(command, "/set"))
        {
            ExecuteSetCommand(command.Substring("/set".Length).Trim());
            return;
        }

        if (command.Equals("/freeskills", System.StringComparison.OrdinalIgnoreCase) ||
            CommandHasArguments(command, "/freeskills"))
        {
            ExecuteFreeSkillsCommand(command.Substring("/freeskills".Length).Trim());
            return;
        }

        if (command.Equals("/unlock", System.StringComparison.OrdinalIgnoreCase) ||
            CommandHasArguments(command, "/unlock"))
        {
            ExecuteLevelProgressCommand(command.Substring("/unlock".Length).Trim(), complete: false);
            return;
        }

        if (command.Equals("/complete", System.StringComparison.OrdinalIgnoreCase) ||
            CommandHasArguments(command, "/complete"))
        {
            ExecuteLevelProgressCommand(command.Substring("/complete".Length).Trim(), complete: true);
            return;
        }

        if (command.Equals("/uncomplete", System.StringComparison.OrdinalIgnoreCase) ||
            CommandHasArguments(command, "/uncomplete"))
        {
            ExecuteUncompleteLevelCommand(command.Substring("/uncomplete".Length).Trim());
            return;
        }

        // Toggles only the console's own flag. The message reads the effective state back from
        // GameManager, which also counts testing mode, so it can say ON while consoleInvincible is
        // false.
        if (command.Equals("/invicible", System.StringComparison.OrdinalIgnoreCase) ||
            command.Equals("/invincible", System.StringComparison.OrdinalIgnoreCase))
        {
            consoleInvincible = !consoleInvincible;
            ApplyTestingFlags();

            bool effectiveTowerInvincible =
                GameManager.Instance != null &&
                GameManager.Instance.IsPerformanceTestTowerInvincible();

            consoleMessage = $"Tower invincibility {(effectiveTowerInvincible ? "ON" : "OFF")}.";
            return;
        }

        if (command.Equals("/testing", System.StringComparison.OrdinalIgnoreCase))
        {
            testingMode = !testingMode;
            ApplyTestingFlags();

            // Spawning and invincibility are reported from the same flags that ApplyTestingFlags
            // just pushed, so the text matches what was applied.
            consoleMessage =
                $"Testing mode {(testingMode ? "ON" : "OFF")}: " +
                $"enemy spawning {(testingMode ? "disabled" : "enabled")}, " +
                $"tower invincibility {(testingMode || consoleInvincible ? "ON" : "OFF")}.";
            return;
        }

        if (command.Equals("/killall", System.StringComparison.OrdinalIgnoreCase))
        {
            KillAllEnemies();
            return;
        }

        consoleMessage = "Unknown command. Type /help";
    }

    private void ExecuteSaveCommand(string saveName)
    {
        // Blank names stop here. "new" is refused because /load uses that word to delete the save
        // and start over.
        if (string.IsNullOrWhiteSpace(saveName))
        {
            consoleMessage = "Usage: /save <name>";
            return;
        }

        if (saveName.Equals("new", System.StringComparison.OrdinalIgnoreCase))
        {
            consoleMessage = "The name \"new\" is reserved for /load new.";
            return;
        }

        if (GameManager.Instance == null)
        {
            consoleMessage = "GameManager instance not found.";
            return;
        }

        // GameManager.Save runs first, so the latest game state is written before the named save
        // is created. A failed creation shows the error text from SaveSystem.
        GameManager.Instance.Save();
        consoleMessage = SaveSystem.TryCreateNamedSave(saveName, out string errorMessage)
            ? $"Saved \"{saveName}\"."
            : errorMessage;
    }

    private void ExecuteLoadCommand(string saveName)
    {
        if (string.IsNullOrWhiteSpace(saveName))
        {
            consoleMessage = "Usage: /load <name|new>";
            return;
        }

        // "/load new" deletes the active save and reloads the Game scene without setting any
        // message, since the scene reload replaces the current state.
        if (saveName.Equals("new", System.StringComparison.OrdinalIgnoreCase))
        {
            SaveSystem.DeleteSave();
            Debug.Log("Loading a new save from the debug console.");
            SceneManager.LoadScene("Game");
            return;
        }

        // When activation fails, the scene is not reloaded and only the error is shown.
        if (!SaveSystem.TryActivateNamedSave(saveName, out string loadError))
        {
            consoleMessage = loadError;
            return;
        }

        Debug.Log($"Loading named save \"{saveName}\" from the debug console.");
        SceneManager.LoadScene("Game");
    }

    private void ExecuteFreeSkillsCommand(string arguments)
    {
        // bool.TryParse accepts "true" or "false" in any letter case. Anything else, including an
        // empty argument, shows the usage text.
        if (!bool.TryParse(arguments, out bool shouldBeFree))
        {
            consoleMessage = "Usage: /freeskills <true|false>";
            return;
        }

        if (DynamicSkillTree.Instance == null)
        {
            consoleMessage = "DynamicSkillTree instance not found.";
            return;
        }

        DynamicSkillTree.Instance.debugFreeSkills = shouldBeFree;
        consoleMessage = $"Free skills {(shouldBeFree ? "ON" : "OFF")}.";
    }

    /// <summary>
    /// Handles both /unlock and /complete. The complete flag chooses the state that is checked, the
    /// action taken and the wording of the message.
    /// </summary>
    private void ExecuteLevelProgressCommand(string arguments, bool complete)
    {
        string commandName = complete ? "/complete" : "/unlock";

        if (string.IsNullOrWhiteSpace(arguments))
        {
            consoleMessage = $"Usage: {commandName} <all|levelId>";
            return;
        }

        LevelManager levelManager = LevelManager.Instance;
        if (levelManager == null || levelManager.Progress == null)
        {
            consoleMessage = "LevelManager progress is not initialized.";
            return;
        }

        // Counts only levels that were not already in the target state. For example, if 5 levels
        // exist and 2 were already unlocked, "/unlock all" reports 3 changed.
        int changedCount = 0;

        if (arguments.Equals("all", System.StringComparison.OrdinalIgnoreCase))
        {
            for (int i = 0; i < levelManager.LevelCount; i++)
            {
                string id = levelManager.GetLevelIdAt(i);
                // Level slots with blank ids are skipped, so they are neither changed nor counted.
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                // The old state is read before the change, because reading it afterwards would
                // always show the level as done.
                bool wasAlreadyDone = complete
                    ? levelManager.Progress.IsCompleted(id)
                    : levelManager.Progress.IsUnlocked(id);

                if (complete)
                {
                    CompleteLevel(levelManager, id);
                }
                else
                {
                    levelManager.UnlockLevel(id);
                }

                if (!wasAlreadyDone)
                {
                    changedCount++;
                }
            }

            // Progress is saved once after the whole loop, not once per level.
            SaveAndRefreshLevelProgress();
            consoleMessage = complete
                ? $"Completed all levels ({changedCount} changed)."
                : $"Unlocked all levels ({changedCount} changed).";
            return;
        }

        // The typed id is matched without regard to case and replaced by the stored spelling
        // before any progress calls use it.
        if (!TryResolveLevelId(levelManager, arguments, out string levelId))
        {
            consoleMessage = $"Unknown level \"{arguments}\".";
            return;
        }

        bool alreadyDone = complete
            ? levelManager.Progress.IsCompleted(levelId)
            : levelManager.Progress.IsUnlocked(levelId);

        if (complete)
        {
            CompleteLevel(levelManager, levelId);
        }
        else
        {
            levelManager.UnlockLevel(levelId);
        }

        SaveAndRefreshLevelProgress();

        string successVerb = complete ? "Completed" : "Unlocked";
        string statusVerb = complete ? "complete" : "unlocked";
        consoleMessage = alreadyDone
            ? $"Level {levelId} was already {statusVerb}."
            : $"{successVerb} level {levelId}.";
    }

    /// <summary>
    /// Uses GameManager's CompleteLevel when a GameManager exists, and LevelManager's own
    /// CompleteLevel otherwise.
    /// </summary>
    private static void CompleteLevel(LevelManager levelManager, string levelId)
    {
        if (GameManager.Instance != null)
        {
            GameManager.Instance.CompleteLevel(levelId);
            return;
        }

        levelManager.CompleteLevel(levelId);
    }

    private void ExecuteUncompleteLevelCommand(string arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
        {
            consoleMessage = "Usage: /uncomplete <all|levelId>";
            return;
        }

        LevelManager levelManager = LevelManager.Instance;
        if (levelManager == null || levelManager.Progress == null)
        {
            consoleMessage = "LevelManager progress is not initialized.";
            return;
        }

        int changedCount = 0;

        // Unlike /complete, this writes to Progress directly with SetCompleted(id, false), and it
        // only touches levels that are currently completed, so changedCount equals the number of
        // levels actually cleared.
        if (arguments.Equals("all", System.StringComparison.OrdinalIgnoreCase))
        {
            for (int i = 0; i < levelManager.LevelCount; i++)
            {
                string id = levelManager.GetLevelIdAt(i);
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                if (!levelManager.Progress.IsCompleted(id))
                {
                    continue;
                }

                levelManager.Progress.SetCompleted(id, false);
                changedCount++;
            }

            SaveAndRefreshLevelProgress();
            consoleMessage = $"Uncompleted all levels ({changedCount} changed).";
            return;
        }

        if (!TryResolveLevelId(levelManager, arguments, out string levelId))
        {
            consoleMessage = $"Unknown level \"{arguments}\".";
            return;
        }

        bool wasCompleted = levelManager.Progress.IsCompleted(levelId);
        // The completed flag is cleared and progress saved even if the level was already
        // incomplete. The message uses the state read beforehand.
        levelManager.Progress.SetCompleted(levelId, false);
        SaveAndRefreshLevelProgress();

        consoleMessage = wasCompleted
            ? $"Uncompleted level {levelId}."
            : $"Level {levelId} was already incomplete.";
    }

    /// <summary>
    /// Scans the level list in order and returns the first id that matches without regard to case.
    /// On failure the output is an empty string.
    /// </summary>
    private static bool TryResolveLevelId(LevelManager levelManager, string requestedLevelId, out string resolvedLevelId)
    {
        resolvedLevelId = "";

        for (int i = 0; i < levelManager.LevelCount; i++)
        {
            string levelId = levelManager.GetLevelIdAt(i);
            if (!string.Equals(levelId, requestedLevelId, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            resolvedLevelId = levelId;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Refreshes the map buttons, then saves. Each call is skipped when its singleton is missing.
    /// </summary>
    private static void SaveAndRefreshLevelProgress()
    {
        MapUI.Instance?.RefreshLevelButtons(false);
        GameManager.Instance?.Save();
    }

    /// <summary>
    /// Example: "/set gold 5" with "/set": the length 11 is greater than 4, the prefix matches, and
    /// the character at index 4 is a space, so it returns true. "/settings" fails because the
    /// character at index 4 is 't'.
    /// </summary>
    private static bool CommandHasArguments(string command, string commandName)
    {
        return command.Length > commandName.Length &&
               command.StartsWith(commandName, System.StringComparison.OrdinalIgnoreCase) &&
               char.IsWhiteSpace(command[commandName.Length]);
    }

    private void ExecuteSpawnCommand(string arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
        {
            consoleMessage = "Usage: /spawn <asset name> [count]";
            return;
        }

        string assetName = arguments;
        int count = 1;

        // Only the text after the last space is tried as a count. "Goblin Archer 3" gives the name
        // "Goblin Archer" and count 3. "Goblin Archer" does not parse, so the whole string is the
        // name and the count stays 1.
        int separatorIndex = arguments.LastIndexOf(' ');
        if (separatorIndex >= 0 &&
            int.TryParse(arguments.Substring(separatorIndex + 1).Trim(), out int parsedCount))
        {
            count = parsedCount;
            assetName = arguments.Substring(0, separatorIndex).Trim();
        }

        // A parsed count of zero or less, as in "Goblin -2", is rejected here, with the same
        // message as a blank name.
        if (string.IsNullOrWhiteSpace(assetName) || count <= 0)
        {
            consoleMessage = "Spawn count must be a positive integer.";
            return;
        }

        int maximumCount = Mathf.Max(1, maxCommandSpawnCount);
        if (count > maximumCount)
        {
            consoleMessage = $"Spawn count cannot exceed {maximumCount}.";
            return;
        }

        // Both lists are searched by asset name without regard to case. A name found in both is
        // refused instead of picking one.
        EnemyType enemyType = consoleEnemies.Find(candidate =>
            candidate != null &&
            string.Equals(candidate.name, assetName, System.StringComparison.OrdinalIgnoreCase));

        Defender defender = consoleDefenders.Find(candidate =>
            candidate != null &&
            string.Equals(candidate.name, assetName, System.StringComparison.OrdinalIgnoreCase));

        if (enemyType != null && defender != null)
        {
            consoleMessage = $"\"{assetName}\" matches both an enemy and defender. Rename one asset.";
            return;
        }

        if (enemyType != null)
        {
            SpawnConsoleEnemies(enemyType, count);
            return;
        }

        if (defender != null)
        {
            SpawnConsoleDefenders(defender, count);
            return;
        }

        consoleMessage = $"\"{assetName}\" is not in Console Enemies or Console Defenders.";
    }

    private void SpawnConsoleEnemies(EnemyType enemyType, int count)
    {
        // The enemy prefab must have an Enemy component. Instantiating that component clones the
        // whole prefab object.
        if (enemyType.prefab == null || !enemyType.prefab.TryGetComponent(out Enemy enemyPrefab))
        {
            consoleMessage = $"Enemy \"{enemyType.name}\" has no valid Enemy prefab.";
            return;
        }

        for (int i = 0; i < count; i++)
        {
            // Each enemy asks for its own spawn position, so a group is not stacked on one point.
            Enemy enemy = Instantiate(enemyPrefab, GetConsoleEnemySpawnPosition(), Quaternion.identity);
            spawnedUnits.Add(enemy);
        }

        consoleMessage = $"Spawned {count} x {enemyType.name}.";
    }

    private void SpawnConsoleDefenders(Defender defenderPrefab, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Picks a random point inside a disc of spawnRadius around the world origin. The
            // Vector2 becomes a Vector3 with z set to 0.
            Vector3 spawnPosition = Random.insideUnitCircle * spawnRadius;
            Defender defender = Instantiate(defenderPrefab, spawnPosition, Quaternion.identity);
            spawnedUnits.Add(defender);
        }

        consoleMessage = $"Spawned {count} x {defenderPrefab.name}.";
    }

    private void ExecuteSetCommand(string arguments)
    {
        // Arguments are split on spaces with empty entries dropped. The number of tokens then
        // decides which form of /set is meant.
        string[] args = arguments.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

        if (args.Length == 1 && args[0].Equals("zero", System.StringComparison.OrdinalIgnoreCase))
        {
            SetAllConsoleResources(0, resetTroopLevels: true);
            return;
        }

        if (args.Length == 1 && args[0].Equals("plenty", System.StringComparison.OrdinalIgnoreCase))
        {
            SetAllConsoleResources(100000, resetTroopLevels: false);
            return;
        }

        // Any two-token form whose second token is an integer goes to the resource path. For
        // example, "/set research 5" is treated as a resource named "research" and reported as
        // unknown.
        if (args.Length == 2 && int.TryParse(args[1], out int amount))
        {
            SetConsoleResource(args[0], amount);
            return;
        }

        if (args.Length == 3 &&
            args[0].Equals("research", System.StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(args[2], out int researchAmount))
        {
            SetConsoleResearch(args[1], researchAmount);
            return;
        }

        if (args.Length == 4 &&
            args[0].Equals("unit", System.StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(args[3], out int unitValue))
        {
            SetConsoleUnitProgress(args[1], args[2], unitValue);
            return;
        }

        consoleMessage = "Usage: /set zero, /set plenty, /set <resource> <amount>, /set research <name> <level>, or /set unit <name> <level|sp> <amount>";
    }

    /// <summary>
    /// Sets gold, every CurrencyType except Locked, and each skill-point balance to one amount.
    /// Skill points are written through their CurrencyType cast from SkillPointTypeHelper.
    /// </summary>
    private void SetAllConsoleResources(int amount, bool resetTroopLevels)
    {
        if (GameManager.Instance == null || GameManager.Instance.research == null)
        {
            consoleMessage = "GameManager instance not found.";
            return;
        }

        GameManager.Instance.SetGold(amount);

        foreach (CurrencyType currencyType in System.Enum.GetValues(typeof(CurrencyType)))
        {
            if (currencyType == CurrencyType.Locked)
            {
                continue;
            }

            GameManager.Instance.research.SetCurrency(currencyType, amount);
        }

        foreach (SkillPointType skillPointType in System.Enum.GetValues(typeof(SkillPointType)))
        {
            GameManager.Instance.research.SetCurrency(
                SkillPointTypeHelper.ToCurrencyType(skillPointType),
                amount);
        }

        if (resetTroopLevels)
        {
            // Progress data is created if it is missing, so /set zero can reset levels even before
            // any defender progress exists.
            GameManager.Instance.defenderProgress ??= new DefenderProgressData();
            GameManager.Instance.defenderProgress.SetAllLevels(0);
            consoleMessage = "Set all currencies, gold, troop levels, and troop XP to zero.";
        }
        else
        {
            consoleMessage = $"Set all currencies and gold to {amount}.";
        }
    }

    private void SetConsoleResource(string resourceName, int amount)
    {
        if (amount < 0)
        {
            consoleMessage = "Amount must be zero or greater.";
            return;
        }

        if (GameManager.Instance == null)
        {
            consoleMessage = "GameManager instance not found.";
            return;
        }

        if (resourceName.Equals("gold", System.StringComparison.OrdinalIgnoreCase))
        {
            GameManager.Instance.SetGold(amount);
            consoleMessage = $"Set gold to {amount}.";
            return;
        }

        // Singular aliases are mapped to the plural enum names, so "petal" becomes "Petals". Other
        // names are passed on as typed.
        string requestedCurrency = resourceName.ToLowerInvariant() switch
        {
            "crown" => "Crowns",
            "petal" => "Petals",
            "spark" => "Sparks",
            _ => resourceName
        };

        // Enum.TryParse also accepts numeric text such as "42". IsDefined rejects numbers with no
        // named member, and Locked is refused as a target.
        if (!System.Enum.TryParse(requestedCurrency, ignoreCase: true, out CurrencyType currencyType) ||
            !System.Enum.IsDefined(typeof(CurrencyType), currencyType) ||
            currencyType == CurrencyType.Locked)
        {
            consoleMessage = $"Unknown resource \"{resourceName}\".";
            return;
        }

        GameManager.Instance.research.SetCurrency(currencyType, amount);
        consoleMessage = $"Set {currencyType.ToString().ToLowerInvariant()} to {amount}.";
    }

    private void SetConsoleResearch(string researchName, int level)
    {
        if (level < 0)
        {
            consoleMessage = "Research level must be zero or greater.";
            return;
        }

        if (GameManager.Instance == null)
        {
            consoleMessage = "GameManager instance not found.";
            return;
        }

        // The IsDefined check rejects numeric text that TryParse would accept but that names no
        // Research value.
        if (!System.Enum.TryParse(researchName, ignoreCase: true, out Research research) ||
            !System.Enum.IsDefined(typeof(Research), research))
        {
            consoleMessage = $"Unknown research \"{researchName}\".";
            return;
        }

        GameManager.Instance.research.SetLevel(research, level);
        consoleMessage = $"Set research {research} to level {level}.";
    }

    private void SetConsoleUnitProgress(string unitName, string valueType, int value)
    {
        // Negative values are rejected before the value type is known. "sp" then allows 0, while
        // "level" requires at least 1 further down.
        if (value < 0)
        {
            consoleMessage = "Unit level and SP must be zero or greater.";
            return;
        }

        if (GameManager.Instance == null || GameManager.Instance.research == null)
        {
            consoleMessage = "GameManager instance not found.";
            return;
        }

        if (!System.Enum.TryParse(unitName, ignoreCase: true, out DefenderType defenderType) ||
            !System.Enum.IsDefined(typeof(DefenderType), defenderType))
        {
            consoleMessage = $"Unknown unit \"{unitName}\".";
            return;
        }

        if (valueType.Equals("sp", System.StringComparison.OrdinalIgnoreCase))
        {
            // The offset mapping can produce a number with no SkillPointType member. IsDefined
            // catches that case before any currency is written.
            SkillPointType skillPointType = SkillPointTypeHelper.FromDefenderType(defenderType);
            if (!System.Enum.IsDefined(typeof(SkillPointType), skillPointType))
            {
                consoleMessage = $"{defenderType} does not have a skill-point currency.";
                return;
            }

            GameManager.Instance.research.SetCurrency(
                SkillPointTypeHelper.ToCurrencyType(skillPointType),
                value);
            GameManager.Instance.Save();
            consoleMessage = $"Set {defenderType} SP to {value}.";
            return;
        }

        if (!valueType.Equals("level", System.StringComparison.OrdinalIgnoreCase))
        {
            consoleMessage = "Unit value must be either level or sp.";
            return;
        }

        if (value < 1)
        {
            consoleMessage = "Unit level must be one or greater.";
            return;
        }

        // The level is stored under the progression type that GetProgressionType returns, which
        // the message reports instead of the typed unit name.
        DefenderType progressionType = DefenderProgressionApplicator.GetProgressionType(defenderType);
        GameManager.Instance.defenderProgress ??= new DefenderProgressData();
        DefenderProgressEntry entry = GameManager.Instance.defenderProgress.GetOrCreate(progressionType);

        // Inactive objects are included in the search. The ArmyComposer's definition supplies the
        // XP curve, and without it the default curve is used.
        var composer = Object.FindAnyObjectByType<ArmyComposer>(FindObjectsInactive.Include);
        DefenderDefinition definition = composer != null ? composer.GetDefinition(progressionType) : null;
        long requiredXp = definition != null
            ? definition.GetTotalXpRequiredForLevel(value)
            : DefenderDefinition.GetDefaultTotalXpRequiredForLevel(value);

        // A required XP of long.MaxValue is treated as meaning the level cannot be reached, so
        // nothing is written.
        if (requiredXp == long.MaxValue)
        {
            consoleMessage = $"Unit level {value} is too high.";
            return;
        }

        // The level and XP are written together, so XP sits exactly at the total needed for that
        // level.
        entry.level = value;
        entry.xp = requiredXp;

        // Open panels, including inactive ones, are refreshed so they show the new level without
        // waiting for their own update.
        foreach (var unitLevelPanel in Object.FindObjectsByType<UnitLevelPanel>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            unitLevelPanel.Refresh();
        }

        foreach (var unitInfoPanel in Object.FindObjectsByType<UnitInfoPanel>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            unitInfoPanel.Refresh();
        }

        GameManager.Instance.Save();
        consoleMessage = $"Set {progressionType} level to {value}.";
    }

    /// <summary>
    /// Testing mode stops enemy spawning and forces tower invincibility. Invincibility is on if
    /// either flag is set. For example, testing off and invincible on leaves spawning enabled with
    /// the tower invincible.
    /// </summary>
    private void ApplyTestingFlags()
    {
        if (GameManager.Instance == null)
        {
            return;
        }

        GameManager.Instance.SetPerformanceTestEnemySpawningSuppressed(testingMode);
        GameManager.Instance.SetPerformanceTestTowerInvincible(testingMode || consoleInvincible);
    }

    private void KillAllEnemies()
    {
        if (EnemyManager.Instance == null)
        {
            consoleMessage = "EnemyManager instance not found.";
            return;
        }

        // The loop runs over a copy, so it is unaffected if Die changes EnemyManager's list while
        // enemies are being killed.
        List<Enemy> activeEnemies = new(EnemyManager.Instance.allEnemies);
        int killedCount = 0;

        foreach (Enemy enemy in activeEnemies)
        {
            // Destroyed or already-dead enemies are skipped, so killedCount counts only enemies
            // this call killed.
            if (enemy == null || !enemy.IsAlive())
            {
                continue;
            }

            enemy.Die(Vector2.zero);
            killedCount++;
        }

        consoleMessage = $"Killed {killedCount} enemies.";
    }

    private Vector3 GetConsoleEnemySpawnPosition()
    {
        if (EnemyManager.Instance != null)
        {
            return EnemyManager.Instance.GetSpawnPosition();
        }

        // The direction is normalized, which places the enemy exactly on the ring of radius
        // spawnRadius. A zero vector is replaced by right, so radius 8 then gives (8, 0).
        Vector2 direction = Random.insideUnitCircle.normalized;
        return (direction == Vector2.zero ? Vector2.right : direction) * spawnRadius;
    }

    private void SetConsoleOpen(bool open)
    {
        // Both flags are set before RefreshInputSuppression, so InputManager sees the new open
        // state when it refreshes.
        isConsoleOpen = open;
        IsAnyConsoleOpen = open;
        InputManager.Instance?.RefreshInputSuppression();
        focusConsoleInput = open;

        if (open)
        {
            consoleMessage = "Type /help for commands";
            return;
        }

        // On close, keyboard focus is released so the text field stops receiving keys.
        GUI.FocusControl(null);
    }

    private void TogglePause()
    {
        // Any positive scale counts as running. Pausing at 2x stores 2, and resuming restores 2.
        if (Time.timeScale > 0f)
        {
            timeScaleBeforePause = Time.timeScale;
            Time.timeScale = 0f;
            Debug.Log("DebugConsole paused the game.");
        }
        else
        {
            // The floor of 0.0001 keeps resume from leaving the scale at zero, even if a zero
            // scale was stored.
            Time.timeScale = Mathf.Max(timeScaleBeforePause, 0.0001f);
            Debug.Log("DebugConsole unpaused the game.");
        }
    }

    /// <summary>
    /// Returns false outside the editor and development builds, and logs a warning the first time.
    /// </summary>
    private bool CanRunDebugTools()
    {
        if (IsSupportedRuntime)
        {
            return true;
        }

        if (!hasLoggedUnsupportedBuildWarning)
        {
            hasLoggedUnsupportedBuildWarning = true;
            Debug.LogWarning("DebugConsole only runs in the Unity Editor or development builds.");
        }

        return false;
    }

    private void OnDisable()
    {
        // Closing the panel also resets the shared IsAnyConsoleOpen flag and input suppression.
        SetConsoleOpen(false);

        // Safety reset
        testingMode = false;
        consoleInvincible = false;
        // Pushes the cleared flags to GameManager, which turns enemy-spawn suppression and tower
        // invincibility off.
        ApplyTestingFlags();
    }
}
