/*
 * Integration tests of the Sellarel network layer against a live relay. Each test builds a
 * RelayFixture and logs the layer in through the host menu path. A plain RelayClient acts as the
 * other player, either as a member joining the layer's lobby or as a host whose lobby the layer
 * joins. Results are read from the host's collected log lines and from the client's relay events,
 * both checked by pumping frames. LoggedIn and Joined set up the two common starting states.
 */
using System.Linq;
using LabFusion.Network;
using LabFusion.Network.Sellarel;
using PrisaVo.Shared;
using PrisaVo.Shared.Crypto;
using Xunit;

namespace LanvaVo.Tests
{
    /// <summary>The layer's jobs, started as the example starts it, with a relay client as the other party.</summary>
    public class LayerTests
    {
        private static SellarelNetworkLayer LoggedIn(RelayFixture f)
        {
            var layer = f.StartLayer();
            // Logging in finishes asynchronously, so the wait lasts until the manager holds this
            // layer and its relay link is up.
            f.Until(() => NetworkLayerManager.Layer == layer && layer.IsRelayConnected, "log in");
            return layer;
        }

        /// <summary>The layer hosts and a relay client joins it the way a player's game does.</summary>
        private static RelayClient Joined(RelayFixture f, SellarelNetworkLayer layer)
        {
            layer.StartServer();
            var member = f.Connect("Bo");
            // The relay join uses the layer's platform id as the lobby id, which is what the layer
            // hosts under.
            member.JoinServer(layer.LocalPlatformID);
            Assert.True(f.Next(member, RelayEventKind.JoinResult).Ok);
            // After the relay join, the member asks the host layer directly with a
            // ConnectionRequest message.
            using (var request = NetMessage.Create(NativeMessageTag.ConnectionRequest, member.PlatformId, "Bo"))
                member.SendToHost(request.ToByteArray(), true);
            // The first byte of the host's reply is its message tag, and it must be
            // ConnectionAccepted.
            Assert.Equal((byte)NativeMessageTag.ConnectionAccepted, f.Next(member, RelayEventKind.FromHost).Data[0]);
            f.UntilLogged("Bo Joined");
            return member;
        }

        [Fact]
        public void LogsInAndOut()
        {
            using var f = new RelayFixture();
            var layer = LoggedIn(f);
            Assert.NotEqual(0UL, layer.LocalPlatformID);
            layer.LogOut();
            Assert.Null(NetworkLayerManager.Layer);
            Assert.False(layer.IsRelayConnected);
        }

