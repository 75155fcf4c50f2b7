// Stand-in for the relay server (the "Sellarel server"): logins, lobbies and routing, with the
// project's own PrisaVo.Shared code for everything on the wire. Listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PrisaVo.Shared;
using PrisaVo.Shared.Crypto;

namespace Relay
{
    public sealed class RelayServer : IDisposable
    {
        private const string ServerName = "Sellarel relay stand-in";
        private readonly byte[] _privateKey;
        private readonly string _motd;
        private readonly TcpListener _listener;
        private readonly UdpClient _udp;
        private readonly object _lock = new object();
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private uint _nextConnectionId;

        public Action<string> Log = delegate { };

        public RelayServer(byte[] privateKey, int tcpPort, int udpPort, string motd = "")
        {
            _privateKey = privateKey;
            PublicKey = X25519.PublicKeyFromPrivate(privateKey);
            _motd = motd ?? "";
            _listener = new TcpListener(IPAddress.Loopback, tcpPort);
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        }

        public byte[] PublicKey { get; }
        public int TcpPort => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public int UdpPort => ((IPEndPoint)_udp.Client.LocalEndPoint).Port;

        public void Start()
        {
            _listener.Start();
            _ = AcceptLoop();
            _ = UdpLoop();
        }

        public void Notice(string text)
        {
            var w = Message(RelayMessage.Notice);
            w.WriteByte(0);
            w.WriteString(text, 1024);
            lock (_lock) foreach (var c in _connections) c.SendTcp(w.Span);
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
            _udp.Dispose();
            lock (_lock) foreach (var c in _connections.ToArray()) c.Stream.Dispose();
        }

        private static NetWriter Message(RelayMessage type)
        {
            var w = new NetWriter(64);
            w.WriteByte((byte)type);
            return w;
        }

