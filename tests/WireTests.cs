/*
 * Tests the wire helpers NetReader, NetWriter and LobbyQuery, plus MonoClock's wrap-aware time
 * difference. Each refused buffer declares a length or count that the data or the given limit
 * cannot hold, and the reader must throw ProtocolException instead of reading on.
 */
using System;
using System.Collections.Generic;
using PrisaVo.Shared;
using Xunit;

namespace LanvaVo.Tests
{
    public class WireTests
    {
        private static void Refused(byte[] data, Func<NetReader, object> read)
        {
            Assert.Throws<ProtocolException>(() => read(new NetReader(data)));
        }

        [Fact]
        public void NetReaderRefusesTruncatedOversizedAndImpossibleInput()
        {
            // Only three bytes are present for a four-byte value.
            Refused(new byte[] { 1, 2, 3 }, r => r.ReadUInt32());
            // The two-byte length prefix says 5, but only one byte follows.
            Refused(new byte[] { 5, 0, (byte)'a' }, r => r.ReadString(10));
            // The length of 3 fits the data but is over the limit of 2.
            Refused(new byte[] { 3, 0, (byte)'a', (byte)'b', (byte)'c' }, r => r.ReadString(2));
            // A short string has a one-byte length prefix; 3 is over the limit of 2.
            Refused(new byte[] { 3, (byte)'a', (byte)'b', (byte)'c' }, r => r.ReadShortString(2));
            // The four-byte length of 9 is over the blob limit of 8.
            Refused(new byte[] { 9, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, r => r.ReadBlob(8).ToArray());
            Refused(new byte[] { 9, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, r => r.ReadCount(8, 1));
            // Count 3 with a second argument of 2 wants six bytes after the prefix: five are
            // refused here, and the six below are accepted.
            Refused(new byte[] { 3, 0, 1, 2, 3, 4, 5 }, r => r.ReadCount16(10, 2));

            var ok = new NetReader(new byte[] { 3, 0, 1, 2, 3, 4, 5, 6 });
            Assert.Equal(3, ok.ReadCount16(10, 2));
        }

        [Fact]
        public void NetWriterRefusesAStringOverItsLimit()
        {
            // A single character is refused under a limit of 1, so the limit does not count
            // characters.
            Assert.Throws<ArgumentException>(() => new NetWriter(8).WriteShortString("é", 1));
        }

        [Fact]
        public void LobbyQueryKeepsItsFiltersAndClampsMaxResults()
        {
            // On the round trip, MaxResults of 1000 is clamped to 500, and a null NotEqual value
            // comes back as an empty string.
            var query = new LobbyQuery { MaxResults = 1000 }.WithEqual("HasLobbyOpen", "True").WithNotEqual("Privacy", "1").WithNotEqual("Privacy", null);
            var w = new NetWriter(64);
            query.Write(w);
            var r = new NetReader(w.Span);
            var read = LobbyQuery.Read(ref r);

            Assert.Equal(query.Equal, read.Equal);
            Assert.Equal(new[] { "1", "" }, read.NotEqual.ConvertAll(p => p.Value));
            Assert.Equal(500, read.MaxResults);

            w = new NetWriter(64);
            new LobbyQuery { MaxResults = 0 }.Write(w);
            r = new NetReader(w.Span);
            // A MaxResults of 0 is raised to 1.
            Assert.Equal(1, LobbyQuery.Read(ref r).MaxResults);
        }

        [Fact]
        public void LobbyQueryReadRefusesMoreThanSixteenFilters()
        {
            var w = new NetWriter(256);
            // The buffer is built by hand as a count byte, key-value pairs, a second count byte
            // and a 16-bit MaxResults, with 17 equal-filters to go one over the limit.
            w.WriteByte(17);
            for (int i = 0; i < 17; i++) { w.WriteString("k", 128); w.WriteString("v", 256); }
            w.WriteByte(0);
            w.WriteUInt16(10);
            byte[] data = w.Span.ToArray();
            Assert.Throws<ProtocolException>(() => { var r = new NetReader(data); LobbyQuery.Read(ref r); });
        }

        [Fact]
        public void LobbyQueryMatchesEqualAndNotEqualRules()
        {
            var query = new LobbyQuery().WithEqual("Open", "True").WithNotEqual("Privacy", "1");
            // A missing key passes a not-equal rule but fails an equal rule.
            Assert.True(query.Matches(new Dictionary<string, string> { ["Open"] = "True" }));
            Assert.True(query.Matches(new Dictionary<string, string> { ["Open"] = "True", ["Privacy"] = "0" }));
            Assert.False(query.Matches(new Dictionary<string, string> { ["Open"] = "True", ["Privacy"] = "1" }));
            Assert.False(query.Matches(new Dictionary<string, string> { ["Open"] = "False" }));
            Assert.False(query.Matches(new Dictionary<string, string>()));
        }

        [Fact]
        public void PingTimesAreReadAcrossTheWrap()
        {
            // Going from uint.MaxValue - 4 to 5 wraps through zero, and the result is 10, the same
            // as the plain case 1010 minus 1000.
            Assert.Equal(10f, MonoClock.Diff(5, uint.MaxValue - 4));
            Assert.Equal(10f, MonoClock.Diff(1010, 1000));
        }
    }
}
