/*
 * Runs one battle run and the progression around it, as the scene-wide singleton. Awake loads the
 * save and player data. Start then opens the map or skill tree, or calls RestartGame, which resets
 * gold, tower HP, bases, troop slot costs and currency snapshots for the selected level. During a
 * run, Update refreshes the HUD, checks objectives and, in idle mode, buys troops; kills and
 * collected coins feed gold, pending currencies and per-dealer damage. EndGame applies the pending
 * currency, turns damage into defender XP, saves and plays the end sequence. Saves go through
 * Save, either directly or after a real-time debounce.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using TMPro;
using UnityEngine.UI;
using Unity.Entities;
using Unity.Services.Analytics;
using UnityEngine.SceneManagement;
using Unity.Services.Core;

/// <summary>
/// Other scripts reach this object through the static Instance that Awake assigns, so the last
/// GameManager to wake is the one they see.
/// </summary>
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Seconds the cinematic bars stay up when a level's scene plays for the first time.
    /// </summary>
    private const float FirstLevelSceneCinematicDuration = 2f;
    /// <summary>
    /// Weight of each new sample in the running average of non-critical damage: every hit moves the
    /// average three percent of the way toward itself.
    /// </summary>
    private const float DamageAverageStiffness = 0.03f;
    /// <summary>
    /// Real-time delay between the last RequestDebouncedSave call and the save it triggers.
    /// </summary>
    private const float SaveDebounceSeconds = 0.5f;
    /// <summary>
    /// Id and priority under which EndGameSequence slows time through TimeManager.
    /// </summary>
    private const string EndGameTimeScaleId = "GameManager.EndGame";
    private const int EndGameTimeScalePriority = 100;
    /// <summary>
    /// Completing this level opens the map, and StartEndlessLoop restarts every new loop from it.
    /// </summary>
    private const string FirstLevelId = "A1";
    /// <summary>
    /// Winning this level plays the outro instead of the game over screen, and
    /// CompleteSelectedLevel never marks it completed.
    /// </summary>
    private const string OutroLevelId = "G9";
    public static GameManager Instance;

    [Header("UI References")]
    public TextMeshProUGUI goldText;

    public TextMeshProUGUI baseHPText;

    public TextMeshProUGUI troopsText;

    public TextMeshProUGUI killsText;
    public RectTransform towerHPIndicatorRect;

    [Header("Army Composition")]
    public ArmyComposer armyComposer;

    /// <summary>
    /// Returned by GetPerimeterRadius whichever faction is asked about.
    /// </summary>
    public float perimeterRadius = 5.5f;

    [Header("Units")]
    public SpawnUnitButton[] spawnUnitButtons = Array.Empty<SpawnUnitButton>();

    /// <summary>
    /// Hidden at the start of each run and shown only once an objective completes; Start wires its
    /// click to EndGame.
    /// </summary>
    public Button endRunButton;
    /// <summary>
    /// When on, Update tries every populated troop slot on every frame, and SummonTroop drops the
    /// ones that cannot be afforded.
    /// </summary>
    public Toggle idleMode;

    public GoldCoinPool goldCoinPool;
    /// <summary>
    /// Coins dropped by kills and not yet collected; CollectCoin removes them, and ClearEntities
    /// and EndGameSequence empty the list together with the pool.
    /// </summary>
    public List<GoldCoin> goldCoins = new List<GoldCoin>();
    public List<NecroCorpse> necroCorpses = new List<NecroCorpse>();
    public DefenderManager defenderManager;
    public GameOverUI gameOverUI;
    public PlaytestCompletedPopup playtestCompletedPopup;
    public ScreenFader screenFader;
    public SettingsScreen settingsUI;

    public BossSpawner bossSpawner;

    public Tower tower;
    public KingOfTheHillManager kingOfTheHillManager;
    /// <summary>
    /// Cached per run by CacheFactionBaseAvailability and read through DoesFactionHaveBase.
    /// </summary>
    private bool defenderHasBase = true;

    [Header("Spells")]
    public Aura strengthSpellAura;
    public Aura healSpellAura;
    public OrbitalLaser orbitalLaser;
    public SpellManager spellManager;
    public CrownPickup crownPrefab;
    public Base baseObject;
    public Base enemyBaseObject;
    /// <summary>
    /// Instance of the level's enemy base prefab in Attack levels. GetBase prefers it over
    /// enemyBaseObject, and ClearEntities destroys it.
    /// </summary>
    private Base spawnedEnemyBaseObject;
    private bool enemyHasBase;
    private bool hasCenterIdleRadiusRange;
    private Vector2 centerIdleRadiusRange;
    /// <summary>
    /// Only matters without a LevelManager: level and maxLevel are clamped to levelCapInLevels - 1,
    /// so the default of 10 allows indices 0 to 9.
    /// </summary>
    public int levelCapInLevels = 10;
    /// <summary>
    /// Gold for the current run. RestartGame resets it to 20 plus ten per StartingGold level, and
    /// troop purchases spend it.
    /// </summary>
    private int coins = 20;
    private int baseCurrentHP = 1;
    private int enemyBaseCurrentHP = 1;
    private int enemyBaseMaxHP = 1;
    /// <summary>
    /// Gold paid for troops this run, reset by RestartGame.
    /// </summary>
    private int spentCoins = 0;
    public ResearchData research = new ResearchData();
    public ProgressData progress = new ProgressData();
    public DefenderProgressData defenderProgress = new DefenderProgressData();
    public EnemyProgressData enemyProgress = new EnemyProgressData();
    public PlayerData playerData = new PlayerData();
    public DynamicDifficultyManager dynamicDifficultyManager = new DynamicDifficultyManager();
    public SceneSwapper sceneSwapper;
    public IntroManager introManager;
    public ParticleSystem confettiParticles;
    public ParticleSystem fireworksParticles;
    public bool isGameOver = false;

    /// <summary>
    /// Kills this run, counted by EnemyKilled and reset by RestartGame.
    /// </summary>
    public int kills { get; private set; }
    private const float AttackBaseDestroyedCredits = 250f;
    private bool attackObjectiveCompleted;
    /// <summary>
    /// Parallel per-slot arrays sized to the visible troop buttons (at most four): the selected
    /// type, whether the slot has one, and the slot's current escalating cost. Only the first
    /// activeTroopSlotCount entries are used.
    /// </summary>
    private SpawnUnitButton[] activeSpawnUnitButtons = Array.Empty<SpawnUnitButton>();
    private DefenderType[] selectedTroopTypes = Array.Empty<DefenderType>();
    private bool[] hasSelectedTroopTypes = Array.Empty<bool>();
    private int[] troopSlotCosts = Array.Empty<int>();
    private int activeTroopSlotCount = 0;
    public int level;
    public int maxLevel { get; private set; }
    /// <summary>
    /// Total damage per dealer this run, saturating at long.MaxValue. It feeds both the breakdown
    /// screen and defender XP.
    /// </summary>
    private readonly Dictionary<DamageDealer, long> damageByDealer = new Dictionary<DamageDealer, long>();
    private readonly List<DamageDealerResult> damageBreakdown = new List<DamageDealerResult>();
    /// <summary>
    /// Runs ended this session. The analytics game-over event receives the value before it is
    /// incremented, so the first run reports 0.
    /// </summary>
    private int runCount = 0;
    /// <summary>
    /// Kept so that WaitForEnemiesThenEndGame starts only once and EndGame can stop it.
    /// </summary>
    private Coroutine waitForEnemiesThenEndGameCoroutine;
    private Coroutine debouncedSaveCoroutine;
    private Coroutine goldOverTimeCoroutine;
    private Coroutine healTowerOverTimeCoroutine;
    /// <summary>
    /// Filled by AwardDefenderXp and exposed read-only through LatestDefenderXpGains.
    /// </summary>
    private readonly List<DefenderXpGain> latestDefenderXpGains = new List<DefenderXpGain>();
    /// <summary>
    /// XP granted per point of an enemy's baseValue, before the level and completed-level
    /// multipliers.
    /// </summary>
    public float xpGrowthRate = 0.5f;
    [Header("Completed Level Scaling")]
    [Tooltip("X is the number of completed levels and Y is the XP multiplier.")]
    public AnimationCurve xpMultiplierPerCompletedLevel = new AnimationCurve(
        new Keyframe(0f, 1f),
        new Keyframe(1f, 1f)
    );
    /// <summary>
    /// Raised after every end-of-run award, including an empty one, together with a version that
    /// grows each time, so listeners can tell a fresh award from one they have already shown.
    /// </summary>
    public event Action<IReadOnlyList<DefenderXpGain>, int> DefenderXpAwarded;
    public IReadOnlyList<DefenderXpGain> LatestDefenderXpGains => latestDefenderXpGains;
    /// <summary>
    /// Rebuilt from damageByDealer on every read, so callers always get current totals at the cost
    /// of a sort each time.
    /// </summary>
    public IReadOnlyList<DamageDealerResult> DamageBreakdown
    {
        get
        {
            RefreshDamageBreakdown();
            return damageBreakdown;
        }
    }
    public int DefenderXpAwardVersion { get; private set; }
    public int TroopSlotCount => activeTroopSlotCount;
    public StoryData StoryData => saveData.storyData;
    /// <summary>
    /// True from the moment a level starts until EndGame marks it over.
    /// </summary>
    public bool HasActiveRun => hasLevelStarted && !isGameOver;
    /// <summary>
    /// Running statistics of non-critical hits. They are reset each run and read by
    /// GetDamageNumberScale.
    /// </summary>
    public bool HasNonCriticalDamageRange { get; private set; }
    public int LowestNonCriticalDamage { get; private set; }
    public int HighestNonCriticalDamage { get; private set; }
    public float AverageNonCriticalDamage { get; private set; }

    /// <summary>
    /// Never negative, so a levelCapInLevels of 0 still allows index 0.
    /// </summary>
    private int LevelCapIndex => Mathf.Max(0, levelCapInLevels - 1);

    public bool IsLevelCapReached
    {
        get
        {
            // With a loaded LevelManager the cap means every level is completed; without one,
            // reaching the last allowed index counts as reaching it.
            if (LevelManager.Instance != null && LevelManager.Instance.LevelCount > 0)
            {
                return LevelManager.Instance.AreAllLevelsCompleted();
            }

            return maxLevel >= LevelCapIndex;
        }
    }

    public int initialRage = 0;

    private int maxHP = 1;
    /// <summary>
    /// Recomputed in Awake. While true, the skill tree is locked and neither side may spawn.
    /// </summary>
    public bool introBeingPlayed = true;
    /// <summary>
    /// Cleared by LoadSave for an existing save and by Awake for sandbox launches. While true,
    /// enemy spawning stays blocked.
    /// </summary>
    public bool instructionsShown = true;


    public bool outroBeingPlayed = false;
    public bool hasLevelStarted = false;
    /// <summary>
    /// Marks the main menu instance: nothing is saved, Update, RestartGame and EndGameSequence do
    /// nothing, and kills only feed the ClownCounter.
    /// </summary>
    public bool mainMenuDummy = false;
    [Tooltip("Start with fresh data instead of loading the existing save.")]
    public bool dontLoadSave = false;
    /// <summary>
    /// Replaced in LoadSave by the loaded or fresh data; Save writes the live progress objects back
    /// into it before persisting.
    /// </summary>
    private SaveData saveData = new SaveData();
    public int initialXP = 20;
    public int initialCrowns = 1;
    [Header("Debug")]
    [Tooltip("Display dynamic difficulty stats in the top-left corner.")]
    public bool showDifficultyDebugStats;
    /// <summary>
    /// Real time of the last playtime accumulation. Save adds the elapsed minutes and then resets
    /// it.
    /// </summary>
    private float sessionStartTime;
    /// <summary>
    /// Set when the cap is reached and consumed the next time the skill tree opens, so the popup
    /// appears at most once per session.
    /// </summary>
    private bool pendingPlaytestCompletedPopup;
    private bool hasShownPlaytestCompletedPopup;
    /// <summary>
    /// Accumulates across all completions in one run and is cleared by RestartGame.
    /// </summary>
    private bool unlockedNewLevelsThisRun;
    /// <summary>
    /// Test switches: one makes the defender tower ignore damage, the other blocks enemy spawning.
    /// </summary>
    private bool performanceTestTowerInvincible;
    private bool performanceTestEnemySpawningSuppressed;
    /// <summary>
    /// sandboxLaunchRequested is read once in Awake and makes Start stop before building the army.
    /// sandboxMode is set by StartSandbox and turns off saving, level completion, kill rewards and
    /// dynamic difficulty.
    /// </summary>
    private bool sandboxLaunchRequested;
    private bool sandboxMode;
    /// <summary>
    /// A percentage: 100 gives a difficultyScale of 1.
    /// </summary>
    private float sandboxDifficulty = 100f;
    /// <summary>
    /// The crown dropped by a crowned enemy. Both-mode completion and the end-of-run wait hold off
    /// while it exists.
    /// </summary>
    private CrownPickup activeCrownPickup;
    /// <summary>
    /// Currency totals captured at run start; earnings are measured as the difference from these
    /// values.
    /// </summary>
    private readonly Dictionary<CurrencyType, int> currencyBefore = new Dictionary<CurrencyType, int>();
    /// <summary>
    /// Currency earned by kills and crowns this run. It stays here until EndGame passes it to
    /// research, so a save during the run does not include it.
    /// </summary>
    private readonly Dictionary<CurrencyType, int> pendingRunCurrency = new Dictionary<CurrencyType, int>();
    /// <summary>
    /// Set when an objective completes and cleared by the first IsForceAnimateLevelUp call.
    /// </summary>
    private bool forceAnimateLevelUp;

    /// <summary>
    /// Debug overlay drawn only when showDifficultyDebugStats is on; a missing manager shows 0 and
    /// a blank selection shows "None".
    /// </summary>
    private void OnGUI()
    {
        if (!showDifficultyDebugStats)
        {
            return;
        }

        Rect debugRect = new Rect(10f, 10f, 240f, 72f);
        GUI.Box(debugRect, "Difficulty Stats");

        float dynamicDifficulty = dynamicDifficultyManager != null
            ? dynamicDifficultyManager.CurrentDifficulty
            : 0f;
        string selectedLevelId = progress != null && !string.IsNullOrWhiteSpace(progress.SelectedLevelId)
            ? progress.SelectedLevelId
            : "None";

        GUI.Label(
            new Rect(debugRect.x + 10f, debugRect.y + 24f, 220f, 20f),
            $"Dynamic difficulty: {dynamicDifficulty:0.##}");
        GUI.Label(
            new Rect(debugRect.x + 10f, debugRect.y + 44f, 220f, 20f),
            "Selected level: " + selectedLevelId);
    }

    /// <summary>
    /// LoadSave must run before introBeingPlayed is computed, because it clears instructionsShown
    /// when the save is not new.
    /// </summary>
    void Awake()
    {
        Instance = this;
        // A sandbox launch starts from fresh data and skips both the instructions and the intro.
        sandboxLaunchRequested = SandboxModeManager.IsSandboxModeRequested;
        if (sandboxLaunchRequested)
        {
            dontLoadSave = true;
            instructionsShown = false;
        }

        LoadSave();
        // The handler refreshes the army and menus after research changes; OnDestroy removes it
        // again.
        research.Changed += OnResearchChanged;

        introBeingPlayed = instructionsShown && !sandboxLaunchRequested;
        if (introManager != null)
            introManager.gameObject.SetActive(introBeingPlayed);
    }

    /// <summary>
    /// Loads or creates all persistent state, fills any missing sections with empty objects, and
    /// clamps the legacy level indices.
    /// </summary>
    void LoadSave()
    {
        // The main menu dummy gets fresh save data but still loads player data; only dontLoadSave
        // replaces player data too.
        bool dontSaveAnything = dontLoadSave || mainMenuDummy;
        saveData = dontSaveAnything ? new SaveData() : SaveSystem.Load();
        playerData = dontLoadSave ? new PlayerData() : PlayerSaveSystem.Load();

        research = saveData.research;
        progress = saveData.progress ?? new ProgressData();
        saveData.armyData ??= new ArmyData();
        saveData.storyData ??= new StoryData();
        dynamicDifficultyManager ??= new DynamicDifficultyManager();
        dynamicDifficultyManager.Initialize(progress);
        defenderProgress = saveData.defenderProgress ?? new DefenderProgressData();
        enemyProgress = saveData.enemyProgress ?? new EnemyProgressData();
        // Player eliminations never fall below the total recorded in the save. Player data is
        // written back only when this check or the unit history changed something, and never under
        // dontLoadSave.
        bool playerDataChanged = playerData.EnsureTotalEliminationsAtLeast(enemyProgress.GetTotalEliminations());
        playerDataChanged |= SyncPlayerUnitHistory();
        if (!dontLoadSave && playerDataChanged)
        {
            PlayerSaveSystem.Save(playerData);
        }
        // Example: with levelCapInLevels 10, a saved level of 12 becomes 9, and maxLevel is at
        // least level before the same clamp.
        level = Mathf.Clamp(saveData.level, 0, LevelCapIndex);
        maxLevel = Mathf.Clamp(Mathf.Max(level, saveData.maxLevel), 0, LevelCapIndex);
        InitializeLevelProgress();
        StoryManager.Instance?.Initialize(saveData.storyData);
        // Brand-new research data receives the starting XP, Crowns and Rage; an existing save
        // instead skips the instructions.
        if (research.IsNewData)
        {
            research.AddCurrency(CurrencyType.XP, initialXP);
            research.AddCurrency(CurrencyType.Crowns, initialCrowns);
            research.AddCurrency(CurrencyType.Rage, initialRage);
        }
        else
        {
            instructionsShown = false;
        }
    }

    /// <summary>
    /// Decides at scene start whether to open a menu or begin a run straight away.
    /// </summary>
    IEnumerator Start()
    {
        sessionStartTime = Time.realtimeSinceStartup;
        // The button stays hidden until an objective completes; its click always ends the run and
        // counts it for dynamic difficulty.
        if (endRunButton)
        {
            endRunButton.gameObject.SetActive(false);
            endRunButton.onClick.AddListener(() => EndGame());
        }
        runCount = 0;

        InitializeLevelProgress();
        // Waits one frame before querying the army composer and the menu singletons, so the rest
        // of the scene has started by then.
        yield return null;

        // Sandbox launches stop here; StartSandbox begins the run later.
        if (sandboxLaunchRequested)
        {
            yield break;
        }

        if (!mainMenuDummy)
            InitializeArmyComposition();

        // A player who can open the map, and whose map is waiting for a level choice, is sent
        // there first. Otherwise, with the Tower research unlocked and the skill tree reachable,
        // the skill tree opens. The run starts immediately only when neither applies.
        bool shouldWaitForMapLevelSelection = CanAccessMap() && MapUI.Instance != null && MapUI.Instance.ShouldWaitForLevelSelection;
        bool shouldWaitForTowerUpgradeChoice = !shouldWaitForMapLevelSelection
            && research.GetBool(Research.Tower)
            && CanAccessSkillTree();
        hasLevelStarted = !shouldWaitForMapLevelSelection && !shouldWaitForTowerUpgradeChoice;
        if (!hasLevelStarted)
        {
            if (GameMenuUI.Instance != null)
            {
                GameMenuUI.MenuType menuType = shouldWaitForMapLevelSelection
                    ? GameMenuUI.MenuType.Map
                    : GameMenuUI.MenuType.Skilltree;
                GameMenuUI.Instance.DisplayMenu(menuType);
            }
            else if (shouldWaitForMapLevelSelection)
            {
                MapUI.Instance.OpenMap();
            }
            else
            {
                screenFader?.SwitchToSkillTree();
            }
            yield break;
        }

        // RestartGame returns early unless hasLevelStarted is true, so this call comes after that
        // flag is set.
        RestartGame();
        ShowGame();
    }

    /// <summary>
    /// Saves on quit; Save itself skips sandbox, dontLoadSave and main-menu sessions.
    /// </summary>
    void OnApplicationQuit()
    {
        Save();
    }

    /// <summary>
    /// Detaches every handler attached in Awake and InitializeArmyComposition, so destroyed
    /// managers do not keep calling into this object.
    /// </summary>
    void OnDestroy()
    {
        if (research != null)
        {
            research.Changed -= OnResearchChanged;
        }

        if (armyComposer != null)
        {
            armyComposer.SelectionChanged -= OnArmySelectionChanged;
            armyComposer.AuraSelectionChanged -= OnAuraSelectionChanged;
            armyComposer.ConfigurationChanged -= RequestDebouncedSave;
            armyComposer.PresentationChanged -= UpdateArmyButtonTexts;
        }

        if (UnitLogicManager.Instance != null)
        {
            UnitLogicManager.Instance.KnightLogicUpdated -= OnKnightLogicUpdated;
        }
    }

    /// <summary>
    /// Each call restarts the timer. For example, three changes within 0.3 seconds produce one
    /// save, 0.5 real seconds after the last change.
    /// </summary>
    public void RequestDebouncedSave()
    {
        if (sandboxMode || dontLoadSave || mainMenuDummy)
        {
            return;
        }

        if (debouncedSaveCoroutine != null)
        {
            StopCoroutine(debouncedSaveCoroutine);
        }

        debouncedSaveCoroutine = StartCoroutine(SaveAfterDebounce());
    }

    /// <summary>
    /// Clears its own handle before calling Save, so Save does not stop the coroutine that is
    /// running it.
    /// </summary>
    private IEnumerator SaveAfterDebounce()
    {
        yield return new WaitForSecondsRealtime(SaveDebounceSeconds);
        debouncedSaveCoroutine = null;
        Save();
    }

    /// <summary>
    /// Any pending debounced save is dropped first, since this save covers it.
    /// </summary>
    public void Save()
    {
        if (debouncedSaveCoroutine != null)
        {
            StopCoroutine(debouncedSaveCoroutine);
            debouncedSaveCoroutine = null;
        }

        // The debounce is cancelled even when nothing is written.
        if (sandboxMode || dontLoadSave || mainMenuDummy)
        {
            return;
        }

        // Unit history and level indices are brought up to date before they are copied into
        // saveData.
        SyncPlayerUnitHistory();
        SyncLevelCompatibility();
        // Currency fields are synced only outside an active run, so values in the middle of a
        // battle are not written.
        if (!hasLevelStarted || isGameOver)
        {
            research.SyncCurrenciesToFields();
        }
        saveData.research = research;
        saveData.progress = progress;
        saveData.defenderProgress = defenderProgress;
        saveData.enemyProgress = enemyProgress;
        // Army and story data are rebuilt from their managers when those exist; otherwise the
        // loaded copies are saved unchanged.
        if (armyComposer != null)
        {
            saveData.armyData = armyComposer.CreateArmyData();
        }

        if (StoryManager.Instance != null)
        {
            saveData.storyData = StoryManager.Instance.CreateStoryData();
        }
        // Accumulate playtime
        saveData.playtime += (Time.realtimeSinceStartup - sessionStartTime) / 60f; // Convert to minutes
        sessionStartTime = Time.realtimeSinceStartup; // Reset for next session
        // The legacy indices are still stored; SyncLevelCompatibility has just mirrored them from
        // LevelManager when one exists.
        saveData.level = level;
        saveData.maxLevel = maxLevel;
        SaveSystem.Save(saveData);
        PlayerSaveSystem.Save(playerData);
        SyncSteamPlayerProgress();
    }

    /// <summary>
    /// Steam receives an int, so totals above int.MaxValue are clamped to it.
    /// </summary>
    private void SyncSteamPlayerProgress()
    {
        long totalEnemiesDefeated = playerData?.TotalEliminations ?? 0L;
        SteamAchievementHelper.SetTotalEnemiesDefeated((int)Math.Min(totalEnemiesDefeated, int.MaxValue));
    }

    /// <summary>
    /// Records every unlocked defender type in player data along with its progression level (at
    /// least 1), and returns whether anything new was recorded.
    /// </summary>
    private bool SyncPlayerUnitHistory()
    {
        if (playerData == null)
        {
            playerData = new PlayerData();
        }

        bool changed = false;
        foreach (DefenderType candidate in Enum.GetValues(typeof(DefenderType)))
        {
            if (!ArmyComposer.IsUnlocked(candidate, research))
            {
                continue;
            }

            DefenderType progressionType = DefenderProgressionApplicator.GetProgressionType(candidate);
            DefenderProgressEntry progressEntry = defenderProgress?.Get(progressionType);
            int level = Math.Max(1, progressEntry != null ? progressEntry.level : 1);
            changed |= playerData.RecordUnlockedUnit(candidate, level);
        }

        return changed;
    }

    /// <summary>
    /// Marks every enemy type in the current level's pool as encountered and writes player data at
    /// once, but only if a new entry was recorded.
    /// </summary>
    private void RecordCurrentLevelEnemyPool()
    {
        if (sandboxMode || dontLoadSave || mainMenuDummy)
        {
            return;
        }

        Level currentLevel = LevelManager.Instance != null
            ? LevelManager.Instance.CurrentLevel
            : null;
        if (currentLevel?.enemyPool == null)
        {
            return;
        }

        if (playerData == null)
        {
            playerData = new PlayerData();
        }

        bool changed = false;
        foreach (EnemyPoolEntry entry in currentLevel.enemyPool)
        {
            if (entry != null && entry.enemyType != null)
            {
                changed |= playerData.RecordEnemyEncounter(entry.enemyType.Id);
            }
        }

        if (changed)
        {
            PlayerSaveSystem.Save(playerData);
        }
    }
    /// <summary>
    /// Per-frame run driver: the HUD, the capture objective, Both-mode completion and idle buying,
    /// all skipped before a level starts or after it ends.
    /// </summary>
    public void Update()
    {
        if (mainMenuDummy)
            return;

        // The Cancel action opens settings even when no level has started.
        if (InputManager.Instance != null && InputManager.Instance.WasActionPressedThisFrame(InputManager.UIInputAction.Cancel))
            ShowSettings();

        if (!hasLevelStarted)
        {
            return;
        }

        if (isGameOver) return;

        UpdateUI();

        // A completed hill capture ends the run.
        if (kingOfTheHillManager != null && kingOfTheHillManager.UpdateCapture())
        {
            EndGame();
            return;
        }

        // Called every frame because the Both-mode objective can complete without any single event
        // signalling it.
        TryCompleteBothModeLevel();

        // Tries every active slot each frame; SummonTroop returns early for slots that cannot be
        // afforded or spawned.
        if (idleMode.isOn)
        {
            for (int i = 0; i < activeTroopSlotCount; i++)
            {
                SpawnUnitButton button = activeSpawnUnitButtons[i];
                if (button != null && button.IsActive)
                {
                    SummonTroop(i);
                }
            }
        }
    }

    /// <summary>
    /// Legacy completion path for when no LevelManager exists. It advances level and maxLevel
    /// together, and only while the player is on the highest unlocked level.
    /// </summary>
    public void IncreaseMaxLevel()
    {
        if (LevelManager.Instance != null)
        {
            CompleteSelectedLevel();
            return;
        }

        if (level != maxLevel) return;

        if (IsLevelCapReached)
        {
            OnLevelCapReached();
            return;
        }
        if (level == maxLevel)
        {
            level++;
            maxLevel++;
        }
    }

    /// <summary>
    /// Per-run flags reset by RestartGame: whether the level was won, and whether that win was the
    /// first completion of the level.
    /// </summary>
    private bool levelWon = false;
    private bool firstCompletion = false;
    /// <summary>
    /// Completes the current level at most once per run. CompleteSelectedLevel and IncreaseMaxLevel
    /// call each other only on opposite results of the LevelManager null check, so they cannot
    /// loop.
    /// </summary>
    public void CompleteSelectedLevel()
    {
        if (sandboxMode || levelWon) return;
        levelWon = true;
        // Read before the level is marked completed; otherwise every win would look like a repeat.
        firstCompletion |= !IsCurrentLevelCompleted();
        // The outro level is never marked completed here; EndGameSequence plays the outro instead.
        if (IsCurrentLevelOutroLevel())
        {
            return;
        }

        if (LevelManager.Instance == null)
        {
            IncreaseMaxLevel();
            return;
        }

        // The win is recorded for dynamic difficulty before the level is marked completed.
        dynamicDifficultyManager.RecordWin(LevelManager.Instance.CurrentLevel);
        LevelManager.Instance.CompleteCurrentLevel();
        RefreshAfterLevelCompletion();
    }

    /// <summary>
    /// Completes a level by id without recording a dynamic difficulty win.
    /// </summary>
    public void CompleteLevel(string levelId)
    {
        if (LevelManager.Instance == null) return;
        LevelManager.Instance.CompleteLevel(levelId);
        RefreshAfterLevelCompletion();
    }

    /// <summary>
    /// Shared follow-up to any completion: story progression, newly unlocked levels, legacy
    /// indices, menus and the cap popup.
    /// </summary>
    private void RefreshAfterLevelCompletion()
    {
        StoryManager.Instance?.RefreshProgression(triggerDialogs: true);
        // LevelManager reports only on the last completion, so the result is ORed to keep it
        // across several completions in one run.
        unlockedNewLevelsThisRun |= LevelManager.Instance.DidUnlockNewLevelsOnLastCompletion;
        SyncLevelCompatibility();
        GameMenuUI.Instance?.RefreshMenuAvailability();
        MapUI.Instance?.RefreshAfterLevelCompletion();
        if (IsLevelCapReached) OnLevelCapReached();
    }

    /// <summary>
    /// Chooses a level by index. With a LevelManager the choice is delegated and saved unless a
    /// difficulty test runs; without one, only indices 0 to maxLevel are accepted.
    /// </summary>
    public bool SelectLevel(int selectedLevel)
    {
        if (LevelManager.Instance != null)
        {
            bool selected = LevelManager.Instance.SelectLevelByIndex(selectedLevel);
            SyncLevelCompatibility();
            if (selected && !DifficultyTest.IsActive)
            {
                RequestDebouncedSave();
            }
            return selected;
        }

        if (selectedLevel < 0 || selectedLevel > maxLevel) return false;
        level = Mathf.Clamp(selectedLevel, 0, LevelCapIndex);
        RequestDebouncedSave();
        return true;
    }

    /// <summary>
    /// Returns false without a LevelManager or a level, and skips the save during difficulty tests.
    /// </summary>
    public bool SelectLevel(Level selectedLevel)
    {
        if (LevelManager.Instance == null || selectedLevel == null) return false;
        bool selected = LevelManager.Instance.SelectLevel(selectedLevel);
        SyncLevelCompatibility();
        if (selected && !DifficultyTest.IsActive)
        {
            RequestDebouncedSave();
        }
        return selected;
    }

    /// <summary>
    /// Selection must succeed first; then the scene is set for the level, the run is reset and the
    /// game view is shown.
    /// </summary>
    public void StartLevel(Level selectedLevel)
    {
        if (!SelectLevel(selectedLevel))
        {
            return;
        }

        hasLevelStarted = true;
        if (!DifficultyTest.IsActive)
        {
            SteamAchievementHelper.StartLevel(selectedLevel.levelId);
        }
        sceneSwapper?.SetSceneForLevel(selectedLevel);
        RestartGame();
        ShowGame();
    }

    /// <summary>
    /// Runs a level outside normal progression as a temporary level. Knights are switched to
    /// automatic logic, and sandboxMode turns off saving and completion for the rest of the run.
    /// </summary>
    public bool StartSandbox(Level sandboxLevel, float difficulty)
    {
        if (sandboxLevel == null || LevelManager.Instance == null)
        {
            return false;
        }

        sandboxMode = true;
        sandboxDifficulty = difficulty;
        LevelManager.Instance.SetTemporaryLevel(sandboxLevel);
        hasLevelStarted = true;
        sceneSwapper?.SetSceneForLevel(sandboxLevel);
        RestartGame();
        UnitLogicManager.Instance?.SetKnightLogic(KnightLogic.Automatic);
        ShowGame();
        return true;
    }

    /// <summary>
    /// Entities are cleared only when both unit managers exist, because ClearEntities uses both
    /// without checking them.
    /// </summary>
    public void StopSandbox(Level sandboxLevel)
    {
        if (!sandboxMode)
        {
            return;
        }

        if (DefenderManager.Instance != null && EnemyManager.Instance != null)
        {
            ClearEntities();
        }

        sandboxMode = false;
        hasLevelStarted = false;
        LevelManager.Instance?.ClearTemporaryLevel(sandboxLevel);
    }

    /// <summary>
    /// NaN and infinite values are ignored and the previous difficulty stays.
    /// </summary>
    public void SetSandboxDifficulty(float difficulty)
    {
        if (float.IsNaN(difficulty) || float.IsInfinity(difficulty))
        {
            return;
        }

        sandboxDifficulty = difficulty;
    }

    public bool IsSandboxMode()
    {
        return sandboxMode;
    }

    /// <summary>
    /// Legacy rule: every index from 0 through maxLevel is unlocked.
    /// </summary>
    public bool IsLevelUnlocked(int levelIndex)
    {
        if (LevelManager.Instance != null)
        {
            return LevelManager.Instance.IsUnlocked(levelIndex);
        }

        return levelIndex >= 0 && levelIndex <= maxLevel;
    }

    /// <summary>
    /// Legacy rule: only levels strictly below maxLevel count as completed, so the highest unlocked
    /// level is still open.
    /// </summary>
    public bool IsLevelCompleted(int levelIndex)
    {
        if (LevelManager.Instance != null)
        {
            return LevelManager.Instance.IsCompleted(levelIndex);
        }

        return levelIndex >= 0 && levelIndex < maxLevel;
    }

    public bool IsCurrentLevelCompleted()
    {
        return IsLevelCompleted(level);
    }

    /// <summary>
    /// The map opens once the first level is completed or at least one loop has started, or always
    /// during a difficulty test.
    /// </summary>
    public bool CanAccessMap()
    {
        return DifficultyTest.IsActive || (progress != null && (progress.IsCompleted(FirstLevelId) || progress.LoopsCount > 0));
    }

    /// <summary>
    /// The skill tree stays locked while the intro plays.
    /// </summary>
    public bool CanAccessSkillTree()
    {
        return !introBeingPlayed;
    }

    /// <summary>
    /// The composer opens as soon as anything is worth composing: an extra troop slot, two
    /// selectable military types, a spell, the Tank, or any aura.
    /// </summary>
    public bool CanAccessArmyComposer()
    {
        if (research == null)
        {
            return false;
        }

        int unlockedTroopSlots = research.GetLevel(Research.UnitSlot);
        int unlockedMilitaryUnitTypes = 0;
        foreach (DefenderType candidate in Enum.GetValues(typeof(DefenderType)))
        {
            if (!ArmyComposer.IsSelectable(candidate) || !ArmyComposer.IsUnlocked(candidate, research))
            {
                continue;
            }

            unlockedMilitaryUnitTypes++;
            // Counting stops at two, which is all the check needs.
            if (unlockedMilitaryUnitTypes > 1)
            {
                break;
            }
        }

        bool hasMultipleMilitaryUnitTypes = unlockedMilitaryUnitTypes > 1;
        bool hasSpell = ArmyComposer.HasAnyUnlockedSpell(research);
        bool hasTank = ArmyComposer.IsUnlocked(DefenderType.Tank, research);
        bool hasAura = research.GetBool(Research.StrengthAura)
                       || research.GetBool(Research.HealAura)
                       || research.GetBool(Research.FullAura);

        return unlockedTroopSlots > 0
               || hasMultipleMilitaryUnitTypes
               || hasSpell
               || hasTank
               || hasAura;
    }

    public bool CanAccessJournal()
    {
        return StoryManager.Instance != null && StoryManager.Instance.HasViewed(StoryId.Journal);
    }

    public int GetHighestUnlockedLevelIndex()
    {
        if (LevelManager.Instance != null)
        {
            return LevelManager.Instance.GetHighestUnlockedIndex();
        }

        return maxLevel;
    }

    /// <summary>
    /// Afterwards progress points at the LevelManager's own instance, so later changes through
    /// either reference stay shared.
    /// </summary>
    private void InitializeLevelProgress()
    {
        if (LevelManager.Instance == null) return;
        LevelManager.Instance.Initialize(progress);
        progress = LevelManager.Instance.Progress;
        SyncLevelCompatibility();
    }

    /// <summary>
    /// Mirrors LevelManager state into the legacy fields. A negative index means the manager has no
    /// answer, and the old value is kept.
    /// </summary>
    public void SyncLevelCompatibility()
    {
        if (LevelManager.Instance == null) return;
        progress = LevelManager.Instance.Progress ?? progress;

        int current = LevelManager.Instance.CurrentLevelIndex;
        if (current >= 0)
        {
            level = current;
        }

        int highestUnlocked = LevelManager.Instance.GetHighestUnlockedIndex();
        if (highestUnlocked >= 0)
        {
            maxLevel = highestUnlocked;
        }
    }
    /// <summary>
    /// Only queues the popup; ShowSkillTree shows it after the menu switch.
    /// </summary>
    protected virtual void OnLevelCapReached()
    {
        if (hasShownPlaytestCompletedPopup)
        {
            return;
        }

        pendingPlaytestCompletedPopup = true;
    }

    /// <summary>
    /// Shows the popup at most once per session, and only if one was queued.
    /// </summary>
    private void ShowPlaytestCompletedPopupIfPending()
    {
        if (!pendingPlaytestCompletedPopup || hasShownPlaytestCompletedPopup)
        {
            return;
        }

        pendingPlaytestCompletedPopup = false;
        hasShownPlaytestCompletedPopup = true;
        playtestCompletedPopup?.Display();
    }

    /// <summary>
    /// Every two scaled seconds the run gains one percent of current gold per GoldOverTime level,
    /// and at least 1. Example: 500 gold at level 2 gains 10; 20 gold at level 1 gains 1.
    /// </summary>
    protected IEnumerator GoldOverTime()
    {
        if (research.GetLevel(Research.GoldOverTime) == 0) yield break;
        while (!isGameOver)
        {
            coins += Math.Max(1, Mathf.FloorToInt(coins * 0.01f * research.GetLevel(Research.GoldOverTime)));
            yield return new WaitForSeconds(2);
        }
        yield return null;
    }

    /// <summary>
    /// Regenerates one tower HP per tick, capped at maxHP. The tick length is 1 / TowerRegen level,
    /// so level 4 heals one HP every 0.25 scaled seconds.
    /// </summary>
    protected IEnumerator HealTowerOverTime()
    {
        if (research.GetLevel(Research.TowerRegen) == 0) yield break;
        while (!isGameOver)
        {
            if (baseCurrentHP < maxHP)
            {
                baseCurrentHP += 1;
                if (baseCurrentHP > maxHP) baseCurrentHP = maxHP;
                UpdateUI();
            }
            yield return new WaitForSeconds(1.0f / research.GetLevel(Research.TowerRegen));
        }
        yield return null;
    }

    /// <summary>
    /// The popup runs as the callback of the menu switch, or directly when no menu system exists;
    /// entities are cleared and progress saved in every case.
    /// </summary>
    public void ShowSkillTree()
    {
        if (!CanAccessSkillTree())
        {
            return;
        }

        if (GameMenuUI.Instance != null)
        {
            GameMenuUI.Instance.DisplayMenu(GameMenuUI.MenuType.Skilltree, ShowPlaytestCompletedPopupIfPending);
        }
        else if (screenFader != null)
        {
            screenFader.SwitchToSkillTree(ShowPlaytestCompletedPopupIfPending);
        }
        else
        {
            ShowPlaytestCompletedPopupIfPending();
        }

        ClearScene();
        Save();
    }

    /// <summary>
    /// Opens the map through whichever UI exists, then clears the battlefield and saves.
    /// </summary>
    public void ShowMap()
    {
        if (!CanAccessMap())
        {
            return;
        }

        if (GameMenuUI.Instance != null)
        {
            GameMenuUI.Instance.DisplayMenu(GameMenuUI.MenuType.Map);
        }
        else if (screenFader != null)
        {
            screenFader.SwitchToMap();
        }
        else
        {
            MapUI.Instance?.OpenMap();
        }

        ClearScene();
        Save();
    }

    public bool UnlockedNewLevelsThisRun => unlockedNewLevelsThisRun;

    /// <summary>
    /// Army buttons are refreshed before the game view appears.
    /// </summary>
    public void ShowGame()
    {
        RefreshArmyComposition();
        if (GameMenuUI.Instance != null)
        {
            GameMenuUI.Instance.DisplayGame();
        }
        else
        {
            screenFader?.SwitchToGame();
        }
        Save();
    }

    public void ShowSettings()
    {
        settingsUI.Switch();
    }

    /// <summary>
    /// Ends the run and counts it for dynamic difficulty.
    /// </summary>
    public void EndGame()
    {
        EndGame(true);
    }

    /// <summary>
    /// Does nothing in sandbox mode or when the run is already over. The order matters: the game is
    /// marked over, pending currency is applied, XP is awarded, and only then is the save written.
    /// </summary>
    public void EndGame(bool countForDynamicDifficulty)
    {
        if (sandboxMode)
        {
            return;
        }

        if (isGameOver) return;

        StopSpawnUnitButtonLocks();
        // A run that should not count cancels the difficulty attempt instead of recording it.
        if (!countForDynamicDifficulty)
        {
            Level currentLevel = LevelManager.Instance != null
                ? LevelManager.Instance.CurrentLevel
                : null;
            dynamicDifficultyManager?.CancelAttempt(currentLevel);
        }

        CancelWaitForEnemiesThenEndGame();
        endRunButton.gameObject.SetActive(false);
        // Set before ApplyPendingRunCurrency and Save, so Save syncs the currency fields that now
        // include this run's earnings.
        isGameOver = true;
        ApplyPendingRunCurrency();
        spellManager?.EndRound();
        ClearTraps();
        LogDamageSummary();
        // Uses the damage totals collected by RecordDamage, which stop changing once the game is
        // over.
        AwardDefenderXp();
        RefreshJournalMenuAlert();
        CompendiumMenu.Instance?.RefreshAlerts();
        CompendiumMenu.Instance?.RecalculateAfterBattle();

        Save();
        StartCoroutine(EndGameSequence());
    }
    /// <summary>
    /// Adds damage to the dealer's total. Hits after game over or after the boss objectives are
    /// done are ignored, as are non-positive amounts and attacks with no dealer.
    /// </summary>
    public void RecordDamage(AttackInformation attackInformation, int amount)
    {
        if (isGameOver || WasAllBossesDefeated() || WasCrownedBossDefeated() || amount <= 0 || attackInformation?.DamageDealer == null)
        {
            return;
        }

        DamageDealer damageDealer = attackInformation.DamageDealer;
        damageByDealer.TryGetValue(damageDealer, out long currentDamage);
        // Saturating add: a total already near long.MaxValue stays at long.MaxValue instead of
        // wrapping negative.
        damageByDealer[damageDealer] = amount > long.MaxValue - currentDamage
            ? long.MaxValue
            : currentDamage + amount;
    }

    /// <summary>
    /// Knight is only a placeholder for the out value; callers must check the returned bool.
    /// </summary>
    private static bool TryGetDefenderType(
        AttackInformation attackInformation,
        out DefenderType defenderType)
    {
        defenderType = DefenderType.Knight;
        return attackInformation?.DamageDealer != null
               && attackInformation.DamageDealer.TryGetDefenderType(out defenderType);
    }

    /// <summary>
    /// Ordered by damage, highest first, with ties broken by dealer kind and then type id, so equal
    /// totals keep a stable order.
    /// </summary>
    private void RefreshDamageBreakdown()
    {
        damageBreakdown.Clear();
        damageBreakdown.AddRange(damageByDealer
            .Where(entry => entry.Value > 0)
            .OrderByDescending(entry => entry.Value)
            .ThenBy(entry => entry.Key.Kind)
            .ThenBy(entry => entry.Key.TypeId)
            .Select(entry => new DamageDealerResult(entry.Key, entry.Value)));
    }

    /// <summary>
    /// Writes every dealer's total to the Unity log, highest first.
    /// </summary>
    private void LogDamageSummary()
    {
        if (damageByDealer.Count == 0)
        {
            Debug.Log("Damage by dealer this run: none");
            return;
        }

        IEnumerable<string> entries = damageByDealer
            .OrderByDescending(entry => entry.Value)
            .Select(entry => $"{entry.Key}: {entry.Value}");
        Debug.Log("Damage by dealer this run:\n" + string.Join("\n", entries));
    }
    /// <summary>
    /// Turns the run's damage into defender XP, one XP per point of damage, grouped by progression
    /// type. Levels gained become skill points in that type's currency.
    /// </summary>
    private void AwardDefenderXp()
    {
        latestDefenderXpGains.Clear();
        // Difficulty tests award nothing, but the version still increments and listeners receive
        // an empty list.
        if (DifficultyTest.IsActive)
        {
            DefenderXpAwardVersion++;
            DefenderXpAwarded?.Invoke(LatestDefenderXpGains, DefenderXpAwardVersion);
            return;
        }

        var xpByProgressionType = new Dictionary<DefenderType, long>();
        foreach (KeyValuePair<DamageDealer, long> entry in damageByDealer)
        {
            if (!entry.Key.TryGetDefenderType(out DefenderType defenderType))
            {
                continue;
            }

            DefenderType progressionType = DefenderProgressionApplicator.GetProgressionType(defenderType);
            xpByProgressionType.TryGetValue(progressionType, out long currentXp);
            xpByProgressionType[progressionType] = entry.Value > long.MaxValue - currentXp
                ? long.MaxValue
                : currentXp + entry.Value;
        }

        // The order matters: necromancer XP is merged first, so pooling sees one entry, and it is
        // copied back to the necrospawn only after pooling.
        CombineNecromancerXp(xpByProgressionType);
        RedistributeDefenderXp(xpByProgressionType);
        MirrorNecromancerXpToNecrospawn(xpByProgressionType);
        foreach (KeyValuePair<DefenderType, long> entry in xpByProgressionType)
        {
            DefenderDefinition definition = GetDefenderDefinition(entry.Key);
            DefenderProgressEntry progress = defenderProgress.GetOrCreate(entry.Key);
            long xpBeforeAward = progress.xp;
            defenderProgress.AddXp(
                entry.Key,
                entry.Value,
                definition,
                out int levelBefore,
                out int levelAfter);
            progress = defenderProgress.Get(entry.Key);
            latestDefenderXpGains.Add(new DefenderXpGain(
                entry.Key,
                xpBeforeAward,
                entry.Value,
                progress.xp,
                levelBefore,
                levelAfter));
            Debug.Log($"{entry.Key} gained {entry.Value} XP (total: {progress.xp}, level: {levelAfter}).");

            // One skill point per level gained. Going from level 3 to level 5 adds 2.
            if (levelAfter > levelBefore)
            {
                int skillPointsEarned = levelAfter - levelBefore;
                CurrencyType currencyType = SkillPointTypeHelper.ToCurrencyType(
                    SkillPointTypeHelper.FromDefenderType(entry.Key));
                research.AddCurrency(currencyType, skillPointsEarned);
                Debug.Log($"{entry.Key} leveled up: {levelBefore} -> {levelAfter}.");

                // Shown only when the Scout first reaches level 2 or higher.
                if (entry.Key == DefenderType.Scout && levelBefore < 2 && levelAfter >= 2)
                {
                    string message = LocalizationHelper.GetLocalizedString("instruction.skillpoints");
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        DialogManager.Instance?.QueueDialog(message, DialogCharacter.Queen);
                    }
                }
            }
        }

        DefenderXpAwardVersion++;
        DefenderXpAwarded?.Invoke(LatestDefenderXpGains, DefenderXpAwardVersion);
    }

    /// <summary>
    /// Merges necrospawn XP into the necromancer entry with a saturating add and removes the
    /// necrospawn entry.
    /// </summary>
    private static void CombineNecromancerXp(Dictionary<DefenderType, long> xpByProgressionType)
    {
        bool hasNecromancerXp = xpByProgressionType.TryGetValue(DefenderType.Necromancer, out long necromancerXp);
        bool hasNecrospawnXp = xpByProgressionType.TryGetValue(DefenderType.Necrospawn, out long necrospawnXp);
        if (!hasNecromancerXp && !hasNecrospawnXp)
        {
            return;
        }

        xpByProgressionType[DefenderType.Necromancer] = necrospawnXp > long.MaxValue - necromancerXp
            ? long.MaxValue
            : necromancerXp + necrospawnXp;
        xpByProgressionType.Remove(DefenderType.Necrospawn);
    }

    /// <summary>
    /// Gives the necrospawn the same total as the necromancer, so both progress together.
    /// </summary>
    private static void MirrorNecromancerXpToNecrospawn(Dictionary<DefenderType, long> xpByProgressionType)
    {
        if (xpByProgressionType.TryGetValue(DefenderType.Necromancer, out long necromancerXp))
        {
            xpByProgressionType[DefenderType.Necrospawn] = necromancerXp;
        }
    }

    /// <summary>
    /// Each participating type gives up 15% of its XP to a pool that is then split evenly among all
    /// participants in enum order. Types that are not in the current army keep their full XP.
    /// </summary>
    private void RedistributeDefenderXp(Dictionary<DefenderType, long> xpByProgressionType)
    {
        var participants = GetUsedProgressionTypes()
            .OrderBy(type => type)
            .ToList();
        // With one participant or none, pooling would change nothing.
        if (participants.Count <= 1)
        {
            return;
        }

        long pool = 0;
        for (int i = 0; i < participants.Count; i++)
        {
            DefenderType type = participants[i];
            if (!xpByProgressionType.TryGetValue(type, out long xp) || xp <= 0)
            {
                continue;
            }

            // Computes floor(xp * 3 / 20) without forming xp * 3, which could overflow. Example:
            // xp 47 gives 2 * 3 + 7 * 3 / 20 = 6 + 1 = 7.
            long retained = xp / 20L * 3L + xp % 20L * 3L / 20L;
            xpByProgressionType[type] = xp - retained;
            pool = retained > long.MaxValue - pool ? long.MaxValue : pool + retained;
        }

        // Example: a pool of 10 shared by three participants gives each 3, and the remainder of 1
        // goes to the first in order, which receives 4.
        long share = pool / participants.Count;
        long remainder = pool % participants.Count;
        for (int i = 0; i < participants.Count; i++)
        {
            DefenderType type = participants[i];
            long extra = i < remainder ? 1 : 0;
            long amount = share + extra;
            if (amount <= 0)
            {
                continue;
            }

            // A participant that dealt no damage still receives its share.
            xpByProgressionType.TryGetValue(type, out long currentXp);
            xpByProgressionType[type] = amount > long.MaxValue - currentXp
                ? long.MaxValue
                : currentXp + amount;
        }
    }

    /// <summary>
    /// Progression types of the troop slots and special unit slots currently selected in the
    /// composer; empty without a composer.
    /// </summary>
    private HashSet<DefenderType> GetUsedProgressionTypes()
    {
        var result = new HashSet<DefenderType>();
        if (armyComposer == null)
        {
            return result;
        }

        for (int i = 0; i < armyComposer.SlotCount; i++)
        {
            if (!armyComposer.TryGetSelectedType(i, out DefenderType selectedType))
            {
                continue;
            }

            result.Add(DefenderProgressionApplicator.GetProgressionType(selectedType));
        }
        for (int i = 0; i < armyComposer.SpecialUnitSlotCount; i++)
        {
            DefenderDefinition selectedSpecialUnit = armyComposer.GetSelectedSpecialUnit(i);
            if (selectedSpecialUnit != null)
            {
                result.Add(DefenderProgressionApplicator.GetProgressionType(selectedSpecialUnit.type));
            }
        }

        return result;
    }

    /// <summary>
    /// The golden knight falls back to the knight's definition when it has none of its own.
    /// </summary>
    private DefenderDefinition GetDefenderDefinition(DefenderType type)
    {
        DefenderDefinition definition = armyComposer != null ? armyComposer.GetDefinition(type) : null;
        if (definition == null && type == DefenderType.GoldenKnight && armyComposer != null)
        {
            definition = armyComposer.GetDefinition(DefenderType.Knight);
        }

        return definition;
    }

    /// <summary>
    /// Thin pass-throughs to TimeManager that reorder the arguments; they assume
    /// TimeManager.Instance exists.
    /// </summary>
    public void SlowTime(string id, int priority, float duration, float timeScale)
    {
        TimeManager.Instance.SlowTime(id, duration, timeScale, priority);
    }

    public void SetTimeScale(string id, int priority, float timeScale)
    {
        TimeManager.Instance.SetTimeScale(id, timeScale, priority);
    }

    public void ResetTimeScale(string id)
    {
        TimeManager.Instance.ResetTimeScale(id);
    }

    /// <summary>
    /// Slow-motion finish: defenders are removed, real-time pauses let the scene settle, coins and
    /// crown are cleared, then either the outro or the game over screen is shown.
    /// </summary>
    private IEnumerator EndGameSequence()
    {
        if (mainMenuDummy)
            yield break;

        // Time runs at quarter speed for two seconds. The waits below use real time, so the
        // slowdown does not stretch them.
        SlowTime(EndGameTimeScaleId, EndGameTimeScalePriority, 2f, 0.25f);
        yield return new WaitForSecondsRealtime(0.4f);
        // Reports kills, earnings, difficulty and the run index to analytics, but only once Unity
        // Services have initialized.
        GameoverEvent gameOverEvent = new(kills, GetCurrencyEarnedThisRun(CurrencyType.XP), difficultyScale,
            GetCurrencyEarnedThisRun(CurrencyType.Crowns), GetCurrencyEarnedThisRun(CurrencyType.Rage), runCount);
        runCount++;
        SyncSteamPlayerProgress();
        if (UnityServices.State == ServicesInitializationState.Initialized)
        {
            AnalyticsService.Instance.RecordEvent(gameOverEvent);
        }
        // Only defenders are destroyed here; enemies stay on screen behind the results.
        foreach (Defender defender in DefenderManager.Instance.allDefenders.ToArray())
        {
            if (defender != null)
            {
                Destroy(defender.gameObject);
            }
        }

        ClearNecroCorpses();
        yield return new WaitForSecondsRealtime(0.3f);

        goldCoinPool.ClearActiveCoins();
        goldCoins.Clear();
        DefenderManager.Instance.ClearRegisteredUnits();
        if (activeCrownPickup != null)
        {
            Destroy(activeCrownPickup.gameObject);
            activeCrownPickup = null;
        }

        var earnedThisRun = GetCurrenciesEarnedThisRun();
        // Before the Tower research is unlocked, the results show each currency's total, pre-run
        // amount plus earnings, instead of earnings alone.
        var researchNotUnlocked = !research.GetBool(Research.Tower);
        if (researchNotUnlocked)
        {
            foreach (CurrencyType type in currencyBefore.Keys.ToArray())
            {
                earnedThisRun[type] += currencyBefore[type];
            }
        }

        // A won outro level clears every time scale and hands off to the outro; the game over
        // screen is skipped.
        if (levelWon && IsCurrentLevelOutroLevel() && OutroManager.Instance != null)
        {
            TimeManager.Instance.ClearAllTimeScales();
            OutroManager.Instance.PlayOutro();
            yield break;
        }

        gameOverUI.Display(kills, earnedThisRun, DamageBreakdown, levelWon, researchNotUnlocked, firstCompletion);
    }

    /// <summary>
    /// Compares level ids without regard to case.
    /// </summary>
    private static bool IsCurrentLevelOutroLevel()
    {
        Level currentLevel = LevelManager.Instance != null
            ? LevelManager.Instance.CurrentLevel
            : null;
        return currentLevel != null
               && string.Equals(currentLevel.levelId, OutroLevelId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Captures starting totals for every currency except Locked and empties the pending run
    /// currency.
    /// </summary>
    private void SnapshotCurrencies()
    {
        pendingRunCurrency.Clear();
        currencyBefore.Clear();
        foreach (CurrencyType type in Enum.GetValues(typeof(CurrencyType)))
        {
            if (type == CurrencyType.Locked)
            {
                continue;
            }

            currencyBefore[type] = research.GetCurrency(type);
        }
    }

    /// <summary>
    /// Never negative: a currency that went down during the run reports 0 earned. A currency
    /// missing from the snapshot counts from 0.
    /// </summary>
    private int GetCurrencyEarnedThisRun(CurrencyType type)
    {
        int before = currencyBefore.TryGetValue(type, out int amount) ? amount : 0;
        return Mathf.Max(0, research.GetCurrency(type) - before);
    }

    private Dictionary<CurrencyType, int> GetCurrenciesEarnedThisRun()
    {
        var earned = new Dictionary<CurrencyType, int>();
        foreach (CurrencyType type in Enum.GetValues(typeof(CurrencyType)))
        {
            if (type == CurrencyType.Locked)
            {
                continue;
            }

            earned[type] = GetCurrencyEarnedThisRun(type);
        }
        return earned;
    }

    /// <summary>
    /// Non-positive amounts and the Locked currency are ignored.
    /// </summary>
    private void AddRunCurrency(CurrencyType type, int amount)
    {
        if (amount <= 0 || type == CurrencyType.Locked)
        {
            return;
        }

        pendingRunCurrency.TryGetValue(type, out int current);
        pendingRunCurrency[type] = current + amount;
    }

    /// <summary>
    /// Hands all pending currency to research in one call and empties the pending set, so a second
    /// EndGame adds nothing.
    /// </summary>
    private void ApplyPendingRunCurrency()
    {
        if (pendingRunCurrency.Count == 0)
        {
            return;
        }

        research.AddCurrencies(pendingRunCurrency);
        pendingRunCurrency.Clear();
    }

    /// <summary>
    /// Ends active spells and removes every battle object.
    /// </summary>
    public void ClearScene()
    {
        spellManager?.EndRound();
        ClearEntities();
    }

    /// <summary>
    /// Needs both unit manager singletons. Objects are destroyed first, and the managers'
    /// registrations are cleared afterwards.
    /// </summary>
    public void ClearEntities()
    {
        foreach (Defender defender in DefenderManager.Instance.allDefenders.ToArray())
        {
            if (defender != null)
            {
                Destroy(defender.gameObject);
            }
        }

        ClearProjectiles();
        ClearTraps();
        ClearNecroCorpses();
        goldCoinPool.ClearActiveCoins();
        goldCoins.Clear();
        foreach (Enemy enemy in EnemyManager.Instance.allEnemies.ToArray())
        {
            if (enemy != null)
            {
                Destroy(enemy.gameObject);
            }
        }

        if (activeCrownPickup != null)
        {
            Destroy(activeCrownPickup.gameObject);
            activeCrownPickup = null;
        }

        EnemyManager.Instance.ClearRegisteredUnits();
        DefenderManager.Instance.ClearRegisteredUnits();

        if (spawnedEnemyBaseObject != null)
        {
            Destroy(spawnedEnemyBaseObject.gameObject);
            spawnedEnemyBaseObject = null;
        }
    }

    /// <summary>
    /// Removes GameObject projectiles, including inactive ones, and also asks the Entities
    /// projectile system to clear its own, if a default world exists.
    /// </summary>
    private void ClearProjectiles()
    {
        foreach (Projectile projectile in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (projectile != null)
            {
                Destroy(projectile.gameObject);
            }
        }

        World world = World.DefaultGameObjectInjectionWorld;
        if (world is null || !world.IsCreated)
        {
            return;
        }

        SpawnProjectileSystem projectileSystem = world.GetExistingSystemManaged<SpawnProjectileSystem>();
        projectileSystem?.ClearActiveProjectiles();
    }

    /// <summary>
    /// Scans the whole scene, including inactive objects, for traps.
    /// </summary>
    private void ClearTraps()
    {
        foreach (Trap trap in UnityEngine.Object.FindObjectsByType<Trap>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (trap != null)
            {
                Destroy(trap.gameObject);
            }
        }
    }

    /// <summary>
    /// Resets all per-run state for the current level and starts a fresh run. Later steps depend on
    /// earlier ones, such as base flags being cached before bases are initialized.
    /// </summary>
    public void RestartGame()
    {
        if (mainMenuDummy)
            return;

        if (!hasLevelStarted)
        {
            return;
        }

        StopSpawnUnitButtonLocks();
        // Refreshes level progress first, so CurrentLevel and the legacy indices match the
        // selection used below.
        InitializeLevelProgress();
        RecordCurrentLevelEnemyPool();
        RefreshArmyComposition();
        EnemyManager.Instance?.ResetCredits();
        ClearEntities();
        CameraController.ResetZoom();
        TimeManager.Instance.ClearAllTimeScales();
        // Example: with Tower unlocked, TowerHealth level 2, TowerHealth2 level 1 and TowerHealth3
        // level 1, maxHP is 1 + 9 + 10 + 10 + 25 = 45.
        maxHP = 1;
        if (research.GetBool(Research.Tower)) maxHP += 9; //research defaults to 0 where tower is un-unlocked
        maxHP += research.GetLevel(Research.TowerHealth)*5;
        maxHP += research.GetLevel(Research.TowerHealth2)*10;
        maxHP += research.GetLevel(Research.TowerHealth3)*25;
        // Per-run flags and damage statistics start over, which lets CompleteSelectedLevel fire
        // again in the new run.
        isGameOver = false;
        firstCompletion = false;
        levelWon = false;
        unlockedNewLevelsThisRun = false;
        kills = 0;
        damageByDealer.Clear();
        damageBreakdown.Clear();
        DamageDealerRegistry.Clear();
        ResetNonCriticalDamageRange();
        if (mainMenuDummy) ClownCounter.Instance?.ResetCounter();
        // Example: StartingGold level 3 begins the run with 50 gold.
        coins = 20;
        spentCoins = 0;
        coins += research.GetLevel(Research.StartingGold) * 10;
        baseCurrentHP = maxHP;

        Level currentLevel = LevelManager.Instance != null
            ? LevelManager.Instance.CurrentLevel
            : null;
        // Must run before InitializeBases and the base Init calls, since DoesFactionHaveBase reads
        // these cached flags.
        CacheFactionBaseAvailability(currentLevel);
        CacheCenterIdleRadiusRange(currentLevel);
        if (towerHPIndicatorRect != null)
        {
            // Both-mode levels have no tower, so its HP indicator is hidden.
            towerHPIndicatorRect.gameObject.SetActive(currentLevel == null || currentLevel.mode != LevelMode.Both);
        }
        if (!sandboxMode)
        {
            // Sandbox runs never open a difficulty attempt.
            dynamicDifficultyManager.BeginAttempt(currentLevel);
        }

        // Attack levels use the level's enemy base health (at least 1); other modes mirror the
        // defender's maxHP.
        enemyBaseMaxHP = currentLevel != null && currentLevel.mode == LevelMode.Attack
            ? Mathf.Max(1, currentLevel.enemyBaseHealth)
            : Mathf.Max(1, maxHP);
        enemyBaseCurrentHP = enemyBaseMaxHP;
        attackObjectiveCompleted = false;

        // Runs after RefreshArmyComposition, so every populated slot starts at its definition's
        // starting cost.
        ResetTroopSlotCosts();
        // Taken after all resets, so earnings are measured from the state at run start.
        SnapshotCurrencies();

        bossSpawner?.Init();
        kingOfTheHillManager?.Init();
        InitializeBases(currentLevel);
        if (DoesFactionHaveBase(UnitFaction.Defender))
        {
            baseObject?.Init();
        }

        if (DoesFactionHaveBase(UnitFaction.Enemy))
        {
            GetBase(UnitFaction.Enemy)?.Init();
        }
        orbitalLaser?.Init();

        // Initialize spell manager
        if (spellManager == null)
        {
            // Searches children, including inactive ones, and creates a child object only when
            // none is found.
            spellManager = GetComponentInChildren<SpellManager>(true);
            if (spellManager == null)
            {
                GameObject spellMgrGO = new GameObject("SpellManager");
                spellMgrGO.transform.SetParent(this.transform, false);
                spellManager = spellMgrGO.AddComponent<SpellManager>();
            }
        }
        spellManager?.Init(research, armyComposer);
        spellManager?.StartCooldowns();

        endRunButton.gameObject.SetActive(false);
        ConfigureSelectedAuras();
        sceneSwapper?.SetSceneForLevel(LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null);
        // Sandbox runs start without special units.
        if (!sandboxMode)
        {
            SpawnStartingSpecialUnits();
        }
        UpdateUI();
        // Both per-run coroutines are restarted so a previous run's loop does not keep going
        // alongside the new one.
        if (goldOverTimeCoroutine != null) StopCoroutine(goldOverTimeCoroutine);
        goldOverTimeCoroutine = StartCoroutine(GoldOverTime());
        if (healTowerOverTimeCoroutine != null) StopCoroutine(healTowerOverTimeCoroutine);
        healTowerOverTimeCoroutine = StartCoroutine(HealTowerOverTime());
        QueueLevelIntroductions(currentLevel);
    }

    /// <summary>
    /// Stops the cooldown lock on every active troop button.
    /// </summary>
    private void StopSpawnUnitButtonLocks()
    {
        foreach (SpawnUnitButton button in activeSpawnUnitButtons)
        {
            button?.StopLock();
        }
    }

    /// <summary>
    /// Decides which first-time introductions to play. The Mark calls return true only once, and
    /// the save persists that result.
    /// </summary>
    private void QueueLevelIntroductions(Level currentLevel)
    {
        if (sandboxMode || currentLevel == null)
        {
            return;
        }

        StoryData story = StoryManager.Instance != null
            ? StoryManager.Instance.Data
            : saveData?.storyData;
        if (story == null)
        {
            return;
        }

        // MarkLevelScenePlayed is only called for levels that have a scene.
        bool showSceneCinematic = currentLevel.scene != LevelScene.None
                                  && story.MarkLevelScenePlayed(currentLevel.scene);
        bool showKingOfTheHillDialog = currentLevel.mode.UsesKingOfTheHill()
                                       && story.MarkBothModeIntroductionShown();
        bool hadStoryManager = StoryManager.Instance != null;
        // Without a StoryManager there are no tank, spell or attempt dialogs, so the coroutine
        // runs only for a cinematic or the hill dialog.
        if (!showSceneCinematic && !showKingOfTheHillDialog && !hadStoryManager)
        {
            return;
        }

        if (showSceneCinematic || showKingOfTheHillDialog)
        {
            Save();
        }

        StartCoroutine(PlayLevelIntroductions(
            showSceneCinematic,
            showKingOfTheHillDialog,
            currentLevel));
    }

    /// <summary>
    /// Waits a frame after the run reset, then shows the cinematic bars, the hill dialog and any
    /// story introductions.
    /// </summary>
    private IEnumerator PlayLevelIntroductions(
        bool showSceneCinematic,
        bool showKingOfTheHillDialog,
        Level currentLevel)
    {
        yield return null;
        if (showSceneCinematic)
        {
            CinematicBars.Instance?.AnimateForDuration(FirstLevelSceneCinematicDuration);
        }

        if (showKingOfTheHillDialog)
        {
            DialogManager.Instance?.QueueDialog(
                LocalizationHelper.GetLocalizedString("instruction.defend"),
                DialogCharacter.Knight);
        }

        StoryManager.Instance?.QueueTankIntroductionIfNeeded(IsTankSelected());
        StoryManager.Instance?.QueueSpellIntroductionIfNeeded(IsSpellSelected());
        StoryManager.Instance?.QueueLevelAttemptDialogs(currentLevel);
    }

    /// <summary>
    /// True if any special unit slot holds the Tank.
    /// </summary>
    private bool IsTankSelected()
    {
        if (armyComposer == null)
        {
            return false;
        }

        for (int i = 0; i < armyComposer.SpecialUnitSlotCount; i++)
        {
            DefenderDefinition definition = armyComposer.GetSelectedSpecialUnit(i);
            if (definition != null && definition.type == DefenderType.Tank)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True if any spell slot has a spell selected.
    /// </summary>
    private bool IsSpellSelected()
    {
        if (armyComposer == null)
        {
            return false;
        }

        for (int i = 0; i < armyComposer.SpellSlotCount; i++)
        {
            if (armyComposer.GetSelectedSpell(i) != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Spawns every special unit selected in the composer. If none is selected, it falls back to
    /// the first unlocked special unit, spawned one to three times.
    /// </summary>
    private void SpawnStartingSpecialUnits()
    {
        if (defenderManager == null)
        {
            return;
        }

        bool spawnedSelectedUnit = false;
        if (armyComposer != null)
        {
            for (int i = 0; i < armyComposer.SpecialUnitSlotCount; i++)
            {
                DefenderDefinition definition = armyComposer.GetSelectedSpecialUnit(i);
                if (definition == null)
                {
                    continue;
                }

                SpawnStartingSpecialUnit(definition.type);
                spawnedSelectedUnit = true;
            }
        }

        if (spawnedSelectedUnit || !TryGetUnlockedSpecialUnit(out DefenderType specialUnitType))
        {
            return;
        }

        // Example: OneMoreSpecialUnit level 1 spawns 2, and level 5 is capped at 3.
        int count = Mathf.Clamp(1 + research.GetLevel(Research.OneMoreSpecialUnit), 1, 3);
        for (int i = 0; i < count; i++)
        {
            SpawnStartingSpecialUnit(specialUnitType);
        }
    }

    /// <summary>
    /// In Defend levels the unit appears 2 units from the origin in a random direction; otherwise 5
    /// units out along the troop spawn direction. The y coordinate is always forced below zero.
    /// Example: spawn (3, 4) gives direction (0.6, 0.8), position (3, 4), then (3, -4).
    /// </summary>
    private void SpawnStartingSpecialUnit(DefenderType specialUnitType)
    {
        bool defendLevel = GetCurrentLevelMode() == LevelMode.Defend;
        Vector2 troopSpawnPosition = defendLevel
            ? Vector2.zero
            : (Vector2)GetPlayerTroopSpawnPosition();
        Vector2 direction = defendLevel
            ? UnityEngine.Random.insideUnitCircle.normalized
            : troopSpawnPosition.normalized;
        // A zero vector cannot be normalized into a direction, so the right vector is used
        // instead.
        if (direction.sqrMagnitude < 0.0001f)
        {
            direction = Vector2.right;
        }

        Vector3 position = direction * (defendLevel ? 2f : 5f);
        position.y = -Mathf.Max(Mathf.Abs(position.y), 0.01f);
        defenderManager.SpawnDefender(specialUnitType, position, false);
    }

    /// <summary>
    /// Priority order is Banner, then Ballista, then Tank. Knight is returned only as a placeholder
    /// alongside false.
    /// </summary>
    private bool TryGetUnlockedSpecialUnit(out DefenderType specialUnitType)
    {
        if (research.GetBool(Research.BannerUnit))
        {
            specialUnitType = DefenderType.Banner;
            return true;
        }

        if (research.GetBool(Research.Ballista))
        {
            specialUnitType = DefenderType.Ballista;
            return true;
        }
        if (ArmyComposer.IsUnlocked(DefenderType.Tank, research))
        {
            specialUnitType = DefenderType.Tank;
            return true;
        }

        specialUnitType = DefenderType.Knight;
        return false;
    }

    /// <summary>
    /// Null and duplicate registrations are ignored.
    /// </summary>
    public void RegisterNecroCorpse(NecroCorpse corpse)
    {
        if (corpse == null || necroCorpses.Contains(corpse))
        {
            return;
        }

        necroCorpses.Add(corpse);
    }

    public void UnregisterNecroCorpse(NecroCorpse corpse)
    {
        if (corpse == null)
        {
            return;
        }

        necroCorpses.Remove(corpse);
    }

    /// <summary>
    /// Iterates over a copy because destroying corpses can unregister them from the list during the
    /// loop.
    /// </summary>
    private void ClearNecroCorpses()
    {
        foreach (NecroCorpse corpse in necroCorpses.ToArray())
        {
            if (corpse != null)
            {
                Destroy(corpse.gameObject);
            }
        }

        necroCorpses.Clear();
    }

    /// <summary>
    /// Builds the slot arrays from the loaded army data, binds each visible button to SummonTroop,
    /// and subscribes to the composer's events. OnDestroy unsubscribes.
    /// </summary>
    private void InitializeArmyComposition()
    {
        if (armyComposer == null)
        {
            armyComposer = FindAnyObjectByType<ArmyComposer>(FindObjectsInactive.Include);
        }

        if (armyComposer == null)
        {
            Debug.LogError("GameManager requires an ArmyComposer.");
            return;
        }

        armyComposer.Initialize(research, saveData.armyData);
        FindAnyObjectByType<KnightLogicToggle>(FindObjectsInactive.Include)?.LoadFromArmyData(saveData.armyData);
        activeSpawnUnitButtons = spawnUnitButtons ?? Array.Empty<SpawnUnitButton>();
        // At most four troop buttons are used; the arrays are sized to that count even if the
        // composer has fewer slots.
        int visibleTroopButtonCount = Mathf.Min(4, activeSpawnUnitButtons.Length);
        activeTroopSlotCount = Mathf.Min(armyComposer.SlotCount, visibleTroopButtonCount);
        selectedTroopTypes = new DefenderType[visibleTroopButtonCount];
        hasSelectedTroopTypes = new bool[visibleTroopButtonCount];
        troopSlotCosts = new int[visibleTroopButtonCount];

        for (int i = 0; i < visibleTroopButtonCount; i++)
        {
            // Slots that have a button but no composer slot still keep a button; it is hidden
            // because its index is at least activeTroopSlotCount.
            hasSelectedTroopTypes[i] = armyComposer.TryGetSelectedType(i, out selectedTroopTypes[i]);
            int slotIndex = i;
            SpawnUnitButton button = activeSpawnUnitButtons[i];
            if (button != null)
            {
                button.SetVisible(i < activeTroopSlotCount && hasSelectedTroopTypes[i]);
                // Each button passes its own slot index back; slotIndex is copied per iteration so
                // every lambda sees its own value.
                button.Bind(slotIndex, SummonTroop);
            }
        }

        armyComposer.SelectionChanged += OnArmySelectionChanged;
        armyComposer.AuraSelectionChanged += OnAuraSelectionChanged;
        armyComposer.ConfigurationChanged += RequestDebouncedSave;
        armyComposer.PresentationChanged += UpdateArmyButtonTexts;
        if (UnitLogicManager.Instance != null)
        {
            UnitLogicManager.Instance.KnightLogicUpdated += OnKnightLogicUpdated;
        }

        ResetTroopSlotCosts();
        UpdateArmyButtonTexts();
        RefreshArmyMenuAlert();
        RefreshJournalMenuAlert();
    }

    /// <summary>
    /// Research can unlock slots or units, so the army is rebuilt once the composer is initialized;
    /// menus and alerts refresh either way.
    /// </summary>
    private void OnResearchChanged()
    {
        if (armyComposer != null && armyComposer.IsInitialized)
        {
            RefreshArmyComposition();
        }

        GameMenuUI.Instance?.RefreshMenuAvailability();
        RefreshArmyMenuAlert();
    }

    /// <summary>
    /// The Army menu alert follows the composer's pending alerts and is off without a composer.
    /// </summary>
    private void RefreshArmyMenuAlert()
    {
        GameMenuUI.Instance?.SetMenuAlert(
            GameMenuUI.MenuType.Army,
            armyComposer != null && armyComposer.HasPendingAlerts());
    }

    /// <summary>
    /// The Journal alert follows pending compendium alerts from enemy progress.
    /// </summary>
    private void RefreshJournalMenuAlert()
    {
        GameMenuUI.Instance?.SetMenuAlert(
            GameMenuUI.MenuType.Journal,
            enemyProgress != null
            && enemyProgress.HasPendingCompendiumAlerts());
    }

    /// <summary>
    /// Re-reads composer slots after research or a scene switch. A slot keeps its escalated cost
    /// unless it is newly visible, was empty, or changed type.
    /// </summary>
    private void RefreshArmyComposition()
    {
        if (armyComposer == null)
        {
            return;
        }

        armyComposer.Initialize(research);
        if (activeSpawnUnitButtons.Length == 0)
        {
            return;
        }

        int visibleTroopButtonCount = Mathf.Min(4, activeSpawnUnitButtons.Length);
        int previousSlotCount = activeTroopSlotCount;
        activeTroopSlotCount = Mathf.Min(armyComposer.SlotCount, visibleTroopButtonCount);
        for (int i = 0; i < visibleTroopButtonCount; i++)
        {
            bool slotIsVisible = i < activeTroopSlotCount;
            DefenderType selectedType = DefenderType.Knight;
            bool hasSelection = slotIsVisible && armyComposer.TryGetSelectedType(i, out selectedType);

            SpawnUnitButton button = activeSpawnUnitButtons[i];
            if (button != null)
            {
                button.SetVisible(hasSelection);
            }

            if (!slotIsVisible)
            {
                hasSelectedTroopTypes[i] = false;
                continue;
            }

            if (!hasSelection)
            {
                hasSelectedTroopTypes[i] = false;
                continue;
            }

            // Example: a knight slot raised to 14 gold mid-run keeps 14 if it is still a knight,
            // and resets to the new unit's starting cost if it changed.
            if (i >= previousSlotCount || !hasSelectedTroopTypes[i] || selectedTroopTypes[i] != selectedType)
            {
                selectedTroopTypes[i] = selectedType;
                DefenderDefinition definition = GetDefenderDefinition(selectedType);
                troopSlotCosts[i] = definition != null ? definition.GetStartingTroopCost() : 10;
            }
            hasSelectedTroopTypes[i] = true;
        }

        UpdateArmyButtonTexts();
    }

    /// <summary>
    /// A new selection always resets that slot to its starting cost and makes its button visible;
    /// indices outside the active slots are ignored.
    /// </summary>
    private void OnArmySelectionChanged(int slotIndex, DefenderType selectedType)
    {
        if (slotIndex < 0 || slotIndex >= activeTroopSlotCount)
        {
            return;
        }

        hasSelectedTroopTypes[slotIndex] = true;
        selectedTroopTypes[slotIndex] = selectedType;
        DefenderDefinition definition = GetDefenderDefinition(selectedType);
        troopSlotCosts[slotIndex] = definition != null ? definition.GetStartingTroopCost() : 10;
        SetTroopSlotVisible(slotIndex, true);
        UpdateArmyButtonText(slotIndex);
        UpdateUI();
    }

    private void OnAuraSelectionChanged(AuraDefinition definition)
    {
        ConfigureSelectedAuras(definition);
    }

    private void OnKnightLogicUpdated(KnightLogic logic)
    {
        RequestDebouncedSave();
    }

    /// <summary>
    /// A selected aura decides which auras are active, with Full enabling both. With no selection,
    /// the Strength and Heal research decide instead.
    /// </summary>
    private void ConfigureSelectedAuras(AuraDefinition definition = null)
    {
        definition ??= armyComposer != null ? armyComposer.GetSelectedAura() : null;

        bool strengthEnabled;
        bool healEnabled;
        if (definition == null)
        {
            strengthEnabled = research.GetBool(Research.StrengthAura);
            healEnabled = research.GetBool(Research.HealAura);
        }
        else
        {
            strengthEnabled = definition.auraType == AuraType.Strength || definition.auraType == AuraType.Full;
            healEnabled = definition.auraType == AuraType.Heal || definition.auraType == AuraType.Full;
        }

        strengthSpellAura?.gameObject.SetActive(strengthEnabled);
        healSpellAura?.gameObject.SetActive(healEnabled);
        strengthSpellAura?.UpdateResearch(research);
        healSpellAura?.UpdateResearch(research);
    }

    /// <summary>
    /// Puts every populated slot back at its definition's starting cost, or 10 without a
    /// definition.
    /// </summary>
    private void ResetTroopSlotCosts()
    {
        for (int i = 0; i < activeTroopSlotCount; i++)
        {
            if (hasSelectedTroopTypes[i])
            {
                DefenderDefinition definition = GetDefenderDefinition(selectedTroopTypes[i]);
                troopSlotCosts[i] = definition != null ? definition.GetStartingTroopCost() : 10;
            }
        }
    }

    private void UpdateArmyButtonTexts()
    {
        for (int i = 0; i < activeTroopSlotCount; i++)
        {
            UpdateArmyButtonText(i);
        }
    }

    /// <summary>
    /// Without a composer the button shows the fallback name; the text is always set in capitals.
    /// </summary>
    private void UpdateArmyButtonText(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= activeSpawnUnitButtons.Length)
        {
            return;
        }

        SpawnUnitButton button = activeSpawnUnitButtons[slotIndex];
        if (button != null)
        {
            string displayName = armyComposer != null
                ? armyComposer.GetLocalizedDisplayName(selectedTroopTypes[slotIndex])
                : DefenderDefinition.GetFallbackName(selectedTroopTypes[slotIndex]);
            button.SetUnitName(LocalizationHelper.GetAllCapsText(displayName));
        }
    }

    /// <summary>
    /// Returns the cost of the first active slot holding the type, or int.MaxValue when none does.
    /// CanAffordTroop treats int.MaxValue as unavailable.
    /// </summary>
    public int GetTroopCost(DefenderType type)
    {
        for (int i = 0; i < activeTroopSlotCount; i++)
        {
            if (hasSelectedTroopTypes[i] && selectedTroopTypes[i] == type)
            {
                return troopSlotCosts[i];
            }
        }

        return int.MaxValue;
    }

    /// <summary>
    /// int.MaxValue marks an empty or out-of-range slot.
    /// </summary>
    public int GetTroopCost(int slotIndex)
    {
        if (!IsPopulatedTroopSlot(slotIndex))
        {
            return int.MaxValue;
        }

        return troopSlotCosts[slotIndex];
    }

    public bool CanAffordTroop(DefenderType type)
    {
        int cost = GetTroopCost(type);
        return cost != int.MaxValue
               && coins >= cost
               && defenderManager != null
               && defenderManager.CanSpawnDefender(type);
    }

    public bool CanAffordTroop(int slotIndex)
    {
        if (!IsPopulatedTroopSlot(slotIndex))
        {
            return false;
        }

        return coins >= troopSlotCosts[slotIndex]
               && defenderManager != null
               && defenderManager.CanSpawnDefender(selectedTroopTypes[slotIndex]);
    }

    /// <summary>
    /// Buys the slot's troop if spawning is allowed, gold suffices and the manager accepts the
    /// type, then raises that slot's next price.
    /// </summary>
    public void SummonTroop(int slotIndex)
    {
        if (!IsPopulatedTroopSlot(slotIndex))
        {
            return;
        }

        DefenderType variant = selectedTroopTypes[slotIndex];
        int troopSlotCost = troopSlotCosts[slotIndex];
        if (!AllowSpawning() || coins < troopSlotCost || defenderManager == null || !defenderManager.CanSpawnDefender(variant))
        {
            return;
        }

        coins -= troopSlotCost;
        spentCoins += troopSlotCost;
        DefenderDefinition definition = GetDefenderDefinition(variant);
        // Without a definition the price grows by 20% and by at least 1. Example: 10 becomes 12,
        // and 3 becomes 4, since 3 * 1.2 floors to 3.
        troopSlotCosts[slotIndex] = definition != null
            ? definition.ScaleTroopCost(troopSlotCost, research)
            : Mathf.Max(Mathf.FloorToInt(troopSlotCost * 1.2f), troopSlotCost + 1);
        if (tower != null)
        {
            tower.StartWiggleOnSpawn();
        }
        defenderManager.SpawnDefender(variant, GetPlayerTroopSpawnPosition(), true);
        UpdateUI();
    }

    /// <summary>
    /// Buys from the first slot holding that type, if any.
    /// </summary>
    public void SummonTroop(DefenderType variant)
    {
        for (int i = 0; i < activeTroopSlotCount; i++)
        {
            if (hasSelectedTroopTypes[i] && selectedTroopTypes[i] == variant)
            {
                SummonTroop(i);
                return;
            }
        }
    }

    /// <summary>
    /// Example: a discount of 0.25 turns a cost of 12 into 9; costs never drop below 1.
    /// </summary>
    public void DiscountTroops(float discountPercent)
    {
        for (int i = 0; i < activeTroopSlotCount; i++)
        {
            if (hasSelectedTroopTypes[i])
            {
                troopSlotCosts[i] = Mathf.Max(1, Mathf.FloorToInt(troopSlotCosts[i] * (1.0f - discountPercent)));
            }
        }
        UpdateUI();
    }

    /// <summary>
    /// Also checks the array length, because slot arrays can be shorter than activeTroopSlotCount
    /// suggests.
    /// </summary>
    private bool IsPopulatedTroopSlot(int slotIndex)
    {
        return slotIndex >= 0
               && slotIndex < activeTroopSlotCount
               && slotIndex < hasSelectedTroopTypes.Length
               && hasSelectedTroopTypes[slotIndex];
    }

    private void SetTroopSlotVisible(int slotIndex, bool visible)
    {
        if (slotIndex >= 0 && slotIndex < activeSpawnUnitButtons.Length)
        {
            activeSpawnUnitButtons[slotIndex]?.SetVisible(visible);
        }
    }

    /// <summary>
    /// A missing gold label is taken to mean there is no HUD; the other labels are assumed present
    /// when it is.
    /// </summary>
    private void UpdateUI()
    {
        if (goldText == null)
        {
            return;
        }
        goldText.text = coins.ToString();
        killsText.text = kills.ToString();
        // Attack levels show the enemy base's HP instead of the tower's.
        baseHPText.text = GetCurrentLevelMode() == LevelMode.Attack
            ? $"{enemyBaseCurrentHP}/{enemyBaseMaxHP}"
            : $"{baseCurrentHP}/{maxHP}";
        troopsText.text = DefenderManager.Instance.allDefenders.Count.ToString();

        for (int i = 0; i < activeTroopSlotCount; i++)
        {
            if (!IsPopulatedTroopSlot(i))
            {
                continue;
            }

            SpawnUnitButton button = activeSpawnUnitButtons[i];
            if (button != null)
            {
                button.SetCost(troopSlotCosts[i]);
                button.SetInteractable(coins >= troopSlotCosts[i]
                                       && defenderManager != null
                                       && defenderManager.CanSpawnDefender(selectedTroopTypes[i]));
            }
        }
    }

    /// <summary>
    /// Sandbox uses the chosen percentage, for example 150 gives 1.5, with negative values treated
    /// as 0. A current level combines dynamic difficulty with boss spawn progress; without a level
    /// the current difficulty is divided by 100.
    /// </summary>
    public float difficultyScale
    {
        get
        {
            if (sandboxMode)
            {
                return Mathf.Max(0f, sandboxDifficulty) / 100f;
            }

            float difficulty;
            Level currentLevel = LevelManager.Instance != null
                ? LevelManager.Instance.CurrentLevel
                : null;
            if (currentLevel != null)
            {
                float spawnProgress = bossSpawner != null ? bossSpawner.SpawnProgress : 0f;
                bool hasBoss = bossSpawner != null && bossSpawner.BossSpawned;
                float appliedDifficulty = dynamicDifficultyManager.GetAppliedDifficulty(currentLevel);
                difficulty = currentLevel.GetDifficultyScale(
                    dynamicDifficultyManager.GetDifficultyStart(currentLevel),
                    appliedDifficulty,
                    spawnProgress,
                    hasBoss);
            }
            else
            {
                difficulty = dynamicDifficultyManager.CurrentDifficulty / 100f;
            }

            return difficulty;
        }
    }

    private int GetCompletedLevelCount()
    {
        if (LevelManager.Instance == null)
        {
            return 0;
        }

        return LevelManager.Instance.GetCompletedLevelCount();
    }

    /// <summary>
    /// A missing or empty curve gives 1, and negative curve values are treated as 0.
    /// </summary>
    private float GetCompletedLevelXpMultiplier()
    {
        if (xpMultiplierPerCompletedLevel == null || xpMultiplierPerCompletedLevel.length == 0)
        {
            return 1f;
        }

        return Mathf.Max(0f, xpMultiplierPerCompletedLevel.Evaluate(GetCompletedLevelCount()));
    }

    /// <summary>
    /// Damage without a faction always hits the defender base.
    /// </summary>
    public void TakeBaseDamage(int amount) => TakeBaseDamage(UnitFaction.Defender, amount);

    /// <summary>
    /// Enemy-faction damage goes to the enemy base. Defender damage is ignored while the test
    /// switch is on or before the level starts, and reaching 0 HP ends the run.
    /// </summary>
    public void TakeBaseDamage(UnitFaction faction, int amount)
    {
        if (faction == UnitFaction.Enemy)
        {
            TakeEnemyBaseDamage(amount);
            return;
        }

        if (performanceTestTowerInvincible)
        {
            return;
        }

        if (!hasLevelStarted)
        {
            return;
        }

        baseCurrentHP -= amount;
        // EndGame runs before HP is clamped to 0; the HUD update follows either way.
        if (baseCurrentHP <= 0)
        {
            EndGame();
            baseCurrentHP = 0;
        }

        UpdateUI();
    }

    /// <summary>
    /// Once the enemy base reaches 0, later hits are ignored. The destroyed phase begins with 250
    /// credits and the level may complete.
    /// </summary>
    private void TakeEnemyBaseDamage(int amount)
    {
        if (!hasLevelStarted || enemyBaseCurrentHP <= 0)
        {
            return;
        }

        enemyBaseCurrentHP -= amount;
        if (enemyBaseCurrentHP <= 0)
        {
            enemyBaseCurrentHP = 0;
            EnemyManager.Instance?.BeginAttackBaseDestroyedPhase(AttackBaseDestroyedCredits);
            TryCompleteAttackModeLevel();
        }

        UpdateUI();
    }

    /// <summary>
    /// Completes an Attack level once per run when the enemy base is down. Unlike a Both-mode win,
    /// the run goes on until the player presses the end run button.
    /// </summary>
    private void TryCompleteAttackModeLevel()
    {
        if (attackObjectiveCompleted || enemyBaseCurrentHP > 0 || GetCurrentLevelMode() != LevelMode.Attack)
        {
            return;
        }

        attackObjectiveCompleted = true;
        CompleteSelectedLevel();
        endRunButton?.gameObject.SetActive(true);
        confettiParticles?.Play();
        fireworksParticles?.Play();
    }

    /// <summary>
    /// Raises both maximum and current tower HP; non-positive amounts are ignored.
    /// </summary>
    public void AddBaseHealth(int amount)
    {
        if (amount <= 0)
        {
            return;
        }

        maxHP += amount;
        baseCurrentHP += amount;
        UpdateUI();
    }

    /// <summary>
    /// Negative amounts are set as 0.
    /// </summary>
    public void SetGold(int amount)
    {
        coins = Mathf.Max(0, amount);
        UpdateUI();
    }

    public void SetPerformanceTestTowerInvincible(bool invincible)
    {
        performanceTestTowerInvincible = invincible;
    }

    public bool IsPerformanceTestTowerInvincible()
    {
        return performanceTestTowerInvincible;
    }

    public void SetPerformanceTestEnemySpawningSuppressed(bool suppressed)
    {
        performanceTestEnemySpawningSuppressed = suppressed;
    }

    /// <summary>
    /// Handles a kill: records stats, pays currency by killer and damage type, spawns gold coins,
    /// and checks the boss and Attack objectives.
    /// </summary>
    public void EnemyKilled(Enemy enemy, Vector3 position, AttackInformation killingAttackInformation)
    {
        if (!hasLevelStarted)
        {
            return;
        }

        if (sandboxMode) return;

        if (mainMenuDummy)
        {
            ClownCounter.Instance?.AddKill();
            return;
        }
        // The bossSpawner is told about the kill before anything else, and its answer decides
        // below whether the boss objective completes now.
        bool completesAllBossesObjective = bossSpawner != null && bossSpawner.NotifyBossDefeated(enemy);
        kills++;

        if (playerData == null)
        {
            playerData = new PlayerData();
        }

        playerData.RecordElimination();

        if (enemyProgress == null)
        {
            enemyProgress = new EnemyProgressData();
        }

        enemyProgress.RecordElimination(enemy.Id);

        // Ranger and Trapper kills give Petals, FireArcher and Pyromancer give Ember, and Crossbow
        // and special units give Corn. Other killers give none of these.
        if (TryGetDefenderType(killingAttackInformation, out DefenderType killerType))
        {
            if (killerType == DefenderType.Ranger || killerType == DefenderType.Trapper)
            {
                AddRunCurrency(CurrencyType.Petals, 1);
            }
            else if (killerType == DefenderType.FireArcher || killerType == DefenderType.Pyromancer)
            {
                AddRunCurrency(CurrencyType.Ember, 1);
            }
            else if (killerType == DefenderType.Crossbow || ArmyComposer.IsSpecialUnit(killerType))
            {
                AddRunCurrency(CurrencyType.Corn, 1);
            }
        }
        // Gold starts at the enemy's baseValue plus one.
        int goldAmount = enemy.baseValue + 1;

        if (Unit.AttackHasDamageType(killingAttackInformation, DamageType.Electro))
        {
            // Electro kills give 1 Spark plus one per MoreSparks level.
            int sparksEarned = 1 + Mathf.Max(0, research.GetLevel(Research.MoreSparks));
            AddRunCurrency(CurrencyType.Sparks, sparksEarned);
        }

        if (enemy.raged)
        {
            int rageEarned = research.GetLevel(Research.MoreRageGain);
            rageEarned++;
            AddRunCurrency(CurrencyType.Rage, rageEarned);

            if (research.GetBool(Research.MoreGoldFromRaged))
            {
                // With MoreGoldFromRaged unlocked, gold is multiplied by its research level and
                // rounded up.
                goldAmount = Mathf.CeilToInt(goldAmount * research.GetLevel(Research.MoreGoldFromRaged));
            }
        }

        Level currentLevel = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;
        float goldMultiplier = currentLevel != null
            ? Mathf.Max(0f, currentLevel.enemyGoldValueMultiplier)
            : 1f;
        // Example: 5 gold with a level multiplier of 1.5 becomes ceil(7.5) = 8.
        goldAmount = Mathf.CeilToInt(goldAmount * goldMultiplier);
        float xpMultiplier = currentLevel != null
            ? Mathf.Max(0f, currentLevel.xpMultiplier)
            : 1f;
        float completedLevelXpMultiplier = GetCompletedLevelXpMultiplier();
        // Example: baseValue 4, xpGrowthRate 0.5 and both multipliers at 1 gives ceil(2) = 2 XP.
        AddRunCurrency(CurrencyType.XP, Mathf.CeilToInt(enemy.baseValue * xpGrowthRate * xpMultiplier * completedLevelXpMultiplier));
        List<GoldCoin> spawnedCoins = goldCoinPool.SpawnCoins(position, goldAmount);
        if (spawnedCoins.Count > 0)
        {
            goldCoins.AddRange(spawnedCoins);
        }

        bool crownPickupSpawned = false;
        // Crowns drop as a pickup offset above the kill position; any other currency except Locked
        // is credited directly.
        if (enemy.dropCurrency == CurrencyType.Crowns)
        {
            if (crownPrefab != null)
            {
                Vector3 crownSpawnOffset = new Vector2(-0.4f, 1.82f);
                CrownPickup spawnedCrown = Instantiate(crownPrefab, position + crownSpawnOffset, Quaternion.identity);
                activeCrownPickup = spawnedCrown;
                crownPickupSpawned = spawnedCrown != null;
            }
        }
        else if (enemy.dropCurrency != CurrencyType.Locked)
        {
            AddRunCurrency(enemy.dropCurrency, 1);
        }

        // If a crown dropped, completion waits until CrownCollected.
        if (completesAllBossesObjective && !crownPickupSpawned)
        {
            CompleteImmediateObjective();
        }

        TryCompleteAttackModeLevel();
        UpdateUI();
    }

    public bool HasActiveCrownPickup()
    {
        return activeCrownPickup != null;
    }

    /// <summary>
    /// Credits the crown and completes the level; ignored before a level starts.
    /// </summary>
    public void CrownCollected()
    {
        if (!hasLevelStarted)
        {
            return;
        }

        AddRunCurrency(CurrencyType.Crowns, 1);
        CompleteImmediateObjective();
    }

    /// <summary>
    /// Completes and saves at once but leaves the run going; the player ends it with the revealed
    /// button.
    /// </summary>
    private void CompleteImmediateObjective()
    {
        CompleteSelectedLevel();
        Save();
        endRunButton?.gameObject.SetActive(true);
        confettiParticles?.Play();
        fireworksParticles?.Play();
        forceAnimateLevelUp = true;
    }

    /// <summary>
    /// Both-mode boss levels go through the shared Both check. Other levels complete now and end
    /// after the enemy wait.
    /// </summary>
    public void AllBossesDefeated()
    {
        if (sandboxMode)
        {
            return;
        }

        Level currentLevel = LevelManager.Instance != null
            ? LevelManager.Instance.CurrentLevel
            : null;
        if (currentLevel != null
            && currentLevel.mode == LevelMode.Both
            && currentLevel.HasBoss)
        {
            TryCompleteBothModeLevel();
            return;
        }

        CompleteSelectedLevel();
        fireworksParticles.Play();
        if (waitForEnemiesThenEndGameCoroutine == null)
        {
            waitForEnemiesThenEndGameCoroutine = StartCoroutine(WaitForEnemiesThenEndGame());
        }
    }

    /// <summary>
    /// Both-mode win: all bosses defeated on boss levels; otherwise the level's credit budget spent
    /// and no enemies left. It waits while a crown pickup exists and ends the run at once.
    /// </summary>
    private void TryCompleteBothModeLevel()
    {
        if (sandboxMode)
        {
            return;
        }

        Level currentLevel = LevelManager.Instance != null
            ? LevelManager.Instance.CurrentLevel
            : null;
        if (currentLevel == null
            || currentLevel.mode != LevelMode.Both
            || HasActiveCrownPickup())
        {
            return;
        }

        bool objectiveCompleted = currentLevel.HasBoss
            ? WasAllBossesDefeated()
            : currentLevel.maxCredits > 0f
              && EnemyManager.Instance != null
              && EnemyManager.Instance.IsLevelCreditBudgetExhausted()
              && EnemyManager.Instance.allEnemies.Count == 0;
        if (!objectiveCompleted)
        {
            return;
        }

        CompleteSelectedLevel();
        confettiParticles?.Play();
        fireworksParticles?.Play();
        EndGame();
    }

    /// <summary>
    /// Waits until the crown pickup is gone, then ends the run after at least 8 and at most about
    /// 10 real seconds.
    /// </summary>
    private IEnumerator WaitForEnemiesThenEndGame()
    {
        while (activeCrownPickup != null)
        {
            yield return null;
        }

        float startTime = Time.realtimeSinceStartup;
        // Example: enemies cleared after 3 seconds still wait until 8; enemies that remain are cut
        // off just after 10.
        while (EnemyManager.Instance.allEnemies.Count > 0 || Time.realtimeSinceStartup - startTime < 8f)
        {
            if (Time.realtimeSinceStartup - startTime > 10f)
            {
                break;
            }
            yield return null;
        }
        waitForEnemiesThenEndGameCoroutine = null;
        EndGame();
    }

    private void CancelWaitForEnemiesThenEndGame()
    {
        if (waitForEnemiesThenEndGameCoroutine == null)
        {
            return;
        }

        StopCoroutine(waitForEnemiesThenEndGameCoroutine);
        waitForEnemiesThenEndGameCoroutine = null;
    }

    public float GetCollectRadius()
    {
        return 2.0f;
    }

    /// <summary>
    /// The first hit seeds all three statistics; later hits widen the range and move the average.
    /// Example: average 20 and a hit of 40 gives 40 * 0.03 + 0.97 * 20 = 20.6.
    /// </summary>
    public void RecordNonCriticalDamage(int damage)
    {
        if (!HasNonCriticalDamageRange)
        {
            LowestNonCriticalDamage = damage;
            HighestNonCriticalDamage = damage;
            AverageNonCriticalDamage = damage;
            HasNonCriticalDamageRange = true;
            return;
        }

        LowestNonCriticalDamage = Mathf.Min(LowestNonCriticalDamage, damage);
        HighestNonCriticalDamage = Mathf.Max(HighestNonCriticalDamage, damage);
        AverageNonCriticalDamage = damage * DamageAverageStiffness + (1f - DamageAverageStiffness) * AverageNonCriticalDamage;
    }

    /// <summary>
    /// Scales a damage number between 0.7 and 1.5 by where it falls relative to the running
    /// average. Example: lowest 10, highest 40, average 20; a hit of 30 gives 1.25 and a hit of 15
    /// gives 0.85.
    /// </summary>
    public float GetDamageNumberScale(int damage)
    {
        int range = HighestNonCriticalDamage - LowestNonCriticalDamage;
        // Narrow ranges keep scale 1. Example: lowest 10 and highest 18 give a range of 8, which
        // is not above 10.
        if (!HasNonCriticalDamageRange || LowestNonCriticalDamage <= 0 || range <= LowestNonCriticalDamage)
        {
            return 1f;
        }

        if (damage >= AverageNonCriticalDamage)
        {
            float aboveRange = HighestNonCriticalDamage - AverageNonCriticalDamage;
            float t = aboveRange > 0f ? Mathf.Clamp01((damage - AverageNonCriticalDamage) / aboveRange) : 0f;
            return Mathf.Lerp(1.0f, 1.5f, t);
        }

        float belowRange = AverageNonCriticalDamage - LowestNonCriticalDamage;
        float inverseT = belowRange > 0f ? Mathf.Clamp01((AverageNonCriticalDamage - damage) / belowRange) : 0f;
        return Mathf.Lerp(1.0f, 0.7f, inverseT);
    }

    private void ResetNonCriticalDamageRange()
    {
        HasNonCriticalDamageRange = false;
        LowestNonCriticalDamage = 0;
        HighestNonCriticalDamage = 0;
        AverageNonCriticalDamage = 0f;
    }

    public void CollectCoin(GoldCoin coin)
    {
        if (coin == null)
        {
            return;
        }

        goldCoins.Remove(coin);
        CollectCoinValue(coin.value);
    }

    /// <summary>
    /// Adds collected gold and returns the amount credited. A value below 1 counts as 1, each
    /// MoreGold level adds 100%, and DoubleGoldChance gives 10% per level. Example: value 3 with
    /// MoreGold 1 gives 6; DoubleGoldChance 3 doubles it 30% of the time.
    /// </summary>
    public int CollectCoinValue(int value)
    {
        int amount = Mathf.Max(1, value);
        amount = Mathf.FloorToInt(amount * (1.0f + research.GetLevel(Research.MoreGold)));
        if (research.GetLevel(Research.DoubleGoldChance) > 0)
        {
            float chance = 0.1f + (research.GetLevel(Research.DoubleGoldChance) - 1) * 0.1f;
            if (UnityEngine.Random.value < chance) amount *= 2;
        }

        coins += amount;
        UpdateUI();
        return amount;
    }

    /// <summary>
    /// In play mode, draws the coin collect radius around the cursor's world position.
    /// </summary>
    void OnDrawGizmos()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        if (Camera.main == null)
        {
            return;
        }
        Vector3 color = Camera.main.ScreenToWorldPoint(CursorPositionManager.Instance.GetCursorPosition());
        color.z = 0.0f;

        Gizmos.color = new Color(0.984f, 0.749f, 0.141f, 0.2f);
        Gizmos.DrawWireSphere(color, Instance.GetCollectRadius());
    }

    /// <summary>
    /// Without a defender base or a tower there is nothing to wait for, so the tower counts as
    /// ready.
    /// </summary>
    public bool IsTowerReady()
    {
        if (!DoesFactionHaveBase(UnitFaction.Defender))
        {
            return true;
        }

        if (tower == null)
        {
            return true;
        }

        return tower.HasAppliedLayout();
    }

    /// <summary>
    /// Enemy spawning requires every gate open: a started, unfinished, non-sandbox run with no
    /// instructions or intro, a ready tower, and bosses not yet all defeated.
    /// </summary>
    public bool AllowEnemySpawning()
    {
        if (sandboxMode)
        {
            return false;
        }

        if (performanceTestEnemySpawningSuppressed)
        {
            return false;
        }

        if (!hasLevelStarted)
        {
            return false;
        }

        if (isGameOver)
        {
            return false;
        }
        if (instructionsShown)
        {
            return false;
        }

        if (introBeingPlayed)
        {
            return false;
        }

        if (!IsTowerReady())
        {
            return false;
        }

        if (WasAllBossesDefeated())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Enemy costs are multiplied by five once a boss has spawned.
    /// </summary>
    public float EnemyCostMultiplier()
    {
        if (WasBossSpawned())
        {
            return 5;
        }

        return 1f;
    }

    /// <summary>
    /// Player troops use fewer gates than enemies: instructions and defeated bosses do not block
    /// them.
    /// </summary>
    public bool AllowSpawning()
    {
        if (!hasLevelStarted)
        {
            return false;
        }

        if (isGameOver)
        {
            return false;
        }

        if (introBeingPlayed)
        {
            return false;
        }

        if (!IsTowerReady())
        {
            return false;
        }

        return true;
    }

    public Vector2 GetBasePosition(UnitFaction faction)
    {
        Base factionBase = GetBase(faction);
        if (factionBase != null && factionBase.GetTransform() != null)
        {
            return factionBase.GetTransform().position;
        }

        return Vector2.zero;
    }

    /// <summary>
    /// Falls back to the other faction's base, then to the origin, so levels where only one side
    /// has a base still give both an anchor.
    /// </summary>
    public Vector2 GetFactionAnchorPosition(UnitFaction faction)
    {
        Base factionBase = GetBase(faction);
        if (factionBase != null && factionBase.GetTransform() != null)
        {
            return factionBase.GetTransform().position;
        }

        UnitFaction otherFaction = faction == UnitFaction.Defender ? UnitFaction.Enemy : UnitFaction.Defender;
        Base otherBase = GetBase(otherFaction);
        if (otherBase != null && otherBase.GetTransform() != null)
        {
            return otherBase.GetTransform().position;
        }

        return Vector2.zero;
    }

    /// <summary>
    /// Returns null for a faction without a base; the enemy side prefers the spawned prefab
    /// instance.
    /// </summary>
    public Base GetBase(UnitFaction faction)
    {
        if (!DoesFactionHaveBase(faction))
        {
            return null;
        }

        if (faction == UnitFaction.Defender)
        {
            return baseObject;
        }

        return spawnedEnemyBaseObject != null ? spawnedEnemyBaseObject : enemyBaseObject;
    }

    public float GetPerimeterRadius(UnitFaction defendingFaction)
    {
        return perimeterRadius;
    }

    /// <summary>
    /// The target is the opposing faction's base, and the result says whether it exists.
    /// </summary>
    public bool TryGetBaseTarget(UnitFaction attackingFaction, out Damagable target)
    {
        UnitFaction defendingFaction = attackingFaction == UnitFaction.Defender
            ? UnitFaction.Enemy
            : UnitFaction.Defender;
        target = GetBase(defendingFaction);
        return !target.IsNull();
    }

    public float GetDistanceToBase(UnitFaction faction, Vector2 position)
    {
        return Vector2.Distance(position, GetBasePosition(faction));
    }

    public float GetDistanceToFactionAnchor(UnitFaction faction, Vector2 position)
    {
        return Vector2.Distance(position, GetFactionAnchorPosition(faction));
    }

    public LevelMode GetCurrentLevelMode()
    {
        Level currentLevel = LevelManager.Instance != null
            ? LevelManager.Instance.CurrentLevel
            : null;
        return currentLevel != null ? currentLevel.mode : LevelMode.Defend;
    }

    /// <summary>
    /// Reads the flags cached at run start; unknown factions never have a base.
    /// </summary>
    public bool DoesFactionHaveBase(UnitFaction faction)
    {
        return faction switch
        {
            UnitFaction.Defender => defenderHasBase,
            UnitFaction.Enemy => enemyHasBase,
            _ => false,
        };
    }

    /// <summary>
    /// Only Defend levels give the defender a base, and only Attack levels give the enemy one. A
    /// missing level is treated as Both, so neither side has a base.
    /// </summary>
    private void CacheFactionBaseAvailability(Level currentLevel)
    {
        LevelMode mode = currentLevel != null ? currentLevel.mode : LevelMode.Both;
        defenderHasBase = mode == LevelMode.Defend;
        enemyHasBase = mode == LevelMode.Attack;
    }

    /// <summary>
    /// Only levels whose mode uses king of the hill provide a center idle radius range; otherwise
    /// it is zero and unavailable.
    /// </summary>
    private void CacheCenterIdleRadiusRange(Level currentLevel)
    {
        hasCenterIdleRadiusRange = currentLevel != null && currentLevel.mode.UsesKingOfTheHill();
        centerIdleRadiusRange = hasCenterIdleRadiusRange
            ? currentLevel.centerIdleRadiusRange
            : Vector2.zero;
    }

    public bool TryGetCenterIdleRadiusRange(out Vector2 radiusRange)
    {
        radiusRange = centerIdleRadiusRange;
        return hasCenterIdleRadiusRange;
    }

    /// <summary>
    /// Shows the tower and defender base only when the defender has a base. The scene's enemy base
    /// is used only when the level has no enemy base prefab; Attack levels with a prefab spawn it
    /// at the origin.
    /// </summary>
    private void InitializeBases(Level currentLevel)
    {
        bool defenderBaseEnabled = DoesFactionHaveBase(UnitFaction.Defender);
        if (baseObject != null)
        {
            baseObject.faction = UnitFaction.Defender;
            baseObject.gameObject.SetActive(defenderBaseEnabled);
        }

        if (tower != null)
        {
            tower.gameObject.SetActive(defenderBaseEnabled);
        }

        if (enemyBaseObject != null)
        {
            enemyBaseObject.faction = UnitFaction.Enemy;
            enemyBaseObject.gameObject.SetActive(DoesFactionHaveBase(UnitFaction.Enemy) &&
                                                 (currentLevel == null || currentLevel.enemyBasePrefab == null));
        }

        if (currentLevel != null && currentLevel.mode == LevelMode.Attack && currentLevel.enemyBasePrefab != null)
        {
            spawnedEnemyBaseObject = Instantiate(currentLevel.enemyBasePrefab, Vector3.zero, Quaternion.identity);
            spawnedEnemyBaseObject.faction = UnitFaction.Enemy;
        }
        else if (currentLevel != null && currentLevel.mode == LevelMode.Attack && enemyBaseObject == null)
        {
            Debug.LogError($"Attack level '{currentLevel.name}' requires an Enemy Base Prefab.", currentLevel);
        }
    }

    /// <summary>
    /// Player troops spawn where EnemyManager places the defender faction, or at the origin without
    /// it.
    /// </summary>
    public Vector3 GetPlayerTroopSpawnPosition()
    {
        return EnemyManager.Instance != null
            ? EnemyManager.Instance.GetSpawnPosition(UnitFaction.Defender)
            : Vector3.zero;
    }

    /// <summary>
    /// False after game over or for a faction without a base.
    /// </summary>
    public bool IsBaseAlive(UnitFaction faction)
    {
        if (isGameOver || !DoesFactionHaveBase(faction))
        {
            return false;
        }

        return faction == UnitFaction.Defender
            ? baseCurrentHP > 0
            : enemyBaseCurrentHP > 0;
    }

    public bool WasBossSpawned()
    {
        return bossSpawner != null && bossSpawner.BossSpawned;
    }

    public bool WasAllBossesDefeated()
    {
        return bossSpawner != null && bossSpawner.AllBossesDefeated;
    }

    public bool WasCrownedBossDefeated()
    {
        return bossSpawner != null && bossSpawner.CrownedBossDefeated;
    }

    /// <summary>
    /// Unlocks the intro-gated menus and starts the music queue.
    /// </summary>
    public void IntroEnded()
    {
        introBeingPlayed = false;
        GameMenuUI.Instance?.RefreshMenuAvailability();
        MusicPlayer musicPlayer = FindObjectOfType<MusicPlayer>();
        if (musicPlayer != null) musicPlayer.StartQueueCoroutine();
    }

    /// <summary>
    /// Marks the campaign as finished and saves player data only when that call reports a change,
    /// and never in sandbox, no-save or main-menu sessions.
    /// </summary>
    public void OutroEnded()
    {
        if (playerData == null)
        {
            playerData = new PlayerData();
        }

        if (!sandboxMode && !dontLoadSave && !mainMenuDummy && playerData.MarkCampaignFinished())
        {
            PlayerSaveSystem.Save(playerData);
        }
    }

    /// <summary>
    /// Begins a new loop from the first level, rebuilds difficulty and level state on the same
    /// progress object, saves, and reloads the Game scene with normal time.
    /// </summary>
    public void StartEndlessLoop()
    {
        if (progress == null)
        {
            progress = new ProgressData();
        }

        progress.StartNextLoop(FirstLevelId);
        progress.SelectedLevelId = FirstLevelId;
        if (dynamicDifficultyManager == null)
        {
            dynamicDifficultyManager = new DynamicDifficultyManager();
        }
        dynamicDifficultyManager.Initialize(progress);
        LevelManager.Instance?.Initialize(progress);
        Save();
        TimeManager.Instance?.ClearAllTimeScales();
        SceneManager.LoadScene("Game");
    }

    /// <summary>
    /// Read-and-clear: returns true once after an objective completes, then false until the next
    /// one.
    /// </summary>
    public bool IsForceAnimateLevelUp()
    {
        bool force = this.forceAnimateLevelUp;
        this.forceAnimateLevelUp = false;
        return force;
    }

}
