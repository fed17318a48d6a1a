// The game's assets in their plainest form, made once and kept across scenes as a Unity project's asset files are:
// blank sprites, the enemy and defender prefabs (under an inactive holder, so they never wake) and their
// ScriptableObjects.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;
using static Player.Build;

namespace Player
{
    public static partial class GameAssets
    {
        private static GameObject holder;

        public static Sprite BlankSprite { get; private set; }
        public static readonly Dictionary<EnemyId, EnemyType> EnemyTypes = new Dictionary<EnemyId, EnemyType>();
        public static readonly Dictionary<DefenderType, Defender> DefenderPrefabs = new Dictionary<DefenderType, Defender>();
        public static readonly Dictionary<DefenderType, DefenderDefinition> DefenderDefinitions = new Dictionary<DefenderType, DefenderDefinition>();
        public static readonly List<Level> Levels = new List<Level>();
        public static DamageNumber DamageNumberPrefab { get; private set; }
        public static GoldCoin GoldCoinPrefab { get; private set; }
        public static Pickup RubyPrefab { get; private set; }
        public static Pickup DiamondPrefab { get; private set; }
        public static BloodDecal BloodDecalPrefab { get; private set; }
        public static ParticleSystem BloodImpactPrefab { get; private set; }
        public static DamageBreakdownSegment SegmentPrefab { get; private set; }
        public static DamageBreakdownRow BreakdownRowPrefab { get; private set; }
        public static UnitLevelRow UnitLevelRowPrefab { get; private set; }
        public static readonly Dictionary<LevelBiome, Sprite> BiomeSprites = new Dictionary<LevelBiome, Sprite>();
        public static CompendiumCell CompendiumCellPrefab { get; private set; }
        public static Level SandboxLevel { get; private set; }
        public static CrownPickup CrownPrefab { get; private set; }
        public static UnityEngine.UI.Button SandboxButtonPrefab { get; private set; }
        public static GameObject RingCrownPrefab { get; private set; }

        /// <summary>Makes the assets unless they exist (a Runtime.Reset destroys them).</summary>
        public static void Ensure()
        {
            if (holder != null) return;
            EnemyTypes.Clear();
            DefenderPrefabs.Clear();
            DefenderDefinitions.Clear();
            Levels.Clear();
            holder = Runtime.CreatePrefabHolder("Prefabs");
            BlankSprite = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 32f);
            BlankSprite.name = "Blank";

            Units();

            GameObject number = Go("DamageNumber", holder.transform);
            DamageNumberPrefab = number.AddComponent<DamageNumber>();
            Set(DamageNumberPrefab, "text", number.AddComponent<TMPro.TextMeshProUGUI>());

            GameObject coin = Go("GoldCoin", holder.transform);
            coin.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            coin.AddComponent<CircleCollider2D>().radius = 0.5f;
            GoldCoinPrefab = coin.AddComponent<GoldCoin>();
            RubyPrefab = AddPickup("Ruby", Research.AutomaticRubyPickup);
            DiamondPrefab = AddPickup("Diamond", Research.AutomaticDiamondPickup);

            GameObject decal = Go("BloodDecal", holder.transform);
            decal.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            BloodDecalPrefab = decal.AddComponent<BloodDecal>();
            BloodImpactPrefab = Go("BloodImpact", holder.transform).AddComponent<ParticleSystem>();

            SegmentPrefab = Rect("Segment", holder.transform).gameObject.AddComponent<DamageBreakdownSegment>();
            Set(SegmentPrefab, "rectTransform", SegmentPrefab.transform);
            Set(SegmentPrefab, "image", SegmentPrefab.gameObject.AddComponent<UnityEngine.UI.Image>());
            Set(SegmentPrefab, "percentageText", Text("Percentage", SegmentPrefab.transform));
            BreakdownRowPrefab = Rect("Dealer", holder.transform).gameObject.AddComponent<DamageBreakdownRow>();
            Set(BreakdownRowPrefab, "colourMarker", Image("Marker", BreakdownRowPrefab.transform));
            Set(BreakdownRowPrefab, "icon", Image("Icon", BreakdownRowPrefab.transform));
            Set(BreakdownRowPrefab, "nameText", Text("Name", BreakdownRowPrefab.transform));
            Set(BreakdownRowPrefab, "damageText", Text("Damage", BreakdownRowPrefab.transform));
            UnitLevelRowPrefab = Rect("Unit Level", holder.transform).gameObject.AddComponent<UnitLevelRow>();
            Set(UnitLevelRowPrefab, "icon", Image("Icon", UnitLevelRowPrefab.transform));
            Set(UnitLevelRowPrefab, "levelText", Text("Level", UnitLevelRowPrefab.transform));
            Set(UnitLevelRowPrefab, "newLevelText", Text("New Level", UnitLevelRowPrefab.transform));
            Set(UnitLevelRowPrefab, "gainedXpText", Text("Gained XP", UnitLevelRowPrefab.transform));
            Set(UnitLevelRowPrefab, "levelProgressSlider", Rect("XP", UnitLevelRowPrefab.transform).gameObject.AddComponent<UnityEngine.UI.Slider>());