        private async Task AcceptLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                Socket socket;
                try { socket = await _listener.AcceptSocketAsync(_stop.Token); }
                catch (Exception) { return; }
                _ = Serve(new NetworkStream(socket, ownsSocket: true));
            }
        }

        private async Task Serve(NetworkStream stream)
        {
            Connection c = null;
            try
            {
                c = await Handshake(stream);
                if (c == null) return;
                while (true)
                {
                    (byte[] prefix, byte[] record) = await FrameIO.ReadFrameAsync(stream, ProtocolLimits.MaxTcpFrame, _stop.Token);
                    byte[] m = c.Receive.Open(prefix, record) ?? throw new ProtocolException("frame failed authentication");
                    lock (_lock) Handle(c, m, viaUdp: false);
                }
            }
            catch (Exception e) when (e is IOException || e is ProtocolException || e is OperationCanceledException || e is ObjectDisposedException || e is SocketException)
            {
                Log($"{c?.Name ?? "A client"} disconnected ({e.Message})");
            }
            finally
            {
                stream.Dispose();
                if (c != null) lock (_lock) { LeaveLobby(c); _connections.Remove(c); }
            }
        }

        private async Task<Connection> Handshake(NetworkStream stream)
        {
            byte[] hello = (await FrameIO.ReadFrameAsync(stream, ProtocolLimits.MaxPreHandshakeFrame, _stop.Token)).Item2;
            var r = new NetReader(hello);
            bool helloOk = r.ReadByte() == (byte)HandshakeFrame.ClientHello & r.ReadUInt32() == Protocol.Magic & r.ReadUInt16() == Protocol.Version;
            if (!helloOk)
            {
                var reject = new NetWriter(8);
                reject.WriteByte((byte)HandshakeFrame.ServerReject);
                reject.WriteUInt16(Protocol.Version);
                reject.WriteByte((byte)DisconnectReason.ProtocolMismatch);
                reject.WriteString("", 0);
                await stream.WriteAsync(FrameIO.PlainFrame(reject.Span));
                return null;
            }
            byte[] shared = X25519.SharedSecret(_privateKey, r.ReadBytes(32).ToArray());
            byte[] nonce = SecureRandom.Bytes(32);
            using SessionKeys keys = PrisaVo.Shared.Crypto.Handshake.DeriveSession(shared, hello, PublicKey, nonce, out byte[] proof);
            var reply = new NetWriter(97);
            reply.WriteByte((byte)HandshakeFrame.ServerHello);
            reply.WriteBytes(PublicKey);
            reply.WriteBytes(nonce);
            reply.WriteBytes(proof);
            await stream.WriteAsync(FrameIO.PlainFrame(reply.Span));

            var c = new Connection
            {
                Stream = stream,
                Send = new TcpCipher(keys.TcpServerToClient),
                Receive = new TcpCipher(keys.TcpClientToServer),
                Udp = new UdpCipher(keys.UdpServerToClient, keys.UdpClientToServer),
                UdpSocket = _udp,
            };
            (byte[] prefix, byte[] record) = await FrameIO.ReadFrameAsync(stream, ProtocolLimits.MaxTcpFrame, _stop.Token);
            byte[] login = c.Receive.Open(prefix, record) ?? throw new ProtocolException("login failed authentication");
            var l = new NetReader(login);
            if ((RelayMessage)l.ReadByte() != RelayMessage.Login) throw new ProtocolException("expected a login");
            l.ReadUInt16();
            l.ReadUInt16();
            l.ReadShortString(32);
            c.Name = NameRules.Sanitize(l.ReadShortString(ProtocolLimits.MaxUsernameBytes));
            c.Id = Identity.PlatformIdFromSecret(l.ReadBytes(ProtocolLimits.SecretSize));

            var ok = Message(RelayMessage.LoginOk);
            ok.WriteUInt64(c.Id);
            ok.WriteShortString(c.Name, ProtocolLimits.MaxUsernameBytes);
            lock (_lock)
            {
                c.ConnectionId = ++_nextConnectionId;
                ok.WriteUInt32(c.ConnectionId);
                ok.WriteShortString(ServerName, 128);
                ok.WriteString(_motd, 1024);
                ok.WriteByte(0);
                c.SendTcp(ok.Span);
                _connections.Add(c);
            }
            Log($"{c.Name} logged in with ID {c.Id}");
            return c;
        }

        private async Task UdpLoop()
        {
            var plain = new byte[ProtocolLimits.MaxUdpPlaintext];
            while (!_stop.IsCancellationRequested)
            {
                UdpReceiveResult datagram;
                try { datagram = await _udp.ReceiveAsync(_stop.Token); }
                catch (SocketException) { continue; }
                catch (Exception) { return; }
                if (!UdpCipher.TryPeekConnectionId(datagram.Buffer, out uint cid)) continue;
                lock (_lock)
                {
                    Connection c = _connections.FirstOrDefault(x => x.ConnectionId == cid);
                    int n = c?.Udp.Open(datagram.Buffer, plain, out _) ?? 0;
                    if (n <= 0) continue;
                    c.UdpEndPoint = datagram.RemoteEndPoint;
                    if (plain[0] == (byte)RelayMessage.UdpBind) c.SendUdp(new[] { (byte)RelayMessage.UdpBindAck });
                    else try { Handle(c, plain.AsSpan(0, n).ToArray(), viaUdp: true); } catch (ProtocolException) { }
                }
            }
        }

        /// <summary>One message from a logged-in client; runs under the lock.</summary>
        private void Handle(Connection c, byte[] m, bool viaUdp)
        {
            var r = new NetReader(m.AsSpan(1));
            switch ((RelayMessage)m[0])
            {
                case RelayMessage.Ping:
                    var pong = Message(RelayMessage.Pong);
                    pong.WriteUInt32(r.ReadUInt32());
                    pong.WriteUInt32(r.ReadUInt32());
                    if (viaUdp) c.SendUdp(pong.Span); else c.SendTcp(pong.Span);
                    break;
                case RelayMessage.StartServer:
                    LeaveLobby(c);
                    c.Hosting = true;
                    var started = Message(RelayMessage.ServerStarted);
                    started.WriteUInt64(c.Id);
                    c.SendTcp(started.Span);
                    break;
                case RelayMessage.SetLobbyMetadata:
                    c.Metadata[r.ReadString(ProtocolLimits.MaxMetadataKeyBytes)] = r.ReadString(ProtocolLimits.MaxMetadataValueBytes);
                    break;
                case RelayMessage.RequestLobbies:
                    uint requestId = r.ReadUInt32();
                    LobbyQuery query = LobbyQuery.Read(ref r);
                    var found = _connections.Where(x => x.Metadata.Count > 0 && query.Matches(x.Metadata)).Take(query.MaxResults).ToList();
                    var list = Message(RelayMessage.LobbyList);
                    list.WriteUInt32(requestId);
                    list.WriteUInt16((ushort)found.Count);
                    foreach (var lobby in found)
                    {
                        list.WriteUInt64(lobby.Id);
                        list.WriteUInt16((ushort)lobby.Metadata.Count);
                        foreach (var pair in lobby.Metadata) { list.WriteString(pair.Key, ProtocolLimits.MaxMetadataKeyBytes); list.WriteString(pair.Value, ProtocolLimits.MaxMetadataValueBytes); }
                    }
                    c.SendTcp(list.Span);
                    break;
                case RelayMessage.JoinServer:
                    ulong lobbyId = r.ReadUInt64();
                    Connection host = _connections.FirstOrDefault(x => x.Id == lobbyId && x.Hosting && x != c);
                    LeaveLobby(c);
                    if (host != null) { c.Host = host; host.Members.Add(c); }
                    var result = Message(RelayMessage.JoinResult);
                    result.WriteUInt64(lobbyId);
                    result.WriteByte(host != null ? (byte)1 : (byte)0);
                    result.WriteByte((byte)(host != null ? DisconnectReason.None : DisconnectReason.LobbyNotFound));
                    result.WriteString(host != null ? "" : DisconnectReasonText.Describe(DisconnectReason.LobbyNotFound), 1024);
                    c.SendTcp(result.Span);
                    break;
                case RelayMessage.Leave:
                    LeaveLobby(c);
                    break;
                case RelayMessage.DisconnectUser:
                    ulong kickedId = r.ReadUInt64();
                    Connection kicked = c.Members.FirstOrDefault(x => x.Id == kickedId);
                    if (kicked != null) RemoveMember(kicked, DisconnectReason.KickedByHost);
                    break;
                case RelayMessage.ToHost:
                    if (c.Host != null) Forward(c.Host, RelayMessage.FromMember, c.Id, r.ReadBlob(ProtocolLimits.MaxMessage), viaUdp);
                    break;
                case RelayMessage.ToMember:
                    ulong memberId = r.ReadUInt64();
                    Connection member = c.Members.FirstOrDefault(x => x.Id == memberId);
                    if (member != null) Forward(member, RelayMessage.FromHost, c.Id, r.ReadBlob(ProtocolLimits.MaxMessage), viaUdp);
                    break;
                case RelayMessage.ToAllMembers:
                    byte[] data = r.ReadBlob(ProtocolLimits.MaxMessage).ToArray();
                    foreach (var each in c.Members) Forward(each, RelayMessage.FromHost, c.Id, data, viaUdp);
                    break;
            }
        }

        private static void Forward(Connection to, RelayMessage type, ulong from, ReadOnlySpan<byte> data, bool viaUdp)
        {
            var w = new NetWriter(data.Length + 16);
            w.WriteByte((byte)type);
            w.WriteUInt64(from);
            w.WriteBlob(data);
            if (viaUdp && to.UdpEndPoint != null && w.Span.Length <= ProtocolLimits.MaxUdpPlaintext) to.SendUdp(w.Span);
            else to.SendTcp(w.Span);
        }

        /// <summary>A member leaves its host; a host closes its lobby for every member.</summary>
        private static void LeaveLobby(Connection c)
        {
            if (c.Host != null) RemoveMember(c, DisconnectReason.None);
            foreach (var member in c.Members.ToArray()) RemoveMember(member, DisconnectReason.HostLeft);
            c.Hosting = false;
        }

        /// <summary>Takes a member out of its lobby; with a reason, the member is told the lobby closed.</summary>
        private static void RemoveMember(Connection member, DisconnectReason reason)
        {
            Connection host = member.Host;
            host.Members.Remove(member);
            member.Host = null;
            var left = Message(RelayMessage.MemberLeft);
            left.WriteUInt64(member.Id);
            host.SendTcp(left.Span);
            if (reason == DisconnectReason.None) return;
            var closed = Message(RelayMessage.LobbyClosed);
            closed.WriteUInt64(host.Id);
            closed.WriteByte((byte)reason);
            closed.WriteString("", 1024);
            member.SendTcp(closed.Span);
        }

        private sealed class Connection
        {
            public NetworkStream Stream;
            public TcpCipher Send, Receive;
            public UdpCipher Udp;
            public UdpClient UdpSocket;
            public IPEndPoint UdpEndPoint;
            public uint ConnectionId;
            public ulong Id;
            public string Name;
            public bool Hosting;
            public Connection Host;
            public readonly List<Connection> Members = new List<Connection>();
            public readonly Dictionary<string, string> Metadata = new Dictionary<string, string>();
            private readonly byte[] _datagram = new byte[ProtocolLimits.MaxUdpDatagram];

            public void SendTcp(ReadOnlySpan<byte> plaintext)
            {
                try { byte[] frame = Send.Seal(plaintext); Stream.Write(frame, 0, frame.Length); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }

            public void SendUdp(ReadOnlySpan<byte> plaintext)
            {
                int n = Udp.Seal(ConnectionId, plaintext, _datagram);
                try { UdpSocket.Send(_datagram, n, UdpEndPoint); }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
            }
        }
    }
}
