/*
 * Singleton that spawns gold rewards and reuses deactivated GoldCoin instances from a queue,
 * growing it when the queue is empty. A reward may be split into several pieces placed around a
 * circle. Each piece rolls a coin option whose value multiplies it, then either instantiates that
 * option's standalone Pickup or places a pooled coin. Pooled coins are keyed by the grid cell of
 * their spawn position, and a piece that lands in an occupied cell is added to that coin's value
 * instead of spawning. ReturnCoin unregisters and requeues a coin, and ClearActiveCoins returns
 * every coin and destroys the tracked pickups.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pools gold coins and merges values that land on the same grounded grid cell.
/// </summary>
public class GoldCoinPool : MonoBehaviour
{
    /// <summary>
    /// Chance of moving up each option tier before any research; the two luck constants add to it
    /// per research level.
    /// </summary>
    private const float BaseUpgradeChance = 0.01f;
    private const float MoreLuckChancePerLevel = 0.05f;
    private const float MoreLuck2ChancePerLevel = 0.10f;

    /// <summary>
    /// Set by the first Awake; later copies destroy themselves.
    /// </summary>
    public static GoldCoinPool Instance;

    [Header("Pool Settings")]
    public int initialPoolSize = 100;
    public GoldCoin goldCoinPrefab;
    [Header("Coin Options")]
    [Tooltip("Coin variants ordered from lowest to highest rarity. Value multiplies the enemy's base gold reward.")]
    public List<CoinOption> coinOptions = new List<CoinOption>();

    [Header("Grid Settings")]
    public float cellSize = 0.5f; // adjust to your coin collider size

    [Header("Spawn Motion")]
    public float launchSpeed = 2.5f;
    public float launchDuration = 0.35f;
    [Header("Value Splitting")]
    [Range(0f, 1f)]
    public float splitChance = 0.4f;
    [Min(2)]
    public int maxSplitCoins = 3;
    public float splitSpawnRadius = 0.6f;

    private Queue<GoldCoin> pool = new Queue<GoldCoin>();
    /// <summary>
    /// A coin is keyed by the cell it spawned in and keeps that key while it moves, which is why
    /// ReturnCoin needs a fallback scan.
    /// </summary>
    private Dictionary<Vector2Int, GoldCoin> grid = new Dictionary<Vector2Int, GoldCoin>();
    /// <summary>
    /// Standalone pickups spawned from options, kept so ClearActiveCoins can destroy them.
    /// </summary>
    private HashSet<Pickup> activePickups = new HashSet<Pickup>();

    [System.Serializable]
    public class CoinOption
    {
        public Sprite sprite;
        [Tooltip("Optional standalone pickup to spawn instead of a pooled gold coin.")]
        public Pickup prefab;
        public Color color = Color.white;
        [Min(1)]
        public int value = 1;
    }

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
            return;
        }

        InitializePool();
    }

    private void InitializePool()
    {
        for (int i = 0; i < initialPoolSize; i++)
        {
            GoldCoin coin = CreatePooledCoin();
            coin.gameObject.SetActive(false);
            pool.Enqueue(coin);
        }
    }

    private GoldCoin CreatePooledCoin()
    {
        return Instantiate(goldCoinPrefab, transform);
    }

    /// <summary>
    /// Spawns a coin or merges value if one already exists in this grid cell.
    /// Sets merged to true when no new coin was spawned.
    /// </summary>
    public GoldCoin SpawnCoin(Vector3 position, int value, ref bool merged)
    {
        List<GoldCoin> coins = SpawnCoins(position, value);
        // Also true when every piece became a standalone Pickup, since those never enter the
        // returned list.
        merged = coins.Count == 0;
        return coins.Count > 0 ? coins[0] : null;
    }

    public List<GoldCoin> SpawnCoins(Vector3 position, int value)
    {
        List<GoldCoin> spawnedCoins = new List<GoldCoin>();
        List<int> spawnValues = BuildSpawnValues(value);
        float baseAngle = Random.Range(0f, Mathf.PI * 2f);

        for (int i = 0; i < spawnValues.Count; i++)
        {
            // A single piece gets a random direction; split pieces are spaced evenly from a random
            // start angle, so 3 pieces sit 120 degrees apart.
            Vector2 direction = spawnValues.Count == 1
                ? (Vector2)Random.insideUnitCircle.normalized
                : new Vector2(
                    Mathf.Cos(baseAngle + ((Mathf.PI * 2f * i) / spawnValues.Count)),
                    Mathf.Sin(baseAngle + ((Mathf.PI * 2f * i) / spawnValues.Count))
                );

            // A zero direction would give no launch, so it falls back to right.
            if (direction.sqrMagnitude <= Mathf.Epsilon)
            {
                direction = Vector2.right;
            }

            Vector3 coinPosition = position;
            if (spawnValues.Count > 1)
            {
                // Only split pieces are offset, by splitSpawnRadius, so they land in separate
                // spots.
                coinPosition += (Vector3)(direction * splitSpawnRadius);
            }

            bool merged = false;
            GoldCoin coin = SpawnSingleCoin(coinPosition, spawnValues[i], direction, ref merged);
            // Coins that absorbed a merged piece are not counted as newly spawned.
            if (!merged && coin != null)
            {
                spawnedCoins.Add(coin);
            }
        }

        return spawnedCoins;
    }

    private GoldCoin SpawnSingleCoin(Vector3 position, int value, Vector2 launchDirection, ref bool merged)
    {
        CoinOption option = GetRandomCoinOption();
        int optionMultiplier = option != null ? Mathf.Max(1, option.value) : 1;
        // The option multiplies the reward: a piece worth 4 with an option value of 5 gives 20.
        int finalValue = Mathf.Max(1, value) * optionMultiplier;

        // A standalone pickup skips both the grid and the pool, so this returns null while
        // reporting no merge.
        if (option?.prefab != null)
        {
            Pickup pickup = Instantiate(option.prefab, position, Quaternion.identity);
            pickup.SetValue(finalValue);
            activePickups.Add(pickup);
            merged = false;
            return null;
        }

        Vector2Int gridPos = GetGridCell(position);

        // Merge if a coin is already here
        if (grid.TryGetValue(gridPos, out GoldCoin existingCoin))
        {
            // The existing coin takes the new value without changing its sprite or color.
            existingCoin.value += finalValue;
            merged = true;
            return existingCoin;
        }

        // Otherwise get a pooled coin
        GoldCoin newCoin = GetCoinFromPool();
        newCoin.gameObject.SetActive(true);
        newCoin.SetOption(finalValue, option != null ? option.sprite : null, option != null ? option.color : Color.white);
        newCoin.transform.position = position;
        // The transform is set before ResetState, which copies it into the coin's grounded
        // position.
        newCoin.ResetState(launchDirection.normalized * launchSpeed, launchDuration);

        grid[gridPos] = newCoin;

        return newCoin;
    }

    private CoinOption GetRandomCoinOption()
    {
        float upgradeChance = GetCoinUpgradeChance();
        CoinOption selectedOption = null;

        // The first non-null option is the base, and each later one is taken only while
        // Random.value stays below the upgrade chance, with the first miss ending the climb. At
        // 0.01 the second option appears 1 time in 100 and the third 1 in 10,000. An empty or
        // all-null list gives null.
        for (int i = 0; i < coinOptions.Count; i++)
        {
            CoinOption option = coinOptions[i];
            if (option == null)
            {
                continue;
            }

            if (selectedOption == null)
            {
                selectedOption = option;
                continue;
            }

            if (Random.value >= upgradeChance)
            {
                break;
            }

            selectedOption = option;
        }

        return selectedOption;
    }

    private static float GetCoinUpgradeChance()
    {
        ResearchData research = GameManager.Instance != null ? GameManager.Instance.research : null;
        if (research == null)
        {
            return BaseUpgradeChance;
        }

        // With MoreLuck at level 2 and MoreLuck2 at level 1 this is 0.01 + 0.10 + 0.10 = 0.21;
        // Clamp01 caps it at 1.
        float chance = BaseUpgradeChance
            + (MoreLuckChancePerLevel * research.GetLevel(Research.MoreLuck))
            + (MoreLuck2ChancePerLevel * research.GetLevel(Research.MoreLuck2));
        return Mathf.Clamp01(chance);
    }

    public void ReturnCoin(GoldCoin coin)
    {
        if (coin == null)
        {
            return;
        }

        // The coin may have drifted out of its spawn cell, so when this cell does not hold this
        // coin, every entry is scanned instead.
        Vector2Int key = GetGridCell(coin.GroundPosition);
        if (grid.ContainsKey(key) && grid[key] == coin)
            grid.Remove(key);
        else
        {
            foreach (KeyValuePair<Vector2Int, GoldCoin> entry in grid)
            {
                if (entry.Value == coin)
                {
                    grid.Remove(entry.Key);
                    break;
                }
            }
        }

        coin.gameObject.SetActive(false);
        pool.Enqueue(coin);
    }

    public void UnregisterPickup(Pickup pickup)
    {
        if (pickup != null)
        {
            activePickups.Remove(pickup);
        }
    }

    private GoldCoin GetCoinFromPool()
    {
        if (pool.Count > 0)
            return pool.Dequeue();

        // An empty pool grows by one instance, created inactive like the initial ones.
        GoldCoin newCoin = CreatePooledCoin();
        newCoin.gameObject.SetActive(false);
        return newCoin;
    }

    public void ClearActiveCoins()
    {
        // Copies the values first, because ReturnCoin removes entries from grid while the loop
        // runs.
        List<GoldCoin> activeCoins = new List<GoldCoin>(grid.Values);
        for (int i = 0; i < activeCoins.Count; i++)
        {
            ReturnCoin(activeCoins[i]);
        }

        grid.Clear();

        foreach (Pickup pickup in activePickups)
        {
            if (pickup != null)
            {
                Destroy(pickup.gameObject);
            }
        }

        activePickups.Clear();
    }

    private Vector2Int GetGridCell(Vector3 position)
    {
        // Floor division into cells: with cellSize 0.5, x = 0.7 falls in cell 1 and x = -0.2 in
        // cell -1.
        return new Vector2Int(
            Mathf.FloorToInt(position.x / cellSize),
            Mathf.FloorToInt(position.y / cellSize)
        );
    }

    public List<GoldCoin> GetActiveCoins()
    {
        return new List<GoldCoin>(grid.Values);
    }

    private List<int> BuildSpawnValues(int value)
    {
        List<int> spawnValues = new List<int>();
        // Values of 3 or less are never split, and larger ones split only when the roll is at or
        // below splitChance.
        if (value <= 3 || Random.value > splitChance)
        {
            spawnValues.Add(value);
            return spawnValues;
        }

        // Random.Range with ints excludes the upper bound, so the count runs from 2 up to
        // maxSplitCoins and never exceeds the value.
        int coinCount = Random.Range(2, Mathf.Min(maxSplitCoins, value) + 1);
        // Splitting 10 into 3 gives 3, 3, 3, and the remainder of 1 goes to a random piece, so the
        // total stays 10.
        int baseValue = value / coinCount;
        int remainder = value % coinCount;

        for (int i = 0; i < coinCount; i++)
        {
            spawnValues.Add(baseValue);
        }

        for (int i = 0; i < remainder; i++)
        {
            int index = Random.Range(0, spawnValues.Count);
            spawnValues[index] += 1;
        }

        return spawnValues;
    }
}
