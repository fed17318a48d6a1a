/*
 * Editor and development-build tool that spawns defenders and enemies around the origin and shows
 * FPS, frame time, unit counts and garbage-collection figures in an on-screen box. A run is driven
 * by Update: StartTest clears earlier units, resets the FPS history and sets a counter. SpawnBatch
 * then advances that counter by one unit every spawnDelay seconds, defenders first and enemies
 * after. Hotkeys in LateUpdate and context-menu entries call the public methods, each of which
 * first checks that the build is supported. Every spawned unit goes into one list, so ClearAll can
 * destroy them together.
 */
using UnityEngine;
using System.Collections.Generic;

public class PerformanceTest : MonoBehaviour
{
    [Header("Test Configuration")]
    [Tooltip("Number of defenders to spawn")]
    public int defenderCount = 50;
    
    [Tooltip("Number of enemies to spawn")]
    public int enemyCount = 100;
    
    [Tooltip("Radius around center to spawn units")]
    public float spawnRadius = 8f;
    
    /// <summary>
    /// One unit spawns per elapsed delay, so 150 units at 0.05 s take at least about 7.5 s; a delay
    /// of zero or less spawns one unit every frame.
    /// </summary>
    [Tooltip("Delay between spawns (seconds)")]
    public float spawnDelay = 0.05f;
    
    [Header("Prefab References")]
    public Defender knightPrefab;
    public Defender archerPrefab;
    public Enemy enemyPrefab;
    public Enemy enemyArcherPrefab;
    public Enemy enemyDragonPrefab;
    
    [Header("Display Settings")]
    public bool showStats = true;
    public int guiFontSize = 16;
    
    [Header("Auto-Test")]
    public bool autoRunOnStart = false;

    /// <summary>
    /// Holds every unit this component creates, from runs and from one-off spawns alike; entries
    /// may be destroyed elsewhere, so ClearAll checks each for null.
    /// </summary>
    private List<Unit> spawnedUnits = new List<Unit>();
    private bool isRunning = false;
    private int spawnIndex = 0;
    private int totalToSpawn = 0;
    private float spawnTimer = 0f;
    
    // FPS tracking
    private float fpsTimer = 0f;
    private int frameCount = 0;
    private float currentFPS = 0f;
    /// <summary>
    /// Frames are counted over this window and divided by its actual length, so currentFPS changes
    /// only about twice per second.
    /// </summary>
    private float fpsUpdateInterval = 0.5f; // Update FPS display twice per second
    
    // FPS history tracking for average and lowest
    private float totalFPS = 0f;
    private int fpsSampleCount = 0;
    /// <summary>
    /// Starting at float.MaxValue makes the first sample the lowest; StopTest reads MaxValue as no
    /// samples taken.
    /// </summary>
    private float lowestFPS = float.MaxValue;
    
    // GC tracking
    private long lastGCCount = 0;
    private float gcMemoryMB = 0f;
    
    // GUI display
    private string statsText = "";
    private bool hasLoggedUnsupportedBuildWarning = false;

    /// <summary>
    /// True in the editor and in development builds; elsewhere Awake disables the component and
    /// every public entry point refuses to run.
    /// </summary>
    private static bool IsSupportedRuntime
    {
        get
        {
            return Application.isEditor || Debug.isDebugBuild;
        }
    }

    private void Awake()
    {
        // Disabling stops Update, LateUpdate and OnGUI, but the public methods can still be called
        // directly, which is why each one checks again.
        if (!IsSupportedRuntime)
        {
            showStats = false;
            enabled = false;
        }
    }

    private bool CanRunPerformanceTools()
    {
        if (IsSupportedRuntime)
        {
            return true;
        }

        // The warning is logged once per component, so repeated calls don't flood the console.
        if (!hasLoggedUnsupportedBuildWarning)
        {
            hasLoggedUnsupportedBuildWarning = true;
            Debug.LogWarning("PerformanceTest only runs in the Unity Editor or development builds.");
        }

        return false;
    }

    private void Start()
    {
        if (!CanRunPerformanceTools())
        {
            return;
        }

        if (autoRunOnStart)
        {
            StartTest();
        }
    }

