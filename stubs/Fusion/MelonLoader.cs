// Stand-in for the game host: the MelonLoader members that the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using FusionHost;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; } = new MelonLogger.Instance();

        public virtual void OnInitializeMelon() { }

        public virtual void OnLateInitializeMelon() { }
    }

    public class MelonLogger
    {
        public static void Msg(string text) => Game.Log(text);

        public static void Warning(string text) => Game.Log("[Warning] " + text);

        public static void Error(string text) => Game.Log("[Error] " + text);

        /// <summary>
        /// Unlike MelonLoader's, this instance carries no mod name to prefix lines with; it
        /// forwards to the static methods.
        /// </summary>
        public class Instance
        {
            public void Msg(string text) => MelonLogger.Msg(text);

            public void Warning(string text) => MelonLogger.Warning(text);

            public void Error(string text) => MelonLogger.Error(text);
        }
    }

    public class MelonCoroutines
    {
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        /// <summary>Runs the routine up to its first yield now; each frame steps it once more.</summary>
        public static object Start(IEnumerator routine)
        {
            if (routine.MoveNext()) Running.Add(routine);
            return routine;
        }

        internal static void Step()
        {
            foreach (var routine in Running.ToArray())
            {
                // Yielded values are ignored, so a wait lasts one step; MelonLoader's Unity
                // coroutines wait on it.
                if (!routine.MoveNext()) Running.Remove(routine);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { Developer = developer; Name = name; }

        public string Developer { get; }
        public string Name { get; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => System.IO.Path.Combine(Game.Folder, "UserData");
    }
}
