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
        public static void Build()
        {
            GameAssets.Ensure();
            Common.Persistent();
            Camera camera = Common.CameraAndEvents();

            var levels = Add<LevelManager>("LevelManager");
            levels.levels.AddRange(GameAssets.Levels);
            Add<StoryManager>("StoryManager");

            var managers = Go("Managers");
            var enemyManager = managers.AddComponent<EnemyManager>();
            var defenderManager = managers.AddComponent<DefenderManager>();
            foreach (Defender prefab in GameAssets.DefenderPrefabs.Values)
            {
                defenderManager.defenderPrefabs.Add(new DefenderPrefabEntry { prefab = prefab });
            }
            managers.AddComponent<ExplosionManager>();
            managers.AddComponent<FlameManager>();
            UnitEffects(managers);
            Set(managers.AddComponent<DamageNumberSpawner>(), "damageNumberPrefab", GameAssets.DamageNumberPrefab);
            var coinPool = managers.AddComponent<GoldCoinPool>();
            coinPool.goldCoinPrefab = GameAssets.GoldCoinPrefab;
            coinPool.initialPoolSize = 20;
            managers.AddComponent<CameraController>();
            Blood(managers);

            var gameManager = Add<GameManager>("GameManager");
            gameManager.defenderManager = defenderManager;
            gameManager.goldCoinPool = coinPool;
            var armyComposer = gameManager.gameObject.AddComponent<ArmyComposer>();
            var definitions = (System.Collections.Generic.List<DefenderDefinition>)Get(armyComposer, "defenderDefinitions");
            definitions.AddRange(GameAssets.DefenderDefinitions.Values);
            gameManager.armyComposer = armyComposer;
            gameManager.bossSpawner = gameManager.gameObject.AddComponent<BossSpawner>();
            gameManager.kingOfTheHillManager = gameManager.gameObject.AddComponent<KingOfTheHillManager>();

            var baseObject = Add<Base>("Base");
            gameManager.baseObject = baseObject;
            gameManager.tower = Tower(baseObject.transform);
            baseObject.tower = gameManager.tower;

            Canvas hud = Canvas("HUD");
            gameManager.goldText = Text("Gold", hud.transform);
            gameManager.baseHPText = Text("Tower HP", hud.transform);
            gameManager.troopsText = Text("Troops", hud.transform);
            gameManager.killsText = Text("Kills", hud.transform);
            gameManager.towerHPIndicatorRect = (RectTransform)gameManager.baseHPText.transform;
            RectTransform troopBar = Rect("Troop Buttons", hud.transform);
            gameManager.spawnUnitButtons = new SpawnUnitButton[4];
            for (int i = 0; i < 4; i++) gameManager.spawnUnitButtons[i] = TroopButton(troopBar, i + 1);
            gameManager.endRunButton = Button("End Run", hud.transform, "End run");
            gameManager.idleMode = Toggle("Idle Mode", hud.transform);

            var fader = Add<ScreenFader>("ScreenFader", hud.transform);
            Set(fader, "fadeImage", fader.gameObject.AddComponent<Image>());
            fader.mainGameCamera = camera.gameObject;
            gameManager.screenFader = fader;
            gameManager.settingsUI = Settings();
            SettingsMenu.Tabs(gameManager.settingsUI);
            SettingsMenu.InputPrompts(gameManager.spawnUnitButtons);
            gameManager.gameOverUI = GameOver();
            var intro = Add<IntroManager>("Intro");
            gameManager.introManager = intro;
            Dialog();
            GameMenus.Build(fader, hud.transform);
            Modes(gameManager, hud);
            Sandbox(hud);
            DevelopmentTools.Build();
            GameOutro.Build(gameManager);
        }

        // What the level modes need: the enemy base of Attack levels, the capture of the centre (0,0) in king of the hill
        // levels, the boss countdown, the crown a crowned boss drops, the win's fireworks.
        private static void Modes(GameManager gameManager, Canvas hud)
        {
            var enemyBase = Add<Base>("Enemy Base");
            enemyBase.faction = UnitFaction.Enemy;
            enemyBase.gameObject.AddComponent<SpriteRenderer>().sprite = GameAssets.BlankSprite;
            enemyBase.gameObject.AddComponent<CircleCollider2D>().radius = 1f;
            gameManager.enemyBaseObject = enemyBase;

            Slider capture = Slider("Capture", hud.transform);
            Set(gameManager.kingOfTheHillManager, "captureSlider", capture);
            Set(gameManager.kingOfTheHillManager, "captureText", Text("Captured", capture.transform));

            gameManager.bossSpawner.secondsUntilSpawn = 60f;
            var bossSlider = Slider("Boss", hud.transform).gameObject.AddComponent<BossSpawnSlider>();
            Set(bossSlider, "bossSpawner", gameManager.bossSpawner);
            Set(bossSlider, "countdownText", Text("Countdown", bossSlider.transform));
            Set(bossSlider, "bossNameText", Text("Boss Name", bossSlider.transform));
            Set(bossSlider, "skullIcon", Image("Skull", bossSlider.transform));

            gameManager.crownPrefab = GameAssets.CrownPrefab;
            gameManager.confettiParticles = Add<ParticleSystem>("Confetti");
            gameManager.fireworksParticles = Add<ParticleSystem>("Fireworks");
        }

        // The sandbox: its manager (started by the menu's sandbox button) and its panel of spawn buttons and sliders.
        private static void Sandbox(Canvas hud)
        {
            var manager = Add<SandboxModeManager>("SandboxModeManager");
            Set(manager, "sandboxLevel", GameAssets.SandboxLevel);
            Set(manager, "canvasToDisable", hud);

            var ui = Add<SandboxModeUI>("SandboxModeUI");
            Canvas canvas = Canvas("Sandbox", 8, ui.transform);
            Set(ui, "sandboxManager", manager);
            Set(ui, "canvasObject", canvas.gameObject);
            Set(ui, "canvasGroup", canvas.gameObject.AddComponent<CanvasGroup>());
            Set(ui, "enemyButtonParent", Rect("Enemies", canvas.transform));
            Set(ui, "defenderButtonParent", Rect("Defenders", canvas.transform));
            Set(ui, "buttonPrefab", GameAssets.SandboxButtonPrefab);
            Set(ui, "clearAllButton", Button("Clear", canvas.transform, "Clear all"));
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

        // A slider 99 units wide, centred on its parent: a drag to x picks the point (x + 49.5) / 99 along its range.
        private static Slider Slider(string name, Transform parent)
        {
            RectTransform rect = Rect(name, parent);
            rect.sizeDelta = new Vector2(99f, 20f);
            rect.gameObject.AddComponent<Image>();
            return rect.gameObject.AddComponent<Slider>();
        }

        private static void Blood(GameObject managers)
        {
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
            explosions.fireballExplosionPrefab = explosions.popcornExplosionPrefab = explosions.teslaTrapExplosionPrefab = GameAssets.ExplosionPrefab;
            Set(managers.GetComponent<FlameManager>(), "flameTrapPrefab", GameAssets.FlameTrapPrefab);
            managers.GetComponent<DefenderManager>().necroCorpsePrefab = GameAssets.CorpsePrefab;
        }

        private static Tower Tower(Transform parent)
        {
            var tower = Add<Tower>("Tower", parent);
            string[] ids = { "shadow", "base", "brick1", "brick2", "fort", "arrows", "canons", "orb", "spikes", "roof" };
            TowerLayerType[] types =
            {
                TowerLayerType.Standard, TowerLayerType.Standard, TowerLayerType.Standard, TowerLayerType.Standard,
                TowerLayerType.Standard, TowerLayerType.Arrow, TowerLayerType.Canon, TowerLayerType.Orb,
                TowerLayerType.Spikes, TowerLayerType.Standard
            };
            for (int i = 0; i < ids.Length; i++)
            {
                GameObject go = Go(ids[i], tower.transform);
                var renderer = go.AddComponent<SpriteRenderer>();
                renderer.sprite = GameAssets.BlankSprite;
                var layer = go.AddComponent<TowerLayer>();
                layer.id = ids[i];
                layer.layerType = types[i];
                layer.height = i == 0 ? 0f : 0.5f;
                layer.spriteRenderer = renderer;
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
            toggle.isOn = false;
            Text("Label", rect, name);
            return toggle;
        }

        private static SettingsScreen Settings()
        {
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
            Canvas canvas = Canvas("Game Over", 5);
            var gameOver = canvas.gameObject.AddComponent<GameOverUI>();
            Set(gameOver, "titleText", Text("Title", canvas.transform));
            Set(gameOver, "messageText", Text("Message", canvas.transform));
            Set(gameOver, "killsText", Text("Kills", canvas.transform));
            Set(gameOver, "earnedText", Text("Earned", canvas.transform));
            Set(gameOver, "continueButton", Button("Continue", canvas.transform, "Continue"));
            var chart = Rect("Damage Breakdown", canvas.transform).gameObject.AddComponent<DamageBreakdownChart>();
            Set(chart, "barContainer", Rect("Bar", chart.transform));
            Set(chart, "legendContainer", Rect("Dealers", chart.transform));
            Set(chart, "segmentPrefab", GameAssets.SegmentPrefab);
            Set(chart, "rowPrefab", GameAssets.BreakdownRowPrefab);
            Set(gameOver, "damageBreakdownChart", chart);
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
            var portrait = Image("Portrait", canvas.transform).gameObject.AddComponent<Portrait>();
            Set(portrait, "portraitImage", portrait.GetComponent<Image>());
            Set(portrait, "imageRectTransform", portrait.transform);
            var images = (System.Collections.IList)Get(portrait, "characterImages");
            foreach (DialogCharacter character in System.Enum.GetValues(typeof(DialogCharacter)))
            {
                object image = System.Activator.CreateInstance(images.GetType().GetGenericArguments()[0]);
                image = Set(image, "character", character);
                images.Add(Set(image, "sprite", GameAssets.BlankSprite));
            }
            var text = Text("Dialog Text", canvas.transform);
            Set(menu, "portrait", portrait);
            Set(menu, "dialogText", text);
            Set(menu, "textAnimator", text.gameObject.AddComponent<Febucci.TextAnimatorForUnity.TextMeshPro.TextAnimator_TMP>());
            Set(menu, "typewriter", text.gameObject.AddComponent<Febucci.TextAnimatorForUnity.TypewriterComponent>());
            Set(menu, "canvasGroup", canvas.gameObject.AddComponent<CanvasGroup>());
            Set(menu, "dialogRectTransform", (RectTransform)text.transform);
            Set(menu, "startHidden", true);
            canvas.gameObject.AddComponent<DialogManager>();
        }
    }
}
