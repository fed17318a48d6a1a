// Drives the game as the start joins it: the player booted into MenuScene with a temporary persistent data path, device
// commands run through the player, and the output captured.
using System;
using System.IO;
using Player;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    public sealed class GameRun : IDisposable
    {
        // One folder a process, emptied for each run: the game keeps its save folders in statics set on first use.
        private static readonly string SharedDataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);

        private readonly StringWriter output = new StringWriter();

        public string DataPath { get; }

        public GameRun(bool development = false, string dataPath = null)
        {
            DataPath = dataPath ?? SharedDataPath;
            // Only the shared folder is wiped; a given path is kept so a later run can load an
            // earlier run's save.
            if (dataPath == null && Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
            Directory.CreateDirectory(DataPath);
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", DataPath);
            // Clears runtime state left by the previous run before the player starts again.
            Runtime.Reset();
            Runtime.Output = output;
            // A fixed seed makes spawns and other random events repeat between runs.
            UnityEngine.Random.InitState(1);
            Program.Start(development);
        }

        /// <summary>Runs device commands, one a line; returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            // Do returns only what its own commands printed, not earlier output.
            int start = output.GetStringBuilder().Length;
            foreach (string command in commands) Program.Execute(command);
            return output.ToString().Substring(start);
        }

        public string Screen() => Device.ScreenText();

        public string Log => output.ToString();

        public void Dispose()
        {
            Runtime.Reset();
            // Output goes back to the console once the run ends.
            Runtime.Output = Console.Out;
        }
    }
}
