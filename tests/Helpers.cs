/*
 * Shared scaffolding for the tests. TempGame gives each test its own temporary game folder, points
 * the host's static Game.Folder at it and collects every log line. RelayFixture adds a relay
 * server, relay clients and the layer, which it starts through server.json and the mod's
 * initialisation. Game.Folder and OnLog are static, so the assembly attribute turns off parallel
 * tests to stop fixtures from overwriting each other. Tests make progress by calling Until, which
 * pumps host frames until a condition holds or 15 seconds pass.
 */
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
        /// <summary>
        /// The "N" format gives the GUID with no dashes, so every instance gets a new, unique
        /// folder name.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "lanvavo-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _log = new List<string>();

        public TempGame()
        {
            Directory.CreateDirectory(Folder);
            Game.Folder = Folder;
            // Dispose must remove this handler, or a later test's log lines would also be gathered
            // into this list.
            Game.OnLog += Collect;
        }

        public string SettingsFolder => Path.Combine(Folder, "UserData", "PrisaVo");

        /// <summary>
        /// The copy is taken under the same lock Collect uses, so a reader never enumerates the
        /// list while a line is being added.
        /// </summary>
        public string[] Log { get { lock (_log) return _log.ToArray(); } }

        public bool Logged(string text) => Log.Any(l => l.Contains(text));

        private void Collect(string line) { lock (_log) _log.Add(line); }

        public void Dispose()
        {
            Game.OnLog -= Collect;
            // If the folder can't be deleted, the IOException is swallowed and the folder is left
            // in the temp directory.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}

namespace LanvaVo.Tests
{
    using System.Threading;
    using LabFusion.Network;
    using LabFusion.Network.Sellarel;
    using PrisaVo.Shared;
    using PrisaVo.Shared.Crypto;
    using Relay;

    /// <summary>A relay on free loopback ports, a game folder, and the layer as the example starts it.</summary>
    public sealed class RelayFixture : IDisposable
    {
        public readonly byte[] RelayKey = X25519.GeneratePrivateKey();
        public readonly TempGame Game = new TempGame();
        public RelayServer Relay;
        public SellarelNetworkLayer Layer;
        private readonly List<RelayClient> _clients = new List<RelayClient>();

        public RelayFixture()
        {
            // Ports of 0 are passed here; the ports in use are read back later through TcpPort and
            // UdpPort.
            Relay = new RelayServer(RelayKey, 0, 0);
            Relay.Start();
        }

        public string PublicKeyHex => CryptoUtil.ToHex(Relay.PublicKey);

        /// <summary>Restarts the relay on the same ports with the same key.</summary>
        public void RestartRelay()
        {
            // The ports are captured before Dispose, so the new server comes up at the same
            // address a connected layer already knows.
            int tcp = Relay.TcpPort, udp = Relay.UdpPort;
            Relay.Dispose();
            Relay = new RelayServer(RelayKey, tcp, udp);
            Relay.Start();
        }

        public RelayClient Connect(string name)
        {
            var options = new RelayClientOptions
            {
                Hostname = "127.0.0.1", TcpPort = Relay.TcpPort, UdpPort = Relay.UdpPort,
                ServerPublicKey = PublicKeyHex, Username = name, Secret = SecureRandom.Bytes(32),
            };
            // The async connect is waited on synchronously, and a failure fails the test with the
            // relay's error text.
            RelayConnectResult result = RelayClient.ConnectAsync(options, CancellationToken.None).Result;
            Assert.True(result.Success, result.Error);
            // Clients are kept so Dispose can close each one.
            _clients.Add(result.Client);
            return result.Client;
        }

        /// <summary>Writes server.json, loads the mod, and logs in through the host's menu call.</summary>
        public SellarelNetworkLayer StartLayer(string name = "Host", int? tcpPort = null, string key = null)
        {
            Directory.CreateDirectory(Game.SettingsFolder);
            // The optional tcpPort and key arguments let tests point the layer at a closed port or
            // pin a key the relay does not hold.
            File.WriteAllText(Path.Combine(Game.SettingsFolder, "server.json"), MiniJson.Serialize(new Dictionary<string, object>
            {
                ["hostname"] = "127.0.0.1", ["tcpPort"] = tcpPort ?? Relay.TcpPort, ["udpPort"] = Relay.UdpPort,
                ["serverPublicKey"] = key ?? PublicKeyHex, ["username"] = name,
            }, false));
            new LanvaVo.SellarelLayerMod().OnLateInitializeMelon();
            // The mod's initialisation registers the layer under LayerTitle, and it is fetched
            // from there before logging in.
            Layer = (SellarelNetworkLayer)NetworkLayer.Layers[SellarelNetworkLayer.LayerTitle];
            NetworkLayerManager.LogIn(Layer);
            return Layer;
        }

        public void Until(Func<bool> done, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!done())
            {
                // The check happens before each frame, so a condition that is never met fails with
                // a named reason instead of hanging.
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
                // Each pass runs one host frame of 1/30 s and then sleeps 10 ms, giving the host
                // and the sockets time to move on.
                FusionHost.Game.Frame(1f / 30f);
                Thread.Sleep(10);
            }
        }

        public void UntilLogged(string text) => Until(() => Game.Logged(text), text);

        /// <summary>Runs frames until the client has an event of that kind; others are passed over.</summary>
        public RelayEvent Next(RelayClient client, RelayEventKind kind, Func<RelayEvent, bool> match = null)
        {
            RelayEvent found = null;
            Until(() =>
            {
                client.Update(MonoClock.Seconds);
                // Events are drained until a match is found: ones of another kind are thrown away,
                // and anything queued after the match stays for the next call.
                while (found == null && client.TryGetEvent(out var e))
                    if (e.Kind == kind && (match == null || match(e))) found = e;
                return found != null;
            }, kind.ToString());
            return found;
        }

        public void Dispose()
        {
            // Layer is null when StartLayer was never called. Teardown goes layer, clients, relay,
            // then the folder.
            Layer?.LogOut();
            foreach (var client in _clients) client.Dispose();
            Relay.Dispose();
            Game.Dispose();
        }
    }
}
