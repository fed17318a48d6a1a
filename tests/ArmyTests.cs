using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ArmyTests
    {
        /// <summary>
        /// Opens the Army menu for a profile built by setup and owned research, then clicks through
        /// the two dialogs that follow, so each test starts with the menu ready for input.
        /// </summary>
        private static GameRun InArmyMenu(System.Action<SaveData> setup, params Research[] owned)
        {
            GameRun run = Profile.Load(setup, owned);
            run.Do("click Army", "wait 1", "click Dialog", "click Dialog");
            return run;
        }

        [Fact]
        public void OptionsGoIntoSlotsByDragOrByClickAndLeadTheNextRun()
        {
            using GameRun run = InArmyMenu(data =>
            {
                data.research.SetLevel(Research.UnitSlot, 1);
                data.armyData.units.Add(DefenderType.Scout);
            }, Research.UnlockArcher, Research.UnlockKnight, Research.ArrowSpell, Research.PoisonSpell, Research.UnlockTank, Research.HealAura);
            // The Archer is placed first but in spot 2 and the Knight second in spot 1; the Scout
            // already in the army is dragged to spot 3.
            run.Do("drag \"Drag Slot - Archer\" \"Unit Dropoff Spot 2\"", "click \"Drag Slot - Knight\"", "click \"Unit Dropoff Spot 1\"",
                "drag \"Drag Slot - Scout\" \"Unit Dropoff Spot 3\"", "drag \"Drag Slot - Poison Cloud\" \"Spell Dropoff Spot 1\"",
                "drag \"Drag Slot - Tank\" \"SpecialUnit Dropoff Spot 1\"", "click \"Drag Slot - Healing Aura\"", "click \"Aura Dropoff Spot 1\"",
                "hover \"Unit Dropoff Spot 1\"", "wait 0.5");
            // Hovering spot 1 shows the Knight, so the click-then-click placement went to the
            // clicked spot.
            Assert.Contains("Unit Info\n      Name \"Knight\"", run.Screen());
            ArmyData saved = SaveSystem.GetSaveData("profile1").armyData;
            // Units are saved in spot order, not placement order, and only two are kept: the Scout
            // dragged to spot 3 does not appear.
            Assert.Equal(new[] { DefenderType.Knight, DefenderType.Archer }, saved.units);
            Assert.Equal(new[] { SpellType.PoisonSpell }, saved.spells);
            Assert.Equal(new[] { DefenderType.Tank }, saved.specialUnits);
            Assert.Equal(AuraType.Heal, saved.aura);

            // A bare "hover" ends the hover before the menu changes; Continue then starts a run
            // from the saved army.
            run.Do("hover", "click Skill Tree", "wait 1", "click Continue", "wait 1");
            // Troop buttons follow the saved unit order, with names in upper case.
            Assert.Contains("Troop 1 [button]\n      Name \"KNIGHT\"", run.Screen());
            Assert.Contains("Troop 2 [button]\n      Name \"ARCHER\"", run.Screen());
            Assert.Contains("Tank(Clone)", run.Screen());
            // Indicators without a Definition are skipped; exactly one must carry one, and it must
            // be the poison spell.
            Assert.Equal(SpellType.PoisonSpell, Object.FindObjectsByType<SpellIndicatorUI>(FindObjectsSortMode.None).Single(indicator => indicator.Definition != null).SpellType);
            Assert.True(GameManager.Instance.healSpellAura.gameObject.activeSelf);
        }

        [Fact]
        public void SlotCountsFollowTheResearch()
        {
            using GameRun run = Profile.Load(data =>
            {
                foreach (Research research in new[] { Research.UnitSlot, Research.SpellSlot }) data.research.SetLevel(research, 5);
                data.research.SetLevel(Research.OneMoreSpecialUnit, 2);
                foreach (Research research in new[] { Research.PoisonSpell, Research.UnlockTank, Research.HealAura }) data.research.SetLevel(research, 1);
            });
            ArmyComposer composer = GameManager.Instance.armyComposer;
            // The counts are not the research levels: levels 5, 5 and 2 give 4 unit, 3 spell and 3
            // special-unit slots, and the aura unlock gives one aura slot.
            Assert.Equal(new[] { 4, 3, 3, 1 }, new[] { ArmyComposerOptionType.Unit, ArmyComposerOptionType.Spell,
                ArmyComposerOptionType.SpecialUnit, ArmyComposerOptionType.Aura }.Select(composer.GetSlotCount));
        }

        [Fact]
        public void ANewlyUnlockedOptionAndSlotCarryAlertsUntilHovered()
        {
            using GameRun run = Profile.Load(data => data.research.AddCurrency(CurrencyType.XP, 80), Research.UnlockArcher);
            // The 80 XP pays for both nodes, unlocking the Knight and a second unit slot.
            run.Do("wait 2", "click Node_UnlockKnight", "wait 1.5", "click Node_UnitSlot", "wait 0.5");
            Assert.Contains("Army Button [button]\n    Text \"Army\"\n    Alert \"!\"", run.Screen());
            Assert.Contains("Unit Unlocked\n      Name \"Knight\"", run.Screen());

            run.Do("click Army", "wait 1", "click Dialog", "click Dialog");
            string screen = run.Screen();
            Assert.Contains("Drag Slot - Knight [clickable]\n        Alert \"!\"", screen);
            // The new unit slot is the second spot, which matches slot alert index 1 checked at
            // the end.
            Assert.Contains("Unit Dropoff Spot 2 [clickable]\n        Alert \"!\"", screen);
            // The Archer was owned from the start, so it carries no alert.
            Assert.Contains("Drag Slot - Archer [clickable]\n      Drag Slot", screen);

            run.Do("hover \"Drag Slot - Knight\"", "hover \"Unit Dropoff Spot 2\"", "hover");
            Assert.DoesNotContain("Alert", run.Screen());
            // Acknowledged alerts are kept in the army data, so hovering is what makes them
            // persist.
            Assert.Contains(ArmyComposer.GetSlotAlertId(ArmyComposerOptionType.Unit, 1), GameManager.Instance.armyComposer.CreateArmyData().acknowledgedAlerts);
        }

        [Fact]
        public void TheKnightLogicToggleIsSavedAndRestored()
        {
            // Kept so the second run reuses the first run's save folder instead of starting empty.
            string dataPath;
            using (GameRun run = InArmyMenu(data => { }, Research.UnlockKnight, Research.UnlockArcher))
            {
                dataPath = run.DataPath;
                run.Do("click Knight Logic", "wait 1");
                Assert.Equal(KnightLogic.Manual, UnitLogicManager.Instance.GetCurrentKnightLogic());
                Assert.Equal(KnightLogic.Manual, SaveSystem.GetSaveData("profile1").armyData.knightLogic);
            }
            using (var run = new GameRun(dataPath: dataPath))
            {
                run.Do("click Slot 1/Load", "wait 1", "click Army", "wait 1");
                // A Manual setting shows the toggle as off.
                Assert.Contains("Knight Logic [toggle off]", run.Screen());
                Assert.Equal(KnightLogic.Manual, UnitLogicManager.Instance.GetCurrentKnightLogic());
            }
        }

        [Fact]
        public void ALevelUpAfterARunGivesSkillPointsShownWithTheUnitsTooltip()
        {
            using GameRun run = Profile.Load(data => data.defenderProgress.GetOrCreate(DefenderType.Scout).xp = 950);
            run.Do("click Continue", "wait 8", "key Q", "wait 10", "key Escape", "wait 1", "click End Current Run", "wait 3");
            Assert.Contains("Scout Level Row\n      Level \"Level 2\"", run.Screen());
            Assert.Equal(1, SaveSystem.GetSaveData("profile1").research.GetCurrency(SkillPointTypeHelper.ToCurrencyType(SkillPointType.Scout)));

            run.Do("click Continue", "wait 1", "click Dialog", "click Dialog", "hover ScoutSPRow");
            Assert.Contains("ScoutSPRow [clickable]\n        Name \"Scout:\"\n        Amount \"1\"", run.Screen());
            // The XP slider reads below 1 after the level-up.
            Assert.Contains("Unit Info\n      Name \"Scout\"\n      Level \"Lvl 2\"\n      XP [slider 0.", run.Screen());
            Assert.Contains("Name \"Health\"\n          Amount \"306\"", run.Screen());
        }
    }
}
