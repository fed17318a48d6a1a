// Builds the scene Game, where the runs are played: the managers, the tower and its base, the HUD with the troop
// buttons, the game-over screen and the level set, wired as the scene file wires them.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Player.Build;

namespace Player
{
    public static class GameScene
    {
        /// <summary>
        /// GameAssets.Ensure runs first because every later step reads GameAssets. The camera
        /// returned by CameraAndEvents is the one later given to the fader as the main game camera.
        /// </summary>
        public static void Build()
        {
            GameAssets.Ensure();
            Common.Persistent();
            Camera camera = Common.CameraAndEvents();

            // The level manager takes every level in GameAssets.Levels in the same order the map
            // uses to place its buttons. The StoryManager is added here so GameMenus can find it
            // later.
            var levels = Add<LevelManager>("LevelManager");
            levels.levels.AddRange(GameAssets.Levels);
            Add<StoryManager>("StoryManager");

            // Several managers share one Managers object. UnitEffects reads the ExplosionManager,
            // FlameManager and DefenderManager back with GetComponent, so it must come after all
            // three are added.
            var managers = Go("Managers");
            var enemyManager = managers.AddComponent<EnemyManager>();
            var defenderManager = managers.AddComponent<DefenderManager>();
            // One prefab entry is added per value of GameAssets.DefenderPrefabs, in its
            // enumeration order.
            foreach (Defender prefab in GameAssets.DefenderPrefabs.Values)
            {
                defenderManager.defenderPrefabs.Add(new DefenderPrefabEntry { prefab = prefab });
            }
            managers.AddComponent<ExplosionManager>();
            managers.AddComponent<FlameManager>();
            UnitEffects(managers);
            // The pool starts with 20 coins. Its three options are a plain coin tinted gold (1,
            // 0.84, 0) with BlankSprite, a ruby prefab worth 5 and a diamond prefab worth 25. The
            // plain coin's value is left at its field's default.
            var coinPool = managers.AddComponent<GoldCoinPool>();
            coinPool.goldCoinPrefab = GameAssets.GoldCoinPrefab;
            coinPool.initialPoolSize = 20;
            coinPool.coinOptions.Add(new GoldCoinPool.CoinOption { sprite = GameAssets.BlankSprite, color = new Color(1f, 0.84f, 0f) });
            coinPool.coinOptions.Add(new GoldCoinPool.CoinOption { prefab = GameAssets.RubyPrefab, value = 5 });
            coinPool.coinOptions.Add(new GoldCoinPool.CoinOption { prefab = GameAssets.DiamondPrefab, value = 25 });
            managers.AddComponent<CameraController>();
            HitEffects(managers);

            // The army composer, boss spawner and king-of-the-hill manager live on the
            // GameManager's own object. The composer's defender definitions come from
            // GameAssets.DefenderDefinitions, the same source the game-over unit panel is given.
            var gameManager = Add<GameManager>("GameManager");
            gameManager.defenderManager = defenderManager;
            gameManager.goldCoinPool = coinPool;
            var armyComposer = gameManager.gameObject.AddComponent<ArmyComposer>();
            var definitions = (System.Collections.Generic.List<DefenderDefinition>)Get(armyComposer, "defenderDefinitions");
            definitions.AddRange(GameAssets.DefenderDefinitions.Values);
            gameManager.armyComposer = armyComposer;
            gameManager.bossSpawner = gameManager.gameObject.AddComponent<BossSpawner>();
            gameManager.kingOfTheHillManager = gameManager.gameObject.AddComponent<KingOfTheHillManager>();

            // Base and tower refer to each other: the tower is built as a child of the base, then
            // given to both the GameManager and the base.
            var baseObject = Add<Base>("Base");
            gameManager.baseObject = baseObject;
            gameManager.tower = Tower(baseObject.transform);
            baseObject.tower = gameManager.tower;

            Canvas hud = Canvas("HUD");
            gameManager.goldText = Text("Gold", hud.transform);
            gameManager.baseHPText = Text("Tower HP", hud.transform);
            gameManager.troopsText = Text("Troops", hud.transform);
            gameManager.killsText = Text("Kills", hud.transform);
            // The tower HP indicator is the Tower HP text's own rect, not a separate object.
            gameManager.towerHPIndicatorRect = (RectTransform)gameManager.baseHPText.transform;
            RectTransform troopBar = Rect("Troop Buttons", hud.transform);
            // Exactly four troop buttons are made, for slots 1 to 4: i = 0 makes "Troop 1" and i =
            // 3 makes "Troop 4".
            gameManager.spawnUnitButtons = new SpawnUnitButton[4];
            for (int i = 0; i < 4; i++) gameManager.spawnUnitButtons[i] = TroopButton(troopBar, i + 1);
            gameManager.endRunButton = Button("End Run", hud.transform, "End run");
            // Idle mode is a toggle built in the off state.
            gameManager.idleMode = Toggle("Idle Mode", hud.transform);

            // The fader is a child of the HUD, and its fade image is an Image on its own object.
            // Its skill tree and map cameras are filled in later by GameMenus.Build.
            var fader = Add<ScreenFader>("ScreenFader", hud.transform);
            Set(fader, "fadeImage", fader.gameObject.AddComponent<Image>());
            fader.mainGameCamera = camera.gameObject;
            gameManager.screenFader = fader;
            // Settings must exist before SettingsMenu.Tabs fills it, and the troop buttons must
            // exist before SettingsMenu.InputPrompts uses them.
            gameManager.settingsUI = Settings();
            SettingsMenu.Tabs(gameManager.settingsUI);
            SettingsMenu.InputPrompts(gameManager.spawnUnitButtons);
            gameManager.gameOverUI = GameOver();
            var intro = Add<IntroManager>("Intro");
            gameManager.introManager = intro;
            // Dialog precedes GameMenus.Build, whose dialog blocker is handed to the DialogMenu
            // found in the scene. GameMenus.Build in turn precedes SkillTree and Army, which look
            // up its menus and the fader's skill tree camera.
            Dialog();
            GameMenus.Build(fader, hud.transform);
            SkillTree(fader, gameManager);
            Army(gameManager, hud.transform);
            // Spells runs after the base exists, since its auras are parented to the base. Modes
            // runs after the boss spawner and king-of-the-hill manager are added, since it
            // configures both.
            Spells(gameManager, hud.transform);
            Modes(gameManager, hud);
            Sandbox(hud);
            DevelopmentTools.Build();
            GameScenery.Build(gameManager);
            GameOutro.Build(gameManager);
        }

