using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using TWUIFramework.Forms;

namespace TSAddinInCS
{
    internal class FontHandler
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate IntPtr AllocProc(int size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate void FreeProc(IntPtr memBlock);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate IntPtr ReallocProc(IntPtr memBlock, IntPtr size);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, [System.Runtime.InteropServices.In] ref uint pcFonts);
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool RemoveFontMemResourceEx(IntPtr fh);
        [DllImport("FontSub.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern uint MergeFontPackage(byte[] puchMergeFontBuffer, uint ulMergeFontBufferSize, byte[] puchFontPackageBuffer, uint ulFontPackageBufferSize, out IntPtr ppuchDestBuffer, out uint pulDestBufferSize, out uint pulBytesWritten, short usMode, AllocProc lpfnAllocate, ReallocProc lpfnReAllocate, FreeProc lpfnFree, IntPtr lpvReserved);

        private static Hashtable _subsetFontList = new Hashtable(); //<readable_filename, filename_on_disk>
        private static Hashtable _deltaFontList = new Hashtable(); //<readable_filename, queue(filename_on_disk)>

        private static Hashtable _loadedEngineFontList = new Hashtable(); //<filename_on_disk, GdiFont_handle>
        private static Hashtable _loadedSubsetFontList = new Hashtable(); //<filename_on_disk, GdiFont_handle>

        private static List<string> _engineFontList = new List<string>(); //list of filename on disk

        private static object _lockDeltaFont = new object();

        /// <summary>
        /// Writes a specific Engine font to the spool folder so it can be loaded
        /// for GDI text drawing by LoadFonts()
        /// </summary>
        /// <param name="fontData"></param>
        public static void AddEngineFont(byte[] fontData)
        {
            // A new GUID name means each call writes a separate file, even when the bytes match an
            // earlier font.
            Guid g = Guid.NewGuid();
            string fontFilenameOnDisk = (TSPrintAddin.GetTSPrintSpoolFolder()) + "\\" + g + ".ttf";
            File.WriteAllBytes(fontFilenameOnDisk, fontData);
            _engineFontList.Add(fontFilenameOnDisk);
        }

        /// <summary>
        /// Writes a specific subset font to the spool folder so it can be loaded for GDI text drawing by LoadFonts(). The subset font must be
        /// an original master subset font.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="fontData"></param>
        public static void AddSubsetFont(String index, byte[] fontData)
        {
            try
            {
                string fontFilenameOnDisk = GetSubsetFontPath(index);
                AllocProc mergeFontProcAlloc = new AllocProc(Marshal.AllocHGlobal);
                // Reallocating from a null pointer must behave like a fresh allocation, so that
                // case is sent to AllocHGlobal rather than ReAllocHGlobal.
                ReallocProc mergeFontProcReAlloc = new ReallocProc((p, c) => p == IntPtr.Zero
                      ? Marshal.AllocHGlobal(c)
                      : Marshal.ReAllocHGlobal(p, c));
                FreeProc mergeFontProcFree = new FreeProc(Marshal.FreeHGlobal);

                IntPtr outBuffer = IntPtr.Zero;
                uint outBufferSize;
                uint outWritten;
                // Mode 1 expands a master subset package with no base font, so the merge buffer is
                // null with size 0. A return value of 0 means success, and the output is then in
                // an HGlobal block made by the allocator callbacks.
                if (MergeFontPackage(null, 0, fontData, (uint)fontData.Length, out outBuffer, out outBufferSize, out outWritten, 1, mergeFontProcAlloc, mergeFontProcReAlloc, mergeFontProcFree, IntPtr.Zero) == 0)
                {
                    byte[] result = new byte[outWritten];
                    Marshal.Copy(outBuffer, result, 0, (int)outWritten);
                    if (File.Exists(fontFilenameOnDisk)) File.Delete(fontFilenameOnDisk);
                    File.WriteAllBytes(fontFilenameOnDisk, result);
                    // The output block came from mergeFontProcAlloc (AllocHGlobal), so FreeHGlobal
                    // is the matching release.
                    Marshal.FreeHGlobal(outBuffer);
                }
                else
                {
                    // When the merge fails, the received bytes are written unchanged, and the
                    // index is still registered below.
                    File.WriteAllBytes(fontFilenameOnDisk, fontData);//When given a base font, and fail at the above FontSub call due to error, just write out
                    //the base font file instead
                }
                // Re-adding an index overwrites its file and keeps the first mapping, because the
                // path depends only on the index.
                if (!_subsetFontList.ContainsKey(index))
                    _subsetFontList.Add(index, fontFilenameOnDisk);
            }
            catch (Exception ex)
            {
                TwMessageBox.Show("Exception in font load.\n Message: " + ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Builds the spool folder path for a subset font and makes sure it stays inside the spool folder.
        /// </summary>
        private static string GetSubsetFontPath(String index)
        {
            string spoolFolder = TSPrintAddin.GetTSPrintSpoolFolder();
            string fontFilenameOnDisk = spoolFolder + "\\" + index + ".ttf";
            string baseFull = Path.GetFullPath(spoolFolder + "\\");
            string fileFull = Path.GetFullPath(fontFilenameOnDisk);
            // The trailing separator in baseFull makes the prefix test stop at a folder boundary,
            // so a sibling such as "Spool2" never passes for "Spool". An index like "..\x"
            // resolves outside the folder and is rejected. The length test rejects a path that
            // resolves to the spool folder itself.
            if (!fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) || fileFull.Length <= baseFull.Length)
                throw new ArgumentException("Invalid subset font name: " + index);
            return fontFilenameOnDisk;
        }

        /// <summary>
        /// Queues a fontdelta file for a specified master subset font. The delta is merged when LoadFonts() is called
        /// before using the subset font for rendering.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="fontData"></param>
        public static void AddDeltaFont(String index, byte[] fontData)
        {
            try
            {
                lock (_lockDeltaFont)
                {
                    //Write out the fontData to a temp place and place it on a queue in the dictionary
                    String tmpFile = TSPrintAddin.GetTSPrintSpoolFolder() + "\\" + Guid.NewGuid() + ".ttf";
                    // The delta is kept on disk until UpdateSubsetWithDelta reads it at load time.
                    File.WriteAllBytes(tmpFile, fontData);

                    //Find the queue by index/fontname
                    Queue que = new Queue();
                    // Every delta for an index is collected in one queue, in arrival order. Taking
                    // the queue out and adding it back leaves the same queue under the key.
                    if (_deltaFontList.ContainsKey(index))
                    {
                        que = (Queue)_deltaFontList[index];
                        _deltaFontList.Remove(index);
                    }
                    que.Enqueue(tmpFile);
                    
                    _deltaFontList.Add(index, que);
                }
            }
            catch (Exception ex)
            {
                TwMessageBox.Show("Exception in font load.\n Message: " + ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Merge specified delta font (fontData) into a specified master subset file (index)
        /// </summary>
        /// <param name="index"></param>
        /// <param name="fontData"></param>
        private static void MergeDeltaFont(String index, byte[] fontData)
        {
            try
            {
                AllocProc mergeFontProcAlloc = new AllocProc(Marshal.AllocHGlobal);
                ReallocProc mergeFontProcReAlloc = new ReallocProc((p, c) => p == IntPtr.Zero
                      ? Marshal.AllocHGlobal(c)
                      : Marshal.ReAllocHGlobal(p, c));
                FreeProc mergeFontProcFree = new FreeProc(Marshal.FreeHGlobal);

                IntPtr outBuffer = IntPtr.Zero;
                uint outBufferSize;
                uint outWritten;

                // This lookup returns null when the index has never been registered.
                String fontFilenameOnDisk = (String)_subsetFontList[index];

                if (fontFilenameOnDisk == null)
                {
                    // A delta only takes effect if AddSubsetFont has already registered its index;
                    // otherwise the delta is dropped.
                    return; //A delta font without a base subset font will just be ignored.
                }

                byte[] baseData = File.ReadAllBytes(fontFilenameOnDisk);

                // Mode 2 applies a delta package to the existing merged font. The result replaces
                // the file, so each later delta builds on every earlier one.
                if (MergeFontPackage(baseData, (uint)baseData.Length, fontData, (uint)fontData.Length, out outBuffer, out outBufferSize, out outWritten, 2, mergeFontProcAlloc, mergeFontProcReAlloc, mergeFontProcFree, IntPtr.Zero) == 0)
                {
                    byte[] result = new byte[outWritten];
                    Marshal.Copy(outBuffer, result, 0, (int)outWritten);
                    if (File.Exists(fontFilenameOnDisk))
                    {
                        File.Delete(fontFilenameOnDisk);
                    }
                    File.WriteAllBytes(fontFilenameOnDisk, result);
                    Marshal.FreeHGlobal(outBuffer);
                }
            }
            catch (Exception ex)
            {
                TwMessageBox.Show("Exception in font load.\nMessage: " + ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Loads all delta and subset fonts specified and merges them down. UnloadFonts() must be called when the fonts are no longer needed.
        /// </summary>
        public static void LoadFonts()
        {
            // Deltas must be merged before the subset files are read and registered, or GDI would
            // get fonts without the latest glyphs.
            UpdateSubsetWithDelta();
            LoadEngineFonts();
            LoadSubsetFonts();
        }

        /// <summary>
        /// Updates subset fonts with delta information received from server
        /// </summary>
        private static void UpdateSubsetWithDelta()
        {
            try
            {
                // This shares the lock with AddDeltaFont, so no delta can be queued while the
                // queues are being drained.
                lock (_lockDeltaFont)
                {
                    foreach (string index in _deltaFontList.Keys)
                    {
                        Queue que = (Queue)_deltaFontList[index];
                        // Deltas are dequeued in the order they arrived, because each merge
                        // depends on the result of the previous one. Draining the queue means a
                        // later LoadFonts call does not apply the same delta twice.
                        while (que.Count > 0)
                        {
                            String fontFilenameOnDisk = (String)que.Dequeue();
                            // MergeDeltaFont reports its own errors, so one failed merge does not
                            // stop the loop. A failure to read a delta file here ends the whole
                            // pass.
                            MergeDeltaFont(index, File.ReadAllBytes(fontFilenameOnDisk));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TwMessageBox.Show("Exception in font load.\nMessage: " + ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Loads all subset fonts thatis set for loading by AddSubsetFont earlier
        /// </summary>
        private static void LoadSubsetFonts()
        {
            try
            {
                foreach (String filenameOnDisk in _subsetFontList.Values)
                {
                    // load font file into a byte array
                    byte[] font = File.ReadAllBytes(filenameOnDisk);

                    // get a pointer to unmanaged memory where the
                    // font data will be copied to
                    IntPtr pointerToMem = Marshal.AllocHGlobal(font.Length);

                    // copy the font data to the unmanaged memory
                    Marshal.Copy(font, 0, pointerToMem, font.Length);

                    // register the font with GDI subsystem
                    uint fontsInstalled = 0;
                    // AddFontMemResourceEx copies the font data, so the unmanaged buffer can be
                    // freed right after the call. The fonts are private to this process.
                    IntPtr gdiFontHandle = AddFontMemResourceEx(pointerToMem, (uint)font.Length, IntPtr.Zero, ref fontsInstalled);
                    Marshal.FreeHGlobal(pointerToMem);

                    // Only the first handle for each file is kept until UnloadSubsetFonts clears
                    // the table.
                    if (!_loadedSubsetFontList.ContainsKey(filenameOnDisk))
                        _loadedSubsetFontList.Add(filenameOnDisk, gdiFontHandle);
                }
            }
            catch (Exception ex)
            {
                TwMessageBox.Show("Exception in font load.\nMessage: " + ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Loads all Engine fonts that is set for loading by AddEngineFont earlier
        /// </summary>
        private static void LoadEngineFonts()
        {
            try
            {
                // The engine list is never cleared, so every LoadFonts call registers each engine
                // font written so far.
                foreach (String filenameOnDisk in _engineFontList)
                {
                    // load font file into a byte array
                    byte[] font = File.ReadAllBytes(filenameOnDisk);

                    // get a pointer to unmanaged memory where the
                    // font data will be copied to
                    IntPtr pointerToMem = Marshal.AllocHGlobal(font.Length);

                    // copy the font data to the unmanaged memory
                    Marshal.Copy(font, 0, pointerToMem, font.Length);

                    // register the font with GDI subsystem
                    uint fontsInstalled = 0;
                    // The handle is kept so that UnloadEngineFonts can release this registration
                    // later.
                    IntPtr gdiFontHandle = AddFontMemResourceEx(pointerToMem, (uint)font.Length, IntPtr.Zero, ref fontsInstalled);

                    if (!_loadedEngineFontList.ContainsKey(filenameOnDisk))
                        _loadedEngineFontList.Add(filenameOnDisk, gdiFontHandle);

                    Marshal.FreeHGlobal(pointerToMem);
                }
            }
            catch (Exception ex)
            {
                TwMessageBox.Show("Exception in font load.\nMessage: " + ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Releases any Engine fonts until LoadFonts() is called again.
        /// </summary>
        private static void UnloadEngineFonts()
        {
            // All keys are visited before the table is cleared, so every stored handle is passed
            // to RemoveFontMemResourceEx.
            foreach (string filenameOnDisk in _loadedEngineFontList.Keys)
            {
                RemoveFontMemResourceEx((IntPtr)_loadedEngineFontList[filenameOnDisk]);
            }
            _loadedEngineFontList.Clear();
        }

        /// <summary>
        /// Releases any Engine and subset fonts until LoadFonts() is called again.
        /// </summary>
        public static void UnloadFonts()
        {
            // The files on disk and the subset and engine lists stay in place, so LoadFonts can
            // register the same fonts again.
            UnloadEngineFonts();
            UnloadSubsetFonts();
        }

        /// <summary>
        /// Releases any subset fonts until LoadFonts() is called again.
        /// </summary>
        private static void UnloadSubsetFonts()
        {
            foreach (string filenameOnDisk in _loadedSubsetFontList.Keys)
            {
                RemoveFontMemResourceEx((IntPtr)_loadedSubsetFontList[filenameOnDisk]);
            }
            _loadedSubsetFontList.Clear();
        }
    }
}
