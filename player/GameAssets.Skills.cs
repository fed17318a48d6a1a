// The skill tree's and the army's assets: the skill tree CSV (read from src/Data/), a node, a connection line and an
// indicator arrow, the spells and auras to choose and their prefabs, the composer's option and slot prefabs, stat rows
// and skill point rows.
using System.Collections.Generic;
using UnityEngine;
using static Player.Build;

namespace Player
{
    public static partial class GameAssets
    {
        /// <summary>
        /// These are set only by SkillTreeAssets; the private setters keep other code from swapping
        /// them.
        /// </summary>
        public static TextAsset SkillTreeCsv { get; private set; }
        public static SkillNodeIcon NodeIconPrefab { get; private set; }
        public static SkillTreeLine LinePrefab { get; private set; }
        public static SkillTreeCurrencyRow CostRowPrefab { get; private set; }
        public static RectTransform IndicatorPrefab { get; private set; }

        /// <summary>
        /// Reads the CSV first, so a missing file throws before any prefab is built. It then builds
        /// the node, line, cost row and indicator prefabs under holder.
        /// </summary>
        private static void SkillTreeAssets()
        {
            // The file's text is wrapped in a runtime TextAsset, so readers of SkillTreeCsv get it
            // as if it were an imported asset.
            SkillTreeCsv = new TextAsset(System.IO.File.ReadAllText(DataFile("SkillTree.csv")));

            // The outline renderer sits on the node's root and the icon on a child, so the icon
            // draws as its own layer.
            GameObject node = Go("Node", holder.transform);
            NodeIconPrefab = node.AddComponent<SkillNodeIcon>();
            NodeIconPrefab.outlineSprite = node.AddComponent<SpriteRenderer>();
            NodeIconPrefab.outlineSprite.sprite = BlankSprite;
            Set(NodeIconPrefab, "iconSprite", Go("Icon", node.transform).AddComponent<SpriteRenderer>());
            // BlankSprite is 32 pixels at 32 pixels per unit, so 1 unit across; a radius of 0.5
            // makes the collider cover exactly that square.
            node.AddComponent<CircleCollider2D>().radius = 0.5f;

            // Each line gets two vines on separate children, a background and a main, and each
            // vine has its own LineRenderer.
            LinePrefab = Go("Line", holder.transform).AddComponent<SkillTreeLine>();
            Set(LinePrefab, "backgroundLine", Vine("Background", LinePrefab.transform));
            Set(LinePrefab, "mainLine", Vine("Main", LinePrefab.transform));

            CostRowPrefab = Rect("Cost", holder.transform).gameObject.AddComponent<SkillTreeCurrencyRow>();
            Set(CostRowPrefab, "text", Text("Text", CostRowPrefab.transform));

            // The cast assumes Image builds its object with a RectTransform; any other Transform
            // would throw InvalidCastException here.
            IndicatorPrefab = (RectTransform)Image("Indicator", holder.transform).transform;
        }

        /// <summary>
        /// Puts VineLineRenderer and LineRenderer on one object and links them through the
        /// lineRenderer field. Each call makes a new Sprites/Default material, so no two vines
        /// share one.
        /// </summary>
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
            // Tries the program's base directory first, then the current directory, and from each
            // climbs to the root. From /a/b/bin it checks /a/b/bin/src/Data/name, then
            // /a/b/src/Data/name, /a/src/Data/name and /src/Data/name; the first file that exists
            // wins.
            foreach (string start in new[] { System.AppContext.BaseDirectory, System.IO.Directory.GetCurrentDirectory() })
            {
                for (var directory = new System.IO.DirectoryInfo(start); directory != null; directory = directory.Parent)
                {
                    string candidate = System.IO.Path.Combine(directory.FullName, "src", "Data", name);
                    if (System.IO.File.Exists(candidate)) return candidate;
                }
            }
            // Reached only when no folder on either climb holds the file.
            throw new System.IO.FileNotFoundException("src/Data/" + name);
        }

