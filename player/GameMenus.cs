// Builds the Game scene's menus as the scene file wires them: GameMenuUI with a MenuButton and a panel per MenuType
// (the skill tree and army panels are left empty for their own builders), the cameras ScreenFader switches to, the map
// (a MapLevelButton per level of the level set, the paths between them, the story nodes, the clouds, the info panel
// and the popup), the journal with its compendium, the HUD's army button, the dialog's screen blocker, the cinematic
// bars and the fade-in.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Player.Build;

namespace Player
{
    /// <summary>
    /// GameMenus.Build must run after the scene has a DialogMenu and a StoryManager, since it finds
    /// both with FindFirstObjectByType. It must also run before any builder that looks up a
    /// GameMenuUI menu by type or uses the fader's skill tree camera.
    /// </summary>
    public static class GameMenus
    {
        /// <summary>
        /// This is the horizontal gap between consecutive level buttons on the map. Level i of
        /// GameAssets.Levels sits at x = i * 240, so the third level (i = 2) is at (480, 0), and
        /// all levels share one row.
        /// </summary>
        private const float LevelSpacing = 240f;

        // The story data in plainest form. The map's stories: the story, the level whose completion shows it, its dialog
        // (a localization key) and who says it; each is resolved when its dialog ends. The dialogs a level's first
        // completion queues, and those its first attempt's start queues: the level, the dialog and who says it.
        private static readonly (StoryId Id, string After, string Dialog, DialogCharacter Character)[] Stories =
        {
            (StoryId.Journal, "A1", "story.journal", DialogCharacter.Queen),
        };

        /// <summary>
        /// LevelDialogs copies these into the StoryManager's levelCompletedDialogs. Each level
        /// string is resolved with LevelWithId, so it has to equal some level's levelId.
        /// </summary>
        private static readonly (string Level, string Dialog, DialogCharacter Character)[] CompletionDialogs =
        {
            ("A1", "dialog.a1.completed", DialogCharacter.Queen),
        };

        /// <summary>
        /// These are copied the same way into levelAttemptDialogs, appended in the order they
        /// appear here.
        /// </summary>
        private static readonly (string Level, string Dialog, DialogCharacter Character)[] AttemptDialogs =
        {
            ("A5", "dialog.d1.start", DialogCharacter.Knight),
            ("A6", "dialog.e1.start", DialogCharacter.Knight),
        };

        /// <summary>
        /// The two cameras are made first so the fader holds them before anything else is wired.
        /// The menu canvas itself gets a hidden CanvasGroup that goes into menuCanvasGroups, so the
        /// whole menu starts invisible and lets clicks pass through.
        /// </summary>
        public static void Build(ScreenFader fader, Transform hud)
        {
            fader.skillTreeCamera = Camera("Skill Tree Camera");
            fader.mapCamera = Camera("Map Camera");

            Canvas canvas = Canvas("Game Menu", 2);
            var gameMenu = canvas.gameObject.AddComponent<GameMenuUI>();
            ((List<CanvasGroup>)Get(gameMenu, "menuCanvasGroups")).Add(Hidden(canvas.gameObject));
            // The panel at index i becomes the menu of type (MenuType)i in the loop below, so this
            // order and the labels' order have to follow the enum's values. Later builders fetch a
            // menu by type and fill its first canvas group, which is this panel.
            var panels = new[]
            {
                Titled("Skill Tree Menu", canvas.transform, "Skill Tree"),
                Map(canvas.transform),
                Titled("Army Menu", canvas.transform, "Army"),
                Journal(canvas.transform)
            };
            // All four menu buttons go in one switcher, hidden with the same CanvasGroup settings
            // as the panels.
            RectTransform switcher = Rect("SwitcherCanvas", canvas.transform);
            Set(gameMenu, "switcherCanvas", Hidden(switcher.gameObject));
            string[] labels = { "Skill Tree", "Map", "Army", "Journal" };
            var menus = (List<GameMenuUI.Menu>)Get(gameMenu, "menus");
            for (int i = 0; i < labels.Length; i++) menus.Add(Menu((GameMenuUI.MenuType)i, labels[i], panels[i], switcher));

            // The HUD's army button gets its own CanvasGroup, left at default settings, and an
            // ArmyButton whose alert badge is a hidden "!" child.
            Button army = Button("Army Button", hud, "Army");
            army.gameObject.AddComponent<CanvasGroup>();
            Set(army.gameObject.AddComponent<ArmyButton>(), "alertIndicator", Alert(army.transform));

            // The blocker is a whole canvas with an Image and is handed to the DialogMenu already
            // in the scene. If the scene has none yet, FindFirstObjectByType returns null, so the
            // dialog must be built before this.
            Canvas blocker = Canvas("Dialog Blocker", 19);
            blocker.gameObject.AddComponent<Image>();
            Set(Object.FindFirstObjectByType<DialogMenu>(), "screenBlocker", blocker.gameObject);

            // Both bars start inactive and the canvas starts hidden; CinematicBars is added last,
            // after its children exist.
            Canvas bars = Canvas("Cinematic Bars", 15);
            Hidden(bars.gameObject);
            Image("Top Bar", bars.transform).gameObject.SetActive(false);
            Image("Bottom Bar", bars.transform).gameObject.SetActive(false);
            bars.gameObject.AddComponent<CinematicBars>();

            // Unlike the menus, the fade-in's CanvasGroup is not passed to Hidden. It keeps the
            // default alpha of 1, so its black image covers the screen as the scene starts.
            Canvas fadeIn = Canvas("Fade In", 30);
            fadeIn.gameObject.AddComponent<CanvasGroup>();
            Image("Black", fadeIn.transform).color = Color.black;
            fadeIn.gameObject.AddComponent<FadeInCanvas>();
        }