        // What the level modes need: the enemy base of Attack levels, the capture of the centre (0,0) in king of the hill
        // levels, the boss countdown, the crown a crowned boss drops, the win's fireworks.
        private static void Modes(GameManager gameManager, Canvas hud)
        {
            // The enemy base is a second Base of the Enemy faction, with a sprite and a circle
            // collider of radius 1.
            var enemyBase = Add<Base>("Enemy Base");
            enemyBase.faction = UnitFaction.Enemy;
            enemyBase.gameObject.AddComponent<SpriteRenderer>().sprite = GameAssets.BlankSprite;
            enemyBase.gameObject.AddComponent<CircleCollider2D>().radius = 1f;
            gameManager.enemyBaseObject = enemyBase;

            // The capture slider and its child text go to the king-of-the-hill manager by
            // reflection.
            Slider capture = Slider("Capture", hud.transform);
            Set(gameManager.kingOfTheHillManager, "captureSlider", capture);
            Set(gameManager.kingOfTheHillManager, "captureText", Text("Captured", capture.transform));

            // The boss spawner's countdown is set to 60 seconds. Its slider carries a countdown
            // text, the boss's name text and a skull icon.
            gameManager.bossSpawner.secondsUntilSpawn = 60f;
            var bossSlider = Slider("Boss", hud.transform).gameObject.AddComponent<BossSpawnSlider>();
            Set(bossSlider, "bossSpawner", gameManager.bossSpawner);
            Set(bossSlider, "countdownText", Text("Countdown", bossSlider.transform));
            Set(bossSlider, "bossNameText", Text("Boss Name", bossSlider.transform));
            Set(bossSlider, "skullIcon", Image("Skull", bossSlider.transform));

            gameManager.crownPrefab = GameAssets.CrownPrefab;
            // Confetti and fireworks are each a particle system on its own root object.
            gameManager.confettiParticles = Add<ParticleSystem>("Confetti");
            gameManager.fireworksParticles = Add<ParticleSystem>("Fireworks");
        }

