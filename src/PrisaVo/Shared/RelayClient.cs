/*
 * Maintains one encrypted session with a relay server. ConnectAsync resolves the host and tries
 * each address with a key-exchange handshake and a login record; only on success does it build a
 * RelayClient that takes over the live socket. The instance then runs a TCP read thread, a TCP
 * write thread that drains a queue of sealed frames, and, if a UDP socket could be opened, a UDP
 * read thread, all feeding one concurrent event queue that callers drain with TryGetEvent. Callers
 * must call Update regularly to send pings and UDP bind attempts and to notice a silent server.
 * Every shutdown path ends in Close, and RaiseDisconnected's flag lets at most one Disconnected
 * event be queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PrisaVo.Shared.Crypto;

namespace PrisaVo.Shared
{
    public sealed class RelayClient : IDisposable
    {
        /// <summary>
        /// Compared with differences of the now argument passed to Update, so now must use the same
        /// unit as these intervals.
        /// </summary>
        private const double PingInterval = 2.0;
        /// <summary>
        /// Used both for UDP pings once bound and as the bind retry interval after the fast
        /// start-up window in Update.
        /// </summary>
        private const double UdpPingInterval = 1.0;
        private readonly RelayClientOptions _options;
        /// <summary>
        /// Held across sealing and enqueueing so concurrent senders cannot interleave between the
        /// two steps; queue order therefore matches sealing order.
        /// </summary>
        private readonly object _tcpLock = new object();
        /// <summary>
        /// Sealed TCP frames waiting for TcpWriteLoop; CompleteAdding ends that loop once the queue
        /// is empty.
        /// </summary>
        private readonly BlockingCollection<byte[]> _outbox = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>());
        /// <summary>
        /// Filled by the read threads and RaiseDisconnected, emptied by callers through
        /// TryGetEvent.
        /// </summary>
        private readonly ConcurrentQueue<RelayEvent> _events = new ConcurrentQueue<RelayEvent>();
        private readonly Socket _tcp;
        private readonly NetworkStream _stream;
        private readonly TcpCipher _tcpSend;
        private readonly TcpCipher _tcpRecv;
        private readonly Socket _udp;
        private readonly UdpCipher _udpCipher;
        /// <summary>
        /// The server's own UDP endpoint first, followed by any LAN addresses it advertised at
        /// login.
        /// </summary>
        private readonly IPEndPoint[] _udpCandidates;
        /// <summary>
        /// Guards the shared send buffer and the UDP cipher's Seal across threads calling SendUdp.
        /// </summary>
        private readonly object _udpLock = new object();
        private readonly byte[] _udpSendBuffer = new byte[ProtocolLimits.MaxUdpDatagram];
        private readonly uint _connectionId;
        private readonly Thread _writer;
        private readonly ManualResetEventSlim _readEnded = new ManualResetEventSlim(false);
        /// <summary>
        /// Null until a candidate answers with a valid datagram, unless there is only one
        /// candidate; volatile because the UDP read thread sets it while senders read it.
        /// </summary>
        private volatile IPEndPoint _udpTarget;
        private volatile bool _closed;
        /// <summary>
        /// 0 or 1, switched with Interlocked so that only the first caller of RaiseDisconnected, or
        /// Disconnect, claims it.
        /// </summary>
        private int _disconnectRaised;
        /// <summary>
        /// Monotonic milliseconds of the last authenticated TCP frame; Update compares it with the
        /// timeout.
        /// </summary>
        private long _lastTcpReceiveMs;
        /// <summary>
        /// -1 marks that Update has not run yet.
        /// </summary>
        private double _startedAt = -1;
        /// <summary>
        /// These start at zero, so the first Update sends a ping or bind at once when now already
        /// exceeds the interval.
        /// </summary>
        private double _lastPing;
        private double _lastUdpPing;
        private double _lastBind;
        private uint _pingSeq;
        private int _requestSeq;
        public ulong PlatformId { get; }
        public string Username { get; }
        public string ServerName { get; }
        public string Motd { get; }
        public IPAddress ServerAddress { get; }
        public bool IsClosed => _closed;
        public bool UdpBound { get; private set; }
        public float RttMs { get; private set; } = -1f;
        /// <summary>
        /// Public fields rather than properties so Interlocked.Add can take them by ref from
        /// several threads.
        /// </summary>
        public long BytesSent;
        public long BytesReceived;

        /// <summary>
        /// Receives everything from a completed login and takes ownership of the socket, stream and
        /// ciphers.
        /// </summary>
        private RelayClient(RelayClientOptions o, Socket tcp, NetworkStream stream, SessionKeys keys, TcpCipher send, TcpCipher recv,
            IPAddress address, ulong platformId, string username, uint connectionId, string serverName, string motd, List<byte[]> lan)
        {
            _options = o; _tcp = tcp; _stream = stream; _tcpSend = send; _tcpRecv = recv; ServerAddress = address;
            PlatformId = platformId; Username = username; ServerName = serverName; Motd = motd; _connectionId = connectionId;
            // Only the UDP keys are needed here; the TCP ciphers were already built in
            // TryAddressAsync, so the key set can be disposed right after.
            _udpCipher = new UdpCipher(keys.UdpClientToServer, keys.UdpServerToClient);
            keys.Dispose();
            // Seeding the timeout clock now keeps the first Update from reporting a timeout.
            _lastTcpReceiveMs = MonoClock.Milliseconds;
            // The TCP local endpoint tells UdpCandidates whether this machine is on a private
            // network, which decides whether LAN addresses are worth trying.
            _udpCandidates = UdpCandidates(address, (IPEndPoint)tcp.LocalEndPoint, lan, o.UdpPort);
            if (_udpCandidates.Length > 1)
                o.Log("Trying UDP via " + string.Join(" and ", _udpCandidates.Select(c => c.ToString())));

            try
            {
                _udp = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // Wildcard address of the server's family with port 0, so the OS picks an
                // ephemeral port.
                _udp.Bind(new IPEndPoint(address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
                // The timeout makes ReceiveFrom return periodically as a SocketException, which
                // UdpReadLoop skips, so the loop can recheck _closed.
                _udp.ReceiveTimeout = 500;
                // With several candidates the target stays null and SendUdp sends to all of them
                // until one replies.
                if (_udpCandidates.Length == 1) _udpTarget = _udpCandidates[0];
            }
            catch (SocketException e) { o.Log($"UDP unavailable ({e.SocketErrorCode}); real-time data will use TCP"); _udp = null; }

            // Threads start last, after every field is assigned; background threads do not keep
            // the process alive.
            new Thread(TcpReadLoop) { IsBackground = true, Name = "FWN-TCP-Read" }.Start();
            _writer = new Thread(TcpWriteLoop) { IsBackground = true, Name = "FWN-TCP-Write" }; _writer.Start();
            if (_udp != null) new Thread(UdpReadLoop) { IsBackground = true, Name = "FWN-UDP-Read" }.Start();
        }

        /// <summary>
        /// Network, handshake and login failures come back as an unsuccessful RelayConnectResult
        /// rather than exceptions; only a bad secret throws.
        /// </summary>
        public static async Task<RelayConnectResult> ConnectAsync(RelayClientOptions o, CancellationToken cancel)
        {
            if (o.Secret == null || o.Secret.Length != ProtocolLimits.SecretSize)
                throw new ArgumentException("identity secret must be 32 bytes");
            string host = (o.Hostname ?? "").Trim();
            // One deadline, at least 3 seconds, covers DNS and every address attempt together: a
            // timeout of 0 gives 3000 ms, 10 gives 10000 ms.
            int budget = Math.Max(3, o.ConnectionTimeoutSeconds) * 1000;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                deadline.CancelAfter(budget);
                CancellationToken ct = deadline.Token;
                IPAddress[] all;
                try
                {
                    // An IP literal skips DNS entirely.
                    if (IPAddress.TryParse(host, out IPAddress literal)) all = new[] { literal };
                    else
                    {
                        var dns = Dns.GetHostAddressesAsync(host);
                        // DNS gets at most 8 seconds even if the budget is longer, e.g. min(20000,
                        // 8000) = 8000. Cancelling ct also completes the delay task, so a cancel
                        // during DNS returns this Timeout failure.
                        if (await Task.WhenAny(dns, Task.Delay(Math.Min(budget, 8000), ct)).ConfigureAwait(false) != dns)
                            return Fail(DisconnectReason.Timeout, "DNS lookup for " + host + " timed out", true);
                        // If the lookup faulted, Result throws an AggregateException; the catch
                        // below unwraps it with Inner for the message.
                        all = dns.Result;
                    }
                }
                catch (Exception e) { return Fail(DisconnectReason.None, $"Could not resolve {host} ({Inner(e).Message})", true); }
                // IPv4 addresses are tried first; OrderBy is stable, so DNS order is kept within
                // each family.
                all = all.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();
                if (all.Length == 0) return Fail(DisconnectReason.None, host + " has no addresses", true);
                string last = "unreachable";
                foreach (IPAddress address in all)
                {
                    // After the deadline or a user cancel, the remaining addresses are skipped and
                    // the last error is returned.
                    if (ct.IsCancellationRequested) break;
                    RelayConnectResult result = await TryAddressAsync(o, host, address, ct, cancel).ConfigureAwait(false);
                    // Only a plain retryable failure with no reason, such as a refused connect,
                    // moves on to the next address; a server rejection, timeout, cancel or success
                    // ends the search.
                    if (result.Success || !result.Retryable || result.Reason != DisconnectReason.None) return result;
                    last = result.Error;
                }
                return Fail(DisconnectReason.None, last, true);
            }
        }

        private static RelayConnectResult Fail(DisconnectReason r, string msg, bool retryable) => new RelayConnectResult { Success = false, Reason = r, Error = msg, Retryable = retryable };
        /// <summary>
        /// Unwraps the AggregateException thrown by Task.Result so messages show the real cause.
        /// </summary>
        private static Exception Inner(Exception e) => e is AggregateException a && a.InnerException != null ? a.InnerException : e;

        /// <summary>
        /// One full attempt against a single address. keep records whether ownership of the socket
        /// has passed to a new RelayClient.
        /// </summary>
        private static async Task<RelayConnectResult> TryAddressAsync(RelayClientOptions o, string host, IPAddress address, CancellationToken ct, CancellationToken userCancel)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            bool keep = false;
            // Disposing the socket on cancellation aborts a pending connect or read; once keep is
            // true, the live socket is left alone.
            using (ct.Register(() => { if (!keep) try { socket.Dispose(); } catch (Exception) { } }))
            {
                try
                {
                    try { await socket.ConnectAsync(new IPEndPoint(address, o.TcpPort)).ConfigureAwait(false); }
                    catch (Exception e)
                    {
                        // A connect that failed because the registration disposed the socket is
                        // turned into a cancellation, so the catch below reports Timeout or
                        // Cancelled.
                        if (ct.IsCancellationRequested) throw new OperationCanceledException();
                        // A refused connect means the machine is there but nothing answers on the port: fail immediately instead of
                        // waiting out the whole discovery budget (the common case is simply that no Fusion server is running).
                        var refused = Inner(e) as SocketException;
                        string cause = refused?.SocketErrorCode == SocketError.ConnectionRefused
                            ? "connection refused - is the server running?"
                            : refused?.SocketErrorCode.ToString() ?? Inner(e).Message;
                        return Fail(DisconnectReason.None, $"Cannot reach {host}:{o.TcpPort}: {cause}", true);
                    }
                    // TCP keep-alive lets the OS notice a dead peer even when the application is
                    // idle.
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    // The stream owns the socket, so each stream.Dispose on the failure paths also
                    // closes the socket.
                    var stream = new NetworkStream(socket, ownsSocket: true);

                    // The ephemeral private key lives only until session keys are derived and is
                    // zeroed afterwards.
                    byte[] privateKey = X25519.GeneratePrivateKey();
                    byte[] hello = Handshake.BuildClientHello(X25519.PublicKeyFromPrivate(privateKey));
                    byte[] framed = FrameIO.PlainFrame(hello);
                    await stream.WriteAsync(framed, 0, framed.Length, ct).ConfigureAwait(false);

                    // Before keys exist, frames are capped at MaxPreHandshakeFrame; Item2 is the
                    // frame body.
                    byte[] reply = (await FrameIO.ReadFrameAsync(stream, ProtocolLimits.MaxPreHandshakeFrame, ct).ConfigureAwait(false)).Item2;
                    if (reply[0] == (byte)HandshakeFrame.ServerReject)
                    {
                        Handshake.ParseReject(reply, out _, out DisconnectReason reason, out string reasonText);
                        stream.Dispose();
                        // The server's own text is preferred; otherwise the reason is described,
                        // and retryability follows the reason.
                        return Fail(reason, string.IsNullOrEmpty(reasonText) ? DisconnectReasonText.Describe(reason) : reasonText, DisconnectReasonText.IsRetryable(reason));
                    }

                    Handshake.ParseServerHello(reply, out byte[] serverPublic, out byte[] serverNonce, out byte[] serverProof);
                    string serverKeyHex = CryptoUtil.ToHex(serverPublic);
                    // A pinned key is trimmed and lower-cased before being compared with the hex
                    // of the received key.
                    string pinned = string.IsNullOrEmpty(o.ServerPublicKey) ? null : o.ServerPublicKey.Trim().ToLowerInvariant();
                    // The known-servers store is keyed by host name and port, not by the resolved
                    // address.
                    string known = o.KnownServers?.Get(host, o.TcpPort);
                    // A pinned key takes precedence; the remembered key is checked only when
                    // nothing is pinned, and a mismatch with either is not retryable.
                    if (pinned != null && pinned != serverKeyHex)
                    {
                        stream.Dispose();
                        return Fail(DisconnectReason.HandshakeFailed, "Server identity does not match the pinned key", false);
                    }
                    if (pinned == null && known != null && known != serverKeyHex)
                    {
                        stream.Dispose();
                        return Fail(DisconnectReason.HandshakeFailed, "Server identity changed since your last visit (delete known_servers.json if the server was reinstalled)", false);
                    }
                    // Session keys are derived from the original hello, the ephemeral key and the
                    // server's public key, nonce and proof.
                    SessionKeys keys = Handshake.ClientFinish(hello, privateKey, serverPublic, serverNonce, serverProof);
                    CryptoUtil.Zero(privateKey);
                    // First-use trust: the key is stored only when neither a pin nor a memory
                    // exists, and only after key derivation returned.
                    if (pinned == null && known == null) o.KnownServers?.Remember(host, o.TcpPort, serverKeyHex);
                    var send = new TcpCipher(keys.TcpClientToServer);
                    var recv = new TcpCipher(keys.TcpServerToClient);

                    // Login layout: type, version major, version minor, client version (at most 32
                    // bytes), username, then the raw secret; the server must read fields in this
                    // order.
                    var login = new NetWriter(160);
                    login.WriteByte((byte)RelayMessage.Login);
                    login.WriteUInt16((ushort)o.FusionVersionMajor);
                    login.WriteUInt16((ushort)o.FusionVersionMinor);
                    login.WriteShortString(o.ClientVersion, 32);
                    login.WriteShortString(o.Username, ProtocolLimits.MaxUsernameBytes);
                    login.WriteBytes(o.Secret);
                    // The login is the first record sealed with the send cipher.
                    byte[] loginFrame = send.Seal(login.Span);
                    await stream.WriteAsync(loginFrame, 0, loginFrame.Length, ct).ConfigureAwait(false);

                    byte[] m = await ReadRecordAsync(stream, recv, ct).ConfigureAwait(false);
                    // False means the server refused with a reason; any message type other than
                    // the three expected throws ProtocolException.
                    if (!ParseLogin(m, out ulong platformId, out string name, out uint cid, out string serverName, out string motd, out List<byte[]> lan,
                            out DisconnectReason loginReason, out string loginText))
                    {
                        stream.Dispose();
                        return Fail(loginReason, loginText, DisconnectReasonText.IsRetryable(loginReason));
                    }
                    // Set before the constructor so neither the cancel registration nor the
                    // finally block disposes the socket now owned by the client.
                    keep = true;
                    var client = new RelayClient(o, socket, stream, keys, send, recv, address, platformId, name, cid, serverName, motd, lan);
                    return new RelayConnectResult { Success = true, Client = client, ServerFingerprint = CryptoUtil.Fingerprint(serverPublic) };
                }
                catch (OperationCanceledException)
                {
                    // Both the user token and the deadline cancel ct, so the user token tells
                    // which one fired.
                    bool cancelled = userCancel.IsCancellationRequested;
                    return Fail(cancelled ? DisconnectReason.ClientLeft : DisconnectReason.Timeout,
                        cancelled ? "Cancelled" : $"Timed out connecting to {host}:{o.TcpPort}", !cancelled);
                }
                catch (ProtocolException e) { return Fail(DisconnectReason.HandshakeFailed, "Handshake failed: " + e.Message, false); }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    // If ct was cancelled, the registration closed the socket, so the I/O error is
                    // really a timeout.
                    return Fail(ct.IsCancellationRequested ? DisconnectReason.Timeout : DisconnectReason.None,
                        ct.IsCancellationRequested ? $"Timed out connecting to {host}:{o.TcpPort}" : $"Connection to {host}:{o.TcpPort} closed during login ({Inner(e).Message})", true);
                }
                finally { if (!keep) try { socket.Dispose(); } catch (Exception) { } }
            }
        }

        /// <summary>
        /// Reads one length-prefixed frame and opens it with the receive cipher, passing the prefix
        /// along with the body.
        /// </summary>
        private static async Task<byte[]> ReadRecordAsync(NetworkStream stream, TcpCipher recv, CancellationToken ct)
        {
            (byte[] prefix, byte[] record) = await FrameIO.ReadFrameAsync(stream, ProtocolLimits.MaxTcpFrame, ct).ConfigureAwait(false);
            byte[] open = recv.Open(prefix, record);
            // Empty plaintext is rejected as well, since every message needs at least a type byte.
            if (open == null || open.Length == 0) throw new ProtocolException("relay frame failed authentication");
            return open;
        }

        private static bool ParseLogin(byte[] m, out ulong id, out string name, out uint cid, out string serverName, out string motd,
            out List<byte[]> lan, out DisconnectReason reason, out string text)
        {
            id = 0; name = ""; cid = 0; serverName = ""; motd = ""; lan = new List<byte[]>(); reason = DisconnectReason.None; text = "";
            // The reader starts after the type byte in m[0].
            var r = new NetReader(m.AsSpan(1, m.Length - 1));
            var t = (RelayMessage)m[0];
            // A Disconnect during login is handled like LoginFailed: reason byte, then optional
            // text.
            if (t == RelayMessage.LoginFailed || t == RelayMessage.Disconnect)
            {
                reason = (DisconnectReason)r.ReadByte();
                text = r.ReadString(1024);
                if (string.IsNullOrEmpty(text)) text = DisconnectReasonText.Describe(reason);
                return false;
            }
            if (t != RelayMessage.LoginOk) throw new ProtocolException($"unexpected {t} during login");
            id = r.ReadUInt64(); name = r.ReadShortString(ProtocolLimits.MaxUsernameBytes); cid = r.ReadUInt32();
            serverName = r.ReadShortString(128); motd = r.ReadString(1024);
            int n = r.ReadCount(8, 4);
            // Each advertised LAN address is four raw bytes, later read by UdpCandidates as an
            // IPv4 address.
            for (int i = 0; i < n; i++) lan.Add(r.ReadBytes(4).ToArray());
            return true;
        }

        public static IPEndPoint[] UdpCandidates(IPAddress server, IPEndPoint local, List<byte[]> lan, int udpPort)
        {
            var output = new List<IPEndPoint> { new IPEndPoint(server, udpPort) };
            if (local == null || lan == null || server.AddressFamily != AddressFamily.InterNetwork) return output.ToArray();
            // MapToIPv4 turns an IPv4-mapped IPv6 local address from a dual-mode socket back into
            // four bytes.
            byte[] b = local.Address.MapToIPv4().GetAddressBytes();
            // Private ranges 10/8, 172.16/12, 192.168/16, plus loopback 127/8.
            bool privateNet = b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || b[0] == 127;
            if (!privateNet) return output.ToArray();
            foreach (byte[] addr in lan)
            {
                if (addr == null || addr.Length != 4) continue;
                var ip = new IPAddress(addr);
                // Entries equal to the server address are skipped to avoid a duplicate candidate.
                if (!ip.Equals(server)) output.Add(new IPEndPoint(ip, udpPort));
            }
            return output.ToArray();
        }

        private void TcpReadLoop()
        {
            // These defaults describe an abrupt loss, used whenever the loop ends without a
            // Disconnect message or protocol error.
            DisconnectReason reason = DisconnectReason.Timeout;
            string text = "Lost connection to the Sellarel server";
            try
            {
                byte[] prefix = new byte[4];
                while (!_closed)
                {
                    ReadExactly(prefix);
                    // Little-endian 32-bit length: bytes 0x10,0,0,0 give 16. A set high bit makes
                    // it negative, which the check below rejects.
                    int bodyLen = prefix[0] | (prefix[1] << 8) | (prefix[2] << 16) | (prefix[3] << 24);
                    if (bodyLen <= 0 || bodyLen > ProtocolLimits.MaxTcpFrame) throw new ProtocolException("bad frame length");
                    byte[] record = new byte[bodyLen];
                    ReadExactly(record);
                    // Counts the 4-byte prefix along with the body.
                    Interlocked.Add(ref BytesReceived, bodyLen + 4);
                    byte[] m = _tcpRecv.Open(prefix, record);
                    if (m == null || m.Length == 0) throw new ProtocolException("frame failed authentication");
                    // Only frames that pass authentication refresh the timeout clock.
                    _lastTcpReceiveMs = MonoClock.Milliseconds;
                    // Disconnect is handled here, not in Dispatch, because it ends the loop with
                    // the server's own reason.
                    if (m[0] == (byte)RelayMessage.Disconnect)
                    {
                        var r = new NetReader(m.AsSpan(1, m.Length - 1));
                        reason = (DisconnectReason)r.ReadByte();
                        text = r.ReadString(1024);
                        if (string.IsNullOrEmpty(text)) text = DisconnectReasonText.Describe(reason);
                        break;
                    }
                    Dispatch(m, reliable: true);
                }
            }
            catch (ProtocolException e) { reason = DisconnectReason.ProtocolError; text = "Protocol error: " + e.Message; }
            catch (Exception) { if (_closed) { _readEnded.Set(); return; } }
            // Signals Disconnect, which waits on this event before closing.
            _readEnded.Set();
            RaiseDisconnected(reason, text);
        }

        private void ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                // A zero-byte read means the peer closed the connection; the exception ends
                // TcpReadLoop with the default reason.
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
        }

        private void TcpWriteLoop()
        {
            try
            {
                // Blocks until a frame arrives, and ends once CompleteAdding has been called and
                // the queue is empty.
                foreach (byte[] frame in _outbox.GetConsumingEnumerable())
                {
                    _stream.Write(frame, 0, frame.Length);
                    Interlocked.Add(ref BytesSent, frame.Length);
                }
            }
            catch (Exception) { if (!_closed) RaiseDisconnected(DisconnectReason.Timeout, "Lost connection to the Sellarel server"); }
        }

        private bool IsCandidate(IPEndPoint ep)
        {
            // Dual-mode sockets report IPv4 senders as mapped IPv6 addresses, so they are unmapped
            // before comparing with the candidates.
            IPAddress a = ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address;
            foreach (IPEndPoint c in _udpCandidates)
                if (c.Address.Equals(a) && c.Port == ep.Port) return true;
            return false;
        }

        private void UdpReadLoop()
        {
            byte[] buf = new byte[2048];
            byte[] plain = new byte[ProtocolLimits.MaxUdpPlaintext];
            EndPoint any = new IPEndPoint(_udp.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            while (!_closed)
            {
                int n;
                // ReceiveFrom overwrites from through ref, so it is reset to the wildcard on each
                // pass.
                EndPoint from = any;
                try { n = _udp.ReceiveFrom(buf, ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { break; }
                var ep = (IPEndPoint)from;
                if (n <= 0 || !IsCandidate(ep)) continue;
                var wire = new ReadOnlySpan<byte>(buf, 0, n);
                // The cleartext connection id is checked first so foreign datagrams are dropped
                // without trying to decrypt them.
                if (!UdpCipher.TryPeekConnectionId(wire, out uint cid) || cid != _connectionId) continue;
                int len = _udpCipher.Open(wire, plain, out _);
                if (len <= 0) continue;
                // The first candidate that answers with a valid datagram becomes the only target
                // for later sends.
                if (_udpTarget == null) { _udpTarget = ep; _options.Log($"UDP connected via {ep}"); }
                // Once bound, unreliable sends may use UDP, and Update switches from bind attempts
                // to UDP pings.
                UdpBound = true;
                Interlocked.Add(ref BytesReceived, n);
                byte[] m = plain.AsSpan(0, len).ToArray();
                // A bind acknowledgement carries nothing beyond confirming the path.
                if (m[0] == (byte)RelayMessage.UdpBindAck) continue;
                if (m[0] == (byte)RelayMessage.Pong) HandlePong(m);
                else { try { Dispatch(m, false); } catch (ProtocolException) { } }
            }
        }

        /// <summary>
        /// Skips the echoed sequence number and measures the round trip from the echoed send
        /// timestamp to the current wire clock.
        /// </summary>
        private void HandlePong(byte[] m)
        {
            var r = new NetReader(m.AsSpan(1, m.Length - 1));
            r.ReadUInt32();
            uint sent = r.ReadUInt32();
            RttMs = MonoClock.Diff(MonoClock.WireMs, sent);
        }

        /// <summary>
        /// Turns one decrypted message into an event; reliable records which transport carried it.
        /// Unknown types are ignored, and read errors propagate to the caller.
        /// </summary>
        private void Dispatch(byte[] m, bool reliable)
        {
            var type = (RelayMessage)m[0];
            var r = new NetReader(m.AsSpan(1, m.Length - 1));
            switch (type)
            {
                case RelayMessage.Pong: HandlePong(m); break;
                case RelayMessage.FromMember:
                case RelayMessage.FromHost:
                    ulong from = r.ReadUInt64();
                    byte[] payload = r.ReadBlob(ProtocolLimits.MaxMessage).ToArray();
                    _events.Enqueue(new RelayEvent { Kind = type == RelayMessage.FromHost ? RelayEventKind.FromHost : RelayEventKind.FromMember,
                        Sender = from, Data = payload, Reliable = reliable });
                    break;
                case RelayMessage.ServerStarted:
                    _events.Enqueue(new RelayEvent { Kind = RelayEventKind.ServerStarted, LobbyId = r.ReadUInt64() });
                    break;
                case RelayMessage.LobbyList:
                    var list = new RelayEvent { Kind = RelayEventKind.LobbyList, RequestId = r.ReadUInt32(), Lobbies = new List<LobbyEntry>() };
                    int count = r.ReadCount16(1000, 10);
                    for (int i = 0; i < count; i++)
                    {
                        var entry = new LobbyEntry { LobbyId = r.ReadUInt64() };
                        int keys = r.ReadCount16(ProtocolLimits.MaxMetadataKeys, 4);
                        // A repeated key overwrites the earlier value through the indexer.
                        for (int k = 0; k < keys; k++) entry.Metadata[r.ReadString(ProtocolLimits.MaxMetadataKeyBytes)] = r.ReadString(ProtocolLimits.MaxMetadataValueBytes);
                        list.Lobbies.Add(entry);
                    }
                    _events.Enqueue(list);
                    break;
                case RelayMessage.JoinResult:
                    // Object initializers run left to right, so the reads follow the wire order:
                    // lobby id, ok flag, reason, text.
                    _events.Enqueue(new RelayEvent { Kind = RelayEventKind.JoinResult, LobbyId = r.ReadUInt64(), Ok = r.ReadBool(),
                        Reason = (DisconnectReason)r.ReadByte(), Text = r.ReadString(1024) });
                    break;
                case RelayMessage.LobbyClosed:
                    ulong id = r.ReadUInt64();
                    DisconnectReason reason = (DisconnectReason)r.ReadByte();
                    string reasonText = r.ReadString(1024);
                    _events.Enqueue(new RelayEvent { Kind = RelayEventKind.LobbyClosed, LobbyId = id, Reason = reason,
                        Text = string.IsNullOrEmpty(reasonText) ? DisconnectReasonText.Describe(reason) : reasonText });
                    break;
                case RelayMessage.MemberLeft:
                    _events.Enqueue(new RelayEvent { Kind = RelayEventKind.MemberLeft, Sender = r.ReadUInt64() });
                    break;
                case RelayMessage.Notice:
                    // The first byte of a notice is read and discarded; only the text reaches the
                    // event.
                    r.ReadByte();
                    _events.Enqueue(new RelayEvent { Kind = RelayEventKind.Notice, Text = r.ReadString(1024) });
                    break;
                default: break;
            }
        }

        private void RaiseDisconnected(DisconnectReason reason, string text)
        {
            // Whichever thread swaps the flag first queues the event; later callers return without
            // closing again.
            if (Interlocked.Exchange(ref _disconnectRaised, 1) != 0) return;
            // Queued before Close so the event is still available to TryGetEvent after shutdown.
            _events.Enqueue(new RelayEvent { Kind = RelayEventKind.Disconnected, Reason = reason, Text = text });
            Close();
        }

        /// <summary>
        /// Non-blocking: returns false when no event is waiting.
        /// </summary>
        public bool TryGetEvent(out RelayEvent e) => _events.TryDequeue(out e);

        public void Update(double now)
        {
            if (_closed) return;
            // The first call records the start time for the fast UDP bind window.
            if (_startedAt < 0) _startedAt = now;
            if (now - _lastPing >= PingInterval)
            {
                _lastPing = now;
                var w = new NetWriter(16);
                w.WriteByte((byte)RelayMessage.Ping);
                w.WriteUInt32(++_pingSeq);
                w.WriteUInt32(MonoClock.WireMs);
                SendTcp(w.Span);
            }
            // The timeout is at least 5 seconds: a setting of 3 gives 5000 ms, 15 gives 15000 ms.
            // TCP pings every interval draw replies that keep refreshing the receive clock.
            if (MonoClock.Milliseconds - _lastTcpReceiveMs > Math.Max(5, _options.ConnectionTimeoutSeconds) * 1000L)
            {
                RaiseDisconnected(DisconnectReason.Timeout, "The Sellarel server stopped responding");
                return;
            }
            if (_udp == null) return;
            if (!UdpBound)
            {
                // Bind attempts go out every 0.25 for the first 3 units, roughly twelve tries,
                // then every UdpPingInterval.
                double interval = now - _startedAt < 3.0 ? 0.25 : UdpPingInterval;
                if (now - _lastBind >= interval)
                {
                    _lastBind = now;
                    // While _udpTarget is null, SendUdp sends this to every candidate.
                    SendUdp(new[] { (byte)RelayMessage.UdpBind });
                }
            }
            else if (now - _lastUdpPing >= UdpPingInterval)
            {
                _lastUdpPing = now;
                var w = new NetWriter(16);
                w.WriteByte((byte)RelayMessage.Ping);
                w.WriteUInt32(++_pingSeq);
                w.WriteUInt32(MonoClock.WireMs);
                SendUdp(w.Span);
            }
        }

        private void SendTcp(ReadOnlySpan<byte> plaintext)
        {
            // After close, messages are dropped silently; an Add racing CompleteAdding throws
            // InvalidOperationException, which is swallowed the same way.
            if (_closed) return;
            lock (_tcpLock)
            {
                byte[] frame = _tcpSend.Seal(plaintext);
                try { _outbox.Add(frame); } catch (InvalidOperationException) { }
            }
        }

        private void SendUdp(ReadOnlySpan<byte> plaintext)
        {
            if (_udp == null || _closed) return;
            lock (_udpLock)
            {
                try
                {
                    // The datagram is sealed once into the shared buffer, so the same bytes go to
                    // every candidate below.
                    int n = _udpCipher.Seal(_connectionId, plaintext, _udpSendBuffer);
                    IPEndPoint target = _udpTarget;
                    if (target != null)
                    {
                        _udp.SendTo(_udpSendBuffer, 0, n, SocketFlags.None, target);
                        Interlocked.Add(ref BytesSent, n);
                    }
                    else
                    {
                        foreach (IPEndPoint candidate in _udpCandidates)
                        {
                            try { _udp.SendTo(_udpSendBuffer, 0, n, SocketFlags.None, candidate); }
                            catch (SocketException) { }
                            // Sent bytes are counted for each candidate, whether or not that send
                            // succeeded.
                            Interlocked.Add(ref BytesSent, n);
                        }
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Wire layout: type byte, optional 8-byte target, then the data as a blob. Oversized data
        /// throws before anything is queued.
        /// </summary>
        private void SendData(RelayMessage type, ulong? target, ReadOnlySpan<byte> data, bool reliable)
        {
            if (data.Length > ProtocolLimits.MaxMessage) throw new ArgumentException("message too large");
            var w = new NetWriter(data.Length + 16);
            w.WriteByte((byte)type);
            if (target.HasValue) w.WriteUInt64(target.Value);
            w.WriteBlob(data);
            // Unreliable data falls back to TCP when UDP is unbound or the payload is too large,
            // so it may still arrive reliably.
            if (!reliable && UdpBound && data.Length <= ProtocolLimits.MaxUnreliablePayload) // small unreliable traffic rides UDP
                SendUdp(w.Span);
            else
                SendTcp(w.Span);
        }

        public void SendToHost(ReadOnlySpan<byte> data, bool reliable) => SendData(RelayMessage.ToHost, null, data, reliable);
        /// <summary>
        /// Only ToMember carries a target id; the other two send the type byte and blob alone.
        /// </summary>
        public void SendToMember(ulong member, ReadOnlySpan<byte> data, bool reliable) => SendData(RelayMessage.ToMember, member, data, reliable);
        public void SendToAllMembers(ReadOnlySpan<byte> data, bool reliable) => SendData(RelayMessage.ToAllMembers, null, data, reliable);

        /// <summary>
        /// The relay's reply arrives later as a ServerStarted event carrying the lobby id.
        /// </summary>
        public void StartServer() => SendTcp(new[] { (byte)RelayMessage.StartServer });

        public void Leave() => SendTcp(new[] { (byte)RelayMessage.Leave });

        /// <summary>
        /// The outcome arrives as a JoinResult event.
        /// </summary>
        public void JoinServer(ulong lobbyId)
        {
            var w = new NetWriter(16);
            w.WriteByte((byte)RelayMessage.JoinServer);
            w.WriteUInt64(lobbyId);
            SendTcp(w.Span);
        }

        public void DisconnectUser(ulong platformId)
        {
            var w = new NetWriter(16);
            w.WriteByte((byte)RelayMessage.DisconnectUser);
            w.WriteUInt64(platformId);
            SendTcp(w.Span);
        }

        public void SetLobbyMetadata(string key, string value)
        {
            // Null key or value is sent as an empty string.
            var w = new NetWriter(64 + (value?.Length ?? 0) * 2);
            w.WriteByte((byte)RelayMessage.SetLobbyMetadata);
            w.WriteString(key ?? "", ProtocolLimits.MaxMetadataKeyBytes);
            w.WriteString(value ?? "", ProtocolLimits.MaxMetadataValueBytes);
            SendTcp(w.Span);
        }

        public uint RequestLobbies(LobbyQuery q)
        {
            // Ids start at 1 and increase per call; the matching LobbyList event carries the same
            // RequestId so replies can be paired with requests.
            uint requestId = (uint)Interlocked.Increment(ref _requestSeq);
            var w = new NetWriter(256);
            w.WriteByte((byte)RelayMessage.RequestLobbies);
            w.WriteUInt32(requestId);
            q.Write(w);
            SendTcp(w.Span);
            return requestId;
        }

        /// <summary>
        /// Graceful exit: claiming the disconnect flag first means no Disconnected event is queued.
        /// Leave is queued, the writer gets up to 500 ms to flush it, the send side is half-closed
        /// so the server sees end of stream, and the reader gets up to 300 ms before Close.
        /// </summary>
        public void Disconnect()
        {
            if (_closed) return;
            Interlocked.Exchange(ref _disconnectRaised, 1);
            SendTcp(new[] { (byte)RelayMessage.Leave });
            try { _outbox.CompleteAdding(); } catch (Exception) { }
            _writer?.Join(500);
            try { _tcp.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            _readEnded.Wait(300);
            Close();
        }

        private void Close()
        {
            // _closed is set before disposal so reader and writer threads that fail afterwards
            // treat the failure as expected.
            if (_closed) return;
            _closed = true;
            try { _outbox.CompleteAdding(); } catch (Exception) { }
            // Disposing the stream and sockets unblocks the blocking Read and ReceiveFrom calls on
            // the worker threads.
            try { _stream.Dispose(); } catch (Exception) { }
            try { _tcp.Dispose(); } catch (Exception) { }
            try { _udp?.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// Unlike Disconnect, this sends no Leave message and raises no Disconnected event.
        /// </summary>
        public void Dispose() => Close();
    }
}
