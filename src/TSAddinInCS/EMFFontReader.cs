using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using BelreTo.Forms;
using System.Threading;
using System.Text;

namespace TSAddinInCS
{
    /// <summary>
    /// Collects font data embedded in the GDI comment records of an EMF file and passes each
    /// payload to FontHandler according to the ident found at offset 12 of the comment.
    /// </summary>
    class EMFFontReader
    {
        /// <summary>
        /// These values are matched against the 32-bit ident at data+12; the switch in
        /// MetafileCallback dispatches on them.
        /// </summary>
        private const int  EMRI_ENGINE_FONT     = 2;
        private const int  EMRI_DELTA_FONT      = 8;
        private const int  EMRI_TYPE1_FONT      = 4;

        // one or more subsets of a truetype font.  Identical to the 
        // subsetted PDF fonts. Handled the same as the 
        // EMRI_ENGINE_FONT
        private const int  EMRI_SUBSET_FONT     = 7;
        private const int  EMRI_DESIGNVECTOR    = 6;
        private const int  EMRI_EMBED_FONT_EXT  = 21;

        // Reference from https://msdn.microsoft.com/en-us/library/dd145089.aspx
        //
        //  EMRI_ENGINE_FONT is a buffer that contains one or more subsets of a 
        //  TrueType font. These subsets are identical to the subsetted PDF fonts 
        //  produced by PS and use the same subsetting criteria.
        // 
        //  if  iType is EMRI_ENGINE_FONT then:
        //      uCheckSum is the checksum
        //      uSize is the actual size
        //      ulRootStrOffset is the offset to the beginning of the binary records
        //      which is 
        //
        //          sizeof(DWORD) + sizeof(DWORD) +
        //          (3 * sizeof(DWORD)) + (3 * sizeof(DWORD));
        //      
        //  offset is the number of bytes between the end of this header and the 
        //      beginning of the font metrics section
        //  cjSize is the size of the buffer, including the header fields
        //
        //
        //
        //  if iType is EMRI_TYPE1_FONT, then:
        //      ulCheckSum and ulSize are not used and must be 0
        //      IType is set to EMRI_TYPE1_FONT
        //      ulRootStrOffset is the offset to the beginning of the binary records
        //      which is 
        //
        //          sizeof(DWORD) + sizeof(DWORD) +
        //          (3 * sizeof(DWORD)) + (3 * sizeof(DWORD));
        private System.Drawing.Graphics.EnumerateMetafileProc _metafileDelegate;
        /// <summary>
        /// Created signalled, so a WaitOne returns at once unless that signal was already consumed;
        /// each EmfEof record sets it again.
        /// </summary>
        private AutoResetEvent _wait = new AutoResetEvent(true);

        public EMFFontReader()
        {
        }

        /// <summary>
        /// The file is read fully into memory first, so the Metafile works on the byte copy and the
        /// file itself is not kept open.
        /// </summary>
        public void ReadFonts(string fileName)
        {
            using MemoryStream metaStream = new MemoryStream(File.ReadAllBytes(fileName));
            using Metafile metaFile = new Metafile(metaStream);
            // Held in a field so the delegate stays referenced while native code calls back into
            // it.
            _metafileDelegate = new Graphics.EnumerateMetafileProc(MetafileCallback);
            using Bitmap bitmap = new Bitmap(10, 10);
            using Graphics g = Graphics.FromImage(bitmap);
            Point point = new Point(0, 0);

            g.EnumerateMetafile(metaFile, point, _metafileDelegate);
            // The wait is bounded to 60000 ms (60 seconds).
            _wait.WaitOne(60000);
            metaStream.Close();
        }


