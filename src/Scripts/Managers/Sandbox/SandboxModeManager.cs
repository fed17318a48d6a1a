/*
 * Runs a developer sandbox on the already-loaded level. When requested, or on F5 in editor and
 * debug builds, StartSandbox hands the sandbox level and starting difficulty to GameManager. It
 * then builds the defender and enemy catalogs, hides the assigned canvas and raises
 * SandboxStarted. Spawn, difficulty and clear controls do nothing until sandboxStarted is set, but
 * game speed can be changed at any time. Disabling the component stops the sandbox and restores
 * the time scale and the canvas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Optional developer sandbox for spawning units and adjusting difficulty and game speed.
/// </summary>
public sealed class SandboxModeManager : MonoBehaviour
{
    /// <summary>
    /// Set when Sandbox Mode has been explicitly requested.
    /// </summary>
    public static bool IsSandboxModeRequested { get; private set; }

    /// <summary>
    /// Pairs a defender prefab with the type stamped onto each instance spawned from it.
    /// </summary>
    [Serializable]
    public sealed class DefenderEntry
    {
        public Defender prefab;
        public DefenderType type;
    }

    [Header("Sandbox Configuration")]
    [SerializeField] private Level sandboxLevel;
    [SerializeField, Min(0f)] private float startingDifficulty = 100f;
    [SerializeField] private Canvas canvasToDisable;
    /// <summary>
    /// Both catalogs are cleared and rebuilt on each successful start.
    /// </summary>
    private readonly List<DefenderEntry> defenders = new();
    private readonly List<EnemyType> enemies = new();

    public event Action SandboxStarted;
    public IReadOnlyList<DefenderEntry> Defenders => defenders;
    public IReadOnlyList<EnemyType> Enemies => enemies;
    public bool IsSandboxStarted => sandboxStarted;
    /// <summary>
    /// The request flag lets the sandbox run in a release player; otherwise only the editor or a
    /// debug build qualifies.
    /// </summary>
    private static bool IsSupportedRuntime => IsSandboxModeRequested || Application.isEditor || Debug.isDebugBuild;

    private bool canvasWasActive;
    private bool sandboxStarted;
    private bool setTimeScaleDirectly;

    private const string TimeScaleId = "SandboxModeManager.GameSpeed";
    /// <summary>
    /// Game speed is registered with TimeManager under this key and priority, so ResetGameSpeed can
    /// reset the same entry by key.
    /// </summary>
    private const int TimeScalePriority = -50;

    public static void RequestSandboxMode()
    {
        IsSandboxModeRequested = true;
    }

    private void Awake()
    {
        // Disabling here keeps Start and Update from running; the OnDisable call this triggers
        // returns early because nothing has started.
        if (!IsSupportedRuntime)
        {
            enabled = false;
        }
    }

    private IEnumerator Start()
    {
        if (!IsSandboxModeRequested)
        {
            yield break;
        }

        // Let lower-priority menu and level initialisation finish before handing
        // the already-running level instance to the sandbox.
        yield return null;

        // The flag is cleared only on success, so a failed start leaves the request pending.
        if (StartSandbox())
        {
            IsSandboxModeRequested = false;
        }
    }

    private void Update()
    {
        if ((Application.isEditor || Debug.isDebugBuild)
            && !sandboxStarted
            && Input.GetKeyDown(KeyCode.F5))
        {
            StartSandbox();
        }
    }

    private void OnDisable()
    {
        StopSandbox();
    }

    /// <summary>
    /// Repeat calls return true without rebuilding anything. Returns false, with this component's
    /// state unchanged, when no sandbox level is assigned or GameManager is missing or refuses the
    /// start.
    /// </summary>
    public bool StartSandbox()
    {
        if (sandboxStarted)
        {
            return true;
        }

        if (sandboxLevel == null)
        {
            Debug.LogWarning("Assign a Sandbox Level to SandboxModeManager.", this);
            return false;
        }

        if (GameManager.Instance == null
            || !GameManager.Instance.StartSandbox(sandboxLevel, startingDifficulty))
        {
            Debug.LogWarning("GameManager or LevelManager is not ready for sandbox mode.", this);
            return false;
        }

        BuildCatalogs();
        sandboxStarted = true;
        IsSandboxModeRequested = false;
        // Hiding the canvas records its previous active state so StopSandbox can restore it.
        SetAssignedCanvasActive(false);
        SandboxStarted?.Invoke();
        return true;
    }

    public void StopSandbox()
    {
        if (!sandboxStarted)
        {
            return;
        }

        // Speed is reset before GameManager stops the sandbox level; the canvas then returns to
        // its state from before the sandbox began.
        ResetGameSpeed();
        GameManager.Instance?.StopSandbox(sandboxLevel);
        sandboxStarted = false;
        SetAssignedCanvasActive(canvasWasActive);
    }

    #region Controls

    public void SpawnEnemy(EnemyType enemyType, int amount)
    {
        EnemyManager enemyManager = EnemyManager.Instance;
        if (!sandboxStarted || enemyManager == null || !enemies.Contains(enemyType))
        {
            return;
        }

        // Amounts are clamped to 1..100, so 0 or -3 still spawns one enemy and 500 spawns 100.
        int spawnCount = Mathf.Clamp(amount, 1, 100);
        for (int i = 0; i < spawnCount; i++)
        {
            var spawnPosition = enemyManager.GetSpawnPosition(UnitFaction.Enemy);
            enemyManager.SpawnEnemy(enemyType, spawnPosition);
        }
    }

    public void SpawnDefender(DefenderEntry entry, int amount)
    {
        // Only entries taken from the built catalog are accepted.
        if (!sandboxStarted || entry?.prefab == null || !defenders.Contains(entry))
        {
            return;
        }

        var enemyManager = EnemyManager.Instance;
        int spawnCount = Mathf.Clamp(amount, 1, 100);
        for (int i = 0; i < spawnCount; i++)
        {
            // Without an EnemyManager every defender appears at the world origin.
            var spawnPosition = enemyManager != null ? enemyManager.GetSpawnPosition(UnitFaction.Defender) : Vector3.zero;
            var defender = Instantiate(entry.prefab, spawnPosition, Quaternion.identity);
            defender.defenderType = entry.type;
        }
    }

    public void SetDifficulty(float difficulty)
    {
        if (sandboxStarted)
        {
            GameManager.Instance?.SetSandboxDifficulty(Mathf.Max(0f, difficulty));
        }
    }

    public void SetGameSpeed(float gameSpeed)
    {
        // Negative speeds become 0 (paused); there is no upper bound.
        float clampedSpeed = Mathf.Max(0f, gameSpeed);
        if (TimeManager.Instance != null)
        {
            TimeManager.Instance.SetTimeScale(TimeScaleId, clampedSpeed, TimeScalePriority);
            setTimeScaleDirectly = false;
            return;
        }

        // Standalone editor scenes may not have the full manager bootstrap.
        Time.timeScale = clampedSpeed;
        // Recording which route was used lets ResetGameSpeed write Time.timeScale back to 1 only
        // when this method set it directly.
        setTimeScaleDirectly = true;
    }

    public void ClearAll()
    {
        if (sandboxStarted)
        {
            GameManager.Instance?.ClearEntities();
        }
    }

    private void ResetGameSpeed()
    {
        TimeManager.Instance?.ResetTimeScale(TimeScaleId);

        if (setTimeScaleDirectly)
        {
            Time.timeScale = 1f;
        }

        setTimeScaleDirectly = false;
    }

    #endregion

    #region Private methods

    private void SetAssignedCanvasActive(bool active)
    {
        if (canvasToDisable == null)
        {
            return;
        }

        // State is captured only when hiding, so the restoring call with true keeps the remembered
        // value.
        if (!active)
        {
            canvasWasActive = canvasToDisable.gameObject.activeSelf;
        }

        canvasToDisable.gameObject.SetActive(active);
    }

    private void BuildCatalogs()
    {
        BuildDefenderCatalog();
        BuildEnemyCatalog();
    }

    private void BuildDefenderCatalog()
    {
        defenders.Clear();
        var defenderManager = DefenderManager.Instance;
        if (defenderManager == null)
        {
            return;
        }

        // Only the first prefab for each defender type is kept; later prefabs with the same type
        // and null entries are skipped.
        var seenTypes = new HashSet<DefenderType>();
        foreach (var entry in defenderManager.defenderPrefabs)
        {
            var defender = entry?.prefab;
            if (defender == null || !seenTypes.Add(defender.defenderType))
            {
                continue;
            }

            defenders.Add(new DefenderEntry { prefab = defender, type = defender.defenderType });
        }

        defenders.Sort((left, right) => string.Compare(left.type.ToString(), right.type.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    private void BuildEnemyCatalog()
    {
        enemies.Clear();
        var seenTypes = new HashSet<EnemyType>();
        // Every loaded EnemyType is collected first, then those in each level's enemy pool and
        // boss slots; the shared set stops duplicates across both sources.
        foreach (var enemyType in Resources.FindObjectsOfTypeAll<EnemyType>())
        {
            AddEnemy(enemyType, seenTypes);
        }

        var levelManager = LevelManager.Instance;
        if (levelManager != null && levelManager.levels != null)
        {
            foreach (var level in levelManager.levels)
            {
                if (level == null)
                {
                    continue;
                }

                foreach (var entry in level.enemyPool)
                {
                    AddEnemy(entry?.enemyType, seenTypes);
                }

                AddEnemy(level.boss, seenTypes);
                AddEnemy(level.crownedBoss, seenTypes);
            }
        }

        // Sorted by localized name, so the order can differ between languages.
        enemies.Sort((left, right) => string.Compare(left.GetLocalizedName(), right.GetLocalizedName(), StringComparison.OrdinalIgnoreCase));
    }

    private void AddEnemy(EnemyType enemyType, HashSet<EnemyType> seenTypes)
    {
        // Rejects null types, types without a prefab, repeats, and types whose prefab has a
        // crown-dropping enemy. A crown-dropping type is still added to seenTypes, so it is not
        // tested again.
        if (enemyType == null || enemyType.prefab == null || !seenTypes.Add(enemyType) || DropsCrown(enemyType.prefab))
        {
            return;
        }

        enemies.Add(enemyType);
    }

    private static bool DropsCrown(GameObject enemyPrefab)
    {
        // Inactive children are searched too, so a crown-dropping enemy anywhere in the prefab
        // hierarchy excludes it.
        var enemies = enemyPrefab.GetComponentsInChildren<Enemy>(true);
        foreach (var enemy in enemies)
        {
            if (enemy.dropCurrency == CurrencyType.Crowns)
            {
                return true;
            }
        }

        return false;
    }

    #endregion
}
