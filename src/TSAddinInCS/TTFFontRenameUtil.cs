using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TSAddinInCS
{
    /// <summary>
    /// Reads and rewrites the family name (name ID 1) in a TrueType name table in place. All
    /// multi-byte fields in the file are big-endian and are swapped after reading.
    /// </summary>
    class TTFFontRenameUtil
    {
        /// <summary>
        /// byte reverse. TrueType and OpenType font file format is Motorola format (aka big-endian). 
        /// refer to "Font File Tables" on this page: http://www.microsoft.com/typography/otspec/otff.htm#SFNTWrapper
        /// 
        /// SHORT     = two bytes, signed integer, Motorola format -- but read on a little-endian machine. So you need to convert.
        /// USHORT    = two bytes, unsigned integer, Motorola format. -- but read on a little-endian machine. So you need to convert.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static UInt16 SwapWord(UInt16 value)
        {
            // For example, 0x0100 becomes 0x0001.
            byte lower = (byte)((value >> 8) & 0xff);
            return (UInt16)(((byte)(value & 0xff) << 8) | lower);

        }

        /// <summary>
        /// UINT32    = four bytes, unsigned integer, Motorola format. -- but read on a little-endian machine. So you need to convert.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private static UInt32 SwapBytes(UInt32 x)
        {
            // swap adjacent 16-bit blocks
            x = (x >> 16) | (x << 16);
            // swap adjacent 8-bit blocks
            return ((x & 0xFF00FF00) >> 8) | ((x & 0x00FF00FF) << 8);

        }

        /// <summary>
        /// TT_TABLE_DIRECTORY = Offset Subtable = It contains entries for each of the top-level tables.
        /// 
        /// OFFSET_SUBTABLE + (N * TT_TABLE_DIRECTORY) + ... 
        /// </summary>
        private struct TT_OFFSET_TABLE
        {
            //Offset Subtable
            public UInt16 uMajorVersion;       //Major version of the Microsoft TrueType file - 1
            /// <summary>
            /// Together with uMajorVersion this forms the 32-bit sfnt version. 0x00010000 reads as
            /// 1 and 0, the only version the readers accept.
            /// </summary>
            public UInt16 uMinorVersion;       //Minor version of the Microsoft TrueType file - 0
            public UInt16 uNumOfTables;       //Number of tables
            public UInt16 uSearchRange;        //(Maximum power of 2 <= numoOfTables)x 16
            public UInt16 uEntrySelector;      //Log2 (maximum power of 2 <= numOfTables)
            public UInt16 uRangeShift;         //NumOfTables x 16-searchRange
        }


        /// <summary>
        /// The tag bytes are kept in file order, so they need no swapping.
        /// </summary>
        private struct TT_NAME_TABLE_HEADER_TAG
        {
            public byte byte1;
            public byte byte2;
            public byte byte3;
            public byte byte4;

            internal string GetString()
            {
                byte[] bString = new byte[4];
                bString[0] = this.byte1;
                bString[1] = this.byte2;
                bString[2] = this.byte3;
                bString[3] = this.byte4;

                // For example, bytes 'n','a','m','e' give "name".
                return System.Text.Encoding.ASCII.GetString(bString); 
            }

        }

        /// <summary>
        /// The table directory contains pointers to each of the top-level tables. 
        /// Albeit not specified, the table directory is in ascending, alphabetical order based on the four-byte table tag name.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct TT_TABLE_DIRECTORY
        {
            /// <summary>
            /// The explicit 16-byte layout matches one table directory entry in the file.
            /// </summary>
            [FieldOffset(0)]
            public TT_NAME_TABLE_HEADER_TAG Buffer;
            [FieldOffset(4)]
            public uint uCheckSum;       //Check sum for this table.
            [FieldOffset(8)]
            public uint uOffset;         //Offset from beginning of file.
            [FieldOffset(12)]
            public uint uLength;         //Length of this table
        }

        /// <summary>
        /// Six bytes; the name records follow immediately after this header.
        /// </summary>
        private struct TT_NAME_TABLE_HEADER
        {
            //Naming Table Header
            public UInt16 uFSelector;      //format selector. Always 0
            public UInt16 uNRCount;        //Name Records count
            public UInt16 uStorageOffset;  //Offset for strings storage, from start of the table
        }

        /// <summary>
        /// Right after the naming table header, there are N number of TT_NAME_RECORDS.
        /// </summary>
        private struct TT_NAME_RECORD
        {
            //TT_NAME_RECORD
            public UInt16 uPlatformID;     //Platform ID
            public UInt16 uEncodingID;     //Encoding ID (please note that value depends on the font file. e.g. 0=unicode, 3=Arial, 1=Arial.. or 0=Symbol )
            public UInt16 uLanguageID;     //Language ID
            public UInt16 uNameID;         //Name ID
            public UInt16 uStringLength;   //String length
            public UInt16 uStringOffset;   //String offset from start of storage area (in Byte) 
        }

        /// <summary>
        /// Generate random string
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        private static string RandomString(int length)
        {
            // Each GUID string has 36 characters, so length may be at most 144; a longer length
            // makes Substring throw. The result contains only hex digits and hyphens.
            return (Guid.NewGuid().ToString() + Guid.NewGuid().ToString() + Guid.NewGuid().ToString() + Guid.NewGuid().ToString()).Substring(0, length);
        }

        /// <summary>
        /// Get font name in the given ttf file
        /// </summary>
        /// <param name="fontFileName"></param>
        /// <param name="retFontName"></param>
        public static void GetFontName(String fontFileName, ref String retFontName)
        {
            // retFontName is left unchanged if the version is not 1.0 or there is no name table.
            using (FileStream fs = new FileStream(fontFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The offset table is 12 bytes; the table directory entries follow at position 12,
                // 16 bytes each.
                int offset = Marshal.SizeOf(typeof(TT_OFFSET_TABLE));
                int iiii = Marshal.SizeOf(typeof(TT_OFFSET_TABLE));
                byte[] arr = new byte[offset];

                int count = 0;
                // count is the index into the buffer, not into the file; each Read relies on the
                // stream position advancing.
                fs.Read(arr, count, iiii);
                TT_OFFSET_TABLE table = GetTTOffsetTable(arr);
                if (!(table.uMajorVersion == 1 && table.uMinorVersion == 0))
                    return;

                bool bIsFind = false;
                TT_TABLE_DIRECTORY td = new TT_TABLE_DIRECTORY();
                // The scan stops at the "name" entry, leaving td holding it.
                for (int i = 0; i < table.uNumOfTables; i++)
                {
                    byte[] arr2 = new byte[Marshal.SizeOf(typeof(TT_TABLE_DIRECTORY))];
                    iiii = Marshal.SizeOf(typeof(TT_TABLE_DIRECTORY));
                    fs.Read(arr2, count, iiii);

                    td = GetTTTableDirectory(arr2);

                    if (td.Buffer.GetString().Equals("name"))
                    {
                        bIsFind = true;
                        break;
                    }
                    else if (td.Buffer.Equals(""))
                    {
                        break;
                    }
                }

                if (bIsFind)
                {
                    fs.Seek(td.uOffset, SeekOrigin.Begin);
                    byte[] arrT = new byte[Marshal.SizeOf(typeof(TT_NAME_TABLE_HEADER))];
                    iiii = Marshal.SizeOf(typeof(TT_NAME_TABLE_HEADER));
                    fs.Read(arrT, count, iiii);
                    TT_NAME_TABLE_HEADER nt = GetTTNameTableHeader(arrT);

                    // Records are read sequentially; each string read seeks away and then restores
                    // the position for the next record.
                    for (int j = 0; j < nt.uNRCount; j++)
                    {
                        byte[] arr3 = new byte[Marshal.SizeOf(typeof(TT_NAME_RECORD))];
                        iiii = Marshal.SizeOf(typeof(TT_NAME_RECORD));
                        fs.Read(arr3, count, iiii);

                        TT_NAME_RECORD record = GetTTNameRecord(arr3);

                        // When several ID 1 records exist, the last one read sets retFontName.
                        if (record.uNameID == 1)
                        {
                            long tempOffset = fs.Position;
                            // The string position is table offset + storage offset + string
                            // offset. For example, 0x1000 + 0x60 + 0x20 = 0x1080.
                            fs.Seek(td.uOffset + record.uStringOffset + nt.uStorageOffset, SeekOrigin.Begin);

                            byte[] arrX = new byte[record.uStringLength];
                            fs.Read(arrX, 0, record.uStringLength);

                            System.Text.Encoding theEnc;
                            // Platforms 0 and 3 store UTF-16BE. Encoding IDs 3 and 1 also select
                            // it on any platform; everything else is decoded as UTF-8.
                            if (record.uPlatformID == 0 || record.uPlatformID == 3 || record.uEncodingID == 3 || record.uEncodingID == 1)
                            {
                                theEnc = System.Text.Encoding.BigEndianUnicode;
                            }
                            else
                            {
                                theEnc = System.Text.Encoding.UTF8;
                            }
                            
                            string strName = theEnc.GetString(arrX);
                            // The name is cut at its first NUL, but only when it ends with one.
                            if (strName.EndsWith("\0")) strName = strName.Substring(0, strName.IndexOf("\0"));
                            retFontName = strName;
                            fs.Seek(tempOffset, SeekOrigin.Begin);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the name table from the ttf file and generate random font names for each record in the table
        /// </summary>
        /// <param name="fontFileName"></param>
        /// <param name="oldFontName"></param>
        /// <param name="newFontName"></param>
        public static void GenerateFontName(String fontFileName, ref String oldFontName, ref String newFontName)
        {
            // The file is edited in place; no table lengths or offsets change.
            using (FileStream fs = new FileStream(fontFileName, FileMode.Open, FileAccess.ReadWrite))
            {
                int offset = Marshal.SizeOf(typeof(TT_OFFSET_TABLE));
                int iiii = Marshal.SizeOf(typeof(TT_OFFSET_TABLE));
                byte[] arr = new byte[offset];

                int count = 0;
                fs.Read(arr, count, iiii);
                TT_OFFSET_TABLE table = GetTTOffsetTable(arr);
                if (!(table.uMajorVersion == 1 && table.uMinorVersion == 0))
                    return;

                bool bIsFind = false;
                TT_TABLE_DIRECTORY td = new TT_TABLE_DIRECTORY();
                for (int i = 0; i < table.uNumOfTables; i++)
                {
                    byte[] arr2 = new byte[Marshal.SizeOf(typeof(TT_TABLE_DIRECTORY))];
                    iiii = Marshal.SizeOf(typeof(TT_TABLE_DIRECTORY));
                    fs.Read(arr2, count, iiii);

                    td = GetTTTableDirectory(arr2);
                    if (td.Buffer.GetString().Equals("name"))
                    {
                        bIsFind = true;
                        break;
                    }
                    else if (td.Buffer.Equals(""))
                    {
                        break;
                    }
                }

                if (bIsFind)
                {
                    fs.Seek(td.uOffset, SeekOrigin.Begin);
                    string fontName = "";

                    byte[] arrT = new byte[Marshal.SizeOf(typeof(TT_NAME_TABLE_HEADER))];
                    iiii = Marshal.SizeOf(typeof(TT_NAME_TABLE_HEADER));
                    fs.Read(arrT, count, iiii);
                    TT_NAME_TABLE_HEADER nt = GetTTNameTableHeader(arrT);

                    // Every ID 1 record gets the same random name.
                    for (int j = 0; j < nt.uNRCount; j++)
                    {
                        byte[] arr3 = new byte[Marshal.SizeOf(typeof(TT_NAME_RECORD))];
                        iiii = Marshal.SizeOf(typeof(TT_NAME_RECORD));
                        fs.Read(arr3, count, iiii);

                        TT_NAME_RECORD record = GetTTNameRecord(arr3);

                        if (record.uNameID == 1)
                        {
                            long tempOffset = fs.Position;
                            fs.Seek(td.uOffset + record.uStringOffset + nt.uStorageOffset, SeekOrigin.Begin);

                            byte[] arrX = new byte[record.uStringLength];
                            fs.Read(arrX, 0, record.uStringLength);

                            System.Text.Encoding theEnc;
                            string strName = "";

                            if (record.uPlatformID == 0 || record.uPlatformID == 3 || record.uEncodingID == 3 || record.uEncodingID == 1) /*match MS windows encoding*/
                            {
                                theEnc = System.Text.Encoding.BigEndianUnicode;
                            }
                            else
                            {
                                theEnc = System.Text.Encoding.UTF8;
                            }

                            strName = theEnc.GetString(arrX);
                            if (strName.EndsWith("\0")) strName = strName.Substring(0, strName.IndexOf("\0"));

                            int len = strName.Length;

                            // The random name is made once, with the character count of the first
                            // ID 1 record. oldFontName is filled only when the caller passes it
                            // empty, so it takes that first record's name.
                            if (fontName.Equals("")) fontName = RandomString(len);
                            if (oldFontName.Equals("")) oldFontName = strName;
                            newFontName = fontName;

                            // The name is encoded like the record itself. For example, a
                            // 5-character name in UTF-16BE takes 10 bytes, matching a 10-byte
                            // record.
                            byte[] arrC = theEnc.GetBytes(fontName);

                            // A shorter record, e.g. another language's name, takes as much of the name as it holds.
                            Array.Copy(arrC, arrX, Math.Min(arrC.Length, arrX.Length));

                            // The bytes are written back to the same position with the same
                            // length, so no other offset in the file moves.
                            uint dwPos = td.uOffset + record.uStringOffset + nt.uStorageOffset;
                            fs.Seek(dwPos, SeekOrigin.Begin);
                            fs.Write(arrX, 0, arrX.Length);

                            // The position is restored so the next read continues with the
                            // following name record.
                            fs.Seek(tempOffset, SeekOrigin.Begin);
                        }
                    }
                }
            }
        }

        private static TT_NAME_RECORD GetTTNameRecord(byte[] bTTNameRecord)
        {

            // The array is pinned so its address stays fixed during PtrToStructure; the handle is
            // freed right after.
            GCHandle gch = GCHandle.Alloc(bTTNameRecord, GCHandleType.Pinned);
            TT_NAME_RECORD record = (TT_NAME_RECORD)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(TT_NAME_RECORD));
            gch.Free();

            // Every field is converted from big-endian.
            record.uEncodingID = SwapWord(record.uEncodingID);
            record.uLanguageID = SwapWord(record.uLanguageID);
            record.uNameID = SwapWord(record.uNameID);
            record.uPlatformID = SwapWord(record.uPlatformID);
            record.uStringLength = SwapWord(record.uStringLength);
            record.uStringOffset = SwapWord(record.uStringOffset);

            return record;
        }

        private static TT_NAME_TABLE_HEADER GetTTNameTableHeader(byte[] bTTTableNameHeader)
        {
            GCHandle gch = GCHandle.Alloc(bTTTableNameHeader, GCHandleType.Pinned);
            TT_NAME_TABLE_HEADER header = (TT_NAME_TABLE_HEADER)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(TT_NAME_TABLE_HEADER));
            gch.Free();

            header.uFSelector = SwapWord(header.uFSelector);
            header.uNRCount = SwapWord(header.uNRCount);
            header.uStorageOffset = SwapWord(header.uStorageOffset);
            return header;

        }

        private static TT_OFFSET_TABLE GetTTOffsetTable(byte[] bTTOffsetTable)
        {
            GCHandle gch = GCHandle.Alloc(bTTOffsetTable, GCHandleType.Pinned);
            TT_OFFSET_TABLE table = (TT_OFFSET_TABLE)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(TT_OFFSET_TABLE));
            gch.Free();

            table.uEntrySelector = SwapWord(table.uEntrySelector);
            table.uMajorVersion = SwapWord(table.uMajorVersion);
            table.uMinorVersion = SwapWord(table.uMinorVersion);
            table.uNumOfTables = SwapWord(table.uNumOfTables);
            table.uRangeShift = SwapWord(table.uRangeShift);
            table.uSearchRange = SwapWord(table.uSearchRange);

            return table;

        }

        private static TT_TABLE_DIRECTORY GetTTTableDirectory(byte[] bTTTableDirectory)
        {
            GCHandle gch = GCHandle.Alloc(bTTTableDirectory, GCHandleType.Pinned);
            TT_TABLE_DIRECTORY table = (TT_TABLE_DIRECTORY)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(TT_TABLE_DIRECTORY));
            gch.Free();

            // Only the uint fields are swapped; the tag bytes stay in file order.
            table.uOffset = SwapBytes(table.uOffset);
            table.uLength = SwapBytes(table.uLength);
            table.uCheckSum = SwapBytes(table.uCheckSum);

            return table;

        }
    }
}