        /// <summary>
        /// Returns true for every record so enumeration runs to the end of the file; records are
        /// only inspected.
        /// </summary>
        private bool MetafileCallback(EmfPlusRecordType recordType, int flags, int dataSize, IntPtr data, PlayRecordCallback callbackData)
        {
            if (recordType == EmfPlusRecordType.EmfEof)
            {
                _wait.Set();
            }

            // At least 16 bytes are needed for the reads at offsets 8..11 (the "FNOT" tag) and
            // 12..15 (the ident).
            if (recordType == EmfPlusRecordType.EmfGdiComment && dataSize >= 16)
            {
                byte[] TTF_COMMENT_IDENT_BUFFER = new byte[4];
                Marshal.Copy(data + 8, TTF_COMMENT_IDENT_BUFFER, 0, 4);
                
                if (Encoding.ASCII.GetString(TTF_COMMENT_IDENT_BUFFER).Equals("FNOT"))
                {
                    byte[] lpData = new byte[4];
                    Marshal.Copy(data + 12, lpData, 0, 4);
                    // BitConverter uses machine byte order, which matches the little-endian EMF
                    // layout on Windows.
                    uint iIdent = BitConverter.ToUInt32(lpData, 0);

                    byte[] iDataSize = new byte[4];
                    byte[] iType = new byte[4];
                    byte[] ulCheckSum = new byte[8];
                    byte[] idDelta = new byte[4];
                    byte[] offsetValue = null;

                    uint sizefont = 0;
                    int offset = 0;

                    switch (iIdent)
                    {
                        case EMRI_SUBSET_FONT:
                            // 28 covers the 16 header bytes plus the fields at 16, 20 and 24; the
                            // payload starts at byte 28.
                            if (dataSize < 28) break;
                            Marshal.Copy(data + 16, iDataSize, 0, 4);
                            sizefont = BitConverter.ToUInt32(iDataSize, 0);

                            Marshal.Copy(data + 20, ulCheckSum, 0, 8);

                            byte[] offsetTempForSubset = new byte[4];
                            Marshal.Copy(data + 20, offsetTempForSubset, 0, 4);

                            UInt32 idDeltaSubset = BitConverter.ToUInt32(offsetTempForSubset, 0);

                            idDelta = new byte[4];
                            Marshal.Copy(data + 24, idDelta, 0, 4);
                            uint endOffset = BitConverter.ToUInt32(idDelta, 0);
                            offset = 28; // The end offset

                            // The buffer is sizefont bytes but receives dataSize - 28 bytes, so a
                            // size field smaller than the payload rejects the record. For example,
                            // dataSize 128 gives a 100-byte copy, so sizefont must be at least
                            // 100; any extra bytes in the buffer stay zero.
                            if (sizefont < dataSize - offset) break;
                            offsetValue = new byte[sizefont];
                            Marshal.Copy((IntPtr)(data + offset), offsetValue, 0, dataSize - (int)offset);

                            // The key is the decimal text of the uint at offset 20; for example,
                            // 42 becomes "42".
                            string IDDD = string.Concat(idDeltaSubset);
                            FontHandler.AddSubsetFont(IDDD, offsetValue);
                            break;
                        case EMRI_DELTA_FONT:
                            // This uses the same 28-byte layout and size rule as the subset case.
                            if (dataSize < 28) break;
                            Marshal.Copy(data + 16, iDataSize, 0, 4);
                            sizefont = BitConverter.ToUInt32(iDataSize, 0);

                            Marshal.Copy(data + 20, ulCheckSum, 0, 8);

                            byte[] offsetTempForDelta = new byte[4];
                            Marshal.Copy(data + 20, offsetTempForDelta, 0, 4);

                            UInt32 idDeltaDelta = BitConverter.ToUInt32(offsetTempForDelta, 0);

                            idDelta = new byte[4];
                            Marshal.Copy(data + 24, idDelta, 0, 4);
                            UInt32 idDeltaData = BitConverter.ToUInt32(idDelta, 0);
                            offset = 28; // The end offset

                            if (sizefont < dataSize - offset) break;
                            offsetValue = new byte[sizefont];
                            Marshal.Copy((IntPtr)(data + offset), offsetValue, 0, dataSize - (int)offset);

                            string IDDD2 = string.Concat(idDeltaDelta);
                            FontHandler.AddDeltaFont(IDDD2, offsetValue);
                            break;
                        case EMRI_ENGINE_FONT:
                            // So if EMRI_ENGINE_FONT, iType is EMRI_ENGINE_FONT, uCheckSum is the checksum,
                            // uSize is the actual size, ulRootStrOffset is the offset to the beginning of 
                            // the binary records which does not matter to us since we want to save the font file anyways.
                            
                            if (dataSize < 32) break;
                            // Four 4-byte fields at offsets 16, 20, 24 and 28, hence the 32-byte
                            // minimum.
                            Marshal.Copy(data + 16, iDataSize, 0, 4);
                            uint totalDataSize = BitConverter.ToUInt32(iDataSize, 0);
                            
                            byte[] ulCheckSum2 = new byte[4];
                            Marshal.Copy(data + 20, ulCheckSum2, 0, 4);
                            uint checkSum = BitConverter.ToUInt32(ulCheckSum2, 0);
                            
                            byte[] uSize = new byte[4];
                            byte[] ulRootStrOffset = new byte[4];

                            Marshal.Copy(data + 24, uSize, 0, 4);
                            uint actualSize = BitConverter.ToUInt32(uSize, 0);

                            Marshal.Copy(data + 28, ulRootStrOffset, 0, 4);
                            uint rootStrOffset = BitConverter.ToUInt32(ulRootStrOffset, 0);
                            // rootStrOffset counts from the start of the record data; keeping it
                            // at or below dataSize keeps the length non-negative. For example,
                            // dataSize 500 with offset 32 caches 468 bytes, and an equal offset
                            // caches an empty array.
                            if (rootStrOffset > dataSize) break;

                            // Let's cache the font data, from rootStrOffset to the end of the record.
                            int sizeDataRead = (int)(dataSize - rootStrOffset);
                            offsetValue = new byte[sizeDataRead];
                            Marshal.Copy((IntPtr)(data + (int)rootStrOffset), offsetValue, 0, sizeDataRead);

                            FontHandler.AddEngineFont(offsetValue);

                            break;
                        case EMRI_TYPE1_FONT:
                            // These kinds are only announced and are not stored.
                            MiraFen.Show("EMRI_TYPE1_FONT");
                            break;
                        case EMRI_DESIGNVECTOR:
                            MiraFen.Show("EMRI_DESIGNVECTOR");
                            break;
                        case EMRI_EMBED_FONT_EXT:
                            MiraFen.Show("EMRI_EMBED_FONT_EXT");
                            break;
                        default:
                            MiraFen.Show("unknown font type");
                            break;
                    }
                }
            }

            return true;
        }
    }
}
