using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PrisaVo.Shared.Crypto
{
    // --------------------------------------------------------------------------
    // SessionKeys: the four directional keys of one session.
    // --------------------------------------------------------------------------
    public sealed class SessionKeys : IDisposable
    {
        public byte[] TcpClientToServer { get; }
        public byte[] TcpServerToClient { get; }
        public byte[] UdpClientToServer { get; }
        public byte[] UdpServerToClient { get; }

        internal SessionKeys(byte[] material)
        {
            TcpClientToServer = material.AsSpan(0, 32).ToArray();
            TcpServerToClient = material.AsSpan(32, 32).ToArray();
            UdpClientToServer = material.AsSpan(64, 32).ToArray();
            UdpServerToClient = material.AsSpan(96, 32).ToArray();
        }

        public void Dispose()
        {
            CryptoUtil.Zero(TcpClientToServer);
            CryptoUtil.Zero(TcpServerToClient);
            CryptoUtil.Zero(UdpClientToServer);
            CryptoUtil.Zero(UdpServerToClient);
        }
    }

    // --------------------------------------------------------------------------
    // Handshake: the client's ephemeral X25519 key meets the server's static key.
    //   ClientHello  = 0x01, u32 magic, u16 version, client public key (32)
    //   ServerHello  = 0x02, server public key (32), nonce (32), proof (32)
    //   ServerReject = 0x03, u16 server version, u8 reason, string text
    // The transcript is SHA-256(ClientHello | server key | nonce); the proof is an HMAC of
    // it under a key that only the holder of the server's private key can derive.
    // --------------------------------------------------------------------------
    public static class Handshake
    {
        public static byte[] BuildClientHello(byte[] clientPublic)
        {
            var w = new NetWriter(39);
            w.WriteByte((byte)HandshakeFrame.ClientHello);
            w.WriteUInt32(Protocol.Magic);
            w.WriteUInt16(Protocol.Version);
            w.WriteBytes(clientPublic);
            return w.Span.ToArray();
        }

        public static void ParseReject(byte[] reply, out ushort serverVersion, out DisconnectReason reason, out string text)
        {
            var r = new NetReader(reply.AsSpan(1));
            serverVersion = r.ReadUInt16();
            reason = (DisconnectReason)r.ReadByte();
            text = r.ReadString(ProtocolLimits.MaxPreHandshakeFrame);
        }

        public static void ParseServerHello(byte[] reply, out byte[] serverPublic, out byte[] serverNonce, out byte[] serverProof)
        {
            if (reply[0] != (byte)HandshakeFrame.ServerHello) throw new ProtocolException($"unexpected handshake reply {reply[0]}");
            var r = new NetReader(reply.AsSpan(1));
            serverPublic = r.ReadBytes(32).ToArray();
            serverNonce = r.ReadBytes(32).ToArray();
            serverProof = r.ReadBytes(32).ToArray();
        }

        /// <summary>Checks the server's proof in constant time and returns the session keys.</summary>
        public static SessionKeys ClientFinish(byte[] hello, byte[] privateKey, byte[] serverPublic, byte[] serverNonce, byte[] serverProof)
        {
            byte[] shared = X25519.SharedSecret(privateKey, serverPublic);
            SessionKeys keys = DeriveSession(shared, hello, serverPublic, serverNonce, out byte[] proof);
            CryptoUtil.Zero(shared);
            if (!CryptographicOperations.FixedTimeEquals(proof, serverProof))
            {
                keys.Dispose();
                throw new ProtocolException("the server's proof does not verify");
            }
            return keys;
        }

        /// <summary>The transcript, the proof and the key schedule, for both sides.</summary>
        public static SessionKeys DeriveSession(byte[] shared, byte[] hello, byte[] serverPublic, byte[] serverNonce, out byte[] proof)
        {
            var transcriptHash = new Sha256();
            transcriptHash.Update(hello);
            transcriptHash.Update(serverPublic);
            transcriptHash.Update(serverNonce);
            var transcript = new byte[32];
            transcriptHash.Final(transcript);

            byte[] proofKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, transcript, Encoding.ASCII.GetBytes(Protocol.HandshakeLabel));
            proof = HMACSHA256.HashData(proofKey, transcript);
            CryptoUtil.Zero(proofKey);
            byte[] material = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 128, transcript, Encoding.ASCII.GetBytes(Protocol.KeyScheduleLabel));
            var keys = new SessionKeys(material);
            CryptoUtil.Zero(material);
            return keys;
        }
    }

    // --------------------------------------------------------------------------
    // TcpCipher: one direction of the TCP stream. A frame is the 4-byte
    // little-endian length (authenticated), then ciphertext and tag; the nonce
    // is the frame counter, so a dropped, reordered or replayed frame fails.
    // --------------------------------------------------------------------------
    public sealed class TcpCipher
    {
        private readonly byte[] _key;
        private ulong _counter;

        public TcpCipher(byte[] key)
        {
            _key = (byte[])key.Clone();
        }

        public byte[] Seal(ReadOnlySpan<byte> plaintext)
        {
            if (plaintext.Length > ProtocolLimits.MaxTcpPlaintext) throw new ArgumentException("message too large");
            var frame = new byte[4 + plaintext.Length + ChaChaPoly.TagSize];
            BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
            ChaChaPoly.Seal(_key, ChaChaPoly.Nonce(_counter++), frame.AsSpan(0, 4).ToArray(), plaintext, frame, 4);
            return frame;
        }

        /// <summary>The plaintext, or null when the frame doesn't authenticate.</summary>
        public byte[] Open(byte[] prefix, byte[] record)
        {
            if (record.Length < ChaChaPoly.TagSize) return null;
            var plaintext = new byte[record.Length - ChaChaPoly.TagSize];
            if (ChaChaPoly.Open(_key, ChaChaPoly.Nonce(_counter), prefix, record, plaintext) < 0) return null;
            _counter++;
            return plaintext;
        }
    }

    // --------------------------------------------------------------------------
    // UdpCipher: datagrams of a 13-byte header (u32 connection id, u64 packet
    // number, one reserved byte, all authenticated), then ciphertext and tag.
    // --------------------------------------------------------------------------
    public sealed class UdpCipher
    {
        private readonly byte[] _sendKey;
        private readonly byte[] _receiveKey;
        private readonly ReplayWindow _replay = new ReplayWindow();
        private long _sent;

        public UdpCipher(byte[] sendKey, byte[] receiveKey)
        {
            _sendKey = (byte[])sendKey.Clone();
            _receiveKey = (byte[])receiveKey.Clone();
        }

        public int Seal(uint connectionId, ReadOnlySpan<byte> plaintext, byte[] output)
        {
            int total = ProtocolLimits.UdpHeaderSize + plaintext.Length + ChaChaPoly.TagSize;
            if (total > ProtocolLimits.MaxUdpDatagram || total > output.Length) throw new ArgumentException("datagram too large");
            ulong packetNumber = (ulong)Interlocked.Increment(ref _sent);
            BinaryPrimitives.WriteUInt32LittleEndian(output, connectionId);
            BinaryPrimitives.WriteUInt64LittleEndian(output.AsSpan(4), packetNumber);
            output[12] = 0;
            byte[] header = output.AsSpan(0, ProtocolLimits.UdpHeaderSize).ToArray();
            return ProtocolLimits.UdpHeaderSize + ChaChaPoly.Seal(_sendKey, ChaChaPoly.Nonce(packetNumber), header, plaintext, output, ProtocolLimits.UdpHeaderSize);
        }

        /// <summary>The plaintext length, or -1 for a short, forged or replayed datagram.</summary>
        public int Open(ReadOnlySpan<byte> wire, byte[] output, out ulong packetNumber)
        {
            packetNumber = 0;
            if (wire.Length < ProtocolLimits.UdpHeaderSize + ChaChaPoly.TagSize || wire.Length > ProtocolLimits.MaxUdpDatagram) return -1;
            packetNumber = BinaryPrimitives.ReadUInt64LittleEndian(wire.Slice(4));
            if (!_replay.CanAccept(packetNumber)) return -1;
            byte[] header = wire.Slice(0, ProtocolLimits.UdpHeaderSize).ToArray();
            int n = ChaChaPoly.Open(_receiveKey, ChaChaPoly.Nonce(packetNumber), header, wire.Slice(ProtocolLimits.UdpHeaderSize), output);
            if (n < 0) return -1;
            _replay.Mark(packetNumber);
            return n;
        }

        public static bool TryPeekConnectionId(ReadOnlySpan<byte> wire, out uint connectionId)
        {
            connectionId = wire.Length >= ProtocolLimits.UdpHeaderSize ? BinaryPrimitives.ReadUInt32LittleEndian(wire) : 0;
            return wire.Length >= ProtocolLimits.UdpHeaderSize;
        }
    }
}