    private void Update()
    {
        UpdateFPS();
        
        if (isRunning)
        {
            spawnTimer += Time.deltaTime;
            
            // Spawn units over time
            if (spawnTimer >= spawnDelay)
            {
                // Resetting to zero instead of subtracting the delay means at most one unit spawns
                // per frame, even after a long frame.
                spawnTimer = 0f;
                // Each call adds one unit; the call made after the count is reached ends the run.
                SpawnBatch();
            }
        }
        
        UpdateStats();
    }
    
    private void UpdateFPS()
    {
        frameCount++;
        fpsTimer += Time.deltaTime;
        
        if (fpsTimer >= fpsUpdateInterval)
        {
            // E.g. 31 frames over 0.51 s gives about 60.8 FPS.
            currentFPS = frameCount / fpsTimer;
            frameCount = 0;
            fpsTimer = 0f;
            
            // Track FPS history during active test
            if (isRunning || spawnedUnits.Count > 0)
            {
                totalFPS += currentFPS;
                fpsSampleCount++;
                lowestFPS = Mathf.Min(lowestFPS, currentFPS);
            }
        }
    }
    
    private void UpdateStats()
    {
        if (!showStats) return;
        
        // GC Statistics
        long currentGCCount = System.GC.CollectionCount(0);
        // Counts generation-0 collections since the previous stats update, so any value above zero
        // marks a frame with a collection.
        long gcDelta = currentGCCount - lastGCCount;
        lastGCCount = currentGCCount;
        
        // Memory usage
        gcMemoryMB = System.GC.GetTotalMemory(false) / (1024f * 1024f);
        
        // Build stats text
        statsText = $"PERFORMANCE TEST\r\n" +
                    $"================\r\n" +
                    $"FPS: {currentFPS:F1}\r\n" +
                    $"Frame Time: {1000f/currentFPS:F1} ms\r\n\r\n" +
                    $"Units Spawned: {spawnedUnits.Count}\r\n" +
                    $"Defenders: {DefenderManager.Instance.allDefenders.Count}\r\n" +
                    $"Enemies: {EnemyManager.Instance?.allEnemies.Count ?? 0}\r\n\r\n" +
                    $"GC Collections (Gen0): {gcDelta}\r\n" +
                    $"GC Memory: {gcMemoryMB:F1} MB\r\n\r\n" +
                    $"STATUS: {(isRunning ? $"Spawning... ({spawnIndex}/{totalToSpawn})" : "Idle")}\r\n\r\n" +
                    $"CONTROLS:\r\n" +
                    $"[1] Start Test\r\n" +
                    $"[2] Stop Test\r\n" +
                    $"[3] Clear All\r\n" +
                    $"[4] Spawn 10 Defenders\r\n" +
                    $"[5] Spawn 10 Enemies\r\n" +
                    $"[6] Spawn Wave (50/100)\r\n" +
                    $"[7] Spawn 10 Archers + 10 Enemy Archers\r\n" +
                    $"[9] Add 1000 Base Health\r\n";
    }

    private void OnGUI()
    {
        if (showStats)
        {
            GUIStyle style = new GUIStyle(GUI.skin.box);
            style.fontSize = guiFontSize;
            style.normal.textColor = Color.white;
            
            GUILayout.BeginArea(new Rect(10, 10, 400, 390), style);
            GUILayout.Label(statsText);
            GUILayout.EndArea();
        }
    }

    private void SpawnBatch()
    {
        // This extra call after the last unit ends the run; the logged total counts every unit in
        // the list, including any added by hotkeys during the run.
        if (spawnIndex >= totalToSpawn)
        {
            isRunning = false;
            Debug.Log($"Performance test complete! Spawned {spawnedUnits.Count} units.");
            
            return;
        }

        // Defenders first, then enemies until we hit the limit
        if (spawnIndex < defenderCount)
        {
            // With defenderCount 50 and enemyCount 100, indices 0–49 spawn defenders and 50–149
            // spawn enemies.
            SpawnDefender();
        }
        else
        {
            SpawnEnemy();
        }

        // The index advances even when a spawn is skipped for missing prefabs, so a run still ends
        // after totalToSpawn calls.
        spawnIndex++;
    }

