using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FusionHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanvaVo.Tests
{
    /// <summary>A fresh game folder for one test, with the host's log collected.</summary>
    public sealed class TempGame : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "lanvavo-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _log = new List<string>();

        public TempGame()
        {
            Directory.CreateDirectory(Folder);
            Game.Folder = Folder;
            Game.OnLog += Collect;
        }

        public string SettingsFolder => Path.Combine(Folder, "UserData", "PrisaVo");

        public string[] Log { get { lock (_log) return _log.ToArray(); } }

        public bool Logged(string text) => Log.Any(l => l.Contains(text));

        private void Collect(string line) { lock (_log) _log.Add(line); }

        public void Dispose()
        {
            Game.OnLog -= Collect;
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
