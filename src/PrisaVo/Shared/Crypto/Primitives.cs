/*
 * Provides the hashing, key agreement, randomness, hex and AEAD helpers that the handshake and the
 * TCP and UDP ciphers build on, using the platform and BouncyCastle. Key agreement runs X25519
 * through BouncyCastle's RFC 7748 code. ChaCha20-Poly1305 builds a fresh cipher for every call, so
 * no state is shared between calls. Callers supply the counter that becomes the nonce, so one key
 * must not see the same counter twice.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Rfc7748 = Org.BouncyCastle.Math.EC.Rfc7748;

namespace PrisaVo.Shared.Crypto
{
    // --------------------------------------------------------------------------
    // Sha256: incremental SHA-256.
    // --------------------------------------------------------------------------
    public sealed class Sha256
    {
        /// <summary>
        /// Single-use: Final disposes the underlying hash, so each Sha256 yields one digest and any
        /// Update after Final throws.
        /// </summary>
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public void Update(ReadOnlySpan<byte> data) => _hash.AppendData(data);

        /// <summary>Writes the 32-byte digest.</summary>
        public void Final(Span<byte> digest)
        {
            // The span must hold 32 bytes; the returned bool is discarded, so a shorter span is
            // silently left unwritten.
            _hash.TryGetHashAndReset(digest, out _);
            _hash.Dispose();
        }
    }

    // --------------------------------------------------------------------------
    // X25519: key pairs and the shared secret (RFC 7748).
    // --------------------------------------------------------------------------
    public static class X25519
    {
        /// <summary>
        /// Any 32 random bytes serve as a private key, since X25519 clamps the scalar when it is
        /// used.
        /// </summary>
        public static byte[] GeneratePrivateKey() => SecureRandom.Bytes(32);

        public static byte[] PublicKeyFromPrivate(byte[] privateKey)
        {
            var publicKey = new byte[32];
            Rfc7748.X25519.GeneratePublicKey(privateKey, 0, publicKey, 0);
            return publicKey;
        }

        /// <summary>Refuses a public key that gives the all-zero secret (a low-order point).</summary>
        public static byte[] SharedSecret(byte[] privateKey, byte[] publicKey)
        {
            var shared = new byte[32];
            // The length check runs first so the agreement never reads past a short array; a false
            // result from the agreement raises the same exception.
            if (publicKey.Length != 32 || !Rfc7748.X25519.CalculateAgreement(privateKey, 0, publicKey, 0, shared, 0))
                throw new ProtocolException("bad X25519 public key");
            return shared;
        }
    }

    public static class SecureRandom
    {
        public static byte[] Bytes(int count) => RandomNumberGenerator.GetBytes(count);
    }

    public static class CryptoUtil
    {
        public static string ToHex(ReadOnlySpan<byte> data) => Convert.ToHexString(data).ToLowerInvariant();

        /// <summary>Throws FormatException on an odd length or a character that isn't hex.</summary>
        public static byte[] FromHex(string hex) => Convert.FromHexString(hex);

        public static void Zero(byte[] data)
        {
            // Null is allowed so unset buffers can be wiped, and ZeroMemory is not optimised away
            // as a plain loop could be.
            if (data != null) CryptographicOperations.ZeroMemory(data);
        }

        /// <summary>The first 8 bytes of a key in hex, for log lines.</summary>
        public static string Fingerprint(byte[] publicKey) => ToHex(publicKey.AsSpan(0, Math.Min(8, publicKey.Length)));
    }

    // --------------------------------------------------------------------------
    // ChaChaPoly: ChaCha20-Poly1305 with a 12-byte nonce and a 16-byte tag.
    // --------------------------------------------------------------------------
    internal static class ChaChaPoly
    {
        public const int TagSize = 16;

        public static byte[] Nonce(ulong counter)
        {
            // Bytes 0 to 3 stay zero and bytes 4 to 11 hold the counter little-endian, so counter
            // 1 gives 00 00 00 00 01 00 00 00 00 00 00 00.
            var nonce = new byte[12];
            BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), counter);
            return nonce;
        }

        /// <summary>Writes ciphertext and tag to output; returns their length.</summary>
        public static int Seal(byte[] key, byte[] nonce, byte[] associated, ReadOnlySpan<byte> plaintext, byte[] output, int offset)
        {
            // Output must have room for the plaintext plus 16 tag bytes, starting at offset.
            var aead = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
            aead.Init(true, new AeadParameters(new KeyParameter(key), TagSize * 8, nonce, associated));
            int n = aead.ProcessBytes(plaintext, output.AsSpan(offset));
            // DoFinal writes whatever ProcessBytes held back plus the tag; the sum is the full
            // sealed length.
            return n + aead.DoFinal(output.AsSpan(offset + n));
        }

        /// <summary>Returns the plaintext length written to output, or -1 when the tag doesn't verify.</summary>
        public static int Open(byte[] key, byte[] nonce, byte[] associated, ReadOnlySpan<byte> sealedData, byte[] output)
        {
            // Sizes are checked first so that a truncated record or a small buffer returns -1
            // instead of throwing; for example, 40 sealed bytes need 24 bytes of output.
            if (sealedData.Length < TagSize || output.Length < sealedData.Length - TagSize) return -1;
            var aead = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
            aead.Init(false, new AeadParameters(new KeyParameter(key), TagSize * 8, nonce, associated));
            try
            {
                int n = aead.ProcessBytes(sealedData, output);
                // DoFinal checks the tag and throws InvalidCipherTextException on a mismatch,
                // which the catch below turns into -1.
                return n + aead.DoFinal(output.AsSpan(n));
            }
            catch (InvalidCipherTextException) { return -1; }
        }
    }
}
