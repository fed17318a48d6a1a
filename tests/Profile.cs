// Save slot 1 as an earlier session left it (research bought, currencies held, the army chosen), and what the game saved.
using System;
using System.IO;
using UnityEngine;

namespace Game.Tests
{
    internal static class Profile
    {
        public static void Write(GameRun run, Action<SaveData> fill)
        {
            var data = new SaveData();
            data.research.MarkAsUsed();
            fill(data);
            data.research.SyncCurrenciesToFields();
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath(run)));
            File.WriteAllText(SavePath(run), JsonUtility.ToJson(data));
        }

        /// <summary>Slot 1 with that research owned (the tower first), then loaded: the game opens on the skill tree.</summary>
        public static void Load(GameRun run, params Research[] owned) => Load(run, data => { }, owned);

        public static void Load(GameRun run, Action<SaveData> fill, params Research[] owned)
        {
            Write(run, data =>
            {
                data.research.SetLevel(Research.Tower, 1);
                foreach (Research research in owned) data.research.SetLevel(research, 1);
                fill(data);
            });
            run.Do("click Slot 1/Load", "wait 2");
        }

        public static SaveData Read(GameRun run) => JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(run)));

        private static string SavePath(GameRun run) => Path.Combine(run.DataPath, "Saves", "profile1.sav");
    }
}