    private void SpawnDefender()
    {
        if (knightPrefab == null || archerPrefab == null)
        {
            Debug.LogWarning("Defender prefabs not assigned!");
            return;
        }

        // insideUnitCircle gives a point inside the unit disc, so defenders land anywhere within
        // spawnRadius of the origin, while enemies are placed on its rim.
        Vector3 randomOffset = Random.insideUnitCircle * spawnRadius;
        randomOffset.z = 0f;

        // The type is chosen by which prefab won the coin flip and is written onto the new
        // instance, replacing whatever the prefab holds.
        Defender prefab = Random.value > 0.5f ? knightPrefab : archerPrefab;
        DefenderType type = prefab == knightPrefab ? DefenderType.Knight : DefenderType.Archer;

        Defender defender = Instantiate(prefab, randomOffset, Quaternion.identity);
        defender.defenderType = type;
        spawnedUnits.Add(defender);
    }

    private void SpawnEnemy()
    {
        if (enemyPrefab == null || enemyArcherPrefab == null)
        {
            Debug.LogWarning("Enemy prefabs not assigned!");
            return;
        }

        // Spawn at edge of circle
        Vector3 randomDirection = Random.insideUnitCircle;
        randomDirection.z = 0f;
        // Normalizing puts the enemy on the circle of radius spawnRadius; a zero vector normalizes
        // to zero and places the enemy at the origin.
        Vector3 spawnPos = randomDirection.normalized * spawnRadius;

        Enemy prefab = Random.value > 0.5f ? enemyPrefab : enemyArcherPrefab;
        Enemy enemy = Instantiate(prefab, spawnPos, Quaternion.identity);
        spawnedUnits.Add(enemy);
    }

    [ContextMenu("Start Test")]
    public void StartTest()
    {
        if (!CanRunPerformanceTools())
        {
            return;
        }

        // ClearAll calls StopTest, so starting a run logs the previous statistics before they are
        // reset below.
        ClearAll();
        
        lowestFPS = float.MaxValue;
        totalFPS = 0f;
        fpsSampleCount = 0;
        
        totalToSpawn = defenderCount + enemyCount;
        spawnIndex = 0;
        isRunning = true;
        spawnTimer = spawnDelay; // Start spawning immediately
        
        Debug.Log($"Starting performance test: {defenderCount} defenders, {enemyCount} enemies");
    }

    [ContextMenu("Stop Test")]
    public void StopTest()
    {
        if (!CanRunPerformanceTools())
        {
            return;
        }

        isRunning = false;
        
        // Calculate and log FPS statistics
        float averageFPS = fpsSampleCount > 0 ? totalFPS / fpsSampleCount : 0f;
        // MaxValue means no sample was taken since the last reset.
        string lowestFPSString = lowestFPS == float.MaxValue ? "N/A" : $"{lowestFPS:F1} FPS";
        
        Debug.Log($"Test stopped. Spawned {spawnedUnits.Count} units.");
        Debug.Log("====================");
        Debug.Log("FPS STATISTICS:");
        Debug.Log($"Average FPS: {averageFPS:F1} FPS");
        Debug.Log($"Lowest FPS: {lowestFPSString}");
        Debug.Log($"Samples: {fpsSampleCount}");
        Debug.Log("====================");
    }

    [ContextMenu("Clear All")]
    public void ClearAll()
    {
        if (!CanRunPerformanceTools())
        {
            return;
        }

        // StopTest ends any run and logs its statistics before the units are destroyed.
        StopTest();
        
        foreach (Unit unit in spawnedUnits)
        {
            // Units already destroyed by gameplay compare equal to null in Unity and are skipped.
            if (unit != null)
            {
                Destroy(unit.gameObject);
            }
        }
        
        spawnedUnits.Clear();
        Debug.Log("Cleared all spawned units.");
    }

    [ContextMenu("Spawn 10 Defenders")]
    public void SpawnTenDefenders()
    {
        if (!CanRunPerformanceTools())
        {
            return;
        }

        for (int i = 0; i < 10; i++)
        {
            SpawnDefender();
        }
    }

    [ContextMenu("Spawn 10 Enemies")]
    public void SpawnTenEnemies()
    {
        if (!CanRunPerformanceTools())
        {
            return;
        }

        for (int i = 0; i < 10; i++)
        {
            SpawnEnemy();
        }
    }

    [ContextMenu("Spawn Wave (50/100)")]
    public void SpawnWave()
    {
        if (!CanRunPerformanceTools())
        {
            return;
        }

        // This overwrites the inspector values for the component, so later runs started with key 1
        // also use 50 and 100.
        defenderCount = 50;
        enemyCount = 100;
        StartTest();
    }