        // The sandbox: its manager (started by the menu's sandbox button) and its panel of spawn buttons and sliders.
        private static void Sandbox(Canvas hud)
        {
            // The sandbox manager is given the HUD canvas to disable and the sandbox level from
            // GameAssets.
            var manager = Add<SandboxModeManager>("SandboxModeManager");
            Set(manager, "sandboxLevel", GameAssets.SandboxLevel);
            Set(manager, "canvasToDisable", hud);

            var ui = Add<SandboxModeUI>("SandboxModeUI");
            // The sandbox canvas is a child of the SandboxModeUI object, which is handed both the
            // canvas object and its CanvasGroup.
            Canvas canvas = Canvas("Sandbox", 8, ui.transform);
            Set(ui, "sandboxManager", manager);
            Set(ui, "canvasObject", canvas.gameObject);
            Set(ui, "canvasGroup", canvas.gameObject.AddComponent<CanvasGroup>());
            Set(ui, "enemyButtonParent", Rect("Enemies", canvas.transform));
            Set(ui, "defenderButtonParent", Rect("Defenders", canvas.transform));
            Set(ui, "buttonPrefab", GameAssets.SandboxButtonPrefab);
            Set(ui, "clearAllButton", Button("Clear", canvas.transform, "Clear all"));
            // Only the speed slider gets a new maximum. With the Slider default minimum of 0 its
            // range is 0 to 4, so halfway along gives 2, while the other sliders keep the default
            // 0 to 1.
            Slider speed = Slider("Game Speed", canvas.transform);
            speed.maxValue = 4f;
            Set(ui, "gameSpeedSlider", speed);
            Set(ui, "difficultySlider", Slider("Difficulty", canvas.transform));
            Slider enemies = Slider("Enemy Count", canvas.transform);
            Set(ui, "enemyAmountSlider", enemies);
            Set(ui, "enemyAmountText", Text("Amount", enemies.transform));
            Slider defenders = Slider("Defender Count", canvas.transform);
            Set(ui, "defenderAmountSlider", defenders);
            Set(ui, "defenderAmountText", Text("Amount", defenders.transform));
            Set(ui, "totalEnemyAmount", Text("Enemy Total", canvas.transform));
            Set(ui, "totalDefenderAmount", Text("Defender Total", canvas.transform));
        }

        // A slider 99 units wide, centred on its parent (the screen's centre): a drag to x picks the point (x - 910.5) / 99 along its range.
        private static Slider Slider(string name, Transform parent)
        {
            // The Image is added before the Slider, on the same 99 by 20 object.
            RectTransform rect = Rect(name, parent);
            rect.sizeDelta = new Vector2(99f, 20f);
            rect.gameObject.AddComponent<Image>();
            return rect.gameObject.AddComponent<Slider>();
        }

        /// <summary>What a battle's hits leave: damage numbers and blood (the menu's battle's too).</summary>
        public static void HitEffects(GameObject managers)
        {
            // Each blood pool and its spawner are given the same prefab, and the decal spawner
            // picks from a single BlankSprite. The damage number prefab is set by reflection.
            Set(managers.AddComponent<DamageNumberSpawner>(), "damageNumberPrefab", GameAssets.DamageNumberPrefab);
            managers.AddComponent<BloodDecalPool>().decalPrefab = GameAssets.BloodDecalPrefab;
            var decals = managers.AddComponent<BloodDecalSpawner>();
            decals.decalPrefab = GameAssets.BloodDecalPrefab;
            decals.bloodSprites = new[] { GameAssets.BlankSprite };
            managers.AddComponent<BloodImpactPool>().bloodImpactPrefab = GameAssets.BloodImpactPrefab;
            managers.AddComponent<BloodImpactSpawner>().bloodImpactPrefab = GameAssets.BloodImpactPrefab;
        }

        /// <summary>The prefabs the unit managers set off: explosions, the flame trap and the corpse.</summary>
        private static void UnitEffects(GameObject managers)
        {
            var explosions = managers.GetComponent<ExplosionManager>();
            // The chained assignment gives the fireball, popcorn and tesla-trap explosion slots
            // the same GameAssets.ExplosionPrefab.
            explosions.fireballExplosionPrefab = explosions.popcornExplosionPrefab = explosions.teslaTrapExplosionPrefab = GameAssets.ExplosionPrefab;
            Set(managers.GetComponent<FlameManager>(), "flameTrapPrefab", GameAssets.FlameTrapPrefab);
            // GetComponent returns null for a component not yet added, which is why Build adds
            // these managers before calling UnitEffects.
            managers.GetComponent<DefenderManager>().necroCorpsePrefab = GameAssets.CorpsePrefab;
        }

