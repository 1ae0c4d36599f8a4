/*
 * Checks the packet layer at three levels. RawPacket's private self-test is run in a scratch
 * directory, and its printed values and output file size are compared. Hand-built records drive
 * the parser's rejection paths and a string round trip, and the typed add and get methods and the
 * two status handlers are checked code by code. Record builds each raw record with a declared size
 * that need not match its bytes, which is how the malformed cases are made.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// The packet format and status codes that every call to the kernel and the service rests on.
    /// </summary>
    public class PacketTests
    {
        [Fact]
        public void SelfTestWritesAndReadsBackPacket()
        {
            // A fresh directory per run keeps an earlier RawPacket.bin from being measured by the
            // length check below.
            string dir = Path.Combine(Path.GetTempPath(), "shpio-packet-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string cwd = Directory.GetCurrentDirectory();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                // The working directory is switched so Main's relative RawPacket.bin lands in the
                // scratch directory, and Console.Out is swapped to capture what it prints. Main is
                // private and static, so it is invoked by reflection with an empty argument array.
                Directory.SetCurrentDirectory(dir);
                Console.SetOut(output);
                typeof(RawPacket).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Both are process-wide, so they are restored in finally even if Main throws.
                Console.SetOut(console);
                Directory.SetCurrentDirectory(cwd);
            }
            // Line endings are folded to \n so the expected text holds on Windows and elsewhere.
            Assert.Equal("str: c:\\test\\eicar.txt\nstr: \ndw: 860116326\nbinary: 00-01-02-03-04-05-06-07-08-09-0A-0B-0C-0D\n",
                output.ToString().Replace("\r\n", "\n"));
            Assert.Equal(106, new FileInfo(Path.Combine(dir, "RawPacket.bin")).Length);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Id and size go out as little-endian 32-bit values, then the value bytes.
        /// Record(SBC.RESULT_ACTION, 4, 1, 0) is 10 bytes whose header claims 4 value bytes while
        /// only 2 follow.
        /// </summary>
        private static byte[] Record(uint id, uint size, params byte[] value)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(id);
            w.Write(size);
            w.Write(value);
            return ms.ToArray();
        }

        [Fact]
        public void ParseRejectsMalformedRecords()
        {
            // Each record differs from a valid one only in what the parser checks: a size it
            // rejects for the id, an id it does not accept, or fewer value bytes than declared.
            Assert.Throws<InvalidDataException>(() => new RawPacket(Record(SBC.RESULT_ACTION, 8, new byte[8])));
            Assert.Throws<InvalidDataException>(() => new RawPacket(Record(SBC.FILE_SIZE, 4, new byte[4])));
            Assert.Throws<InvalidDataException>(() => new RawPacket(Record(SBC.FILE_NAME, 5, new byte[5])));
            Assert.Throws<InvalidDataException>(() => new RawPacket(Record(SBC.FILE_NAME, 1, new byte[1])));
            Assert.Throws<InvalidDataException>(() => new RawPacket(Record(0x05000001, 0)));
            // Only the truncation case pins its message.
            InvalidDataException truncated = Assert.Throws<InvalidDataException>(() => new RawPacket(Record(SBC.RESULT_ACTION, 4, 1, 0)));
            Assert.Equal("Buffer is truncated.", truncated.Message);
            Assert.Throws<InvalidDataException>(() => new RawPacket(Record(SBC.STRUCTURE_DATA, 3, 7)));
        }

        [Fact]
        public void ParseReadsStringsWithTheirZero()
        {
            // The bytes 'a',0,'b',0 are "ab" in UTF-16LE, and the final 0,0 is its terminator,
            // counted in the size of 6. The getter drops the terminator, yet Serialize returns the
            // exact input.
            byte[] buffer = Record(SBC.FILE_NAME, 6, (byte)'a', 0, (byte)'b', 0, 0, 0);
            RawPacket packet = new RawPacket(buffer, 0, buffer.Length);
            Assert.Equal("ab", packet.GetAttributeWideString(SBC.FILE_NAME));
            Assert.Equal(buffer, packet.Serialize());
        }

        [Fact]
        public void AttributesMustMatchTheirIdsType()
        {
            RawPacket packet = new RawPacket();
            // Each call pairs an id with another type's method. The get after a valid add shows
            // that types are checked on read too.
            Assert.Throws<ArgumentException>(() => packet.AddAttributeDword(SBC.FILE_NAME, 1));
            Assert.Throws<ArgumentException>(() => packet.AddAttributeQword(SBC.RESULT_ACTION, 1));
            Assert.Throws<ArgumentException>(() => packet.AddAttributeWideString(SBC.FILE_SIZE, "x"));
            Assert.Throws<ArgumentException>(() => packet.AddAttributeBinary(SBC.FILE_NAME, new byte[0]));
            packet.AddAttributeDword(SBC.RESULT_ACTION, 2);
            Assert.Throws<ArgumentException>(() => packet.GetAttributeWideString(SBC.RESULT_ACTION));
            Assert.Equal(2u, packet.GetAttributeDword(SBC.RESULT_ACTION));
        }

        [Theory]
        [InlineData(3u, "Failed to create communication client.")]
        [InlineData(5u, "Kernel request failed: Insufficient buffer.")]
        [InlineData(12u, "Communication with kernel failed.")]
        [InlineData(14u, "Kernel command reported failure.")]
        [InlineData(7u, "Kernel request failed (7).")]
        public void KernelStatusCodes(uint status, string message)
        {
            // Zero must pass without throwing. A code without its own message falls back to its
            // number in parentheses, as 7 does here.
            CommUtil.HandleNODPROTResult(0);
            Assert.Equal(message, Assert.Throws<CommException>(() => CommUtil.HandleNODPROTResult(status)).Message);
        }

        [Theory]
        [InlineData(1u, "Communication with service failed.")]
        [InlineData(4u, "Failed to create communication client.")]
        [InlineData(6u, "Service request failed: Insufficient buffer.")]
        [InlineData(7u, "Service request reported failure.")]
        [InlineData(14u, "Service request failed (14).")]
        public void ServiceStatusCodes(uint status, string message)
        {
            // The service table differs from the kernel's: 7 has its own message here, and 14
            // falls back to its number.
            CommUtil.HandleNODCOMMResult(0);
            Assert.Equal(message, Assert.Throws<CommException>(() => CommUtil.HandleNODCOMMResult(status)).Message);
        }
    }
}