        [Fact]
        public void AFailedLogInIsNotified()
        {
            using var f = new RelayFixture();
            // A listener is opened on a free loopback port and closed at once, so that port is
            // very likely to refuse the layer's connection.
            var unused = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            unused.Start();
            int closedPort = ((System.Net.IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            f.StartLayer(tcpPort: closedPort);
            f.UntilLogged("Log In Failed");
            Assert.Null(NetworkLayerManager.Layer);
        }

        [Fact]
        public void APinnedKeyOfAnotherServerIsRefused()
        {
            using var f = new RelayFixture();
            // A freshly generated key cannot match the relay's own key, so the pinned-key check
            // must fail.
            f.StartLayer(key: CryptoUtil.ToHex(X25519.PublicKeyFromPrivate(X25519.GeneratePrivateKey())));
            f.UntilLogged("does not match the pinned key");
            Assert.True(f.Game.Logged("Log In Failed"));
            Assert.Null(NetworkLayerManager.Layer);
        }

        [Fact]
        public void AHostedLobbyIsSeenByOthers()
        {
            using var f = new RelayFixture();
            var layer = LoggedIn(f);
            layer.StartServer();
            var other = f.Connect("Bo");
            f.Until(() =>
            {
                // The query is sent again on each pass because the hosted lobby may not be listed
                // yet; SingleOrDefault also fails the test if more than one lobby matches.
                other.RequestLobbies(new LobbyQuery().WithEqual(LobbyKeys.HasLobbyOpenKey, "True"));
                var lobby = f.Next(other, RelayEventKind.LobbyList).Lobbies.SingleOrDefault();
                // The listed lobby must carry the layer's platform id as its id and its server
                // code in the metadata.
                return lobby?.LobbyId == layer.LocalPlatformID && lobby.Metadata[LobbyKeys.LobbyCodeKey] == layer.GetServerCode();
            }, "the lobby");
        }

        [Fact]
        public void JoinsByCodeAndById()
        {
            using var f = new RelayFixture();
            var layer = LoggedIn(f);
            var host = f.Connect("Ann");
            RelayTests.HostLobby(f, host, "ABCD1234");

            // An unknown code is reported as Not Found in the log.
            layer.JoinServerByCode("NOPE");
            f.UntilLogged("Not Found");
            // The lower-case code still finds the lobby hosted as ABCD1234, so code lookup ignores
            // case.
            layer.JoinServerByCode("abcd1234");
            Assert.Equal((byte)NativeMessageTag.ConnectionRequest, f.Next(host, RelayEventKind.FromMember).Data[0]);
            Assert.True(layer.IsClient && !layer.IsHost);

            layer.Disconnect();
            IMatchmaker.LobbyInfo[] lobbies = null;
            // The second route goes through the matchmaker's list. Ann's lobby is the only one
            // published, so index 0 is it, and its metadata builds the join delegate.
            layer.Matchmaker.RequestLobbies(info => lobbies = info.Lobbies);
            f.Until(() => lobbies != null, "lobbies");
            lobbies[0].Metadata.CreateJoinDelegate(lobbies[0].Lobby).Invoke();
            // The request from this second join must reach Ann from the layer's platform id.
            Assert.Equal(layer.LocalPlatformID, f.Next(host, RelayEventKind.FromMember).Sender);
        }

        [Fact]
        public void MessagesGoEachWayAndUnreliableOnesRideUdp()
        {
            using var f = new RelayFixture();
            var layer = LoggedIn(f);
            var member = Joined(f, layer);

            using (var text = NetMessage.Create(NativeMessageTag.Text, member.PlatformId, "hello host"))
                member.SendToHost(text.ToByteArray(), true);
            f.UntilLogged("Bo: hello host");

            using var message = NetMessage.Create(NativeMessageTag.Text, layer.LocalPlatformID, "hi");
            layer.BroadcastMessage(NetworkChannel.Reliable, message);
            Assert.True(f.Next(member, RelayEventKind.FromHost).Reliable);
            f.UntilLogged("Host: hi");
            // Unreliable sends are repeated until the member has bound UDP and receives one not
            // marked reliable; reliable arrivals found on the way do not end the wait.
            f.Until(() =>
            {
                layer.BroadcastMessage(NetworkChannel.Unreliable, message);
                return member.UdpBound && !f.Next(member, RelayEventKind.FromHost).Reliable;
            }, "a message over UDP");
        }

        [Fact]
        public void AMemberLeavingIsShown()
        {
            using var f = new RelayFixture();
            var member = Joined(f, LoggedIn(f));
            member.Leave();
            f.UntilLogged("Bo Left");
        }

        [Fact]
        public void TheHostKicksAMember()
        {
            using var f = new RelayFixture();
            var layer = LoggedIn(f);
            var member = Joined(f, layer);
            layer.DisconnectUser(member.PlatformId);
            // A kick reaches the member as a closed lobby with KickedByHost as the reason, and the
            // host logs the member as gone.
            Assert.Equal(DisconnectReason.KickedByHost, f.Next(member, RelayEventKind.LobbyClosed).Reason);
            f.UntilLogged("Bo Left");
        }

        [Fact]
        public void AClosedLobbyDisconnectsItsMembers()
        {
            using var f = new RelayFixture();
            var layer = LoggedIn(f);
            var host = f.Connect("Ann");
            RelayTests.HostLobby(f, host, "ABCD1234");
            layer.JoinServerByCode("ABCD1234");
            // Waiting for the request confirms the layer has joined before the host leaves.
            f.Next(host, RelayEventKind.FromMember);
            host.Leave();
            f.UntilLogged("The host closed the server");
            // Once the host closes the lobby, the layer is no longer a client.
            Assert.False(layer.IsClient);
        }

        [Fact]
        public void ANoticeIsShown()
        {
            using var f = new RelayFixture();
            LoggedIn(f);
            f.Relay.Notice("Restart soon");
            f.UntilLogged("Sellarel Server: Restart soon");
        }

        [Fact]
        public void ALostRelayIsReconnectedAndTheLobbyRepublished()
        {
            using var f = new RelayFixture();
            var layer = LoggedIn(f);
            layer.StartServer();
            // The relay comes back on the same ports and key, so the layer can reconnect by itself
            // and publish its open lobby again.
            f.RestartRelay();
            f.UntilLogged("Reconnected");
            var other = f.Connect("Bo");
            f.Until(() =>
            {
                // An empty query is re-sent each pass until the lobby shows up again on the new
                // relay.
                other.RequestLobbies(new LobbyQuery());
                return f.Next(other, RelayEventKind.LobbyList).Lobbies.Any(l => l.LobbyId == layer.LocalPlatformID);
            }, "the republished lobby");
        }
    }
}