        private static Tower Tower(Transform parent)
        {
            var tower = Add<Tower>("Tower", parent);
            // ids and types are parallel arrays read with the same index, so they must have equal
            // length (ten here). A shorter types array would throw IndexOutOfRangeException.
            string[] ids = { "shadow", "base", "brick1", "brick2", "fort", "arrows", "canons", "orb", "spikes", "roof" };
            TowerLayerType[] types =
            {
                TowerLayerType.Standard, TowerLayerType.Standard, TowerLayerType.Standard, TowerLayerType.Standard,
                TowerLayerType.Standard, TowerLayerType.Arrow, TowerLayerType.Canon, TowerLayerType.Orb,
                TowerLayerType.Spikes, TowerLayerType.Standard
            };
            for (int i = 0; i < ids.Length; i++)
            {
                // Each layer is a child of the tower, added to tower.layers in the order of ids,
                // from the shadow up to the roof.
                GameObject go = Go(ids[i], tower.transform);
                var renderer = go.AddComponent<SpriteRenderer>();
                renderer.sprite = GameAssets.BlankSprite;
                var layer = go.AddComponent<TowerLayer>();
                layer.id = ids[i];
                layer.layerType = types[i];
                // The first layer, the shadow, has height 0; every other layer has 0.5.
                layer.height = i == 0 ? 0f : 0.5f;
                layer.spriteRenderer = renderer;
                // Only the four non-Standard layers (arrows, canons, orb and spikes) get range 6,
                // a ProjectileSpawner and a ProjectileUnitAttack given that spawner.
                if (types[i] != TowerLayerType.Standard)
                {
                    layer.attackRange = 6f;
                    layer.maxAttackDistance = 6f;
                    var spawner = go.AddComponent<ProjectileSpawner>();
                    go.AddComponent<ProjectileUnitAttack>().projectileSpawner = spawner;
                }
                tower.layers.Add(layer);
            }
            return tower;
        }

        private static SpawnUnitButton TroopButton(Transform parent, int slot)
        {
            // A KeyboardButtonTrigger sits on the same object as the button and the
            // SpawnUnitButton.
            Button button = Button($"Troop {slot}", parent);
            var troop = button.gameObject.AddComponent<SpawnUnitButton>();
            button.gameObject.AddComponent<KeyboardButtonTrigger>();
            Set(troop, "button", button);
            Set(troop, "unitNameText", Text("Name", button.transform));
            Set(troop, "costText", Text("Cost", button.transform));
            return troop;
        }

        private static Toggle Toggle(string name, Transform parent)
        {
            RectTransform rect = Rect(name, parent);
            rect.gameObject.AddComponent<Image>();
            var toggle = rect.gameObject.AddComponent<Toggle>();
            // Toggles start off, and the label text repeats the toggle's name.
            toggle.isOn = false;
            Text("Label", rect, name);
            return toggle;
        }

        private static SettingsScreen Settings()
        {
            // The SettingsScreen sits on the canvas, but its settingsCanvas, panelTransform and
            // CanvasGroup all refer to the inner panel.
            Canvas canvas = Canvas("Settings", 10);
            var settings = canvas.gameObject.AddComponent<SettingsScreen>();
            RectTransform panel = Rect("Panel", canvas.transform);
            settings.settingsCanvas = panel.gameObject;
            settings.panelTransform = panel;
            settings.canvasGroup = panel.gameObject.AddComponent<CanvasGroup>();
            settings.closeSettingsButton = Button("Close", panel, "Close");
            settings.endCurrentRunButton = Button("End Current Run", panel, "End run");
            settings.mainMenuButton = Button("Main Menu", panel, "Main menu");
            settings.exitGameButton = Button("Exit Game", panel, "Exit");
            return settings;
        }

