// The Game scene's development-build tools (they turn themselves off in other builds): DebugConsole with its spawn lists
// and PerformanceTest with its prefabs.
using System.Collections.Generic;
using static Player.Build;

namespace Player
{
    public static class DevelopmentTools
    {
        public static void Build()
        {
            var console = Add<DebugConsole>("DebugConsole");
            ((List<EnemyType>)Get(console, "consoleEnemies")).AddRange(GameAssets.EnemyTypes.Values);
            ((List<Defender>)Get(console, "consoleDefenders")).AddRange(GameAssets.DefenderPrefabs.Values);
            var test = Add<PerformanceTest>("PerformanceTest");
            test.knightPrefab = GameAssets.DefenderPrefabs[DefenderType.Knight];
            test.archerPrefab = GameAssets.DefenderPrefabs[DefenderType.Archer];
            test.enemyPrefab = GameAssets.EnemyTypes[EnemyId.NormalGoblin].prefab.GetComponent<Enemy>();
            test.enemyArcherPrefab = GameAssets.EnemyTypes[EnemyId.ArcherGoblin].prefab.GetComponent<Enemy>();
            test.enemyDragonPrefab = GameAssets.EnemyTypes[EnemyId.Dragon].prefab.GetComponent<Enemy>();
        }
    }
}
