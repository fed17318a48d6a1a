// Slot 1 as an earlier session left it: the tower raised (the game opens on the skill tree), research bought,
// currencies held, the army chosen; A1 unlocked and not yet completed.
using System;

namespace Game.Tests
{
    internal static class Profile
    {
        public static GameRun Load(params Research[] owned) => Load(data => { }, owned);

        public static GameRun Load(Action<SaveData> setup, params Research[] owned) => GameMenuTests.Load(false, data =>
        {
            foreach (Research research in owned) data.research.SetLevel(research, 1);
            setup(data);
            // Runs after the setup, so currency changes made there are synced as well.
            data.research.SyncCurrenciesToFields();
        });
    }
}