        /// <summary>
        /// Being readonly, these list objects are never replaced, so a reference taken elsewhere
        /// stays valid; ArmyAssets empties and refills them instead.
        /// </summary>
        public static readonly List<SpellDefinition> SpellDefinitions = new List<SpellDefinition>();
        public static readonly List<AuraDefinition> AuraDefinitions = new List<AuraDefinition>();
        public static ArmyComposerDragSlot DragSlotPrefab { get; private set; }
        public static ArmyComposerDropoffSpot DropoffSpotPrefab { get; private set; }
        public static StatRow StatRowPrefab { get; private set; }
        public static UnitSPRow SPRowPrefab { get; private set; }

        private static void ArmyAssets()
        {
            // Clearing first keeps a second run, after the holder is rebuilt, from listing each
            // spell and aura twice.
            SpellDefinitions.Clear();
            AuraDefinitions.Clear();
            // SpellDefinitions keeps the order of the calls: arrow rain, poison cloud, fire storm.
            AddSpell<ArrowRainSpell>(SpellType.ArrowSpell, "Arrow Rain", "spell.arrow");
            // The cloud re-poisons once a second: a poisoning restarts the unit's poison tick, whose first damage waits 0.5 s.
            Set(AddSpell<PoisonSpell>(SpellType.PoisonSpell, "Poison Cloud", "spell.poison"), "tickInterval", 1f);
            AddSpell<FireSpell>(SpellType.FireSpell, "Fire Storm", "spell.fire");
            // Only these three aura types become choosable definitions. AuraType.Banner goes
            // instead onto the Banner defender's own Aura in GameAssets.Units.
            foreach (AuraType type in new[] { AuraType.Strength, AuraType.Heal, AuraType.Full })
            {
                var aura = ScriptableObject.CreateInstance<AuraDefinition>();
                aura.name = type + " Aura";
                aura.auraType = type;
                aura.icon = BlankSprite;
                // The key comes from the lower-cased enum name: Strength gives "aura.strength".
                aura.localizedName = Localized("aura." + type.ToString().ToLowerInvariant());
                AuraDefinitions.Add(aura);
            }

            DragSlotPrefab = Slot<ArmyComposerDragSlot>("Drag Slot");
            DropoffSpotPrefab = Slot<ArmyComposerDropoffSpot>("Dropoff Spot");
            // Of the two slot kinds, only the dropoff spot gets a Locked image.
            Set(DropoffSpotPrefab, "lockedImage", Image("Locked", DropoffSpotPrefab.transform));

            StatRowPrefab = Rect("Stat", holder.transform).gameObject.AddComponent<StatRow>();
            Set(StatRowPrefab, "statNameText", Text("Name", StatRowPrefab.transform));
            Set(StatRowPrefab, "amountText", Text("Amount", StatRowPrefab.transform));

            // The row's root takes an Image of its own, and the info hover is a child that has its
            // own texts and a CanvasGroup. The hover is linked back into the row's infoHover
            // field.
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

        /// <summary>
        /// The spell component lives on a GameObject under holder, with a 0.5 s wind-up, and its
        /// definition points at that component as its prefab. The component is returned so the
        /// caller can tune it further, as the poison cloud's tickInterval is tuned.
        /// </summary>
        private static T AddSpell<T>(SpellType type, string name, string key) where T : CursorPlacedSpell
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
            return spell;
        }

        /// <summary>A composer slot: its background takes the pointer, the item shows the option's icon, an alert marks new ones.</summary>
        private static T Slot<T>(string name) where T : ArmyComposerOutlinedSlot
        {
            RectTransform rect = Rect(name, holder.transform);
            rect.gameObject.AddComponent<UnityEngine.UI.Outline>();
            var slot = rect.gameObject.AddComponent<T>();
            Set(slot, "backgroundImage", Image("Background", rect));
            Set(slot, "itemImage", Image("Item", rect));
            // The alert indicator is built by GameMenus.Alert inside the slot's rect.
            Set(slot, "alertIndicator", GameMenus.Alert(rect));
            return slot;
        }
    }
}
