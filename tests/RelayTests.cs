/*
 * Drives a relay server from the fixture through whole sessions. Two clients log in, one hosts a
 * lobby and the other finds it by code, joins, trades messages both ways and leaves. A raw TCP
 * client sends a hello with one changed byte and must get a protocol-mismatch reject. The game's
 * network layer is checked through its matchmaker against a lobby hosted by another client. As
 * used here, the fixture's Next gives a client's next event of a kind, and Until waits on a
 * condition named by a label.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LabFusion.Data;
using LabFusion.Network;
using PrisaVo.Shared;
using Xunit;

namespace LanvaVo.Tests
{
    public class RelayTests
    {
        /// <summary>A relay client hosting a lobby that the game's lobby browser can read.</summary>
        internal static void HostLobby(RelayFixture f, RelayClient host, string code)
        {
            host.StartServer();
            Assert.Equal(host.PlatformId, f.Next(host, RelayEventKind.ServerStarted).LobbyId);
            // "True" is what bool.ToString() gives, which is the exact text the matchmaker's base
            // query compares against.
            host.SetLobbyMetadata(LobbyKeys.HasLobbyOpenKey, "True");
            host.SetLobbyMetadata(LobbyKeys.LobbyCodeKey, code);
            // The host name is stored as JSON under this key, and the matchmaker test later reads
            // it back as Metadata.LobbyInfo.LobbyHostName.
            host.SetLobbyMetadata("LobbyInfo", JsonSerializer.Serialize(new LobbyInfo { LobbyID = host.PlatformId, LobbyCode = code, LobbyHostName = host.Username }));
            // The relay handles one connection's messages in order: this answer comes after the metadata.
            host.RequestLobbies(new LobbyQuery());
            f.Next(host, RelayEventKind.LobbyList);
        }

        [Fact]
        public void ClientsHostFindJoinTalkAndLeave()
        {
            using var f = new RelayFixture();
            RelayClient host = f.Connect("Ann"), member = f.Connect("Bo");
            Assert.Equal("Bo", member.Username);
            HostLobby(f, host, "ABCD1234");

            member.RequestLobbies(new LobbyQuery().WithEqual(LobbyKeys.LobbyCodeKey, "ABCD1234"));
            var lobby = Assert.Single(f.Next(member, RelayEventKind.LobbyList).Lobbies);
            Assert.Equal(host.PlatformId, lobby.LobbyId);
            Assert.Equal("True", lobby.Metadata[LobbyKeys.HasLobbyOpenKey]);

            // The relay only lets a client join another connection that is hosting, so joining
            // one's own id answers LobbyNotFound.
            member.JoinServer(member.PlatformId);
            Assert.Equal(DisconnectReason.LobbyNotFound, f.Next(member, RelayEventKind.JoinResult).Reason);
            member.JoinServer(host.PlatformId);
            Assert.True(f.Next(member, RelayEventKind.JoinResult).Ok);

            member.SendToHost(new byte[] { 1, 2 }, true);
            var fromMember = f.Next(host, RelayEventKind.FromMember);
            Assert.Equal(member.PlatformId, fromMember.Sender);
            Assert.Equal(new byte[] { 1, 2 }, fromMember.Data);
            host.SendToMember(member.PlatformId, new byte[] { 3 }, true);
            Assert.Equal(new byte[] { 3 }, f.Next(member, RelayEventKind.FromHost).Data);
            host.SendToAllMembers(new byte[] { 4 }, true);
            Assert.Equal(host.PlatformId, f.Next(member, RelayEventKind.FromHost).Sender);

            // Leaving sends the host a MemberLeft event carrying the member's id, even though the
            // member gets no LobbyClosed.
            member.Leave();
            Assert.Equal(member.PlatformId, f.Next(host, RelayEventKind.MemberLeft).Sender);
        }

        [Fact]
        public async System.Threading.Tasks.Task AHelloOfAnotherVersionIsRejected()
        {
            using var f = new RelayFixture();
            using var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, f.Relay.TcpPort);
            byte[] hello = PrisaVo.Shared.Crypto.Handshake.BuildClientHello(new byte[32]);
            // Offset 5 is the first version byte, after the one-byte tag and four-byte magic, so
            // the relay's version check fails before any key exchange.
            hello[5] = 99;
            tcp.GetStream().Write(FrameIO.PlainFrame(hello));

            // A reject is sent as a plain frame, so it can be read without session keys.
            byte[] reply = (await FrameIO.ReadFrameAsync(tcp.GetStream(), 512, default)).Item2;
            Assert.Equal((byte)HandshakeFrame.ServerReject, reply[0]);
            PrisaVo.Shared.Crypto.Handshake.ParseReject(reply, out _, out DisconnectReason reason, out _);
            Assert.Equal(DisconnectReason.ProtocolMismatch, reason);
        }

        [Fact]
        public void TheMatchmakerFindsOtherLobbiesByCodeButNeverItsOwn()
        {
            using var f = new RelayFixture();
            var layer = f.StartLayer();
            f.Until(() => layer.IsRelayConnected, "log in");
            HostLobby(f, f.Connect("Ann"), "ABCD1234");
            // The layer now hosts too, so getting only one result below shows its own lobby is
            // never offered.
            layer.StartServer();

            // Found turns the callback interface into a return value by waiting until the callback
            // has stored the array.
            IMatchmaker.LobbyInfo[] Found(System.Action<System.Action<IMatchmaker.MatchmakerCallbackInfo>> request)
            {
                IMatchmaker.LobbyInfo[] lobbies = null;
                request(info => lobbies = info.Lobbies);
                f.Until(() => lobbies != null, "lobbies");
                return lobbies;
            }

            // The lowercase code still matches because the matchmaker upper-cases it before
            // querying.
            Assert.Equal("ABCD1234", Assert.Single(Found(cb => layer.Matchmaker.RequestLobbiesByCode("abcd1234", cb))).Metadata.LobbyCode);
            Assert.Empty(Found(cb => layer.Matchmaker.RequestLobbiesByCode("WRONG", cb)));
            // With no filters, the query still asks only for open lobbies.
            Assert.Equal("Ann", Assert.Single(Found(cb => layer.Matchmaker.RequestLobbies(cb))).Metadata.LobbyInfo.LobbyHostName);
        }
    }
}
