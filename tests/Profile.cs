// Save slot 1 as an earlier session left it: the tower raised, research bought, currencies held, the army chosen.
using System;

namespace Game.Tests
{
    internal static class Profile
    {
        /// <summary>Slot 1 saved with the tower and that research owned, then loaded: the game opens on the skill tree.</summary>
        public static GameRun Load(params Research[] owned) => Load(data => { }, owned);

        public static GameRun Load(Action<SaveData> setup, params Research[] owned)
        {
            var run = new GameRun();
            var data = new SaveData();
            data.research.SetLevel(Research.Tower, 1);
            foreach (Research research in owned) data.research.SetLevel(research, 1);
            setup(data);
            data.research.SyncCurrenciesToFields();
            SaveSystem.TrySetActiveProfile("profile1", out _);
            SaveSystem.Save(data);
            run.Do("click Slot 1/Load", "wait 2");
            return run;
        }
    }
}
