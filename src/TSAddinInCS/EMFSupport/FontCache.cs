/*
 * Keeps a disk cache that maps a font's LOGFONT description to a TrueType file taken from received
 * data. SaveFontDataToCache splits an incoming buffer into a length-prefixed LOGFONT and the font
 * bytes. It writes the bytes to a new GUID-named .ttf file in the cache folder. UpdateFontCache
 * then reads the XML index into a Hashtable, adds the file keyed by the Base64 of the marshalled
 * LOGFONT, and rewrites the index. Both GetFontFromCache overloads read that same index: one lists
 * every id with an MD5 of its file, the other finds a file by face name.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace TSAddinInCS.EMFSupport
{
    public class FontCache
    {
        /// <summary>
        /// Index file name, joined to the font cache folder by both ReadFontCache and
        /// WriteFontCache.
        /// </summary>
        private const string FONT_CACHE_FILE = "fnt.cache";
        /// <summary>
        /// Index layout: a cache root holding one record per font, each with an id (Base64 of the
        /// LOGFONT bytes) and a data element (path of the .ttf file).
        /// </summary>
        private const string XML_ROOT = "cache";
        private const string XML_RECORD = "record";
        private const string XML_RECORD_ID = "id";
        private const string XML_RECORD_DATA = "data";

        // Structure as defined @ http://msdn2.microsoft.com/en-us/library/ms533944.aspx
        public struct LOGFONT
        {
            public Int32 lfHeight;
            public Int32 lfWidth;
            public Int32 lfEscapement;
            public Int32 lfOrientation;
            public Int32 lfWeight;
            public byte lfItalic;
            public byte lfUnderline;
            public byte lfStrikeOut;
            public byte lfCharSet;
            public byte lfOutPrecision;
            public byte lfClipPrecision;
            public byte lfQuality;
            public byte lfPitchAndFamily;
            /// <summary>
            /// The face name is marshalled inline as a fixed 32-character field, so the struct has
            /// one fixed marshalled size that both LogFontFromBytes and GetStructureBytes rely on
            /// to round-trip cache ids.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string lfFaceName;
        }

        public static string ByteArrayToHexString(byte[] ba)
        {
            // BitConverter gives dash-separated uppercase pairs; dropping the dashes turns bytes
            // {0x0A, 0xFF} into "0AFF".
            return BitConverter.ToString(ba).Replace("-", "");
        }

        private static string GetFileHash(string fileName)
        {
            string strFileHash = "";

            // A missing file yields an empty hash rather than an exception, so GetFontFromCache()
            // still lists its id, with an empty [FH] value.
            if (File.Exists(fileName))
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(fileName))
                    {
                        return ByteArrayToHexString(md5.ComputeHash(stream));
                    }
                }
            }

            return strFileHash;
        }

        private static LOGFONT LogFontFromBytes(byte[] arr)
        {
            LOGFONT logFont = new LOGFONT();
            int size = Marshal.SizeOf(logFont);

            IntPtr ptr = Marshal.AllocHGlobal(size);
            // Copies exactly Marshal.SizeOf(LOGFONT) bytes from the start of arr: extra trailing
            // bytes are ignored, and a shorter array makes Marshal.Copy throw.
            Marshal.Copy(arr, 0, ptr, size);

            logFont = (LOGFONT)Marshal.PtrToStructure(ptr, logFont.GetType());

            Marshal.FreeHGlobal(ptr);

            return logFont;
        }

        public static void SaveFontDataToCache(ref byte[] DataReceived)
        {
            // Each call writes a new GUID-named file, even when an identical LOGFONT is already
            // indexed.
            string fontFileName = TSPrintAddin.GetTSPrintFontCacheFolder() + @"\" + Guid.NewGuid() + ".ttf";

            // Save the font data to file
            byte[] ttfInfoSizeBytes = new Byte[4];
            // The buffer holds a 4-byte int in machine byte order giving the LOGFONT block length,
            // then that block, then the TrueType bytes to the end. For example, a prefix of 60 on
            // a 1064-byte buffer gives ttfDataOffset 64 and a 1000-byte font file.
            Buffer.BlockCopy(DataReceived, 0, ttfInfoSizeBytes, 0, 4);
            int ttfInfoSize = BitConverter.ToInt32(ttfInfoSizeBytes, 0);
            int ttfDataOffset = ttfInfoSize + 4;

            byte[] ttfInfoArray = new Byte[ttfInfoSize];
            Buffer.BlockCopy(DataReceived, 4, ttfInfoArray, 0, ttfInfoSize);

            LOGFONT rLogFont = LogFontFromBytes(ttfInfoArray);

            int nTTFontSize = DataReceived.Length - ttfDataOffset;
            byte[] ttfDataArr = new byte[nTTFontSize];
            Buffer.BlockCopy(DataReceived, ttfDataOffset, ttfDataArr, 0, nTTFontSize);

            File.WriteAllBytes(fontFileName, ttfDataArr);

            // Errors in the index update are only logged, while errors in the splitting above
            // propagate to the caller.
            UpdateFontCache(fontFileName, rLogFont);
        }

        private static byte[] GetStructureBytes(object str)
        {
            Int32 rawsize = Marshal.SizeOf(str);
            byte[] rawdatas = new byte[rawsize];

            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            // Produces the same byte layout that LogFontFromBytes reads, so a Base64 id decodes
            // back to an equal LOGFONT.
            Marshal.StructureToPtr(str, buffer, true);
            Marshal.Copy(buffer, rawdatas, 0, rawsize);
            Marshal.FreeHGlobal(buffer);

            return rawdatas;
        }

        static void UpdateFontCache(string fontFileName, LOGFONT logFont)
        {
            try
            {
                // Read the current cache file
                Hashtable fontCache = ReadFontCache();
                // Any differing field gives a different id, so two fonts that differ only in
                // weight get separate entries.
                string strLogFontID = Convert.ToBase64String(GetStructureBytes(logFont));

                // Add the new font
                if (fontCache.ContainsKey(strLogFontID) == false)
                {
                    // The first mapping wins: a later file for an identical LOGFONT stays on disk
                    // but is not indexed.
                    fontCache.Add(strLogFontID, fontFileName);
                }

                // Write the font cache back
                WriteFontCache(fontCache);
            }
            catch (Exception ex)
            {
                // Any failure, including a duplicate id thrown while reading the index, is logged
                // here instead of reaching the caller.
                TWLogging.ZalvaTra.Instance.Debug("FontCache -> UpdateFontCache, error message: " + ex.Message, TWLogging.LogLevel.INFO, true);
            }
        }

        static Hashtable ReadFontCache()
        {
            string strFontCacheFile = TSPrintAddin.GetTSPrintFontCacheFolder() + "\\" + FONT_CACHE_FILE;

            // No index file yet means an empty cache, not an error.
            if (File.Exists(strFontCacheFile) == false) return new Hashtable();

            XmlTextReader xmlFontData = new XmlTextReader(File.OpenRead(strFontCacheFile));
            // A null resolver keeps the reader from fetching any external resources referenced by
            // the XML.
            xmlFontData.XmlResolver = null;
            Hashtable hsFontCache = new Hashtable();
            string fontID = "";
            string fontData = "";

            // These flags track which element the reader is inside, so each Text node is routed to
            // the id value or the data value.
            bool bIsFontIdElement = false;
            bool bIsDataElement = false;

            // Read the XML document
            while (xmlFontData.Read())
            {
                // If we are reading the text inside one of the tags
                if (xmlFontData.NodeType == XmlNodeType.Text)
                {
                    if (bIsFontIdElement == true)
                    {
                        fontID = xmlFontData.Value;
                    }
                    if (bIsDataElement == true)
                    {
                        fontData = xmlFontData.Value;
                    }
                }

                // If this is a tag, then update our tag flags
                if (xmlFontData.NodeType == XmlNodeType.Element)
                {
                    switch (xmlFontData.Name)
                    {
                        case XML_RECORD_ID:
                            bIsFontIdElement = true;
                            break;
                        case XML_RECORD_DATA:
                            bIsDataElement = true;
                            break;
                    }
                }

                if (xmlFontData.NodeType == XmlNodeType.EndElement)
                {
                    switch (xmlFontData.Name)
                    {
                        case XML_RECORD_ID:
                            bIsFontIdElement = false;
                            break;
                        case XML_RECORD_DATA:
                            bIsDataElement = false;
                            break;
                        case XML_RECORD:
                            // A pair is stored only when a record closes with both values
                            // non-empty; Hashtable.Add throws on a repeated id, which ends the
                            // read.
                            if (fontID != null && fontData != null && fontID.Length > 0 && fontData.Length > 0)
                            {
                                hsFontCache.Add(fontID, fontData);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            xmlFontData.Close();

            return hsFontCache;
        }

        static void WriteFontCache(Hashtable fontCache)
        {
            // Writes the whole index on each call; FileShare.Read lets other readers open the file
            // while it is being written.
            using (FileStream stream = new FileStream(TSPrintAddin.GetTSPrintFontCacheFolder() + "\\" + FONT_CACHE_FILE, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
            {
                using (var streamWriter = new StreamWriter(stream))
                {
                    using (XmlTextWriter fontData = new XmlTextWriter(streamWriter))
                    {
                        fontData.Formatting = Formatting.Indented;
                        fontData.Indentation = 4;

                        fontData.WriteStartDocument();
                        fontData.WriteStartElement(XML_ROOT);

                        // Hashtable enumeration order is unspecified, so the order of records in
                        // the file can differ from the order they were added.
                        foreach (var key in fontCache.Keys)
                        {
                            fontData.WriteStartElement(XML_RECORD);
                            fontData.WriteElementString(XML_RECORD_ID, key.ToString());
                            fontData.WriteElementString(XML_RECORD_DATA, fontCache[key].ToString());
                            fontData.WriteEndElement();
                        }

                        fontData.WriteEndElement();
                        fontData.WriteEndDocument();
                    }
                }
            }
        }

        internal static string GetFontFromCache()
        {
            try
            {
                // Read the current cache file
                Hashtable fontCache = ReadFontCache();

                string fontIDlist = "";
                foreach (var key in fontCache.Keys)
                {
                    // Each entry adds "[FID]id[FH]hash"; an empty cache returns just "[FID_LIST]".
                    fontIDlist += "[FID]" + key + "[FH]" + GetFileHash(fontCache[key].ToString());
                }

                return "[FID_LIST]" + fontIDlist;
            }
            catch (Exception ex)
            {
                // On failure the exception message is returned instead of the list, so callers
                // receive a string without the [FID_LIST] prefix.
                return ex.Message?? "";
            }
        }

        internal static string GetFontFromCache(string fontName)
        {
            // Unlike the other overload, read errors here propagate to the caller.
            Hashtable fontCache = ReadFontCache();

            foreach (var key in fontCache.Keys)
            {
                LOGFONT logfont = LogFontFromBytes(System.Convert.FromBase64String(key.ToString()));
                // The comparison is exact and case-sensitive. The first match in Hashtable order
                // wins, so when several LOGFONTs share a face name, any one of their files may be
                // returned.
                if (logfont.lfFaceName.Equals(fontName))
                {
                    return (string)fontCache[key];
                }
            }

            // An empty string means no cached font has this face name.
            return "";
        }
    }
}