        private static GameOverUI GameOver()
        {
            // Every part is wired while the canvas is active. The canvas is deactivated only at
            // the end, so the game-over screen starts hidden.
            Canvas canvas = Canvas("Game Over", 5);
            var gameOver = canvas.gameObject.AddComponent<GameOverUI>();
            Set(gameOver, "titleText", Text("Title", canvas.transform));
            Set(gameOver, "messageText", Text("Message", canvas.transform));
            Set(gameOver, "killsText", Text("Kills", canvas.transform));
            Set(gameOver, "earnedText", Text("Earned", canvas.transform));
            Set(gameOver, "continueButton", Button("Continue", canvas.transform, "Continue"));
            // The damage chart gets a bar container, a legend container and the prefabs for their
            // segments and rows.
            var chart = Rect("Damage Breakdown", canvas.transform).gameObject.AddComponent<DamageBreakdownChart>();
            Set(chart, "barContainer", Rect("Bar", chart.transform));
            Set(chart, "legendContainer", Rect("Dealers", chart.transform));
            Set(chart, "segmentPrefab", GameAssets.SegmentPrefab);
            Set(chart, "rowPrefab", GameAssets.BreakdownRowPrefab);
            Set(gameOver, "damageBreakdownChart", chart);
            // The unit level panel takes the same defender definitions as the army composer.
            var levels = Rect("Unit Levels", canvas.transform).gameObject.AddComponent<UnitLevelPanel>();
            Set(levels, "rowPrefab", GameAssets.UnitLevelRowPrefab);
            ((System.Collections.Generic.List<DefenderDefinition>)Get(levels, "defenderDefinitions")).AddRange(GameAssets.DefenderDefinitions.Values);
            canvas.gameObject.SetActive(false);
            return gameOver;
        }

        private static void Dialog()
        {
            Canvas canvas = Canvas("Dialog", 20);
            var menu = canvas.gameObject.AddComponent<DialogMenu>();
            // The portrait's image is the Image made on its own object, and its rect is its own
            // transform.
            var portrait = Image("Portrait", canvas.transform).gameObject.AddComponent<Portrait>();
            Set(portrait, "portraitImage", portrait.GetComponent<Image>());
            Set(portrait, "imageRectTransform", portrait.transform);
            var images = (System.Collections.IList)Get(portrait, "characterImages");
            // One character-image entry is made per DialogCharacter value, each with BlankSprite.
            // The object Set returns is kept and added, not the one first created.
            foreach (DialogCharacter character in System.Enum.GetValues(typeof(DialogCharacter)))
            {
                object image = System.Activator.CreateInstance(images.GetType().GetGenericArguments()[0]);
                image = Set(image, "character", character);
                images.Add(Set(image, "sprite", GameAssets.BlankSprite));
            }
            var text = Text("Dialog Text", canvas.transform);
            Set(menu, "portrait", portrait);
            Set(menu, "dialogText", text);
            // The text animator and the typewriter both sit on the dialog text's object, and a
            // DialogManager is added to the dialog canvas itself.
            Set(menu, "textAnimator", text.gameObject.AddComponent<Febucci.TextAnimatorForUnity.TextMeshPro.TextAnimator_TMP>());
            Set(menu, "typewriter", text.gameObject.AddComponent<Febucci.TextAnimatorForUnity.TypewriterComponent>());
            Set(menu, "canvasGroup", canvas.gameObject.AddComponent<CanvasGroup>());
            Set(menu, "dialogRectTransform", (RectTransform)text.transform);
            Set(menu, "startHidden", true);
            canvas.gameObject.AddComponent<DialogManager>();
        }

        // ----- the skill tree: its camera (the fader's skill tree camera), the tree shown with the menu, the menu's content -----

