// Stand-in for the game host (MelonLoader + LabFusion): the game's folder, its frame loop and its log.
using System;
using System.IO;
using LabFusion.Network;
using LabFusion.Utilities;
using MelonLoader;

namespace FusionHost
{
    public static class Game
    {
        /// <summary>The game folder; UserData and the persistent folder live under it.</summary>
        public static string Folder = Directory.GetCurrentDirectory();

        /// <summary>Everything the host prints: log lines, notifications, received texts.</summary>
        public static event Action<string> OnLog;

        public static void Log(string line)
        {
            Console.WriteLine(line);
            OnLog?.Invoke(line);
        }

        /// <summary>One game frame: time, coroutines, then the active layer.</summary>
        public static void Frame(float deltaTime)
        {
            TimeReferences.DeltaTime = deltaTime;
            MelonCoroutines.Step();
            NetworkLayerManager.Layer?.OnUpdateLayer();
        }
    }
}
