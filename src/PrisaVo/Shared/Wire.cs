/*
 * Builds and reads little-endian binary messages. NetWriter appends into a growing buffer and
 * throws ArgumentException on oversize strings, while NetReader walks a span and reports every
 * bounds or limit fault as ProtocolException. FrameIO reads and writes length-prefixed frames on a
 * stream, and MonoClock gives monotonic time plus a 32-bit millisecond value that wraps on the
 * wire.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaVo.Shared
{
    // --------------------------------------------------------------------------
    // ProtocolException: malformed input from the other side.
    // --------------------------------------------------------------------------
    public sealed class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message) { }
    }

    // --------------------------------------------------------------------------
    // NetWriter: little-endian message builder.
    // --------------------------------------------------------------------------
    public sealed class NetWriter
    {
        private byte[] _buffer;
        private int _length;

        public NetWriter(int capacity)
        {
            // Starts at 16 bytes at least.
            _buffer = new byte[Math.Max(16, capacity)];
        }

        /// <summary>
        /// A view of the internal buffer, not a copy: a later write that grows the buffer moves it,
        /// so callers keep bytes with ToArray.
        /// </summary>
        public ReadOnlySpan<byte> Span => new ReadOnlySpan<byte>(_buffer, 0, _length);

        private Span<byte> Take(int count)
        {
            // Grows to the larger of double or exact need: a 16-byte buffer holding 14 bytes that
            // takes 8 more grows to 32.
            if (_length + count > _buffer.Length)
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
            var span = new Span<byte>(_buffer, _length, count);
            _length += count;
            return span;
        }

        public void WriteByte(byte value) => Take(1)[0] = value;

        public void WriteUInt16(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);

        public void WriteUInt32(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);

        public void WriteUInt64(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);

        public void WriteBytes(ReadOnlySpan<byte> data) => data.CopyTo(Take(data.Length));

        /// <summary>u16 length, then UTF-8.</summary>
        public void WriteString(string s, int maxBytes)
        {
            // The limit is the smaller of the caller's and what the u16 prefix can hold; an
            // oversize string throws rather than being cut, and null is written as empty.
            byte[] bytes = Encode(s, Math.Min(maxBytes, ushort.MaxValue));
            WriteUInt16((ushort)bytes.Length);
            WriteBytes(bytes);
        }

        /// <summary>u8 length, then UTF-8.</summary>
        public void WriteShortString(string s, int maxBytes)
        {
            // Capped at 255 by the u8 prefix, so a maxBytes of 1000 still allows only 255.
            byte[] bytes = Encode(s, Math.Min(maxBytes, byte.MaxValue));
            WriteByte((byte)bytes.Length);
            WriteBytes(bytes);
        }

        /// <summary>u32 length, then the bytes.</summary>
        public void WriteBlob(ReadOnlySpan<byte> data)
        {
            // No size limit on writing; the reader's ReadBlob applies one.
            WriteUInt32((uint)data.Length);
            WriteBytes(data);
        }

        private static byte[] Encode(string s, int maxBytes)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? "");
            if (bytes.Length > maxBytes) throw new ArgumentException($"string of {bytes.Length} bytes is over its limit of {maxBytes}");
            return bytes;
        }
    }

    // --------------------------------------------------------------------------
    // NetReader: the matching reader; every fault is a ProtocolException.
    // --------------------------------------------------------------------------
    public ref struct NetReader
    {
        /// <summary>
        /// As a ref struct over a span, a reader can't be stored in a field or kept across an
        /// await.
        /// </summary>
        private readonly ReadOnlySpan<byte> _data;
        private int _position;

        public NetReader(ReadOnlySpan<byte> data)
        {
            _data = data;
            _position = 0;
        }

        public int Remaining => _data.Length - _position;

        public ReadOnlySpan<byte> ReadBytes(int count)
        {
            // Every read passes through here; the negative check also catches bad lengths from
            // callers.
            if (count < 0 || count > Remaining) throw new ProtocolException("message truncated");
            var span = _data.Slice(_position, count);
            _position += count;
            return span;
        }

        public byte ReadByte() => ReadBytes(1)[0];

        public bool ReadBool() => ReadByte() != 0;

        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(ReadBytes(2));

        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(ReadBytes(4));

        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(ReadBytes(8));

        /// <summary>
        /// The u16 length is checked against maxBytes before any string bytes are taken.
        /// </summary>
        public string ReadString(int maxBytes) => Decode(ReadUInt16(), maxBytes);

        public string ReadShortString(int maxBytes) => Decode(ReadByte(), maxBytes);

        public ReadOnlySpan<byte> ReadBlob(int maxBytes)
        {
            uint length = ReadUInt32();
            // Compared as uint so lengths over int.MaxValue fail before the cast to int.
            if (length > (uint)maxBytes) throw new ProtocolException($"blob of {length} bytes is over its limit of {maxBytes}");
            return ReadBytes((int)length);
        }

        /// <summary>A u8 count, refused over max or over what the rest can hold at minEntryBytes each.</summary>
        public int ReadCount(int max, int minEntryBytes) => CheckCount(ReadByte(), max, minEntryBytes);

        /// <summary>A u16 count, refused like ReadCount.</summary>
        public int ReadCount16(int max, int minEntryBytes) => CheckCount(ReadUInt16(), max, minEntryBytes);

        private int CheckCount(int count, int max, int minEntryBytes)
        {
            if (count > max) throw new ProtocolException($"count {count} is over its limit of {max}");
            // The multiply is done in long so it can't overflow: a count of 10 at 8 bytes each
            // needs 80 bytes left, and with 50 left it throws before any entry is read.
            if ((long)count * minEntryBytes > Remaining) throw new ProtocolException($"count {count} doesn't fit the message");
            return count;
        }

        private string Decode(int length, int maxBytes)
        {
            if (length > maxBytes) throw new ProtocolException($"string of {length} bytes is over its limit of {maxBytes}");
            // Invalid UTF-8 becomes U+FFFD with this encoding instead of throwing.
            return Encoding.UTF8.GetString(ReadBytes(length));
        }
    }

    // --------------------------------------------------------------------------
    // FrameIO: 4-byte little-endian length, then the body.
    // --------------------------------------------------------------------------
    public static class FrameIO
    {
        public static byte[] PlainFrame(ReadOnlySpan<byte> body)
        {
            var frame = new byte[4 + body.Length];
            // The length excludes the 4-byte prefix, matching what ReadFrameAsync expects.
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame.AsSpan(4));
            return frame;
        }

        public static async Task<(byte[], byte[])> ReadFrameAsync(Stream stream, int maxBody, CancellationToken ct)
        {
            byte[] prefix = new byte[4];
            // The prefix is returned along with the body so a caller can authenticate it.
            await ReadExactlyAsync(stream, prefix, ct).ConfigureAwait(false);
            int length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
            // Zero and negative lengths are refused: a prefix of FF FF FF FF reads as -1.
            if (length <= 0 || length > maxBody) throw new ProtocolException($"bad frame length {length}");
            byte[] body = new byte[length];
            await ReadExactlyAsync(stream, body, ct).ConfigureAwait(false);
            return (prefix, body);
        }

        private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
                // A stream that ends mid-frame throws EndOfStreamException, not ProtocolException.
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
        }
    }

    // --------------------------------------------------------------------------
    // MonoClock: monotonic time; WireMs wraps and Diff reads across the wrap.
    // --------------------------------------------------------------------------
    public static class MonoClock
    {
        /// <summary>
        /// Integer ticks per millisecond: at a 10 MHz frequency, 10000 ticks make one ms.
        /// </summary>
        public static long Milliseconds => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);

        public static double Seconds => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

        /// <summary>
        /// Keeps the low 32 bits, so the value wraps about every 49.7 days.
        /// </summary>
        public static uint WireMs => unchecked((uint)Milliseconds);

        /// <summary>
        /// The uint subtraction wraps, so now 5 and then uint.MaxValue - 4 give 10; a then later
        /// than now gives a value near 4.29e9, not a negative one.
        /// </summary>
        public static float Diff(uint now, uint then) => unchecked(now - then);
    }
}
