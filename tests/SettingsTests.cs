/*
 * Tests how SellarelSettings loads and stores settings, and how KnownServers remembers servers,
 * each inside a TempGame so the settings folder and identity file start empty. Loading fills in
 * defaults, reads hand-edited files and clamps bad values with a warning in the log. A file that
 * was only corrected, or could not be parsed, is left as it was.
 */
using System.IO;
using LabFusion.Data;
using LabFusion.Network.Sellarel;
using PrisaVo.Shared;
using Xunit;

namespace LanvaVo.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FirstRunWritesDefaultsANameAndAnIdentity()
        {
            using var game = new TempGame();
            var first = SellarelSettings.Load();

            // With no file, the name defaults to "Player" and four digits.
            Assert.Matches(@"^Player \d{4}$", first.Username);
            Assert.Equal(first.Username, MiniJson.ParseObject(File.ReadAllText(SellarelSettings.SettingsPath))["username"]);
            // MiniJson returns whole numbers as long, so the expected default 17777 is written as
            // a long.
            Assert.Equal(17777L, MiniJson.ParseObject(File.ReadAllText(SellarelSettings.SettingsPath))["tcpPort"]);
            Assert.Equal(64, File.ReadAllText(PersistentData.GetPath("identity.key")).Trim().Length);

            var second = SellarelSettings.Load();
            Assert.Equal(first.Username, second.Username);
            // A second load reuses the saved name and the saved secret instead of creating new
            // ones.
            Assert.Equal(first.Secret, second.Secret);
        }

        [Fact]
        public void HandEditedValuesAreClampedAndWarnedAndTheFileIsKept()
        {
            using var game = new TempGame();
            Directory.CreateDirectory(game.SettingsFolder);
            // A non-numeric tcpPort falls back to the default 17777, and a udpPort of 70000 is
            // clamped to 65535; each case is logged under its key name.
            const string text = "{ \"hostname\": \"127.0.0.1\", \"tcpPort\": \"many\", \"udpPort\": 70000, \"username\": \"Ann\" }";
            File.WriteAllText(SellarelSettings.SettingsPath, text);

            var settings = SellarelSettings.Load();

            Assert.Equal("127.0.0.1", settings.Hostname);
            Assert.Equal(17777, settings.TcpPort);
            Assert.Equal(65535, settings.UdpPort);
            Assert.Equal("Ann", settings.Username);
            Assert.True(game.Logged("tcpPort"));
            Assert.True(game.Logged("udpPort"));
            Assert.Equal(text, File.ReadAllText(SellarelSettings.SettingsPath));
        }

        [Fact]
        public void AMalformedFileIsNotOverwritten()
        {
            using var game = new TempGame();
            Directory.CreateDirectory(game.SettingsFolder);
            // Truncated JSON cannot be parsed, so defaults are used and the file is left
            // untouched.
            File.WriteAllText(SellarelSettings.SettingsPath, "{ \"tcpPort\": 1,");

            var settings = SellarelSettings.Load();

            Assert.Equal(17777, settings.TcpPort);
            Assert.Equal("{ \"tcpPort\": 1,", File.ReadAllText(SellarelSettings.SettingsPath));
        }

        [Fact]
        public void AnOlderClientsNameIsTakenWhenNoneIsSet()
        {
            using var game = new TempGame();
            Directory.CreateDirectory(game.SettingsFolder);
            // The older client.json stores the name under player.name; the spaces around it are
            // trimmed when it is taken.
            File.WriteAllText(Path.Combine(game.SettingsFolder, "client.json"), "{\"player\": {\"name\": \" Bo \"}}");

            Assert.Equal("Bo", SellarelSettings.Load().Username);
        }

        [Fact]
        public void KnownServersAreRememberedAcrossInstances()
        {
            using var game = new TempGame();
            // A host stored in mixed case is found again in lower case by a new instance, while
            // another port is a separate entry.
            new KnownServers(SellarelSettings.KnownServersPath).Remember("Relay.Example", 17777, "ab12");

            var known = new KnownServers(SellarelSettings.KnownServersPath);
            Assert.Equal("ab12", known.Get("relay.example", 17777));
            Assert.Null(known.Get("relay.example", 17778));
        }
    }
}