            // A Defend level is won when its boss falls: A1 sends a hundred credits of goblins, then the goblin wagon, which
            // scouts with a little research bring down; A2's goblin chief takes knights.
            Level a1 = AddLevel("A1", LevelMode.Defend, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ArcherGoblin);
            a1.boss = EnemyTypes[EnemyId.GoblinWagon];
            a1.maxCredits = 100f;
            Level a2 = AddLevel("A2", LevelMode.Defend, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ArcherGoblin);
            a2.boss = EnemyTypes[EnemyId.GoblinChief];
            a1.unlocksWhenCompleted.Add(a2);
            MenuAssets();
            SkillTreeAssets();
            ArmyAssets();
            ModeLevels(a2);
            AddInputIcons();
            OutroAssets();
        }

        // The crown the outro's ring is made of: a sprite.
        private static void OutroAssets()
        {
            RingCrownPrefab = Go("Ring Crown", holder.transform);
            RingCrownPrefab.AddComponent<SpriteRenderer>().sprite = BlankSprite;
        }

        // The menus' assets: a sprite per biome (the map's info panel and popup), the compendium's cell, and each enemy
        // description's name key (the compendium reads its description under the name key + ".description").
        private static void MenuAssets()
        {
            BiomeSprites.Clear();
            foreach (LevelBiome biome in System.Enum.GetValues(typeof(LevelBiome)))
            {
                BiomeSprites[biome] = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 32f);
                BiomeSprites[biome].name = biome.ToString();
            }
            foreach (EnemyType type in EnemyTypes.Values)
            {
                type.description.localizedName = Localized("enemy." + type.description.enemyId.ToString().ToLowerInvariant());
            }

