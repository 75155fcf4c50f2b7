/*
 * Shared constants and enums for a relay protocol: its identity, default endpoints, handshake and
 * key labels, size limits, event kinds, message opcodes, disconnect reasons and handshake frame
 * types. The limits are chained, so changing MaxMessage or MaxUdpDatagram moves every TCP or UDP
 * cap derived from it.
 */
namespace PrisaVo.Shared
{
    public static class Protocol
    {
        public const uint Magic = 0x524E5746; // the bytes "FWNR" read as a little-endian u32
        public const ushort Version = 1;
        public const string ProductName = "PrisaVo";
        public const string RelayVersion = "1.0.0";
        public const string DefaultHostname = "sync.relay-service.example";
        public const int DefaultTcpPort = 17777;
        public const int DefaultUdpPort = 17778;

        public const string HandshakeLabel = "FWN relay handshake v1";
        public const string KeyScheduleLabel = "FWN relay keys v1";
        public const string IdentityLabel = "FWN player id v1";
    }

    public static class ProtocolLimits
    {
        public const int MaxPreHandshakeFrame = 512;
        public const int MaxMessage = 1024 * 1024;
        /// <summary>
        /// A TCP frame may be 256 bytes larger than a message: 1,048,576 + 256 = 1,048,832.
        /// </summary>
        public const int MaxTcpFrame = MaxMessage + 256;
        /// <summary>
        /// Sixteen bytes of each frame are not plaintext, which leaves 1,048,832 - 16 = 1,048,816.
        /// </summary>
        public const int MaxTcpPlaintext = MaxTcpFrame - 16;
        public const int MaxUdpDatagram = 1200;
        public const int UdpHeaderSize = 13;
        /// <summary>
        /// Header and a further 16 bytes come off the datagram: 1200 - 13 - 16 = 1171.
        /// </summary>
        public const int MaxUdpPlaintext = MaxUdpDatagram - UdpHeaderSize - 16;
        /// <summary>
        /// Thirteen more bytes come off the UDP plaintext, leaving 1171 - 13 = 1158 for an
        /// unreliable payload.
        /// </summary>
        public const int MaxUnreliablePayload = MaxUdpPlaintext - 13;
        public const int MaxUsernameChars = 32;
        /// <summary>
        /// The byte cap allows 3 bytes for each of the 32 characters.
        /// </summary>
        public const int MaxUsernameBytes = 96;
        public const int MaxMetadataKeyBytes = 128;
        public const int MaxMetadataValueBytes = 60 * 1024;
        /// <summary>
        /// Sixty-four values at the 60 KiB cap would be 3840 KiB, so this 256 KiB total binds
        /// first.
        /// </summary>
        public const int MaxMetadataTotalBytes = 256 * 1024;
        public const int MaxMetadataKeys = 64;
        public const int SecretSize = 32;
    }

    public enum RelayEventKind
    {
        FromHost = 0,
        FromMember = 1,
        ServerStarted = 2,
        LobbyList = 3,
        JoinResult = 4,
        LobbyClosed = 5,
        MemberLeft = 6,
        Notice = 7,
        Disconnected = 8,
    }

    /// <summary>
    /// Every client-to-server code is below 0x80 and every server-to-client code has the high bit
    /// set.
    /// </summary>
    public enum RelayMessage : byte
    {
        // ---- client -> server ----
        Login = 0x01,
        Ping = 0x02,
        StartServer = 0x10,
        SetLobbyMetadata = 0x11,
        RequestLobbies = 0x12,
        JoinServer = 0x13,
        Leave = 0x14,
        DisconnectUser = 0x15,
        ToHost = 0x20,
        ToMember = 0x21,
        ToAllMembers = 0x22,
        UdpBind = 0x23,
        // ---- server -> client ----
        LoginOk = 0x80,
        LoginFailed = 0x81,
        Pong = 0x82,
        ServerStarted = 0x90,
        LobbyList = 0x91,
        JoinResult = 0x92,
        LobbyClosed = 0x93,
        MemberLeft = 0x94,
        FromMember = 0xA0,
        FromHost = 0xA1,
        UdpBindAck = 0xA3,
        Notice = 0xC0,
        Disconnect = 0xC1,
    }

    public enum DisconnectReason : byte
    {
        None = 0,
        ProtocolMismatch = 1,
        ServerFull = 2,
        Banned = 5,
        ServerShuttingDown = 6,
        RateLimited = 7,
        Kicked = 8,
        Timeout = 9,
        ProtocolError = 10,
        ReplacedBySession = 11,
        ServerError = 12,
        ClientLeft = 13,
        HandshakeFailed = 14,
        TooManyConnections = 15,
        HostLeft = 20,
        LobbyNotFound = 21,
        LobbyFull = 22,
        KickedByHost = 23,
    }

    public enum HandshakeFrame : byte
    {
        ClientHello = 0x01,
        ServerHello = 0x02,
        ServerReject = 0x03,
    }
}