        private static void SkillTree(ScreenFader fader, GameManager gameManager)
        {
            // The skill tree camera is the inactive camera GameMenus.Build made for the fader, so
            // this must run after it. It is tagged MainCamera and given a SkillTreeCamera.
            gameManager.gameObject.AddComponent<SkillDescriptionManager>();
            fader.skillTreeCamera.tag = "MainCamera";
            var treeCamera = fader.skillTreeCamera.AddComponent<SkillTreeCamera>();

            // The tree wakes with the scene (its Instance set) and stays empty until the menu first opens: its loader,
            // inactive till then, fills it.
            var tree = Add<DynamicSkillTree>("Skill Tree");
            tree.nodeIconPrefab = GameAssets.NodeIconPrefab;
            tree.linePrefab = GameAssets.LinePrefab;
            // The loader is a child of the tree and receives the tree, the CSV and a default icon.
            var loader = Add<LocalSkillTreeLoader>("Loader", tree.transform);
            loader.gameObject.SetActive(false);
            loader.csvFile = GameAssets.SkillTreeCsv;
            loader.skillTree = tree;
            loader.defaultIcon = GameAssets.BlankSprite;

            // The Skilltree menu entry is found by type on the scene's GameMenuUI, and List.Find
            // returns null if no menu has that type. The tree and loader objects join the entry's
            // gameObjects, and its first canvas group is the panel made for it.
            GameMenuUI.Menu menu = Menu(GameMenuUI.MenuType.Skilltree);
            menu.gameObjects.Add(tree.gameObject);
            menu.gameObjects.Add(loader.gameObject);
            Set(treeCamera, "zoomSlider", Slider("Zoom", menu.canvasGroups[0].transform));
            SkillTreeMenu(menu.canvasGroups[0].transform);
        }

        /// <summary>The GameMenuUI entry of that menu, whose panel a builder fills.</summary>
        private static GameMenuUI.Menu Menu(GameMenuUI.MenuType type) =>
            ((System.Collections.Generic.List<GameMenuUI.Menu>)Get(Object.FindFirstObjectByType<GameMenuUI>(), "menus")).Find(menu => menu.type == type);

        private static void SkillTreeMenu(Transform panel)
        {
            // The tooltip's CanvasGroup starts at alpha 0, with interactable and raycasts left at
            // their defaults.
            var tooltip = Rect("Currency Tooltip", panel).gameObject.AddComponent<CurrencyTooltip>();
            Set(tooltip, "tooltipText", Text("Text", tooltip.transform));
            var tooltipGroup = tooltip.gameObject.AddComponent<CanvasGroup>();
            tooltipGroup.alpha = 0f;
            Set(tooltip, "canvasGroup", tooltipGroup);
            var currencies = Rect("Currencies", panel).gameObject.AddComponent<CurrencyPanel>();
            var rows = new System.Collections.Generic.List<CurrencyRow>();
            // One row is made per CurrencyType except Locked, all sharing the tooltip. Only the XP
            // row is marked initially visible.
            foreach (CurrencyType type in System.Enum.GetValues(typeof(CurrencyType)))
            {
                if (type == CurrencyType.Locked) continue;
                var row = Image(type.ToString(), currencies.transform).gameObject.AddComponent<CurrencyRow>();
                Set(row, "currencyType", type);
                Set(row, "currencyTooltip", tooltip);
                Set(row, "initiallyVisible", type == CurrencyType.XP);
                Set(row, "currencyNameText", Text("Name", row.transform));
                Set(row, "amountText", Text("Amount", row.transform));
                rows.Add(row);
            }
            // The rows go to the panel as an array, in the enum's order.
            Set(currencies, "rows", rows.ToArray());

            // Arrows at the screen's edge toward affordable nodes outside the tree's view.
            RectTransform field = Rect("Indicator Field", panel);
            // The field is sized to Screen.width by Screen.height as they are when the scene is
            // built.
            field.sizeDelta = new Vector2(Screen.width, Screen.height);
            Set(field.gameObject.AddComponent<SkillTreeIndicatorField>(), "indicatorPrefab", GameAssets.IndicatorPrefab);

            // The popup component and its CanvasGroup sit on the outer rect. All its texts and the
            // cost panel sit under the inner Popup box, which is its root.
            var popup = Rect("Skill Popup", panel).gameObject.AddComponent<SkillTreeNodePopup>();
            popup.gameObject.AddComponent<CanvasGroup>();
            RectTransform box = Rect("Popup", popup.transform);
            Set(popup, "root", box);
            Set(popup, "titleText", Text("Title", box));
            Set(popup, "descriptionText", Text("Description", box));
            Set(popup, "levelText", Text("Level", box));
            Set(popup, "statusText", Text("Status", box));
            var costs = Rect("Costs", box).gameObject.AddComponent<SkillTreeCurrencyPanel>();
            Set(costs, "rowPrefab", GameAssets.CostRowPrefab);
            Set(popup, "currencyPanel", costs);

            var skillTreeUI = panel.gameObject.AddComponent<SkillTreeUI>();
            // The continue button is made with an empty label. Its TextMeshProUGUI is found with
            // GetComponentInChildren(true), which also searches inactive children.
            skillTreeUI.continueButton = Button("Continue", panel, string.Empty);
            Set(skillTreeUI, "continueButtonText", skillTreeUI.continueButton.GetComponentInChildren<TextMeshProUGUI>(true));

            var points = Rect("Skill Points", panel).gameObject.AddComponent<UnitSPPanel>();
            Set(points, "rowPrefab", GameAssets.SPRowPrefab);
            // UnitInfo makes a new panel on each call, so the skill points panel and the army menu
            // each get their own.
            Set(points, "unitInfoPanel", UnitInfo(panel));

            // The unit-unlocked popup holds an icon image and a name text on its own object.
            var unlocked = Rect("Unit Unlocked", panel).gameObject.AddComponent<PresentImagePopup>();
            Set(unlocked, "image", Image("Icon", unlocked.transform));
            Set(unlocked, "nameText", Text("Name", unlocked.transform));
        }

