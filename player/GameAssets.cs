// The game's assets in their plainest form, made once and kept across scenes as a Unity project's asset files are:
// blank sprites, the enemy and defender prefabs (under an inactive holder, so they never wake) and their
// ScriptableObjects.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;
using static Player.Build;

namespace Player
{
    public static class GameAssets
    {
        private static GameObject holder;

        public static Sprite BlankSprite { get; private set; }
        public static readonly Dictionary<EnemyId, EnemyType> EnemyTypes = new Dictionary<EnemyId, EnemyType>();
        public static readonly Dictionary<DefenderType, Defender> DefenderPrefabs = new Dictionary<DefenderType, Defender>();
        public static readonly Dictionary<DefenderType, DefenderDefinition> DefenderDefinitions = new Dictionary<DefenderType, DefenderDefinition>();
        public static readonly List<Level> Levels = new List<Level>();
        public static DamageNumber DamageNumberPrefab { get; private set; }
        public static GoldCoin GoldCoinPrefab { get; private set; }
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

            AddEnemy(EnemyId.NormalGoblin, "Goblin", hits: 300, damage: 30, speed: 1.2f, cost: 5, value: 5);
            AddEnemy(EnemyId.ArcherGoblin, "Goblin Archer", hits: 200, damage: 50, speed: 1.1f, cost: 8, value: 6, ranged: true);

            AddDefender(DefenderType.Scout, "Scout", hits: 300, damage: 60, speed: 2.2f, cost: 10);
            AddDefender(DefenderType.Knight, "Knight", hits: 600, damage: 120, speed: 1.6f, cost: 10);
            AddDefender(DefenderType.GoldenKnight, "Golden Knight", hits: 900, damage: 180, speed: 1.6f, cost: 10);
            AddDefender(DefenderType.ShadowKnight, "Shadow Knight", hits: 700, damage: 160, speed: 1.8f, cost: 20);
            AddDefender(DefenderType.Paladin, "Paladin", hits: 900, damage: 140, speed: 1.4f, cost: 25);
            AddDefender(DefenderType.Swordsman, "Swordsman", hits: 500, damage: 110, speed: 1.7f, cost: 12);
            AddDefender(DefenderType.Pikeman, "Pikeman", hits: 500, damage: 100, speed: 1.5f, cost: 15);
            AddDefender(DefenderType.Tank, "Tank", hits: 2500, damage: 150, speed: 1.0f, cost: 40);
            AddDefender(DefenderType.Necrospawn, "Necrospawn", hits: 250, damage: 60, speed: 1.6f, cost: 5);
            AddDefender(DefenderType.Archer, "Archer", hits: 300, damage: 80, speed: 1.5f, cost: 15, ranged: true);
            AddDefender(DefenderType.FireArcher, "Fire Archer", hits: 300, damage: 80, speed: 1.5f, cost: 20, ranged: true);
            AddDefender(DefenderType.Ranger, "Ranger", hits: 300, damage: 90, speed: 1.6f, cost: 20, ranged: true);
            AddDefender(DefenderType.Crossbow, "Crossbowman", hits: 350, damage: 140, speed: 1.3f, cost: 25, ranged: true);
            AddDefender(DefenderType.Mage, "Mage", hits: 250, damage: 120, speed: 1.3f, cost: 25, ranged: true);
            AddDefender(DefenderType.Pyromancer, "Pyromancer", hits: 300, damage: 100, speed: 1.3f, cost: 30, ranged: true);
            AddDefender(DefenderType.Healer, "Healer", hits: 300, damage: 60, speed: 1.4f, cost: 20, ranged: true);
            AddDefender(DefenderType.Necromancer, "Necromancer", hits: 300, damage: 70, speed: 1.3f, cost: 30, ranged: true);
            AddDefender(DefenderType.ElectroMage, "Electro Mage", hits: 300, damage: 90, speed: 1.3f, cost: 30, ranged: true);
            AddDefender(DefenderType.Ballista, "Ballista", hits: 800, damage: 250, speed: 0.8f, cost: 40, ranged: true);
            AddDefender(DefenderType.Trapper, "Trapper", hits: 300, damage: 60, speed: 1.5f, cost: 20, ranged: true);
            AddDefender(DefenderType.Banner, "Banner", hits: 600, damage: 40, speed: 1.2f, cost: 30);

