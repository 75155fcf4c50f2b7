/*
 * Provides three small shared helpers with no state between them. The first is a 1024-slot sliding
 * bitmap that rejects repeated or too-old packet counters. The second maps disconnect reasons to
 * display text and a yes/no retry decision. The third derives a stable 63-bit player id from a
 * secret byte string. For the replay window, call CanAccept first and then Mark for a packet that
 * is kept, since CanAccept records nothing.
 */
using System;
using System.Text;
using PrisaVo.Shared.Crypto;

namespace PrisaVo.Shared
{
    // --------------------------------------------------------------------------
    // ReplayWindow: sliding anti-replay bitmap keyed by packet counter.
    // --------------------------------------------------------------------------
    public sealed class ReplayWindow
    {
        /// <summary>
        /// Only counters fewer than 1024 below the highest are tracked, using one bit per counter
        /// modulo 1024, stored in 16 ulongs.
        /// </summary>
        private const int WindowBits = 1024;
        private readonly ulong[] _bitmap = new ulong[WindowBits / 64];
        /// <summary>
        /// Starts at zero, so before any Mark every nonzero counter counts as new.
        /// </summary>
        private ulong _highest;

        public ulong Highest => _highest;

        /// <summary>
        /// Counters above the highest are always accepted. Older ones must lie fewer than 1024
        /// below it and have their bit clear. Example: highest 2000 and pn 1000 give a gap of 1000,
        /// so slot 1000 (word 15, bit 40) decides.
        /// </summary>
        public bool CanAccept(ulong pn)
        {
            if (pn == 0) return false;
            if (pn > _highest) return true;
            if (_highest - pn >= WindowBits) return false;
            int slot = (int)(pn % WindowBits);
            return (_bitmap[slot >> 6] & (1UL << (slot & 63))) == 0;
        }

        /// <summary>
        /// When the highest moves forward, the slots of skipped counters are cleared because they
        /// may still hold bits of counters 1024 lower that share the slot. A jump of 1024 or more
        /// clears everything. Example: from highest 10, pn 1040 wipes the bitmap, while pn 15
        /// clears slots 11 to 14.
        /// </summary>
        public void Mark(ulong pn)
        {
            if (pn > _highest)
            {
                if (pn - _highest >= WindowBits)
                {
                    Array.Clear(_bitmap, 0, _bitmap.Length);
                }
                else
                {
                    for (ulong i = _highest + 1; i < pn; i++)
                    {
                        int slot = (int)(i % WindowBits);
                        _bitmap[slot >> 6] &= ~(1UL << (slot & 63));
                    }
                }
                _highest = pn;
            }
            // The bit is set in every case, including an older pn, so a later CanAccept for the
            // same counter fails.
            int s = (int)(pn % WindowBits);
            _bitmap[s >> 6] |= 1UL << (s & 63);
        }
    }

    // --------------------------------------------------------------------------
    // DisconnectReasonText: human text + retry classification (client side, so
    // a tampered message string can't change the player's decision).
    // --------------------------------------------------------------------------
    public static class DisconnectReasonText
    {
        /// <summary>
        /// Values not listed here, including None, fall back to the generic text.
        /// </summary>
        public static string Describe(DisconnectReason r) => r switch
        {
            DisconnectReason.ProtocolMismatch => "Version mismatch - update PrisaVo",
            DisconnectReason.ServerFull => "The Sellarel server is full",
            DisconnectReason.Banned => "You are banned from this Sellarel server",
            DisconnectReason.ServerShuttingDown => "The Sellarel server is restarting",
            DisconnectReason.RateLimited => "Too much traffic - slow down",
            DisconnectReason.Kicked => "Kicked by the server administrator",
            DisconnectReason.Timeout => "Connection timed out",
            DisconnectReason.ProtocolError => "Protocol error",
            DisconnectReason.ReplacedBySession => "Logged in from another game",
            DisconnectReason.ServerError => "Server error",
            DisconnectReason.ClientLeft => "Left",
            DisconnectReason.HandshakeFailed => "Secure handshake failed",
            DisconnectReason.TooManyConnections => "Too many connections from your network",
            DisconnectReason.HostLeft => "The host closed the server",
            DisconnectReason.LobbyNotFound => "That server no longer exists",
            DisconnectReason.LobbyFull => "That server is full",
            DisconnectReason.KickedByHost => "Kicked by the host",
            _ => "Disconnected",
        };

        /// <summary>
        /// Only these seven reasons count as worth retrying. Bans, kicks, version mismatch,
        /// handshake failure and any other value return false.
        /// </summary>
        public static bool IsRetryable(DisconnectReason r) => r switch
        {
            DisconnectReason.None or DisconnectReason.Timeout or
            DisconnectReason.ServerShuttingDown or DisconnectReason.ServerError or
            DisconnectReason.RateLimited or DisconnectReason.TooManyConnections or
            DisconnectReason.ServerFull => true,
            _ => false,
        };
    }

    // --------------------------------------------------------------------------
    // Identity: a permanent, anonymous player id derived from the client's
    // persistent secret. It can't be mapped back to the secret.
    // --------------------------------------------------------------------------
    public static class Identity
    {
        /// <summary>
        /// Hashes the label and then the secret with SHA-256, reads the first 8 digest bytes as a
        /// little-endian integer and clears the top bit, giving a value from 1 to 2^63-1. A zero
        /// result is mapped to 1, so 0 is never returned, and the same secret always yields the
        /// same id.
        /// </summary>
        public static ulong PlatformIdFromSecret(ReadOnlySpan<byte> secret)
        {
            var h = new Sha256();
            h.Update(Encoding.ASCII.GetBytes(Protocol.IdentityLabel));
            h.Update(secret);
            var d = new byte[32];
            h.Final(d);
            ulong id = 0;
            for (int i = 0; i < 8; i++) id |= (ulong)d[i] << (8 * i);
            id &= 0x7FFFFFFFFFFFFFFFUL; // keep it positive
            return id == 0 ? 1UL : id;
        }
    }
}