        // ----- the army: the composer's spells and auras, knight logic, the HUD's unit counts and the army menu's content -----

        private static void Army(GameManager gameManager, Transform hud)
        {
            // The composer given spells and auras here is the one Build made on the GameManager,
            // and UnitLogicManager goes on that same object.
            ArmyComposer composer = gameManager.armyComposer;
            ((System.Collections.Generic.List<SpellDefinition>)Get(composer, "spellDefinitions")).AddRange(GameAssets.SpellDefinitions);
            ((System.Collections.Generic.List<AuraDefinition>)Get(composer, "auraDefinitions")).AddRange(GameAssets.AuraDefinitions);
            gameManager.gameObject.AddComponent<UnitLogicManager>();

            var counts = Rect("Unit Counts", hud).gameObject.AddComponent<UnitCountPanel>();
            RectTransform row = Rect("Unit Count", counts.transform);
            // The unit count panel's knightRow is read by reflection, and its icon and count text
            // are set on that object.
            object countRow = Get(counts, "knightRow");
            Set(countRow, "icon", Image("Icon", row));
            Set(countRow, "countText", Text("Count", row));
            // The army panel is the Army menu's first canvas group, found the same way as the
            // skill tree's.
            ArmyMenu(Menu(GameMenuUI.MenuType.Army).canvasGroups[0].transform, composer);
        }

        private static void ArmyMenu(Transform panel, ArmyComposer composer)
        {
            var menu = panel.gameObject.AddComponent<ArmyComposerMenu>();
            Set(menu, "armyComposer", composer);
            // These arrays are the menu's own, read by reflection, so writing into them fills the
            // menu's fields directly. Each needs at least four elements, one per option type, or
            // the index throws.
            var dragGrids = (ArmyComposerDragGrid[])Get(menu, "dragGrids");
            var dropoffGrids = (ArmyComposerDropoffGrid[])Get(menu, "dropoffGrids");
            ArmyComposerOptionType[] types = { ArmyComposerOptionType.Unit, ArmyComposerOptionType.SpecialUnit, ArmyComposerOptionType.Spell, ArmyComposerOptionType.Aura };
            // Each option type gets one drag grid of options and one dropoff grid of slots, named
            // after the type, such as "Spell Options" and "Spell Slots".
            for (int i = 0; i < types.Length; i++)
            {
                dragGrids[i] = Rect(types[i] + " Options", panel).gameObject.AddComponent<ArmyComposerDragGrid>();
                Set(dragGrids[i], "optionType", types[i]);
                Set(dragGrids[i], "dragSlotPrefab", GameAssets.DragSlotPrefab);
                dropoffGrids[i] = Rect(types[i] + " Slots", panel).gameObject.AddComponent<ArmyComposerDropoffGrid>();
                Set(dropoffGrids[i], "optionType", types[i]);
                Set(dropoffGrids[i], "dropoffSpotPrefab", GameAssets.DropoffSpotPrefab);
            }
            // The knight logic toggle is built off, like every Toggle made here.
            Toggle("Knight Logic", panel).gameObject.AddComponent<KnightLogicToggle>();
            Set(menu, "unitInfoPanel", UnitInfo(panel));
        }