        /// <summary>
        /// Each camera is placed at z = -10 and created inactive, so it renders nothing until its
        /// object is activated.
        /// </summary>
        private static GameObject Camera(string name)
        {
            var go = Go(name, new Vector3(0f, 0f, -10f));
            go.AddComponent<Camera>().orthographicSize = 7f;
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Alpha 0 hides the group's whole subtree. With interactable and blocksRaycasts off, it
        /// neither takes input nor stops clicks reaching what lies behind. The group is returned so
        /// callers can store it in the lists that show and hide it.
        /// </summary>
        private static CanvasGroup Hidden(GameObject go)
        {
            var group = go.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            return group;
        }

        /// <summary>
        /// The button's label doubles as its object name. The returned Menu holds exactly one
        /// canvas group, the panel, which is why later lookups read canvasGroups[0].
        /// </summary>
        private static GameMenuUI.Menu Menu(GameMenuUI.MenuType type, string label, CanvasGroup panel, Transform switcher)
        {
            Button button = Button(label, switcher, label);
            var menuButton = button.gameObject.AddComponent<MenuButton>();
            Set(menuButton, "button", button);
            Set(menuButton, "alertIndicator", Alert(button.transform));
            var menu = new GameMenuUI.Menu { type = type, button = menuButton };
            menu.canvasGroups.Add(panel);
            return menu;
        }

        /// <summary>A hidden panel holding only its title (the skill tree and army panels are for their own builders to fill).</summary>
        private static CanvasGroup Titled(string name, Transform parent, string title)
        {
            RectTransform panel = Rect(name, parent);
            Text("Title", panel, title);
            return Hidden(panel.gameObject);
        }

        /// <summary>An alert badge, hidden until its owner shows it.</summary>
        public static AlertIndicator Alert(Transform parent)
        {
            // The badge is deactivated before AlertIndicator is added, so the component sits on an
            // inactive object.
            TextMeshProUGUI alert = Text("Alert", parent, "!");
            alert.gameObject.SetActive(false);
            return alert.gameObject.AddComponent<AlertIndicator>();
        }

        /// <summary>
        /// Every frame is the same BlankSprite: Frames(3) gives three entries for a flag or
        /// firework animation, Frames(8) eight for a path.
        /// </summary>
        private static Sprite[] Frames(int count)
        {
            var frames = new Sprite[count];
            for (int i = 0; i < count; i++) frames[i] = GameAssets.BlankSprite;
            return frames;
        }

        /// <summary>
        /// The frames are appended to the animation's own list, read by reflection, rather than
        /// replacing it.
        /// </summary>
        private static UISpriteAnimation Animation(GameObject go, Image image, bool looping)
        {
            var animation = go.AddComponent<UISpriteAnimation>();
            Set(animation, "targetImage", image);
            ((List<Sprite>)Get(animation, "frames")).AddRange(Frames(3));
            Set(animation, "looping", looping);
            return animation;
        }

        /// <summary>Adds an instance of a list's private serializable element type with those fields.</summary>
        private static void AddEntry(object target, string list, params (string Field, object Value)[] fields)
        {
            // The element type is the list's first generic argument, and Activator.CreateInstance
            // needs it to have a parameterless constructor. Each named field is set on the new
            // entry by reflection before the entry is added.
            var entries = (IList)Get(target, list);
            object entry = System.Activator.CreateInstance(entries.GetType().GetGenericArguments()[0]);
            foreach ((string field, object value) in fields) Set(entry, field, value);
            entries.Add(entry);
        }

        /// <summary>The map's info panel or popup; its root (returned) holds the level's name and biome.</summary>
        private static RectTransform LevelPanel<T>(string name, string rootName, Transform parent) where T : Component
        {
            // The component T sits on the outer rect, beside its CanvasGroup, while the name text
            // and biome image go under root. Only root is returned, so callers reach T through
            // root.parent.
            RectTransform rect = Rect(name, parent);
            rect.gameObject.AddComponent<CanvasGroup>();
            var panel = rect.gameObject.AddComponent<T>();
            RectTransform root = Rect(rootName, rect);
            Set(panel, "root", root);
            Set(panel, "levelNameText", Text("Name", root));
            Set(panel, "biomeImage", Image("Biome", root));
            // One biome-to-sprite entry is added per pair in GameAssets.BiomeSprites, in its
            // enumeration order.
            foreach (KeyValuePair<LevelBiome, Sprite> biome in GameAssets.BiomeSprites)
            {
                AddEntry(panel, "biomeSprites", ("biome", biome.Key), ("sprite", biome.Value));
            }
            return root;
        }

        private static CanvasGroup Map(Transform parent)
        {
            RectTransform panel = Rect("Map Menu", parent);
            var mapUI = panel.gameObject.AddComponent<MapUI>();
            // The world map is a nested canvas under the panel. Its image is the parent of every
            // coast line, cloud group, level button, path and story node built below.
            Canvas map = Canvas("World Map", 0, panel);
            mapUI.map = map.gameObject;
            Image image = Image("Image", map.transform);
            Set(mapUI, "mapImage", image.rectTransform);
            Image("Coast", image.transform).gameObject.AddComponent<MapLineElement>();

            // One cloud group is made per LevelBiome value except Swamp, each registered under its
            // biome with the CanvasGroup added to it. With n biome values, the map gets n - 1
            // groups.
            foreach (LevelBiome biome in System.Enum.GetValues(typeof(LevelBiome)))
            {
                if (biome == LevelBiome.Swamp) continue;
                RectTransform clouds = Rect($"{biome} Clouds", image.transform);
                Image("Cloud", clouds).gameObject.AddComponent<MapCloud>();
                AddEntry(mapUI, "biomeCloudGroups", ("biome", biome), ("canvasGroup", clouds.gameObject.AddComponent<CanvasGroup>()));
            }

            // Buttons are keyed by Level so the path and story steps can find a level's button. If
            // GameAssets.Levels held the same Level twice, the later button would replace the
            // earlier one in this map.
            var buttons = new Dictionary<Level, RectTransform>();
            for (int i = 0; i < GameAssets.Levels.Count; i++)
            {
                Level level = GameAssets.Levels[i];
                buttons[level] = LevelButton(level, image.transform, new Vector2(i * LevelSpacing, 0f));
            }
            // Paths need every button placed first. Each unlocksWhenCompleted target must itself
            // be in GameAssets.Levels, since the dictionary indexer throws KeyNotFoundException
            // for a missing key.
            foreach (Level level in GameAssets.Levels)
            {
                foreach (Level next in level.unlocksWhenCompleted) Path(buttons[level], buttons[next]);
            }
            // Story nodes are positioned relative to level buttons, so they come after the loop
            // above.
            StoryNodes(image.transform, buttons);

            // The warning panel sits under the info panel's root. The MapLevelInfoPanel component
            // is reached through root.parent, the rect LevelPanel put it on.
            RectTransform info = LevelPanel<MapLevelInfoPanel>("Level Info", "Panel", panel);
            RectTransform warning = Rect("Difficulty Warning", info);
            Set(info.parent.GetComponent<MapLevelInfoPanel>(), "difficultyWarningPanel", warning);
            Set(info.parent.GetComponent<MapLevelInfoPanel>(), "difficultyWarningText", Text("Warning", warning));
            // Start is wired directly to the MapUI, not to the info panel.
            Button("Start", info, "Start").onClick.AddListener(mapUI.StartSelectedLevel);
            // The popup's returned root is not kept, since nothing else here wires into it.
            LevelPanel<LevelPopup>("Level Popup", "Popup", panel);

            return Hidden(panel.gameObject);
        }

        private static RectTransform LevelButton(Level level, Transform parent, Vector2 position)
        {
            // The button object is named after the level's id, and the Image on it is given
            // BlankSprite.
            Button button = Button(level.levelId, parent);
            button.GetComponent<Image>().sprite = GameAssets.BlankSprite;
            ((RectTransform)button.transform).anchoredPosition = position;
            // Levels of the Cursed biome get a PreviewMapLevelButton and all others a plain
            // MapLevelButton; the preview image below is added only in the first case.
            var levelButton = level.biome == LevelBiome.Cursed
                ? button.gameObject.AddComponent<PreviewMapLevelButton>()
                : button.gameObject.AddComponent<MapLevelButton>();
            levelButton.level = level;
            Set(levelButton, "lockedSprite", GameAssets.BlankSprite);
            Set(levelButton, "unlockedSprite", GameAssets.BlankSprite);
            if (levelButton is PreviewMapLevelButton)
            {
                Set(levelButton, "previewImage", Image("Preview", button.transform));
            }

            // The flag is a text object reading "completed" with a sprite child. Its looping and
            // one-shot animations both sit on the flag object and drive the same child image, and
            // the flag starts inactive.
            TextMeshProUGUI flag = Text("Flag", button.transform, "completed");
            Image flagImage = Image("Sprite", flag.transform);
            Set(levelButton, "flag", flag.gameObject);
            Set(levelButton, "flagLoopAnimation", Animation(flag.gameObject, flagImage, true));
            Set(levelButton, "flagCompletionAnimation", Animation(flag.gameObject, flagImage, false));
            flag.gameObject.SetActive(false);

            // The firework's one-shot animation drives the firework's own Image.
            Image firework = Image("Firework", button.transform);
            Set(levelButton, "firework", firework.gameObject);
            Set(levelButton, "fireworkAnimation", Animation(firework.gameObject, firework, false));
            Set(levelButton, "selectedIndicator", Image("Selected", button.transform).gameObject);
            return (RectTransform)button.transform;
        }

        private static void Path(RectTransform from, RectTransform to)
        {
            // The path image is a sibling of the buttons, under from's parent, placed halfway
            // between them. From (240, 0) to (480, 0) puts it at (360, 0), and a story node 150
            // above a level at (0, 0) gets its path at (0, 75).
            Image image = Image($"Path {from.name}-{to.name}", from.parent);
            image.rectTransform.anchoredPosition = (from.anchoredPosition + to.anchoredPosition) * 0.5f;
            var path = image.gameObject.AddComponent<MapPathElement>();
            Set(path, "previousElement", from);
            Set(path, "nextElement", to);
            Set(path, "sprites", Frames(8));
        }

        private static void StoryNodes(Transform parent, Dictionary<Level, RectTransform> buttons)
        {
            // The StoryManager is found rather than passed in, so it must already be in the scene
            // when the map is built.
            var storyManager = Object.FindFirstObjectByType<StoryManager>();
            LevelDialogs(storyManager, "levelCompletedDialogs", CompletionDialogs);
            LevelDialogs(storyManager, "levelAttemptDialogs", AttemptDialogs);
            var stories = (List<StoryDefinition>)Get(storyManager, "stories");
            // Each story is registered with the StoryManager and gets a button 150 units above its
            // level's button. After must name a level present in buttons for that lookup to
            // succeed.
            foreach (var story in Stories)
            {
                Level after = LevelWithId(story.After);
                stories.Add(new StoryDefinition { storyId = story.Id, becomesAvailableAfter = after });

                Button button = Button($"{story.Id} Story", parent);
                ((RectTransform)button.transform).anchoredPosition = buttons[after].anchoredPosition + new Vector2(0f, 150f);
                // The story button and its "!" alert text each get their own CanvasGroup; the
                // alert's is the one MapStoryButton receives.
                button.gameObject.AddComponent<CanvasGroup>();
                var storyButton = button.gameObject.AddComponent<MapStoryButton>();
                Set(storyButton, "storyId", story.Id);
                Set(storyButton, "localizedDialog", Localized(story.Dialog));
                Set(storyButton, "dialogCharacter", story.Character);
                Set(storyButton, "resolveAfterDialog", true);
                TextMeshProUGUI alert = Text("Alert", button.transform, "!");
                Set(storyButton, "alertBubble", alert.gameObject.AddComponent<CanvasGroup>());
                // The path runs from the level's button to the story node.
                Path(buttons[after], (RectTransform)button.transform);
            }
        }

        private static void LevelDialogs(StoryManager storyManager, string field,
            (string Level, string Dialog, DialogCharacter Character)[] dialogs)
        {
            // The field is read by reflection, so it must be a List of StoryManager.LevelDialog or
            // the cast throws. Entries are appended in array order, after any already there.
            var list = (List<StoryManager.LevelDialog>)Get(storyManager, field);
            foreach (var dialog in dialogs)
            {
                list.Add(new StoryManager.LevelDialog
                {
                    level = LevelWithId(dialog.Level), dialog = Localized(dialog.Dialog), character = dialog.Character
                });
            }
        }

        /// <summary>
        /// List.Find returns the first level whose levelId matches, and the type's default value
        /// when none does.
        /// </summary>
        private static Level LevelWithId(string id) => GameAssets.Levels.Find(level => level.levelId == id);

        private static CanvasGroup Journal(Transform parent)
        {
            RectTransform panel = Rect("Journal Menu", parent);
            // The journal has three page buttons and three page groups; the first of each belongs
            // to the compendium.
            var journal = panel.gameObject.AddComponent<JournalMenu>();

            // The compendium button is also a CompendiumMenuButton with its own alert badge, and
            // the same Button becomes the journal's firstButton.
            Button compendiumButton = Button("Compendium", panel, "Compendium");
            var compendiumMenuButton = compendiumButton.gameObject.AddComponent<CompendiumMenuButton>();
            Set(compendiumMenuButton, "button", compendiumButton);
            Set(compendiumMenuButton, "alertIndicator", Alert(compendiumButton.transform));
            Set(journal, "firstButton", compendiumButton);
            Set(journal, "secondButton", Button("Page 2", panel, "Page 2"));
            Set(journal, "thirdButton", Button("Page 3", panel, "Page 3"));
            // The indicator is deactivated right after its component is added, then handed to the
            // compendium menu below.
            var indicator = Image("Indicator", panel).gameObject.AddComponent<CompendiumMenuButtonIndicator>();
            indicator.gameObject.SetActive(false);

            RectTransform compendium = Rect("Compendium Page", panel);
            // The compendium page's CanvasGroup keeps default settings, while the second and third
            // pages are made hidden through Titled.
            Set(journal, "firstCanvasGroup", compendium.gameObject.AddComponent<CanvasGroup>());
            var compendiumMenu = compendium.gameObject.AddComponent<CompendiumMenu>();
            var grid = Rect("Enemies", compendium).gameObject.AddComponent<CompendiumGrid>();
            var descriptions = (List<EnemyDescription>)Get(grid, "enemyDescriptions");
            // The grid gets one description per value of GameAssets.EnemyTypes, in its enumeration
            // order.
            foreach (EnemyType type in GameAssets.EnemyTypes.Values) descriptions.Add(type.description);
            Set(grid, "cellPrefab", GameAssets.CompendiumCellPrefab);

            RectTransform descriptionPanel = Rect("Description", compendium);
            var description = descriptionPanel.gameObject.AddComponent<CompendiumDescription>();
            Set(description, "canvasGroup", descriptionPanel.gameObject.AddComponent<CanvasGroup>());
            Set(description, "enemyNameText", Text("Name", descriptionPanel));
            Set(description, "descriptionText", Text("Text", descriptionPanel));
            Set(description, "eliminationCountText", Text("Eliminations", descriptionPanel));
            Set(description, "enemyImage", Image("Enemy", descriptionPanel));
            // The grid and the menu are wired only after the description panel exists, since both
            // refer to it.
            Set(grid, "compendiumDescription", description);
            Set(compendiumMenu, "grid", grid);
            Set(compendiumMenu, "compendiumButton", compendiumMenuButton);
            Set(compendiumMenu, "buttonIndicator", indicator);

            Set(journal, "secondCanvasGroup", Titled("Second Page", panel, "Page 2"));
            Set(journal, "thirdCanvasGroup", Titled("Third Page", panel, "Page 3"));
            return Hidden(panel.gameObject);
        }
    }
}
