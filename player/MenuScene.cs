// Builds MenuScene, the program's first screen: the save slots, the sandbox button and the version, over a background
// battle that the menu's GameManager (mainMenuDummy: it never saves) runs with MainMenuSpawner and ClownCounter.
using System.Collections.Generic;
using Febucci.TextAnimatorForUnity.TextMeshPro;
using UnityEngine;
using UnityEngine.UI;
using static Player.Build;

namespace Player
{
    public static class MenuScene
    {
        /// <summary>
        /// GameAssets.Ensure runs first because the defender and enemy lookups further down read
        /// GameAssets.DefenderPrefabs and GameAssets.EnemyTypes.
        /// </summary>
        public static void Build()
        {
            GameAssets.Ensure();
            Common.Persistent();
            Common.CameraAndEvents();

            var managers = Go("Managers");
            var enemyManager = managers.AddComponent<EnemyManager>();
            var defenderManager = managers.AddComponent<DefenderManager>();
            GameScene.HitEffects(managers);
            // The menu's knights and archers are variants that rise again where they fall (the game's respawn), so its
            // battle never dies out.
            var variants = Go("Prefabs");
            // The holder is inactive, so the variants parented to it stay out of the running scene
            // and serve only as templates for Instantiate.
            variants.SetActive(false);
            Defender knight = Respawning(DefenderType.Knight, variants.transform);
            Defender archer = Respawning(DefenderType.Archer, variants.transform);
            // Each prefab is registered once, with Knight and Archer swapped for their respawning
            // variants and every other type used unchanged.
            foreach (Defender prefab in GameAssets.DefenderPrefabs.Values)
            {
                DefenderType type = prefab.defenderType;
                Defender entry = type == DefenderType.Knight ? knight : type == DefenderType.Archer ? archer : prefab;
                defenderManager.defenderPrefabs.Add(new DefenderPrefabEntry { prefab = entry });
            }

            var gameManagerObject = Go("GameManager");
            var gameManager = gameManagerObject.AddComponent<GameManager>();
            gameManager.mainMenuDummy = true;
            gameManager.defenderManager = defenderManager;

            var spawner = Add<MainMenuSpawner>("MainMenuSpawner");
            // Three spawn points: one on the left, one on the right and one below the centre.
            foreach (Vector2 point in new[] { new Vector2(-9f, 3f), new Vector2(9f, 3f), new Vector2(0f, -6f) })
            {
                spawner.spawnLocations.Add(Go("Spawn", point, spawner.transform).transform);
            }
            spawner.enemyPool.Add(GameAssets.EnemyTypes[EnemyId.NormalGoblin]);
            spawner.enemyPool.Add(GameAssets.EnemyTypes[EnemyId.ArcherGoblin]);

            // Points with y == 0, (-1, 0) and (1, 0), get knights, and (0, 1) and (0, -1) get
            // archers, so four defenders start round the centre.
            foreach (Vector2 point in new[] { new Vector2(-1f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(0f, -1f) })
            {
                Object.Instantiate(point.y == 0f ? knight : archer, point, Quaternion.identity);
            }

            Canvas canvas = Canvas("Menu Canvas");
            var counterText = Text("Clown Counter", canvas.transform);
            var counter = Add<ClownCounter>("ClownCounter", canvas.transform);
            Set(counter, "counterText", counterText.gameObject.AddComponent<TextAnimator_TMP>());
            Set(counter, "showCounterAtKills", 3);
            Set(counter, "killGoal", 50);
            var goalPool = (List<EnemyType>)Get(counter, "goalEnemyPool");
            goalPool.Add(GameAssets.EnemyTypes[EnemyId.DodgingGoblin]);
            goalPool.Add(GameAssets.EnemyTypes[EnemyId.BombGoblin]);

            RectTransform slots = Rect("Save Slots", canvas.transform);
            // Slots are numbered 1 to 3, which gives the profiles profile1, profile2 and profile3.
            for (int i = 1; i <= 3; i++) SaveSlot(slots, i);

            Button sandbox = Button("Sandbox", canvas.transform, "Sandbox");
            sandbox.gameObject.AddComponent<SandboxModeButton>();
            Text("Version", canvas.transform).gameObject.AddComponent<VersionText>();
            SettingsMenu.Menu(canvas.transform);
        }

        /// <summary>
        /// Instantiate names the copy with a "(Clone)" suffix, so the prefab's name is restored.
        /// The variant differs from the prefab only in respawnChance set to 1 and respawnSpeed set
        /// to 2.
        /// </summary>
        private static Defender Respawning(DefenderType type, Transform holder)
        {
            Defender prefab = GameAssets.DefenderPrefabs[type];
            Defender variant = Object.Instantiate(prefab, holder);
            variant.name = prefab.name;
            variant.respawnChance = 1f;
            variant.respawnSpeed = 2f;
            return variant;
        }

        private static void SaveSlot(Transform parent, int index)
        {
            // Each slot panel gets a load button holding Title and Detail texts, plus Delete, OK
            // and Cancel buttons. For example, index 2 produces "Slot 2" with profileName
            // "profile2".
            var panel = Rect($"Slot {index}", parent).gameObject.AddComponent<SaveSlotPanel>();
            Button load = Button("Load", panel.transform);
            var loadSave = load.gameObject.AddComponent<LoadSaveButton>();
            Set(loadSave, "profileName", $"profile{index}");
            Set(loadSave, "titleText", Text("Title", load.transform));
            Set(loadSave, "detailText", Text("Detail", load.transform));
            Set(panel, "loadSaveButton", loadSave);
            Set(panel, "deleteButton", Button("Delete", panel.transform, "Delete"));
            Set(panel, "okButton", Button("OK", panel.transform, "OK"));
            Set(panel, "cancelButton", Button("Cancel", panel.transform, "Cancel"));
        }
    }
}
