/*
 * Defines the plain data carried by a relay client: connection settings, lobby listings, events
 * and the outcome of a connect attempt. LobbyQuery is the one type with behaviour. It collects
 * equal and not-equal metadata filters and writes them to a NetWriter in a fixed order that its
 * Read method consumes in turn. It also tests a lobby's metadata against the filters. Sizes and
 * counts are clamped when writing and checked when reading, so both sides agree on the layout.
 */
using System;
using System.Collections.Generic;

namespace PrisaVo.Shared
{
    // --------------------------------------------------------------------------
    // Client connection
    // --------------------------------------------------------------------------
    public sealed class RelayClientOptions
    {
        public string Hostname = "sync.relayhost.example";
        public int TcpPort = Protocol.DefaultTcpPort;
        public int UdpPort = Protocol.DefaultUdpPort;
        public string ServerPublicKey = "";
        public KnownServers KnownServers;
        public string Username = "";
        public string ClientVersion = "1.0.0";
        public byte[] Secret;                     // persistent player secret -> platform id
        public int FusionVersionMajor;
        public int FusionVersionMinor;
        public int ConnectionTimeoutSeconds = 15;
        /// <summary>
        /// Defaults to an empty delegate, so it can be invoked without a null check.
        /// </summary>
        public Action<string> Log = delegate { };
    }

    // --------------------------------------------------------------------------
    // Lobby entry
    // --------------------------------------------------------------------------
    public sealed class LobbyEntry
    {
        public ulong LobbyId;
        public Dictionary<string, string> Metadata = new Dictionary<string, string>();
    }

    public sealed class RelayEvent
    {
        public RelayEventKind Kind;
        public ulong Sender;
        public byte[] Data;
        public bool Reliable;
        public uint RequestId;
        public List<LobbyEntry> Lobbies;
        public ulong LobbyId;
        public bool Ok;
        public DisconnectReason Reason;
        public string Text;
    }

    // Outcome of a connect attempt.
    public sealed class RelayConnectResult
    {
        public bool Success;
        public RelayClient Client;
        public string Error;
        public DisconnectReason Reason;
        public bool Retryable;
        public string ServerFingerprint;
    }

    // --------------------------------------------------------------------------
    // LobbyQuery: metadata filter
    // --------------------------------------------------------------------------
    public sealed class LobbyQuery
    {
        /// <summary>
        /// The same key may be added more than once, and every pair must hold for Matches to pass.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Equal = new List<KeyValuePair<string, string>>();
        public readonly List<KeyValuePair<string, string>> NotEqual = new List<KeyValuePair<string, string>>();
        public int MaxResults = 100;

        /// <summary>
        /// Each filter list carries at most 16 entries on the wire, and each value is limited to
        /// 256 bytes.
        /// </summary>
        public const int MaxFilters = 16;
        public const int MaxValueBytes = 256;

        public LobbyQuery WithEqual(string key, string value)
        {
            // A null value is stored as an empty string, so it matches a key whose value is empty.
            Equal.Add(new KeyValuePair<string, string>(key, value ?? ""));
            return this;
        }

        public LobbyQuery WithNotEqual(string key, string value)
        {
            NotEqual.Add(new KeyValuePair<string, string>(key, value ?? ""));
            return this;
        }

        /// <summary>
        /// Writes a one-byte count and key/value pairs for the equal filters, then the same for the
        /// not-equal filters, and finally the result limit as a ushort. Entries beyond 16 are
        /// dropped, and the written count matches what follows. Example: 20 equal filters write
        /// count 16 and the first 16 pairs.
        /// </summary>
        public void Write(NetWriter w)
        {
            w.WriteByte((byte)Math.Min(Equal.Count, MaxFilters));
            for (int i = 0; i < Equal.Count && i < MaxFilters; i++)
            { w.WriteString(Equal[i].Key, ProtocolLimits.MaxMetadataKeyBytes); w.WriteString(Equal[i].Value, MaxValueBytes); }
            w.WriteByte((byte)Math.Min(NotEqual.Count, MaxFilters));
            for (int i = 0; i < NotEqual.Count && i < MaxFilters; i++)
            { w.WriteString(NotEqual[i].Key, ProtocolLimits.MaxMetadataKeyBytes); w.WriteString(NotEqual[i].Value, MaxValueBytes); }
            // The limit is clamped to 1..500, so 0 is sent as 1 and 1000 as 500.
            w.WriteUInt16((ushort)Math.Max(1, Math.Min(MaxResults, 500)));
        }

        /// <summary>
        /// Unlike Write, a count above 16 is rejected with ProtocolException rather than truncated.
        /// The limit is clamped the same way as when writing.
        /// </summary>
        public static LobbyQuery Read(ref NetReader r)
        {
            var q = new LobbyQuery();
            int ne = r.ReadByte();
            if (ne > MaxFilters) throw new ProtocolException("too many lobby filters");
            for (int i = 0; i < ne; i++) q.WithEqual(r.ReadString(ProtocolLimits.MaxMetadataKeyBytes), r.ReadString(MaxValueBytes));
            int nx = r.ReadByte();
            if (nx > MaxFilters) throw new ProtocolException("too many lobby filters");
            for (int i = 0; i < nx; i++) q.WithNotEqual(r.ReadString(ProtocolLimits.MaxMetadataKeyBytes), r.ReadString(MaxValueBytes));
            q.MaxResults = Math.Max(1, Math.Min((int)r.ReadUInt16(), 500));
            return q;
        }

        /// <summary>
        /// Each equal filter needs its key present with exactly that value, compared ordinally. A
        /// not-equal filter fails only when its key is present with the given value, so a missing
        /// key passes. With no filters any metadata matches. Example: NotEqual(mode, pvp) accepts
        /// {mode: coop} and {} but rejects {mode: pvp}.
        /// </summary>
        public bool Matches(IReadOnlyDictionary<string, string> metadata)
        {
            foreach (var f in Equal)
                if (!metadata.TryGetValue(f.Key, out var v) || v != f.Value) return false;
            foreach (var f in NotEqual)
                if (metadata.TryGetValue(f.Key, out var v) && v == f.Value) return false;
            return true;
        }
    }
}
