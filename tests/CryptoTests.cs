/*
 * Tests the shared crypto code: an X25519 handshake, TCP and UDP ciphers that refuse altered and
 * replayed input, and platform ids derived from a secret. Exchange plays the relay's side once and
 * returns every value the client needs for Handshake.ClientFinish. The cipher tests seal with one
 * instance and open with a second built from the same key, so the receiver keeps its own counters
 * apart from the sender's.
 */
using System;
using System.Linq;
using PrisaVo.Shared;
using PrisaVo.Shared.Crypto;
using Xunit;

namespace LanvaVo.Tests
{
    public class CryptoTests
    {
        /// <summary>The server's side of the handshake, as the relay does it.</summary>
        private static (byte[] hello, byte[] clientPrivate, byte[] serverPublic, byte[] nonce, byte[] proof, SessionKeys serverKeys) Exchange()
        {
            byte[] clientPrivate = X25519.GeneratePrivateKey();
            byte[] hello = Handshake.BuildClientHello(X25519.PublicKeyFromPrivate(clientPrivate));
            byte[] serverPrivate = X25519.GeneratePrivateKey();
            byte[] serverPublic = X25519.PublicKeyFromPrivate(serverPrivate);
            byte[] nonce = SecureRandom.Bytes(32);
            // The client's public key is sliced from the hello at offset 7, 32 bytes long, so this
            // helper depends on BuildClientHello placing it there.
            byte[] shared = X25519.SharedSecret(serverPrivate, hello.AsSpan(7, 32).ToArray());
            // The hello, the server public key and the nonce all go into the derivation, and the
            // proof written out here is what ClientFinish checks on the client side.
            SessionKeys keys = Handshake.DeriveSession(shared, hello, serverPublic, nonce, out byte[] proof);
            return (hello, clientPrivate, serverPublic, nonce, proof, keys);
        }

        [Fact]
        public void BothSidesOfAHandshakeDeriveTheSameKeys()
        {
            var s = Exchange();
            using SessionKeys client = Handshake.ClientFinish(s.hello, s.clientPrivate, s.serverPublic, s.nonce, s.proof);

            Assert.Equal(s.serverKeys.TcpClientToServer, client.TcpClientToServer);
            Assert.Equal(s.serverKeys.TcpServerToClient, client.TcpServerToClient);
            Assert.Equal(s.serverKeys.UdpClientToServer, client.UdpClientToServer);
            Assert.Equal(s.serverKeys.UdpServerToClient, client.UdpServerToClient);
            // Each direction gets its own key, so a frame sealed for one direction cannot be
            // opened as the other.
            Assert.NotEqual(client.TcpClientToServer, client.TcpServerToClient);
        }

        [Fact]
        public void ClientFinishRefusesAProofMadeWithAnotherServerKey()
        {
            var s = Exchange();
            byte[] otherPublic = X25519.PublicKeyFromPrivate(X25519.GeneratePrivateKey());
            // Only the server public key differs from a valid exchange, and that alone is enough
            // for ClientFinish to throw instead of returning keys.
            Assert.Throws<ProtocolException>(() => Handshake.ClientFinish(s.hello, s.clientPrivate, otherPublic, s.nonce, s.proof));
        }

        [Fact]
        public void TcpFramesThatAreAlteredOrReplayedAreRefused()
        {
            byte[] key = SecureRandom.Bytes(32);
            var send = new TcpCipher(key);
            var receive = new TcpCipher(key);
            // Each sealed frame is split for Open into its first 4 bytes and the rest.
            byte[] first = send.Seal(new byte[] { 1, 2, 3 });
            byte[] second = send.Seal(new byte[] { 4, 5 });

            byte[] tampered = (byte[])first.Clone();
            // Index 5 lies past the 4-byte split, so this flips a bit in the second part.
            tampered[5] ^= 1;
            Assert.Null(receive.Open(tampered[..4], tampered[4..]));
            // The second frame is refused while the first is still outstanding, so frames must be
            // opened in the order they were sealed.
            Assert.Null(receive.Open(second[..4], second[4..]));
            // The untouched first frame still opens after the altered copy was refused, so a
            // refused frame does not move the receiver on.
            Assert.Equal(new byte[] { 1, 2, 3 }, receive.Open(first[..4], first[4..]));
            Assert.Null(receive.Open(first[..4], first[4..]));
            Assert.Equal(new byte[] { 4, 5 }, receive.Open(second[..4], second[4..]));
        }

        [Fact]
        public void UdpReplaysAreRefusedWhileLateDatagramsInTheWindowPass()
        {
            byte[] key = SecureRandom.Bytes(32);
            var send = new UdpCipher(key, key);
            var receive = new UdpCipher(key, key);
            byte[][] datagrams = Enumerable.Range(0, 3).Select(i =>
            {
                var buffer = new byte[1200];
                // Seal writes into the buffer and returns the length used, and the slice keeps
                // just that datagram; all three carry connection id 7.
                return buffer[..send.Seal(7, new[] { (byte)i }, buffer)];
            }).ToArray();
            var output = new byte[1171];

            Assert.True(UdpCipher.TryPeekConnectionId(datagrams[0], out uint id) && id == 7);
            // Three seals were made, so the last one reports packet number 3 and is opened first,
            // out of order.
            Assert.Equal(1, receive.Open(datagrams[2], output, out ulong pn));
            Assert.Equal(3UL, pn);
            // The earlier datagram is still accepted after a later one, because it falls inside
            // the window; its payload byte is 0.
            Assert.Equal(1, receive.Open(datagrams[0], output, out _));
            Assert.Equal(0, output[0]);
            // Opening the same datagram again gives zero or less, the refusal result.
            Assert.True(receive.Open(datagrams[0], output, out _) <= 0);
            Assert.True(receive.Open(datagrams[2], output, out _) <= 0);
            // Flipping its last byte makes an unseen datagram fail as well.
            datagrams[1][^1] ^= 1;
            Assert.True(receive.Open(datagrams[1], output, out _) <= 0);
        }

        [Fact]
        public void PlatformIdsAreStableAndPositive()
        {
            byte[] secret = SecureRandom.Bytes(32);
            ulong id = Identity.PlatformIdFromSecret(secret);
            Assert.Equal(id, Identity.PlatformIdFromSecret((byte[])secret.Clone()));
            Assert.NotEqual(id, Identity.PlatformIdFromSecret(SecureRandom.Bytes(32)));
            // The id stays between 1 and long.MaxValue, so it is never 0 and fits a signed 64-bit
            // value.
            Assert.InRange(id, 1UL, (ulong)long.MaxValue);
        }
    }
}
