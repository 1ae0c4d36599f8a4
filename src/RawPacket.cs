/*
 * Holds a packet as an ordered list of id/value attributes and converts it to and from a flat byte
 * buffer. The value type of each id comes from SBCode.GetCodeType, which every add, typed get,
 * Serialize and ParseBuffer call consults, so an id can carry only one kind of value. On the wire
 * each attribute is a little-endian uint id, a uint byte size, then the value: four or eight bytes
 * for numbers, UTF-16 code units plus a terminating zero for strings, raw bytes for binary. The
 * type tags, a packed configuration struct and the scan action flags are declared alongside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace SOLVEREN
{
    /// <summary>
    /// Tags returned by SBCode.GetCodeType; an id that maps to UNKNOWN cannot be added, serialized
    /// or parsed, since every add check and switch rejects it.
    /// </summary>
    internal enum SBT
    {
        UNKNOWN,
        DWORD,
        LONGLONG,
        STRING,
        BINARY
    }

    /// <summary>
    /// Sequential with Pack = 1, the seven uint fields take exactly 28 bytes in declaration order
    /// with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SHAREPOINT_AVE_CONFIG
    {
        public uint m_dwAVAllowDownload;
        public uint m_dwAVCleaningEnabled;
        public uint m_dwAVDownloadScanEnabled;
        public uint m_dwAVNumberOfThreads;
        public uint m_dwAVTimeout;
        public uint m_dwAVUploadScanEnabled;
        public uint m_dwSearchCrawlScanEnabled;
    }

    [Flags]
    internal enum SHAREPOINT_SCAN_ACTION : int
    {
        /// <summary>
        /// MALFUNCTION is -1, which has every bit set, so a bitwise test for any other flag also
        /// succeeds on it; compare it by equality. Other values combine, for example CLEAN | DELETE
        /// is 10.
        /// </summary>
        MALFUNCTION = -1,
        NOT_SCANNED = 0,
        LEAVE = 1,
        CLEAN = 2,
        BLOCK = 4,
        DELETE = 8,
    }

    // More or lless a copy from eshpiosbcodes.cpp
    internal class RawPacket
    {
        private class Attribute
        {
            public uint id;
            /// <summary>
            /// Values are boxed; the runtime type must be exactly uint, ulong, string or byte[] to
            /// match the casts in Serialize and the typed getters.
            /// </summary>
            public object value;

            public Attribute(uint id, object value)
            {
                this.id = id;
                this.value = value;
            }
        }

        /// <summary>
        /// Insertion order is kept and is the order Serialize writes; duplicate ids are allowed,
        /// and lookups return the first one.
        /// </summary>
        private List<Attribute> attributes = new List<Attribute>();

        /// <summary>
        /// The level of a record in STRUCTURE_DATA, in tree order.
        /// </summary>
        internal enum PacketStructureLevel
        {
            WEB_APP,
            SITECOLLECT,
            WEBSITE
        }

        public RawPacket(byte[] inputBuffer)
        {
            ParseBuffer(inputBuffer);
        }
        public RawPacket(byte[] inputBuffer, int offset, int count)
        {
            ParseBuffer(inputBuffer, offset, count);
        }

        // Empty packet for adding attributes
        public RawPacket()
        {
        }

        /// <summary>
        /// Each add method checks the id's type before storing and never replaces an existing
        /// attribute with the same id.
        /// </summary>
        public void AddAttributeDword(uint id, uint value)
        {
            if (SBT.DWORD != SBCode.GetCodeType(id))
                throw new ArgumentException("Attribute ID is not of DWORD type.");
            attributes.Add(new Attribute(id, value));
        }

        public void AddAttributeQword(uint id, ulong value)
        {
            if (SBT.LONGLONG != SBCode.GetCodeType(id))
                throw new ArgumentException("Attribute ID is not of QWORD type.");
            attributes.Add(new Attribute(id, value));
        }

        public void AddAttributeWideString(uint id, string value)
        {
            if (SBT.STRING != SBCode.GetCodeType(id))
                throw new ArgumentException("Attribute ID is not of String type.");
            attributes.Add(new Attribute(id, value));
        }

        public void AddAttributeBinary(uint id, Byte[] value)
        {
            if (SBT.BINARY != SBCode.GetCodeType(id))
                throw new ArgumentException("Attribute ID is not of Binary type.");
            attributes.Add(new Attribute(id, value));
        }

        public Object GetAttribute(uint id)
        {
            // Linear search, so the first attribute added with this id wins; null means no
            // attribute matched.
            Attribute attr = attributes.Find(delegate (Attribute att) { return att.id == id; });
            if (attr != null)
                return attr.value;

            return null;
        }

        // Helper method
        public uint GetAttributeDword(uint id)
        {
            if (SBT.DWORD != SBCode.GetCodeType(id))
                throw new ArgumentException("Attribute ID is not of DWORD type.");
            // Unboxing a null result throws NullReferenceException, so a missing DWORD or QWORD
            // attribute throws rather than returning zero, while the string and binary getters
            // return null.
            return (uint)GetAttribute(id);
        }
        // Helper method
        public ulong GetAttributeQword(uint id)
        {
            if (SBT.LONGLONG != SBCode.GetCodeType(id))
                throw new ArgumentException("Attribute ID is not of QWORD type.");
            return (ulong)GetAttribute(id);
        }
        // Helper method
        public string GetAttributeWideString(uint id)
        {
            if (SBT.STRING != SBCode.GetCodeType(id))
                throw new ArgumentException("Attribute ID is not of String type.");
            return (string)GetAttribute(id);
        }
        // Helper method
        public byte[] GetAttributeBinary(uint id)
        {
            if (SBT.BINARY != SBCode.GetCodeType(id))
                throw new ArgumentException("Attribute ID is not of Binary type.");
            return (byte[])GetAttribute(id);
        }

        public Byte[] Serialize()
        {
            byte[] data;
            // The capacity is only a first guess of 12 bytes per attribute, enough for an id, a
            // size and a DWORD; the stream grows for anything larger.
            using (MemoryStream wms = new MemoryStream(attributes.Count * 3 * sizeof(uint)))
            {
                // Encoding.Unicode makes Write(char[]) emit two bytes per UTF-16 code unit, which
                // is what the (Length + 1) * 2 size below assumes.
                BinaryWriter wrtr = new BinaryWriter(wms, Encoding.Unicode);

                foreach (Attribute attr in attributes)
                {
                    wrtr.Write(attr.id);
                    SBT type = SBCode.GetCodeType(attr.id);
                    switch (type)
                    {
                        case SBT.DWORD:
                            {
                                wrtr.Write((uint)sizeof(uint));
                                wrtr.Write((uint)attr.value);
                                break;
                            }
                        case SBT.LONGLONG:
                            {
                                wrtr.Write((uint)sizeof(ulong));
                                wrtr.Write((ulong)attr.value);
                                break;
                            }
                        case SBT.STRING:
                            {
                                string valueString = (string)attr.value;
                                // The size counts the terminating zero: "ab" is written as size 6,
                                // four bytes of characters followed by two zero bytes.
                                wrtr.Write((uint)((valueString.Length + 1) * 2));
                                wrtr.Write(valueString.ToCharArray());
                                wrtr.Write((char)0);
                                break;
                            }
                        case SBT.BINARY:
                            {
                                byte[] valueBuffer = (byte[])attr.value;
                                wrtr.Write((uint)valueBuffer.Length);
                                wrtr.Write(valueBuffer);
                                break;
                            }
                        default:
                            throw new InvalidDataException("Unsupported attribute type.");
                    }
                }

                data = wms.ToArray();
            }
            return data;
        }

        public void ParseBuffer(byte[] buffer)
        {
            ParseBuffer(buffer, 0, buffer.Length);
        }
        public void ParseBuffer(byte[] buffer, int offset, int count)
        {
            // Existing attributes are cleared first; if parsing throws partway, the records read
            // before the error stay in the list.
            attributes.Clear();
            try
            {
                using (MemoryStream rms = new MemoryStream(buffer, offset, count))
                {
                    BinaryReader rdr = new BinaryReader(rms, Encoding.Unicode);

                    // Each pass consumes one whole record; a buffer that ends inside the eight
                    // header bytes or inside a number raises EndOfStreamException, reported below
                    // as truncated.
                    while (rms.Position < rms.Length)
                    {
                        uint id = rdr.ReadUInt32();
                        uint dataSize = rdr.ReadUInt32();
                        // The type comes from the id, and the size read from the buffer is checked
                        // against it rather than used to pick the type.
                        SBT dataType = SBCode.GetCodeType(id);
                        switch (dataType)
                        {
                            case SBT.DWORD:
                                {
                                    // A DWORD record must state size 4 exactly and a QWORD size 8;
                                    // any other size is rejected instead of skipped.
                                    if (sizeof(uint) != dataSize)
                                        throw new InvalidDataException("Invalid attribute size (DWORD).");
                                    uint data = rdr.ReadUInt32();
                                    AddAttributeDword(id, data);
                                    break;
                                }
                            case SBT.LONGLONG:
                                {
                                    if (sizeof(ulong) != dataSize)
                                        throw new InvalidDataException("Invalid attribute size (QWORD).");
                                    ulong data = rdr.ReadUInt64();
                                    AddAttributeQword(id, data);
                                    break;
                                }
                            case SBT.STRING:
                                {
                                    // C++ packets include the terminating zero in the data size, so we must adjust!
                                    if (dataSize / sizeof(char) == 0 || 1 == dataSize % sizeof(char))
                                        throw new InvalidDataException("Invalid attribute size (STRING).");

                                    // Sizes 0 and 1 and odd sizes were rejected above, so size 6
                                    // reads two characters here and the terminator is then read
                                    // and discarded without checking its value; if the buffer is
                                    // short, ReadChars returns fewer characters and the following
                                    // ReadChar throws EndOfStreamException.
                                    char[] stringData = rdr.ReadChars((int)dataSize / sizeof(char) - 1);
                                    rdr.ReadChar(); // skip the '0' specified in the dataSize
                                    string data = new string(stringData);
                                    AddAttributeWideString(id, data);
                                    break;
                                }
                            case SBT.BINARY:
                                {
                                    // ReadBytes returns fewer bytes at the end of the stream
                                    // instead of throwing, so a short binary value is checked here.
                                    byte[] data = rdr.ReadBytes((int)dataSize);
                                    if (data.Length != dataSize)
                                        throw new InvalidDataException("Buffer is truncated.");
                                    AddAttributeBinary(id, data);
                                    break;
                                }
                            default:
                                throw new InvalidDataException("Unsupported data type in buffer.");
                        }
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // Only end-of-stream errors are converted, so truncation always surfaces as
                // InvalidDataException; other exceptions, such as an offset and count outside the
                // array, pass through unchanged.
                throw new InvalidDataException("Buffer is truncated.");
            }
        }

        /// <summary>
        /// Round-trip demo: builds a packet with attributes of every type, writes its bytes to
        /// RawPacket.bin in the current directory, parses them back and prints some values.
        /// </summary>
        static void Main(string[] argv)
        {
            RawPacket packet = new RawPacket();
            packet.AddAttributeDword(SBC.FILE_CRC, 0xAABBCCDD);
            packet.AddAttributeQword(SBC.FILE_SIZE, 0x1111111122222222);
            packet.AddAttributeWideString(SBC.FILE_NAME, "c:\\test\\eicar.txt");
            packet.AddAttributeDword(SBC.RESULT_ACTION, 0x33445566);
            packet.AddAttributeBinary(SBC.STRUCTURE_DATA, new byte[]{0,1,2,3,4,5,6,7,8,9,0xa,0xb,0xc,0xd});

            byte[] data = packet.Serialize();
            using (FileStream fs = new FileStream("RawPacket.bin", FileMode.Create))
                fs.Write(data, 0, data.Length);

            RawPacket packet2 = new RawPacket(data);
            string str;
            uint dw;
            byte[] binary;
            str = (string)packet2.GetAttribute(SBC.FILE_NAME);
            Console.Out.WriteLine("str: " + str);
            // FILE_DISPLAYNAME was never added, so GetAttribute returns null and the line prints
            // only "str: ".
            str = (string)packet2.GetAttribute(SBC.FILE_DISPLAYNAME);
            Console.Out.WriteLine("str: " + str);
            dw = (uint)packet2.GetAttribute(SBC.RESULT_ACTION);
            Console.Out.WriteLine("dw: " + dw);
            binary = packet2.GetAttributeBinary(SBC.STRUCTURE_DATA);
            // BitConverter.ToString prints the fourteen bytes as hyphen-separated hex pairs,
            // 00-01-...-0D.
            Console.Out.WriteLine("binary: " + BitConverter.ToString(binary));
        }
    }; // class RawPacket
} // namespace SOLVEREN