    [ContextMenu("Spawn 10 Archers + 10 Enemy Archers")]
    public void SpawnArcherWave()
    {
        if (!CanRunPerformanceTools())
        {
            return;
        }

        SpawnTenArchers();
        SpawnTenEnemyArchers();
        Debug.Log("Spawned 10 archers and 10 enemy archers");
    }

    /// <summary>
    /// Reached only through hotkey 8; it places one dragon on the spawn circle.
    /// </summary>
    public void SpawnDragonWave()
    {
        if (!CanRunPerformanceTools())
        {
            return;
        }

        SpawnDragon();
        Debug.Log("Spawned 1 enemy dragon");
    }

    public void AddBaseHealth()
    {
        if (!CanRunPerformanceTools())
        {
            return;
        }

        if (GameManager.Instance == null)
        {
            Debug.LogWarning("GameManager instance not found.");
            return;
        }

        GameManager.Instance.AddBaseHealth(1000);
        Debug.Log("Added 1000 health to the base");
    }

    private void SpawnDragon()
    {
        if (enemyDragonPrefab == null)
        {
            Debug.LogWarning("Enemy dragon prefab not assigned!");
            return;
        }

        // Spawn at edge of circle
        Vector3 randomDirection = Random.insideUnitCircle;
        randomDirection.z = 0f;
        Vector3 spawnPos = randomDirection.normalized * spawnRadius;

        Enemy dragon = Instantiate(enemyDragonPrefab, spawnPos, Quaternion.identity);
        spawnedUnits.Add(dragon);
    }

    private void SpawnTenArchers()
    {
        if (archerPrefab == null)
        {
            Debug.LogWarning("Archer prefab not assigned!");
            return;
        }

        for (int i = 0; i < 10; i++)
        {
            Vector3 randomOffset = Random.insideUnitCircle * spawnRadius;
            randomOffset.z = 0f;

            Defender archer = Instantiate(archerPrefab, randomOffset, Quaternion.identity);
            archer.defenderType = DefenderType.Archer;
            spawnedUnits.Add(archer);
        }
    }

    private void SpawnTenEnemyArchers()
    {
        if (enemyArcherPrefab == null)
        {
            Debug.LogWarning("Enemy archer prefab not assigned!");
            return;
        }

        for (int i = 0; i < 10; i++)
        {
            Vector3 spawnPos = Random.insideUnitCircle;
            spawnPos.z = 0f;
            spawnPos = spawnPos.normalized * spawnRadius;

            Enemy archer = Instantiate(enemyArcherPrefab, spawnPos, Quaternion.identity);
            spawnedUnits.Add(archer);
        }
    }

    // Hotkeys for quick testing
    private void LateUpdate()
    {
        // Hotkeys are ignored while any debug console is open, so typing digits there does not
        // trigger spawns.
        if (DebugConsole.IsAnyConsoleOpen)
        {
            return;
        }

        if (InputManager.Instance == null) return;

        // Each branch returns, so at most one action runs per frame, checked in key order 1 to 9.
        if (InputManager.Instance.WasKeyPressedThisFrame(KeyCode.Alpha1)) { StartTest(); return; }
        if (InputManager.Instance.WasKeyPressedThisFrame(KeyCode.Alpha2)) { StopTest(); return; }
        if (InputManager.Instance.WasKeyPressedThisFrame(KeyCode.Alpha3)) { ClearAll(); return; }
        if (InputManager.Instance.WasKeyPressedThisFrame(KeyCode.Alpha4)) { SpawnTenDefenders(); return; }
        if (InputManager.Instance.WasKeyPressedThisFrame(KeyCode.Alpha5)) { SpawnTenEnemies(); return; }
        if (InputManager.Instance.WasKeyPressedThisFrame(KeyCode.Alpha6)) { SpawnWave(); return; }
        if (InputManager.Instance.WasKeyPressedThisFrame(KeyCode.Alpha7)) { SpawnArcherWave(); return; }
        if (InputManager.Instance.WasKeyPressedThisFrame(KeyCode.Alpha8)) { SpawnDragonWave(); return; }
        if (InputManager.Instance.WasKeyPressedThisFrame(KeyCode.Alpha9)) AddBaseHealth();
    }
}
