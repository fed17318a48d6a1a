using System;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class RulesTests
    {
        [Fact]
        public void EachUnitsSkillPointsAreItsCurrencyBothWays()
        {
            foreach (SkillPointType points in Enum.GetValues(typeof(SkillPointType)))
            {
                DefenderType unit = Enum.Parse<DefenderType>(points.ToString());
                Assert.Equal(points, SkillPointTypeHelper.FromDefenderType(unit));
                Assert.Equal(unit, SkillPointTypeHelper.ToDefenderType(points));
                Assert.True(SkillPointTypeHelper.TryFromCurrencyType(SkillPointTypeHelper.ToCurrencyType(points), out SkillPointType back));
                Assert.Equal(points, back);
            }
            Assert.Equal(SkillPointType.Knight, SkillPointTypeHelper.FromDefenderType(DefenderType.GoldenKnight));
            Assert.False(SkillPointTypeHelper.TryFromCurrencyType(CurrencyType.Crowns, out _));
        }

        [Fact]
        public void StoredWindowModeAndMonitorAreNormalisedOnLoad()
        {
            using var run = new GameRun();
            PlayerPrefs.SetInt(SettingType.WindowMode.GetPlayerPrefsKey(), 0);
            PlayerPrefs.SetInt(SettingType.Monitor.GetPlayerPrefsKey(), 0);
            Assert.Equal(SettingTypeExtensions.WindowModeFullscreen, ((SettingValue<int>)SettingType.WindowMode.LoadValue()).Value);
            Assert.Equal(1, ((SettingValue<int>)SettingType.Monitor.LoadValue()).Value);
            PlayerPrefs.SetInt(SettingType.WindowMode.GetPlayerPrefsKey(), SettingTypeExtensions.WindowModeWindowed);
            Assert.Equal(SettingTypeExtensions.WindowModeWindowed, ((SettingValue<int>)SettingType.WindowMode.LoadValue()).Value);
        }

        [Fact]
        public void ResearchAndCurrenciesRoundTripThroughTheSave()
        {
            using var run = new GameRun();
            var data = new SaveData();
            data.research.SetLevel(Research.UnlockArcher, 1);
            data.research.AddCurrency(CurrencyType.Ember, 7);
            data.research.AddCurrency(SkillPointTypeHelper.ToCurrencyType(SkillPointType.Archer), 2);
            data.research.SyncCurrenciesToFields();
            SaveSystem.TrySetActiveProfile("profile1", out _);
            SaveSystem.Save(data);

            ResearchData loaded = SaveSystem.Load().research;
            Assert.Equal(1, loaded.GetLevel(Research.UnlockArcher));
            Assert.Equal(7, loaded.GetCurrency(CurrencyType.Ember));
            Assert.Equal(2, loaded.GetCurrency(SkillPointTypeHelper.ToCurrencyType(SkillPointType.Archer)));
            Assert.True(loaded.HasDiscoveredCurrency(CurrencyType.Ember));
            Assert.False(loaded.IsNewData);
        }
    }
}