            UnityEngine.UI.Button cell = Button("Cell", holder.transform);
            CompendiumCellPrefab = cell.gameObject.AddComponent<CompendiumCell>();
            Set(CompendiumCellPrefab, "button", cell);
            Set(CompendiumCellPrefab, "enemyImage", Image("Enemy", cell.transform));
            Set(CompendiumCellPrefab, "alertIndicator", GameMenus.Alert(cell.transform));
        }

        /// <summary>The input prompts' catalog, loaded by InputIconCatalog.Default from Resources: keyboard keys show their names.</summary>
        private static void AddInputIcons()
        {
            var keyboard = ScriptableObject.CreateInstance<InputIconSet>();
            ((List<InputIconSet.ControlPresentation>)Get(keyboard, "controls")).Add(new InputIconSet.ControlPresentation
            {
                controlPath = "<Keyboard>/space",
                localizedName = Localized("input.key.space"),
                fallbackText = "Space"
            });
            Runtime.RegisterResource("InputIconCatalog", Set(ScriptableObject.CreateInstance<InputIconCatalog>(), "keyboardMouse", keyboard));
        }

        // After A2, one level of each mode the game plays its own way, each unlocking the next: A3 Attack (the enemy
        // base), A4 Both (king of the hill, won when its credits are spent and its enemies dead), A5 Attack with a boss,
        // A6 Attack with a crowned boss (their bases hold out long: the bosses decide them), then the outro level G9, whose
        // boss is the cursed king (its base outlasts the king's hands). The sandbox level stands outside the campaign.
        // Their pools bring the rest of the roster before the outro, in waves of at least 20 credits (the default 6 buys
        // only goblins). A pool is what a level records as met, even its enemies dearer than its waves: the chief, the
        // crown carrier and the cursed king come as bosses, the dragon with the wave a destroyed base lets out.
        private const int BossLevelBaseHealth = 1000;

        private static void ModeLevels(Level previous)
        {
            EnemyType boss = EnemyTypes[EnemyId.GoblinChief];
            EnemyType crownedBoss = EnemyTypes[EnemyId.CrownCarrier];

            Level attack = AddLevel("A3", LevelMode.Attack, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ArcherGoblin,
                EnemyId.DodgingGoblin, EnemyId.HookGoblin, EnemyId.BombGoblin, EnemyId.Dragon);
            attack.enemyBaseHealth = 20;
            Level hill = AddLevel("A4", LevelMode.Both, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ArcherGoblin,
                EnemyId.GoblinShaman, EnemyId.BoarRider);
            hill.maxCredits = 60f;
            hill.centerIdleRadiusRange = new Vector2(0.5f, 1.5f);
            Level bossLevel = AddLevel("A5", LevelMode.Attack, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.GoblinWagon,
                EnemyId.GoblinChief);
            bossLevel.boss = boss;
            bossLevel.enemyBaseHealth = BossLevelBaseHealth;
            bossLevel.maxCredits = 40f;
            Level crownLevel = AddLevel("A6", LevelMode.Attack, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ChessRook,
                EnemyId.ChessBishop, EnemyId.ChessKnight, EnemyId.ChessQueen, EnemyId.ChessKing, EnemyId.CrownCarrier);
            crownLevel.crownedBoss = crownedBoss;
            crownLevel.enemyBaseHealth = BossLevelBaseHealth;
            crownLevel.maxCredits = 40f;
            Level outro = AddLevel("G9", LevelMode.Attack, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ArcherGoblin,
                EnemyId.CursedKing);
            outro.boss = EnemyTypes[EnemyId.CursedKing];
            outro.enemyBaseHealth = 5 * BossLevelBaseHealth;
            foreach (Level level in new[] { attack, hill, bossLevel, crownLevel })
            {
                level.overwriteEnemySpawningValues = true;
                level.minWaveBudget = 20f;
            }
            foreach (Level level in new[] { attack, hill, bossLevel, crownLevel, outro })
            {
                previous.unlocksWhenCompleted.Add(level);
                previous = level;
            }

            SandboxLevel = AddLevel("Sandbox", LevelMode.Defend, LevelBiome.Swamp);
            Levels.Remove(SandboxLevel);

            GameObject crown = Prefab("Crown");
            CrownPrefab = crown.AddComponent<CrownPickup>();
            CrownPrefab.crownSpriteRenderer = crown.GetComponentInChildren<SpriteRenderer>(true);
            CrownPrefab.clickParticles = crown.AddComponent<ParticleSystem>();

            SandboxButtonPrefab = Button("Spawn", holder.transform, "");
        }

        private static Level AddLevel(string id, LevelMode mode, LevelBiome biome, params EnemyId[] enemies)
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = id;
            level.levelId = id;
            level.levelName = id;
            level.mode = mode;
            level.biome = biome;
            level.scene = LevelScene.Swamp;
            level.score = LevelScore.Swamp;
            foreach (EnemyId enemy in enemies)
            {
                level.enemyPool.Add(new EnemyPoolEntry { enemyType = EnemyTypes[enemy], weight = 1f });
            }
            Levels.Add(level);
            return level;
        }

        private static GameObject Prefab(string name)
        {
            GameObject go = Go(name, holder.transform);
            GameObject sprite = Go("Sprite", go.transform);
            sprite.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            go.AddComponent<CircleCollider2D>().radius = 0.4f;
            return go;
        }

        // The coin pool's rarer coins: a pickup that drifts toward the centre, collected by a click or by its magnet research.
        private static Pickup AddPickup(string name, Research magnet)
        {
            return Set(Prefab(name).AddComponent<Pickup>(), "automaticPickupResearch", magnet);
        }

        private static Enemy AddEnemy(EnemyId id, string name, int hits, int damage, float speed, int cost, int value)
        {
            GameObject go = Prefab(name);
            var enemy = go.AddComponent<Enemy>();
            enemy.maxHits = hits;
            enemy.damage = damage;
            enemy.speed = speed;
            enemy.baseValue = value;
            enemy.spriteRenderer = go.GetComponentInChildren<SpriteRenderer>(true);

            var description = ScriptableObject.CreateInstance<EnemyDescription>();
            description.name = name;
            description.enemyId = id;
            description.icon = BlankSprite;
            Set(enemy, "description", description);

            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = name;
            type.description = description;
            type.prefab = go;
            type.cost = cost;
            EnemyTypes[id] = type;
            return enemy;
        }

        private static Defender AddDefender(DefenderType type, string name, int hits, int damage, float speed, int cost)
        {
            GameObject go = Prefab(name);
            var defender = go.AddComponent<Defender>();
            defender.defenderType = type;
            defender.maxHits = hits;
            defender.damage = damage;
            defender.speed = speed;
            defender.spriteRenderer = go.GetComponentInChildren<SpriteRenderer>(true);
            DefenderPrefabs[type] = defender;

            var definition = ScriptableObject.CreateInstance<DefenderDefinition>();
            definition.name = name;
            definition.type = type;
            definition.icon = BlankSprite;
            definition.prefab = defender;
            definition.localizedName = Localized(type == DefenderType.Pikeman ? "unit.pike"
                : type == DefenderType.Crossbow ? "unit.crossbowman"
                : LocalizationHelper.UnitNamePrefix + type.ToString().ToLowerInvariant());
            Set(definition, "startingTroopCost", cost);
            DefenderDefinitions[type] = definition;
            return defender;
        }
    }
}