        /// <summary>The unit tooltip: name, level, XP and the stats research and level give.</summary>
        private static UnitInfoPanel UnitInfo(Transform parent)
        {
            RectTransform rect = Rect("Unit Info", parent);
            var info = rect.gameObject.AddComponent<UnitInfoPanel>();
            Set(info, "canvasGroup", rect.gameObject.AddComponent<CanvasGroup>());
            Set(info, "unitNameText", Text("Name", rect));
            Set(info, "levelText", Text("Level", rect));
            Set(info, "levelProgressSlider", Rect("XP", rect).gameObject.AddComponent<Slider>());
            var stats = Rect("Stats", rect).gameObject.AddComponent<StatPanel>();
            Set(stats, "statRowPrefab", GameAssets.StatRowPrefab);
            Set(info, "statPanel", stats);
            return info;
        }

        // ----- spells: the spell bar, the base's spell auras and the orbital laser that follows the cursor -----

        private static void Spells(GameManager gameManager, Transform hud)
        {
            var bar = Rect("Spell Bar", hud).gameObject.AddComponent<SpellBarUI>();
            // Slots run from 1 to MaxSpellSlots, and slot i is bound to SpellSlot1 + i - 1: slot 3
            // maps to SpellSlot1 + 2. This relies on the slot actions being consecutive enum
            // values.
            for (int i = 1; i <= ArmyComposer.MaxSpellSlots; i++)
            {
                RectTransform indicator = Rect($"Spell {i}", bar.transform);
                Set(indicator.gameObject.AddComponent<SpellIndicatorUI>(), "iconImage", Image("Icon", indicator));
                SpellCooldown(indicator, InputManager.UIInputAction.SpellSlot1 + i - 1);
            }

            // Both auras are children of the base and are deactivated right after being made.
            gameManager.strengthSpellAura = AuraObject("Strength Aura", AuraType.Strength, gameManager.baseObject.transform);
            gameManager.healSpellAura = AuraObject("Heal Aura", AuraType.Heal, gameManager.baseObject.transform);
            gameManager.strengthSpellAura.gameObject.SetActive(false);
            gameManager.healSpellAura.gameObject.SetActive(false);

            // The laser object follows the mouse and holds six particle effects as children.
            // Unlike the spell slots on the spell bar, its cooldown circle sits on its own HUD
            // rect bound to the OrbitalLaser action.
            GameObject laserObject = Go("Orbital Laser");
            laserObject.AddComponent<MouseFollower>();
            var laser = laserObject.AddComponent<OrbitalLaser>();
            laser.laserBeam = Particles("Beam", laserObject.transform);
            laser.cooldownFinishedEffect = Particles("Ready", laserObject.transform);
            laser.grownDuringCooldownEffect = Particles("Charging", laserObject.transform);
            laser.showWhenReadyEffect1 = Particles("Ready Glow 1", laserObject.transform);
            laser.showWhenReadyEffect2 = Particles("Ready Glow 2", laserObject.transform);
            laser.fireTrailEffect = Particles("Fire Trail", laserObject.transform);
            Set(laser, "spellCooldown", SpellCooldown(Rect("Orbital Laser", hud), InputManager.UIInputAction.OrbitalLaser));
            gameManager.orbitalLaser = laser;
        }

        /// <summary>A spell aura of our side around the base.</summary>
        private static Aura AuraObject(string name, AuraType type, Transform parent)
        {
            // The aura's detection range of 6 equals the armed tower layers' attack range.
            var aura = Go(name, parent).AddComponent<Aura>();
            Set(aura, "auraType", type);
            Set(aura, "baseDetectionRange", 6f);
            return aura;
        }

        /// <summary>A slot's cooldown circle with its action's key, both hidden while the slot holds nothing.</summary>
        private static SpellCooldown SpellCooldown(Transform indicator, InputManager.UIInputAction action)
        {
            // The cooldown rect gets a CanvasGroup, and its Fill image becomes the first radial
            // loading bar.
            RectTransform rect = Rect("Cooldown", indicator);
            rect.gameObject.AddComponent<CanvasGroup>();
            var cooldown = rect.gameObject.AddComponent<SpellCooldown>();
            Set(cooldown, "radialLoadingBar1", Image("Fill", rect));
            SettingsMenu.InputPrompt(rect, action);
            return cooldown;
        }

        /// <summary>
        /// Each effect is a ParticleSystem on its own child object.
        /// </summary>
        private static ParticleSystem Particles(string name, Transform parent) => Go(name, parent).AddComponent<ParticleSystem>();
    }
}
