/*
 * Extracts fonts embedded in an EMF spool file and makes them usable by GDI for the length of a
 * print job. ParseMetafile plays the metafile through GDI+. MetafileCallback collects face names
 * from font-creation records, with their file offsets, and unpacks embedded-font comments into
 * files under a per-job temp folder; Type 1 and engine fonts are registered right away. LoadFonts
 * then matches each collected face name with an unpacked subset font or a font cache entry,
 * patches names in the metafile at the recorded offsets, and loads the font bytes as private
 * memory fonts. The tables filled along the way hold the handles and paths that UnloadFonts and
 * UnloadType1Fonts later release and delete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TSAddinInCS.EMFSupport;

namespace TSAddinInCS
{
    /// <summary>
    /// One instance serves one print job. The job id picks the temp folder, and the collections
    /// below carry state from parsing to loading to unloading, so the same instance has to be used
    /// for all three steps.
    /// </summary>
    class MetafileFontHandler
    {
        /// <summary>
        /// Kept in a field so the callback delegate handed to GDI+ stays referenced for the whole
        /// enumeration.
        /// </summary>
        private Graphics.EnumerateMetafileProc _metafileDelegate;

        /// <summary>
        /// Set by the callback when the EMF end-of-file record arrives, and waited on by
        /// ParseMetafile. It is created signaled, and as an auto-reset event each successful wait
        /// clears it again.
        /// </summary>
        private AutoResetEvent _wait = new AutoResetEvent(true);

        /// <summary>
        /// Type codes read from embedded-font comment records; each one selects a branch in
        /// MetafileCallback's switch. Types 6 and 21, and any unknown value, only produce an error
        /// message box carrying their own code.
        /// </summary>
        private const int EMRI_ENGINE_FONT = 2;
        private const int EMRI_TYPE1_FONT = 4;
        private const int EMRI_DESIGNVECTOR = 6;
        private const int EMRI_SUBSET_FONT = 7;
        private const int EMRI_DELTA_FONT = 8;
        private const int EMRI_EMBED_FONT_EXT = 21;

        /// <summary>
        /// Milliseconds ParseMetafile waits for the end-of-file signal, that is 30 seconds.
        /// </summary>
        private const int PARSE_TIMEOUT = 30000;
        private const char STRING_NULL_TERMINATOR = '\x0';
        /// <summary>
        /// One entry per face-name occurrence in a font-creation record, with its byte offset in
        /// the metafile file, so a name used by several records appears several times.
        /// </summary>
        private List<MetafileFontOffset> _metafileFontOffsetList = new List<MetafileFontOffset>();
        /// <summary>
        /// Memory address that MetafileCallback treats as file offset 0. Face-name offsets are
        /// computed relative to it, so the header record has to set it before any font record is
        /// seen.
        /// </summary>
        private long _startFilePosition;

        /// <summary>
        /// Maps a font name, read back from an unpacked subset font, to the file holding it.
        /// LoadFonts looks up metafile face names here, and the first file stored for a name is
        /// kept.
        /// </summary>
        private Hashtable _allFonts = new Hashtable();
        /// <summary>
        /// Distinct face names from the metafile's font-creation records, used as a set; every
        /// value is an empty string.
        /// </summary>
        private Hashtable _metafileFontList = new Hashtable();
        /// <summary>
        /// Maps a temp font file path to the handle returned by AddFontMemResourceEx. UnloadFonts
        /// removes each handle and deletes each file.
        /// </summary>
        private Hashtable _loadedFontList = new Hashtable();
        /// <summary>
        /// Maps a subset index, as a decimal string, to the .ttf file unpacked for it. Delta
        /// records look up the file to merge into here.
        /// </summary>
        private Hashtable _subsetFontList = new Hashtable();
        /// <summary>
        /// Maps a font cache path to its memory font handle, keyed by path so a cached file stays
        /// loaded only once. Unloading removes the handles but leaves the cache files in place.
        /// </summary>
        private Hashtable _loadedCacheFontList = new Hashtable();

        /// <summary>
        /// Each entry is a "pfm|pfb" pair of paths as registered with AddFontResource, kept so the
        /// pair can be removed and deleted again.
        /// </summary>
        private List<String> _loadedType1FontList = new List<string>();
        /// <summary>
        /// Names the per-job subfolder of the spool temp folder.
        /// </summary>
        private string _jobId = "";

        /// <summary>
        /// Creates the handler for one job; the job id fixes where all temporary font files for
        /// that job are written.
        /// </summary>
        internal MetafileFontHandler(String JobId)
        {
            _jobId = JobId;
            _allFonts.Clear();
            _subsetFontList.Clear();
            _loadedType1FontList.Clear();
        }

        /// <summary>
        /// Parameterless construction is only possible inside the class, so outside code has to
        /// supply a job id.
        /// </summary>
        private MetafileFontHandler()
        {
        }
        
        /// <summary>
        /// Parsing has to come first. It fills the name, offset and font tables that LoadFonts
        /// reads, and LoadFonts rewrites the same file at the offsets collected here.
        /// </summary>
        public void ProcessFonts(string metafilePath)
        {
            ParseMetafile(metafilePath);
            LoadFonts(metafilePath);
        }

        /// <summary>
        /// Creates the spool Temp folder and its job subfolder when either is missing, then returns
        /// the job subfolder. The check runs on every call, so a folder deleted in between is
        /// created again. With an empty job id, the result is the Temp folder with a trailing
        /// backslash.
        /// </summary>
        private string GetTemporaryFontDir()
        {
            string tempFolder = TSPrintAddin.GetTSPrintSpoolFolder() + "\\Temp";
            if (!(Directory.Exists(tempFolder)))
            {
                Directory.CreateDirectory(tempFolder);
            }
            string tempJobFolder = TSPrintAddin.GetTSPrintSpoolFolder() + "\\Temp\\" + _jobId;
            if (!(Directory.Exists(tempJobFolder)))
            {
                Directory.CreateDirectory(tempJobFolder);
            }

            return tempJobFolder;

        }

        /// <summary>
        /// Plays the metafile through GDI+ only so that MetafileCallback sees every record; nothing
        /// drawn is kept. Any exception is logged and swallowed, so ProcessFonts goes on to
        /// LoadFonts with whatever the callback gathered up to that point.
        /// </summary>
        private void ParseMetafile(string metafilePath)
        {
            try
            {
                // The file is read fully into memory, so no handle on it stays open while the
                // Metafile object exists. UpdateMetaFileFonts later opens the same file for
                // writing.
                using var fileStream = new MemoryStream(File.ReadAllBytes(metafilePath));
                using var metafile = new Metafile(fileStream);
                var logPoint = new Point(0, 0);
                _metafileDelegate = MetafileCallback;
                // Clearing before enumeration keeps names and offsets from an earlier call out of
                // this parse, because those offsets would point into a different file.
                _metafileFontList.Clear();
                _metafileFontOffsetList.Clear();
                // The 10 by 10 bitmap only supplies a Graphics object to enumerate against.
                using var drawBitmap = new Bitmap(10, 10);
                using Graphics drawGraphics = Graphics.FromImage(drawBitmap);

                // EnumerateMetafile calls MetafileCallback once per record, in file order.
                drawGraphics.EnumerateMetafile(metafile, logPoint, _metafileDelegate);
                // Waits up to PARSE_TIMEOUT for the end-of-file signal, then carries on whether or
                // not the signal came.
                _wait.WaitOne(PARSE_TIMEOUT,false);

                fileStream.Close();

            }
            catch (Exception Ex)
            {
                TWLogging.ZalvaTra.Instance.Debug("ParseMetafile: message: " + Ex.Message + "\nTrace: " + Ex.StackTrace, TWLogging.LogLevel.INFO, true);
            
            }


        }

        /// <summary>
        /// Plain search that returns the first index where the whole pattern matches, or -1 when
        /// there is no match or the pattern is longer than the array; an empty pattern gives 0.
        /// Example: searching 41 00 62 00 00 00 for 00 00 returns 3, because a match may start at
        /// any byte, not only at even ones.
        /// </summary>
        private int ByteArrayIndexOf(byte[] arrayToSearchThrough, byte[] patternToFind)
        {
            if (patternToFind.Length > arrayToSearchThrough.Length)
            {
                return -1;
            }
            // The last start position tried is the array length minus the pattern length, so the
            // inner loop never reads past the end.
            for (int position = 0; position <= arrayToSearchThrough.Length - patternToFind.Length; position++)
            {
                bool found = true;
                for (int patternIndex = 0; patternIndex < patternToFind.Length; patternIndex++)
                {
                    if (arrayToSearchThrough[position + patternIndex] != patternToFind[patternIndex])
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    return position;
                }
            }
            return -1;
        }

        /// <summary>
        /// GDI+ calls this for every record, with data pointing to the record's data. It records
        /// the header address, signals end of file, collects face names from font-creation records
        /// and unpacks embedded-font comments. Returning true for every record lets enumeration run
        /// to the end.
        /// </summary>
        private bool MetafileCallback(EmfPlusRecordType recordType, int flags, int dataSize, IntPtr data, PlayRecordCallback callbackData)
        {

            if (recordType == EmfPlusRecordType.EmfHeader)
            {
                // The header is the first record of an EMF file, and its data follows the 8 bytes
                // of record type and size. Stepping back 8 bytes is therefore taken as the start
                // of the file.
                _startFilePosition = data.ToInt64() - 8;
            }

            if (recordType == EmfPlusRecordType.EmfEof)
            {
                // Releases the wait in ParseMetafile.
                _wait.Set();
            }
            
            // In this record the face name sits 32 bytes into the data, after a 4-byte object
            // index and the 28 bytes of LOGFONT fields that come before lfFaceName. The name holds
            // 32 UTF-16 characters, which is 64 bytes, so 96 bytes are needed to copy it.
            if (recordType == EmfPlusRecordType.EmfExtCreateFontIndirect && dataSize >= 96)
            {

                byte[] fontNameArray = new byte[64];
                Marshal.Copy((IntPtr)(data.ToInt64() + 32), fontNameArray, 0, 64);

                // File offset of the face name, which UpdateMetaFileFonts later uses to overwrite
                // the name in place.
                long offsetOfFontName = data.ToInt64() + 32 - _startFilePosition;

                byte[] fontNameSeparator = new byte[2];
                fontNameSeparator[0] = 0;
                fontNameSeparator[1] = 0;
                // Finds the first two zero bytes. A result of 0 means an empty name, and -1 means
                // no terminator within the 64 bytes; both cases skip the record.
                int fontNameLength = ByteArrayIndexOf(fontNameArray, fontNameSeparator);
                if (fontNameLength > 0)
                {
                    string oldFontName = Encoding.Unicode.GetString(fontNameArray);
                    // Turns the byte index of the terminator into a character count. Example: "Ab"
                    // is 41 00 62 00 00 00, the search returns 3, and (3+1)/2 gives 2 characters.
                    oldFontName = oldFontName.Substring(0 , (fontNameLength + 1) / 2);
                    // Every occurrence gets an offset entry, while the name set keeps each name
                    // only once.
                    _metafileFontOffsetList.Add(new MetafileFontOffset(oldFontName, offsetOfFontName));
                    if (_metafileFontList.ContainsKey(oldFontName) == false)
                    {
                        _metafileFontList.Add(oldFontName, "");
                    }
                }
            }


            // Comments are only unpacked when their data carries the ASCII marker at data+8. The
            // type code at data+12 picks the layout, and each branch compares its sizes with
            // dataSize before copying.
            if (recordType == EmfPlusRecordType.EmfGdiComment && dataSize >= 16)
            {
                var commentDataStartMarker = new byte[4];
                Marshal.Copy((IntPtr)(data.ToInt64() + 8), commentDataStartMarker, 0, 4);
                if (Encoding.ASCII.GetString(commentDataStartMarker).Equals("FNOT"))
                {
                    var commentDataTypeBytes = new byte[4];
                    Marshal.Copy((IntPtr)(data.ToInt64() + 12), commentDataTypeBytes, 0, 4);

                    uint commentDataType = BitConverter.ToUInt32(commentDataTypeBytes, 0);

                    var identBytes = new byte[4];

                    byte[] fontNameBytes = new byte[8];
                    byte[] subsetFontIndexBytes = new byte[4];
                    byte[] deltaFontIndexBytes = new byte[4];
                    byte[] fontData = null;

                    UInt32 deltaFontIndex = 0;

                    int startOfFontDataInBuffer = 0;

                    switch (commentDataType)
                    {
                        // Layout used here: the embedded data size at data+16, the subset index at
                        // data+20, and the font package starting at data+28. The package is
                        // expanded into a .ttf file named by that index.
                        case EMRI_SUBSET_FONT: // Win 98
                            {
                                if (dataSize < 28)
                                {
                                    break;
                                }

                                Marshal.Copy((IntPtr)(data.ToInt64() + 16), identBytes, 0, 4);
                                uint sizeOfEmbededFontData = BitConverter.ToUInt32(identBytes, 0);

                                // The package has to fit after the 28-byte prefix. Example: a
                                // dataSize of 1028 allows up to 1000 bytes, copied from data+28
                                // through the last byte of the record.
                                if (sizeOfEmbededFontData > (uint)(dataSize - 28))
                                {
                                    break;
                                }

                                Marshal.Copy((IntPtr)(data.ToInt64() + 20), fontNameBytes, 0, 8);

                                deltaFontIndexBytes = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 20), deltaFontIndexBytes, 0, 4);

                                deltaFontIndex = BitConverter.ToUInt32(deltaFontIndexBytes, 0);


                                subsetFontIndexBytes = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 24), subsetFontIndexBytes, 0, 4);

                                UInt32 subsetFontIndex = BitConverter.ToUInt32(subsetFontIndexBytes, 0);

                                startOfFontDataInBuffer = 28;

                                fontData = new byte[sizeOfEmbededFontData];
                                Marshal.Copy((IntPtr)(data.ToInt64() + startOfFontDataInBuffer), fontData, 0, (int)sizeOfEmbededFontData);

                                AddSubsetFont(deltaFontIndex.ToString(), fontData);
                            }
                            break;
                            
                        // Same layout as the subset branch. Here the index at data+20 names the
                        // subset file that this delta is merged into.
                        case EMRI_DELTA_FONT: // Win 98
                            {
                                if (dataSize < 28)
                                {
                                    break;
                                }

                                Marshal.Copy((IntPtr)(data.ToInt64() + 16), identBytes, 0, 4);
                                uint sizeOfEmbededFontData = BitConverter.ToUInt32(identBytes, 0);

                                if (sizeOfEmbededFontData > (uint)(dataSize - 28))
                                {
                                    break;
                                }

                                Marshal.Copy((IntPtr)(data.ToInt64() + 20), fontNameBytes, 0, 8);

                                deltaFontIndexBytes = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 20), deltaFontIndexBytes, 0, 4);

                                deltaFontIndex = BitConverter.ToUInt32(deltaFontIndexBytes, 0);

                                subsetFontIndexBytes = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 24), subsetFontIndexBytes, 0, 4);

                                UInt32 subsetFontIndex = BitConverter.ToUInt32(subsetFontIndexBytes, 0);

                                startOfFontDataInBuffer = 28;
                                fontData = new byte[sizeOfEmbededFontData];
                                Marshal.Copy((IntPtr)(data.ToInt64() + startOfFontDataInBuffer), fontData, 0, (int)sizeOfEmbededFontData);

                                AddDeltaFont(deltaFontIndex.ToString(), fontData);
                            }
                            break;
                            
                        // Needs 32 bytes for the fields read up to data+31; the font length comes
                        // from data+28.
                        case EMRI_ENGINE_FONT: // Win 95
                            {
                                if (dataSize < 32)
                                {
                                    break;
                                }

                                Marshal.Copy((IntPtr)(data.ToInt64() + 16), identBytes, 0, 4);
                                uint sizeOfEmbededFontData = BitConverter.ToUInt32(identBytes, 0);

                                var fontSignature = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 20), fontSignature, 0, 4);
                                uint fontSignatureSize = BitConverter.ToUInt32(fontSignature, 0);

                                var fontDataOffset = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 24), fontDataOffset, 0, 4);
                                uint fontDataOffsetValue = BitConverter.ToUInt32(fontDataOffset, 0);

                                var fontDataLength = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 28), fontDataLength, 0, 4);
                                uint fontDataLengthValue = BitConverter.ToUInt32(fontDataLength, 0);

                                if (fontDataLengthValue > (uint)(dataSize - 32))
                                {
                                    break;
                                }

                                // The font bytes are taken as the last fontDataLengthValue bytes
                                // of the record. Example: a dataSize of 5032 and a length of 5000
                                // give a start of 32, and 5000 bytes are copied. The check above
                                // keeps the start at 32 or more.
                                startOfFontDataInBuffer = (int)(dataSize - fontDataLengthValue);

                                fontData = new byte[dataSize - startOfFontDataInBuffer];
                                Marshal.Copy((IntPtr)(data.ToInt64() + startOfFontDataInBuffer), fontData, 0, dataSize - startOfFontDataInBuffer);

                                AddEngineFont(fontData);
                            }
                            break;
                            
                        // Copies a Type 1 font out as a .pfm file and a .pfb file that share one
                        // GUID name in the job temp folder, then registers the pair.
                        case EMRI_TYPE1_FONT: // Win 95
                            {
                                if (dataSize < 36)
                                {
                                    break;
                                }

                                Marshal.Copy((IntPtr)(data.ToInt64() + 16), identBytes, 0, 4);
                                uint sizeOfEmbededFontData = BitConverter.ToUInt32(identBytes, 0);

                                var ATMFONTsizeBytes = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 20), ATMFONTsizeBytes, 0, 4);

                                var PFMsizeBytes = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 24), PFMsizeBytes, 0, 4);
                                uint PFMsize = BitConverter.ToUInt32(PFMsizeBytes, 0);

                                // The PFM data is placed at data+28 plus 4 bytes for each unit of
                                // PFMsize. Example: a PFMsize of 2 puts it at data+36.
                                long startOfPFMData = data.ToInt64() + 24 + PFMsize * 4 + 4;

                                string temppfbFilePrefix = Guid.NewGuid().ToString();
                                string temppfbFileName = GetTemporaryFontDir() + "\\" + temppfbFilePrefix + ".pfb";
                                string temppfmFileName = GetTemporaryFontDir() + "\\" + temppfbFilePrefix + ".pfm";
                                
                                var PFMsizeLow = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 28), PFMsizeLow, 0, 4);
                                uint PFMsizeLowValue = BitConverter.ToUInt32(PFMsizeLow, 0);

                                var PFBsizeBytes = new byte[4];
                                Marshal.Copy((IntPtr)(data.ToInt64() + 32), PFBsizeBytes, 0, 4);
                                uint PFBsize = BitConverter.ToUInt32(PFBsizeBytes, 0);

                                long offsetOfPFMData = startOfPFMData - data.ToInt64();
                                // PFBsize is the total of both parts and the value at data+28 is
                                // the .pfm part. The total must not be smaller than that part, and
                                // it has to fit in the record from the PFM start. Example: a start
                                // of 36, a .pfm part of 300 and a total of 1300 need a dataSize of
                                // at least 1336.
                                if (PFBsize < PFMsizeLowValue || offsetOfPFMData < 0 || offsetOfPFMData + PFBsize > dataSize)
                                {
                                    break;
                                }

                                fontData = new byte[PFMsizeLowValue];
                                Marshal.Copy((IntPtr)(startOfPFMData), fontData, 0, (int)PFMsizeLowValue);

                                // The first part goes to the .pfm file, and the rest (the total
                                // minus the .pfm size) goes to the .pfb file. With the numbers
                                // above, that is 300 and 1000 bytes.
                                System.IO.File.WriteAllBytes(temppfmFileName, fontData);

                                fontData = new byte[PFBsize - PFMsizeLowValue];

                                Marshal.Copy((IntPtr)(startOfPFMData + PFMsizeLowValue), fontData, 0, (int)(PFBsize - PFMsizeLowValue));

                                System.IO.File.WriteAllBytes(temppfbFileName, fontData);
                                AddType1Font(temppfbFileName, temppfmFileName);
                            }
                            break;

                        // Type codes without a handler only show an error box with their code, and
                        // enumeration goes on with the next record.
                        case EMRI_DESIGNVECTOR: //Win95
                            TWUIFramework.Forms.TwMessageBox.Show("Exception in font load. Error code: 1002." , "TSPrint Client Error");
                            break;
                            
                        case EMRI_EMBED_FONT_EXT: //Win10
                            TWUIFramework.Forms.TwMessageBox.Show("Exception in font load. Error code: 1003.", "TSPrint Client Error");
                            break;

                        default:
                            TWUIFramework.Forms.TwMessageBox.Show("Exception in font load. Error code: 1000.", "TSPrint Client Error");
                            break;
                    }
                }


            }
            return true;
        }

        /// <summary>
        /// Registers the pair with GDI in the "pfm|pfb" form that AddFontResource accepts for Type
        /// 1 fonts. The string is stored once so that UnloadType1Fonts can remove it later.
        /// </summary>
        private void AddType1Font(string pfbFileName, string pfmFileName)
        {
            try
            {
                string font = pfmFileName + "|" + pfbFileName;
                AddFontResource(font);

                if (_loadedType1FontList.Contains(font) == false)
                {
                    _loadedType1FontList.Add(font);
                }
                
                
            }
            catch (Exception ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception in font load.\n\nMessage: " + ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Removes each pair from GDI and deletes both of its files. Errors for one pair are
        /// ignored so the remaining pairs are still handled, and the list is emptied at the end.
        /// </summary>
        public void UnloadType1Fonts()
        {
            foreach (string font in _loadedType1FontList)
            {
                try
                {
                    RemoveFontResource(font);

                    // Splitting on the pipe gives back the .pfm and .pfb paths.
                    string[] fonts = font.Split(new Char[] { '|' });

                    for (int i = 0; i < fonts.Length; i++)
                    {
                        if (File.Exists(fonts[i]))
                        {
                            File.Delete(fonts[i]);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            _loadedType1FontList.Clear();
        }

        /// <summary>
        /// For each recorded occurrence whose name equals oldFontName, opens the metafile for
        /// reading and writing, seeks to the recorded offset and writes the UTF-16 bytes of
        /// newFontName there. Only 2 bytes per UTF-16 unit are written, with no terminator, and the
        /// file is opened once per match. The offsets come from ParseMetafile, so the file must not
        /// change in between.
        /// </summary>
        private void UpdateMetaFileFonts(string metaFilePath, ref string oldFontName, ref string newFontName)
        {
            foreach (var metafileFontInfo in _metafileFontOffsetList)
            {
                if (metafileFontInfo.FontName.Equals(oldFontName))
                {
                    using (FileStream metaFileStream = new FileStream(metaFilePath, FileMode.Open, FileAccess.ReadWrite))
                    {
                        metaFileStream.Seek((long)metafileFontInfo.Offset, SeekOrigin.Begin);

                        byte[] newFontNameData = Encoding.Unicode.GetBytes(newFontName);

                        metaFileStream.Write(newFontNameData, 0, newFontNameData.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Allocation callbacks with the C calling convention for MergeFontPackage. The instances
        /// passed in are held in locals for the whole synchronous call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate IntPtr AllocProc(int size);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate void FreeProc(IntPtr memBlock);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate IntPtr ReallocProc(IntPtr memBlock, IntPtr size);

        [DllImport("gdi32.dll")]
        static extern int AddFontResourceEx(
             string lpszFilename,
             uint fl,
             IntPtr pdv );


        /// <summary>
        /// Takes a file path or, for Type 1 fonts, two paths joined by a pipe. RemoveFontResource
        /// needs the same string to undo the registration.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern int AddFontResource(string lpszFilename);


        [DllImport("gdi32.dll")]
        static extern bool RemoveFontResourceEx(
             string lpFileName,
             uint fl,
             IntPtr pdv
        );

        [DllImport("gdi32.dll")]
        static extern bool RemoveFontResource(string lpFileName);

        const uint FR_PRIVATE = 0x10;
        const uint FR_NOT_ENUM = 0x20;

        /// <summary>
        /// Loads a font from memory as private to this process and returns a handle for
        /// RemoveFontMemResourceEx. GDI keeps its own copy of the bytes, so the caller may free its
        /// buffer right after the call.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr AddFontMemResourceEx(
            IntPtr pbFont,
            [In] uint cbFont,
            IntPtr pdv,
            [In] ref uint pcFonts);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool RemoveFontMemResourceEx(IntPtr fh);

        /// <summary>
        /// FontSub call that rebuilds a font file from an embedded subset or delta package. The
        /// result goes into a buffer allocated through the given callbacks, which here use the
        /// HGlobal heap, so it is released with FreeHGlobal.
        /// </summary>
        [DllImport("FontSub.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern uint MergeFontPackage(
            [In] byte[] puchMergeFontBuffer,
            [In] uint ulMergeFontBufferSize,
            [In] byte[] puchFontPackageBuffer,
            [In] uint ulFontPackageBufferSize,
            [Out] out IntPtr ppuchDestBuffer,
            [Out] out uint pulDestBufferSize,
            [Out] out uint pulBytesWritten,
            [In] short usMode,
            [In] AllocProc lpfnAllocate,
            [In] ReallocProc lpfnReAllocate,
            [In] FreeProc lpfnFree,
            [In] IntPtr lpvReserved);

        /// <summary>
        /// Reads the file, copies it to unmanaged memory, adds it as a memory font and keeps the
        /// handle under the file path. UnloadFonts later removes the handle and deletes that file.
        /// A path that is already present keeps its first handle.
        /// </summary>
        private void LoadEngineFont(string fontFileName)
        {
            try
            {


                byte[] fontData = File.ReadAllBytes(fontFileName);
                IntPtr ptr = Marshal.AllocHGlobal(fontData.Length);
                Marshal.Copy(fontData, 0, ptr, fontData.Length);
                uint cFonts = 0;
                IntPtr MemFonts = AddFontMemResourceEx(ptr, (uint)fontData.Length, IntPtr.Zero, ref cFonts);
                if (_loadedFontList.ContainsKey(fontFileName) == false)
                {
                    _loadedFontList.Add(fontFileName, MemFonts);
                }
                Marshal.FreeHGlobal(ptr);
            }
            catch (Exception Ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception in font load.\n\nMessage: " + Ex.Message, "TSPrint Client Error");
            }

        }

        /// <summary>
        /// For each face name found in the metafile, a matching unpacked subset font is copied to a
        /// new temp file. That copy goes through TTFFontRenameUtil.GenerateFontName, the metafile
        /// is patched through UpdateMetaFileFonts, and the copy is loaded from memory. Names
        /// without an unpacked font fall back to the font cache and are loaded unchanged, and names
        /// found in neither place are skipped. An exception ends the whole loop, and fonts loaded
        /// before it stay loaded.
        /// </summary>
        private void LoadFonts(string metafilePath)
        {
            try
            {
                //  Determine which fonts we need to load out of the
                //  list returned from parsing the metafile
                foreach (string key in _metafileFontList.Keys)
                {
                    // A name with no unpacked font gives null, and File.Exists returns false for
                    // null, which leads into the cache branch.
                    string file = (string)_allFonts[key];
                    byte[] fontData = null;

                    if (File.Exists(file))
                    {
                        fontData = File.ReadAllBytes(file);
                    }
                    else
                    {
                        // The cache path is loaded as it is. Its memory handle is kept under the
                        // path so UnloadFonts can remove it, and the cache file itself is never
                        // deleted here.
                        var cacheFontInfo = EMFSupport.FontCache.GetFontFromCache(key);

                        if (File.Exists(cacheFontInfo) == false)
                        {
                            continue;
                        }

                        fontData = File.ReadAllBytes(cacheFontInfo);

                        IntPtr ptr = Marshal.AllocHGlobal(fontData.Length);
                        Marshal.Copy(fontData, 0, ptr, fontData.Length);
                        uint cFonts = 0;
                        IntPtr MemFonts = AddFontMemResourceEx(ptr, (uint)fontData.Length, IntPtr.Zero, ref cFonts);


                        if (_loadedCacheFontList.ContainsKey(cacheFontInfo) == false)
                        {
                            _loadedCacheFontList.Add(cacheFontInfo, MemFonts);
                        }
                        else
                        {
                            // The file is loaded already; this second copy has no entry to unload it by.
                            RemoveFontMemResourceEx(MemFonts);
                        }
                        Marshal.FreeHGlobal(ptr);
                        continue;
                    }

                    // Each name gets its own GUID-named copy, so the unpacked subset file stays as
                    // it was.
                    string tempFontFileName = GetTemporaryFontDir()+ "\\" + Guid.NewGuid() + ".ttf";

                    string newFontName = "";
                    string newSubFontName = "";
                    

                    File.WriteAllBytes(tempFontFileName, fontData);

                    // Fills newFontName and newSubFontName from the temp copy. The two are then
                    // passed to UpdateMetaFileFonts as its old and new name, in that order.
                    TTFFontRenameUtil.GenerateFontName(tempFontFileName , ref newFontName , ref newSubFontName);

                    //  Change the name of the metafile font
                    UpdateMetaFileFonts(metafilePath, ref newFontName, ref newSubFontName);

                    // The file is read again after GenerateFontName has used it, so the bytes
                    // loaded are the ones on disk at this point.
                    fontData = File.ReadAllBytes(tempFontFileName);
                    IntPtr fontPtr = Marshal.AllocHGlobal(fontData.Length);
                    Marshal.Copy(fontData, 0, fontPtr, fontData.Length);
                    uint fontCount = 0;
                    IntPtr memFontHandle = AddFontMemResourceEx(fontPtr, (uint)fontData.Length, IntPtr.Zero, ref fontCount);

                    
                    // Recorded under the temp path so that UnloadFonts can remove the handle and
                    // delete the copy.
                    if (_loadedFontList.ContainsKey(tempFontFileName) == false)
                    {
                        _loadedFontList.Add(tempFontFileName, memFontHandle);
                    }
                    Marshal.FreeHGlobal(fontPtr);
                }

            }
            catch (Exception Ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception in font load. Error code: 1004.\n\nMessage: " + Ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Expands one subset package into a .ttf named by its index in the job temp folder,
        /// replacing any earlier file for that index. If FontSub fails, the raw package bytes are
        /// written instead. The font name read back from the file links it to metafile face names
        /// through _allFonts, and the index keeps it reachable for later delta records.
        /// </summary>
        private void AddSubsetFont(string index, byte[] fontData)
        {
            try
            {
                string embeddedFontFile = GetTemporaryFontDir() + "\\" + index + ".ttf";

                // Both callbacks use the HGlobal heap, and a realloc of a null pointer becomes a
                // fresh allocation.
                AllocProc allocProc = new AllocProc(Marshal.AllocHGlobal);
                ReallocProc reallocProc = delegate(IntPtr p, IntPtr c)
                    {
                        if (p == IntPtr.Zero)
                        {
                            return System.Runtime.InteropServices.Marshal.AllocHGlobal(c);
                        }
                        else
                        {
                            return System.Runtime.InteropServices.Marshal.ReAllocHGlobal(p, c);
                        }
                    };
                FreeProc freeProc = new FreeProc(Marshal.FreeHGlobal);

                IntPtr ptr = IntPtr.Zero;
                uint outputBuffer = 0;
                uint outputBufferBytes = 0, EOD = 1;
                // Mode 1 with no merge buffer builds a font from the package alone. A return of 0
                // is treated as success, with the result in ptr and its used length in
                // outputBufferBytes.
                uint retval = MergeFontPackage(null,
                                                0,
                                                fontData,
                                                (uint)fontData.Length,
                                                out ptr,
                                                out outputBuffer,
                                                out outputBufferBytes,
                                                 (short)EOD,
                                                 allocProc,
                                                 reallocProc,
                                                freeProc,
                                                 // Padding
                                                 IntPtr.Zero);


                if (retval == 0)
                {
                    byte[] fontMergeData = new byte[outputBufferBytes];
                    Marshal.Copy(ptr, fontMergeData, 0, (int)outputBufferBytes);

                    if (File.Exists(embeddedFontFile))
                    {
                        File.Delete(embeddedFontFile);
                    }

                    File.WriteAllBytes(embeddedFontFile, fontMergeData);

                    Marshal.FreeHGlobal(ptr);
                }
                else
                {
                    
                    File.WriteAllBytes(embeddedFontFile, fontData);
                }

                var newFontName = "";
                // GetFontName fills newFontName from the written file; that name is what LoadFonts
                // compares against face names from the metafile.
                TTFFontRenameUtil.GetFontName(embeddedFontFile, ref newFontName);
                //  Add the font file to a dictionary of all fonts for the document
                if (_allFonts.Contains(newFontName) == false)
                {
                    _allFonts.Add(newFontName, embeddedFontFile);
                }
                // A repeated index produces the same path, so the stored entry still points at the
                // file even after it is overwritten.
                if (_subsetFontList.ContainsKey(index) == false)
                {
                    _subsetFontList.Add(index, embeddedFontFile);
                }
            }
            catch (Exception Ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception in font load. Error code: 1005.\n\nMessage: " + Ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Merges a delta package into the font file unpacked for the given subset index,
        /// overwriting that file in place. A delta whose index has no subset file is dropped, and
        /// on a FontSub error the file is left unchanged.
        /// </summary>
        private void AddDeltaFont(string subsetIndexToMergeWith, byte[] deltaFontData)
        {
            try
            {
                AllocProc allocProc = new AllocProc(Marshal.AllocHGlobal);
                ReallocProc reallocProc = delegate(IntPtr p, IntPtr c)
                {
                    if (p == IntPtr.Zero)
                    {
                        return System.Runtime.InteropServices.Marshal.AllocHGlobal(c);
                    }
                    else
                    {
                        return System.Runtime.InteropServices.Marshal.ReAllocHGlobal(p, c);
                    }
                };
                FreeProc freeProc = new FreeProc(Marshal.FreeHGlobal);

                IntPtr ptr = IntPtr.Zero;
                uint outputBuffer = 0;
                uint outputBufferBytes = 0, EOD = 2;


                string fileName = (string)_subsetFontList[subsetIndexToMergeWith];


                if (fileName == null)
                {
                    return;
                }

                byte[] fontData = File.ReadAllBytes(fileName);

                // Mode 2 merges the delta with the current font bytes read from the subset file.
                uint retval = MergeFontPackage(fontData,
                                                (uint)fontData.Length,
                                                deltaFontData,
                                                (uint)deltaFontData.Length,
                                                out ptr,
                                                out outputBuffer,
                                                out outputBufferBytes,
                                                 (short)EOD,
                                                 allocProc,
                                                 reallocProc,
                                                freeProc,
                                                // Padding
                                                 IntPtr.Zero);

                if (retval == 0)
                {
                    byte[] fontMergeData = new byte[outputBufferBytes];
                    Marshal.Copy(ptr, fontMergeData, 0, (int)outputBufferBytes);

                    string temporaryDeltaFontName = Guid.NewGuid().ToString();

                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }

                    // The path is the same as before, so _allFonts and _subsetFontList keep
                    // pointing at the merged font.
                    File.WriteAllBytes(fileName, fontMergeData);

                    Marshal.FreeHGlobal(ptr);

                    if (_subsetFontList.ContainsKey(subsetIndexToMergeWith) == false)
                    {
                        _subsetFontList.Add(subsetIndexToMergeWith, fileName);
                    }
                }
            }
            catch (Exception Ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception in font load. Error code: 1006.\n\nMessage: " + Ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Writes the engine font bytes unchanged to a GUID-named .ttf file and loads it from
        /// memory. UnloadFonts deletes the file later.
        /// </summary>
        private void AddEngineFont(byte[] fontData)
        {

            var FontID = Guid.NewGuid();

            // Write embedded font data to temporary file
            string tempFontFile = GetTemporaryFontDir() + "\\" + FontID + ".ttf";
            File.WriteAllBytes(tempFontFile, fontData);

            LoadEngineFont(tempFontFile);

        }
        
        /// <summary>
        /// Releases what ProcessFonts loaded, in this order: memory fonts and their temp copies,
        /// unpacked subset files, cached memory fonts (their files are kept), then Type 1 fonts.
        /// Each table walked here is cleared, so a second call finds nothing to release.
        /// </summary>
        public void UnloadFonts()
        {
            foreach (var loadedFontInfo in _loadedFontList.Keys)
            {
                RemoveFontMemResourceEx((IntPtr)_loadedFontList[loadedFontInfo]);
                if (File.Exists(loadedFontInfo.ToString()))
                {
                    File.Delete(loadedFontInfo.ToString());
                }
            }
            _loadedFontList.Clear();
            
            foreach (var loadedSubsetFontinfo in _subsetFontList.Values)
            {
                if (File.Exists(loadedSubsetFontinfo.ToString()))
                {
                    File.Delete(loadedSubsetFontinfo.ToString());
                }
            }
            _subsetFontList.Clear();

            foreach (var loadedCacheFontInfo in _loadedCacheFontList.Keys)
            {
                RemoveFontMemResourceEx((IntPtr)_loadedCacheFontList[loadedCacheFontInfo]);
            }
            _loadedCacheFontList.Clear();
            UnloadType1Fonts();
        }

    }
}