            GameObject number = Go("DamageNumber", holder.transform);
            DamageNumberPrefab = number.AddComponent<DamageNumber>();
            Set(DamageNumberPrefab, "text", number.AddComponent<TMPro.TextMeshProUGUI>());

            GameObject coin = Go("GoldCoin", holder.transform);
            coin.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            coin.AddComponent<CircleCollider2D>().radius = 0.5f;
            GoldCoinPrefab = coin.AddComponent<GoldCoin>();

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

            Level a1 = AddLevel("A1", LevelMode.Defend, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ArcherGoblin);
            Level a2 = AddLevel("A2", LevelMode.Defend, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ArcherGoblin);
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
        // A6 Attack with a crowned boss (their bases hold out long: the bosses decide them), then the outro level G9. The sandbox level stands outside the campaign.
        private const int BossLevelBaseHealth = 1000;

        private static void ModeLevels(Level previous)
        {
            // Plain goblins stand in for the bosses until the unit roster's special enemies take these two places.
            EnemyType boss = EnemyTypes[EnemyId.NormalGoblin];
            EnemyType crownedBoss = CrownCarrier(EnemyTypes[EnemyId.NormalGoblin]);

            Level attack = AddLevel("A3", LevelMode.Attack, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ArcherGoblin);
            attack.enemyBaseHealth = 20;
            Level hill = AddLevel("A4", LevelMode.Both, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ArcherGoblin);
            hill.maxCredits = 60f;
            hill.centerIdleRadiusRange = new Vector2(0.5f, 1.5f);
            Level bossLevel = AddLevel("A5", LevelMode.Attack, LevelBiome.Swamp, EnemyId.NormalGoblin);
            bossLevel.boss = boss;
            bossLevel.enemyBaseHealth = BossLevelBaseHealth;
            bossLevel.maxCredits = 40f;
            Level crownLevel = AddLevel("A6", LevelMode.Attack, LevelBiome.Swamp, EnemyId.NormalGoblin);
            crownLevel.crownedBoss = crownedBoss;
            crownLevel.enemyBaseHealth = BossLevelBaseHealth;
            crownLevel.maxCredits = 40f;
            Level outro = AddLevel("G9", LevelMode.Attack, LevelBiome.Swamp, EnemyId.NormalGoblin, EnemyId.ArcherGoblin);
            outro.boss = boss;
            outro.enemyBaseHealth = BossLevelBaseHealth;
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

        // An enemy that carries the crown: a copy of the type's prefab that drops it.
        private static EnemyType CrownCarrier(EnemyType type)
        {
            GameObject prefab = Object.Instantiate(type.prefab, holder.transform);
            prefab.name = "Crowned " + type.name;
            prefab.GetComponent<Enemy>().dropCurrency = CurrencyType.Crowns;
            var carrier = ScriptableObject.CreateInstance<EnemyType>();
            carrier.name = prefab.name;
            carrier.description = type.description;
            carrier.prefab = prefab;
            carrier.cost = type.cost;
            return carrier;
        }

        private static Level AddLevel(string id, LevelMode mode, LevelBiome biome, params EnemyId[] enemies)
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = id;
            level.levelId = id;
            level.levelName = id;
            level.mode = mode;
            level.biome = biome;
            level.scene = LevelScene.None;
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

        private static void Attack(GameObject go, Unit unit, bool ranged)
        {
            unit.spriteRenderer = go.GetComponentInChildren<SpriteRenderer>(true);
            if (!ranged)
            {
                go.AddComponent<MeleeUnitAttack>();
                return;
            }
            unit.attackRange = 5f;
            unit.maxAttackDistance = 6f;
            var spawner = go.AddComponent<ProjectileSpawner>();
            var attack = go.AddComponent<ProjectileUnitAttack>();
            attack.projectileSpawner = spawner;
            attack.maxRange = 5f;
        }

        private static void AddEnemy(EnemyId id, string name, int hits, int damage, float speed, int cost, int value, bool ranged = false)
        {
            GameObject go = Prefab(name);
            var enemy = go.AddComponent<Enemy>();
            enemy.maxHits = hits;
            enemy.damage = damage;
            enemy.speed = speed;
            enemy.baseValue = value;
            Attack(go, enemy, ranged);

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
        }

        private static void AddDefender(DefenderType type, string name, int hits, int damage, float speed, int cost, bool ranged = false)
        {
            GameObject go = Prefab(name);
            var defender = go.AddComponent<Defender>();
            defender.defenderType = type;
            defender.maxHits = hits;
            defender.damage = damage;
            defender.speed = speed;
            Attack(go, defender, ranged);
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
        }

        // ----- the skill tree: its data file, a node and a connection line -----

        public static TextAsset SkillTreeCsv { get; private set; }
        public static SkillNodeIcon NodeIconPrefab { get; private set; }
        public static SkillTreeLine LinePrefab { get; private set; }
        public static SkillTreeCurrencyRow CostRowPrefab { get; private set; }

        private static void SkillTreeAssets()
        {
            SkillTreeCsv = new TextAsset(System.IO.File.ReadAllText(DataFile("SkillTree.csv")));

            GameObject node = Go("Node", holder.transform);
            NodeIconPrefab = node.AddComponent<SkillNodeIcon>();
            NodeIconPrefab.outlineSprite = node.AddComponent<SpriteRenderer>();
            NodeIconPrefab.outlineSprite.sprite = BlankSprite;
            Set(NodeIconPrefab, "iconSprite", Go("Icon", node.transform).AddComponent<SpriteRenderer>());
            node.AddComponent<CircleCollider2D>().radius = 0.5f;

            LinePrefab = Go("Line", holder.transform).AddComponent<SkillTreeLine>();
            Set(LinePrefab, "backgroundLine", Vine("Background", LinePrefab.transform));
            Set(LinePrefab, "mainLine", Vine("Main", LinePrefab.transform));

            CostRowPrefab = Rect("Cost", holder.transform).gameObject.AddComponent<SkillTreeCurrencyRow>();
            Set(CostRowPrefab, "text", Text("Text", CostRowPrefab.transform));
        }

        private static VineLineRenderer Vine(string name, Transform parent)
        {
            GameObject go = Go(name, parent);
            var vine = go.AddComponent<VineLineRenderer>();
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            Set(vine, "lineRenderer", line);
            return vine;
        }

        /// <summary>A file of src/Data/, found above the program's folder or the current folder.</summary>
        private static string DataFile(string name)
        {
            foreach (string start in new[] { System.AppContext.BaseDirectory, System.IO.Directory.GetCurrentDirectory() })
            {
                for (var directory = new System.IO.DirectoryInfo(start); directory != null; directory = directory.Parent)
                {
                    string candidate = System.IO.Path.Combine(directory.FullName, "src", "Data", name);
                    if (System.IO.File.Exists(candidate)) return candidate;
                }
            }
            throw new System.IO.FileNotFoundException("src/Data/" + name);
        }

        // ----- the army: spells and auras to choose, the composer's slots, unit tooltips and skill point rows -----

        public static readonly List<SpellDefinition> SpellDefinitions = new List<SpellDefinition>();
        public static readonly List<AuraDefinition> AuraDefinitions = new List<AuraDefinition>();
        public static ArmyComposerDragSlot DragSlotPrefab { get; private set; }
        public static ArmyComposerDropoffSpot DropoffSpotPrefab { get; private set; }
        public static StatRow StatRowPrefab { get; private set; }
        public static UnitSPRow SPRowPrefab { get; private set; }

        private static void ArmyAssets()
        {
            SpellDefinitions.Clear();
            AuraDefinitions.Clear();
            AddSpell<ArrowRainSpell>(SpellType.ArrowSpell, "Arrow Rain", "spell.arrow");
            AddSpell<PoisonSpell>(SpellType.PoisonSpell, "Poison Cloud", "spell.poison");
            AddSpell<FireSpell>(SpellType.FireSpell, "Fire Storm", "spell.fire");
            foreach (AuraType type in new[] { AuraType.Strength, AuraType.Heal, AuraType.Full })
            {
                var aura = ScriptableObject.CreateInstance<AuraDefinition>();
                aura.name = type + " Aura";
                aura.auraType = type;
                aura.icon = BlankSprite;
                aura.localizedName = Localized("aura." + type.ToString().ToLowerInvariant());
                AuraDefinitions.Add(aura);
            }
            AuraObject("Banner Aura", AuraType.Banner, DefenderPrefabs[DefenderType.Banner].transform);

            DragSlotPrefab = Slot<ArmyComposerDragSlot>("Drag Slot");
            DropoffSpotPrefab = Slot<ArmyComposerDropoffSpot>("Dropoff Spot");
            Set(DropoffSpotPrefab, "lockedImage", Image("Locked", DropoffSpotPrefab.transform));

            StatRowPrefab = Rect("Stat", holder.transform).gameObject.AddComponent<StatRow>();
            Set(StatRowPrefab, "statNameText", Text("Name", StatRowPrefab.transform));
            Set(StatRowPrefab, "amountText", Text("Amount", StatRowPrefab.transform));

            SPRowPrefab = Rect("SP Row", holder.transform).gameObject.AddComponent<UnitSPRow>();
            SPRowPrefab.gameObject.AddComponent<UnityEngine.UI.Image>();
            Set(SPRowPrefab, "unitNameText", Text("Name", SPRowPrefab.transform));
            Set(SPRowPrefab, "amountText", Text("Amount", SPRowPrefab.transform));
            var change = Rect("Research Change", SPRowPrefab.transform).gameObject.AddComponent<UnitSPRowInfoHover>();
            Set(change, "statText", Text("Stat", change.transform));
            Set(change, "changeText", Text("Change", change.transform));
            Set(change, "canvasGroup", change.gameObject.AddComponent<CanvasGroup>());
            Set(SPRowPrefab, "infoHover", change);
        }

        private static void AddSpell<T>(SpellType type, string name, string key) where T : CursorPlacedSpell
        {
            GameObject go = Go(name, holder.transform);
            var spell = go.AddComponent<T>();
            Set(spell, "windUpDuration", 0.5f);
            var definition = ScriptableObject.CreateInstance<SpellDefinition>();
            definition.name = name;
            definition.spellType = type;
            definition.icon = BlankSprite;
            definition.localizedName = Localized(key);
            definition.prefab = spell;
            SpellDefinitions.Add(definition);
        }

        /// <summary>An aura on our side: a circle shown around its holder (the base's spell auras, the banner).</summary>
        public static Aura AuraObject(string name, AuraType type, Transform parent)
        {
            GameObject go = Go(name, parent);
            go.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            var aura = go.AddComponent<Aura>();
            Set(aura, "auraType", type);
            Set(aura, "targetFaction", UnitFaction.Defender);
            Set(aura, "baseDetectionRange", 6f);
            return aura;
        }

        /// <summary>A composer slot: its background takes the pointer, the item shows the option's icon, an alert marks new ones.</summary>
        private static T Slot<T>(string name) where T : ArmyComposerOutlinedSlot
        {
            RectTransform rect = Rect(name, holder.transform);
            rect.gameObject.AddComponent<UnityEngine.UI.Outline>();
            var slot = rect.gameObject.AddComponent<T>();
            Set(slot, "backgroundImage", Image("Background", rect));
            Set(slot, "itemImage", Image("Item", rect));
            Set(slot, "alertIndicator", GameMenus.Alert(rect));
            return slot;
        }
    }
}
