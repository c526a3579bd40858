/*
 * Takes a print job that arrives in pieces and prints it on a background thread: a DEVMODE block,
 * then one EMF or JPEG page at a time (optionally 7-Zip packed and/or run through a native
 * decompressor), plus per-page DEVMODE changes and fonts. SetDevMode must come first: it copies
 * the DEVMODE, reads registry settings and starts Print, either on its own thread or through
 * PrintJobThread's static queue so jobs print one after another. AddEMFPage writes each page into
 * the spool folder, enqueues a MetafilePageInfo in _emfPageQueue and signals _pageWaitHandle, plus
 * _firstPageWaitHandle for the first page. PrintPage, called by PrintDocument on the printing
 * thread, blocks on those handles, skips pages outside _printRange, draws the rest and deletes
 * their files. Fonts are unloaded and per-page DEVMODE copies freed in pd_EndPrint, or in
 * DeletePagesQueue when the dialog is cancelled.
 */
using System;
using System.Threading;
using System.Collections;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using TSAddinInCS.EMFSupport;

using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using TSAddinInCS.PrintingHelper;
using System.Reflection;
using System.Linq;
using SevenZip;
using System.Windows.Forms;

namespace TSAddinInCS
{
    /// <summary>
    /// One instance serves one job: the caller feeds it through the Set methods, AddDevMode and
    /// AddEMFPage, while its own printing thread consumes what they produce.
    /// </summary>
    internal class MetafilePrinter
    {
        #region fields

        /// <summary>
        /// Created in AddEMFPage for the first page, or whenever it is still null; every page file
        /// goes through ProcessFonts, and UnloadFonts runs at the end of the job.
        /// </summary>
        private MetafileFontHandler _fontHandler;
        /// <summary>
        /// Auto-reset, so one Set releases exactly one waiter and several pages enqueued with
        /// nobody waiting collapse into a single signal; for this reason every waiting path checks
        /// the queue count before or after waiting.
        /// </summary>
        private EventWaitHandle _pageWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Set only when the first page is enqueued; Print waits on it up to 600000 ms (ten
        /// minutes) so the print dialog can show that page as a preview.
        /// </summary>
        private EventWaitHandle _firstPageWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Set from the registry in LoadRegistrySettings; when true, SetDevMode routes the job
        /// through PrintJobThread instead of starting Print directly.
        /// </summary>
        private bool _printInOrder;
        /// <summary>
        /// Registry default; when true, AddEMFPage converts every page to JPEG as it arrives, and
        /// only the JPEG reaches the queue.
        /// </summary>
        private bool _printAsImage;
        /// <summary>
        /// Turned on when the registry value is "1" or missing; Print then merges selected fields
        /// of the incoming DEVMODE into the target printer's own DEVMODE through CopyDevMode.
        /// </summary>
        private bool _mapPrinterSettings;
        /// <summary>
        /// When true, and no print dialog is requested and _printerFunction is neither 4 nor 5,
        /// Print opens the printer properties dialog before printing.
        /// </summary>
        private bool _showPrinterOptions;
        private bool _showPrinterDialog;
        /// <summary>
        /// When true (and IsRedirectedEMFPrinter is false), PrintPage may draw pages into a
        /// rectangle shrunk by the hard margins instead of at their natural size.
        /// </summary>
        private bool _fitToPage;
        /// <summary>
        /// 1-based number of the page being handled, starting at 0. MoveToNextPrintSelected raises
        /// it for each page it takes and HasNextPrintSelected for each page it skips, so it stays
        /// equal to the count of pages removed from the queue; it is compared with _printRange and
        /// used for the _devModeChanged lookup.
        /// </summary>
        private int _currentPrintingPage;
        /// <summary>
        /// Copied from the print dialog after it closes; PrintPage then converts EMF pages to JPEG
        /// at print time. Stays false when no dialog is shown.
        /// </summary>
        private bool _dialogPrintAsImage;
        /// <summary>
        /// Read by AddEMFPage for every page: when true, page bytes go through the native
        /// DecompressEMF step in MetafileDecompress.
        /// </summary>
        private bool _useJpegCompression;
        /// <summary>
        /// Read by AddEMFPage and AddFontToCache: when true, incoming bytes are a 7-Zip archive
        /// whose first entry holds the data.
        /// </summary>
        private bool _useZipCompression;
        /// <summary>
        /// Per instance: guards Load7z so the library path is set once per job.
        /// </summary>
        private bool _is7zloaded;

        /// <summary>
        /// FIFO of MetafilePageInfo: AddEMFPage on the caller's thread is the producer and the
        /// printing thread the consumer. Enqueue and Dequeue go through Queue.Synchronized
        /// wrappers, which all lock the same SyncRoot.
        /// </summary>
        private Queue _emfPageQueue = new Queue();
        /// <summary>
        /// An empty name means the PrintDocument's default printer, looked up again in Print unless
        /// _printerFunction is 5.
        /// </summary>
        private string _printerName = "";
        /// <summary>
        /// Keys are uint page numbers and values are unmanaged DEVMODE copies owned by this
        /// instance until FreeDevModeChanges.
        /// </summary>
        private Hashtable _devModeChanged = new Hashtable();

        private string _documentName = "document";
        /// <summary>
        /// Set by SetPrinterName. The value 5 applies the job DEVMODE unchanged and skips the
        /// default-printer lookup; 4 and 5 both suppress the printer properties dialog.
        /// </summary>
        private ushort _printerFunction = 1;

        /// <summary>
        /// Page selection in the form parsed by IsPagePrintSelected, filled from the print dialog;
        /// empty selects every page.
        /// </summary>
        private string _printRange = "";
        /// <summary>
        /// Passed to each MetafileFontHandler created for this job.
        /// </summary>
        private string _jobId = "";
        /// <summary>
        /// When true, PrintPage always draws at the page origin and never applies the fit-to-page
        /// rectangle.
        /// </summary>
        internal bool IsRedirectedEMFPrinter;
        /// <summary>
        /// Checked only once, at the start of Print; setting it later does not stop a job that is
        /// already printing.
        /// </summary>
        internal bool Canceled;

        #endregion

        #region constructor
        /// <summary>
        /// Public construction always supplies a job id, because the parameterless constructor
        /// below is private.
        /// </summary>
        internal MetafilePrinter(string JobId)
        {
            _jobId = JobId;
        }

        private MetafilePrinter()
        {

        }
        #endregion

        #region DevMode structs

        /// <summary>
        /// Unmanaged copy of the job DEVMODE made in SetDevMode, or IntPtr.Zero when none arrived;
        /// Print applies it and PrintPage frees it when printing stops.
        /// </summary>
        private IntPtr _devMode
        {
            get;
            set;
        }

        /// <summary>
        /// Managed mirror of the Win32 DEVMODE layout with no padding; PtrToStructure and
        /// StructureToPtr map fields by their order, so it must match the native structure field
        /// for field. Only these public fields are read and written; driver-private bytes after
        /// them are left untouched.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string pDeviceName;
            public Int16 dmSpecVersion;
            public Int16 dmDriverVersion;
            public Int16 dmSize;
            public Int16 dmDriverExtra;
            public Int32 dmFields;
            public Int16 dmOrientation;
            public Int16 dmPaperSize;
            public Int16 dmPaperLength;
            public Int16 dmPaperWidth;
            public Int16 dmScale;
            public Int16 dmCopies;
            public Int16 dmDefaultSource;
            public Int16 dmPrintQuality;
            public Int16 dmColor;
            public Int16 dmDuplex;
            public Int16 dmYResolution;
            public Int16 dmTTOption;
            public Int16 dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string dmFormName;
            public Int16 dmUnusedPadding;
            public Int32 dmBitsPerPel;
            public Int32 dmPelsWidth;
            public Int32 dmPelsHeight;
            public Int32 dmNup;
            public Int32 dmDisplayFrequency;
            public Int32 dmICMMethod;
            public Int32 dmICMIntent;
            public Int32 dmMediaType;
            public Int32 dmDitherType;
            public Int32 dmReserved1;
            public Int32 dmReserved2;
            public Int32 dmPanningWidth;
            public Int32 dmPanningHeight;
        }

        /// <summary>
        /// Same field layout as DEVMODE above.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class DEVMODE_SPOOL
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string pDeviceName;
            public Int16 dmSpecVersion;
            public Int16 dmDriverVersion;
            public Int16 dmSize;
            public Int16 dmDriverExtra;
            public Int32 dmFields;
            public Int16 dmOrientation;
            public Int16 dmPaperSize;
            public Int16 dmPaperLength;
            public Int16 dmPaperWidth;
            public Int16 dmScale;
            public Int16 dmCopies;
            public Int16 dmDefaultSource;
            public Int16 dmPrintQuality;
            public Int16 dmColor;
            public Int16 dmDuplex;
            public Int16 dmYResolution;
            public Int16 dmTTOption;
            public Int16 dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string dmFormName;
            public Int16 dmUnusedPadding;
            public Int32 dmBitsPerPel;
            public Int32 dmPelsWidth;
            public Int32 dmPelsHeight;
            public Int32 dmNup;
            public Int32 dmDisplayFrequency;
            public Int32 dmICMMethod;
            public Int32 dmICMIntent;
            public Int32 dmMediaType;
            public Int32 dmDitherType;
            public Int32 dmReserved1;
            public Int32 dmReserved2;
            public Int32 dmPanningWidth;
            public Int32 dmPanningHeight;
        }

        #endregion

        #region font loading functions
        /// <summary>
        /// Installs font data from memory for the current process; LoadSystemFont calls it with a
        /// buffer holding a whole font file.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, [System.Runtime.InteropServices.In] ref uint pcFonts);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool RemoveFontMemResourceEx(IntPtr fh);
        #endregion

        /// <summary>
        /// CopyDevMode uses this to turn the HGLOBAL DEVMODE handle from
        /// PrinterSettings.GetHdevmode into a pointer it can read and overwrite.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        #region PrintJobThread 

        /// <summary>
        /// Static job queue shared by all instances, so jobs started with print-in-order come out
        /// one at a time in the order they were added.
        /// </summary>
        private class PrintJobThread
        {
            static Queue _threadPool = new Queue();
            /// <summary>
            /// True only while a StartPrinterThread call is draining the queue.
            /// </summary>
            static bool _isStarted = false;

            // Callers run one after another, so only one drainer runs at a time. Jobs added
            // while it runs are picked up by the same loop or by the caller that waits next.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            internal static void StartPrinterThread()
            {
                if (_isStarted == true)
                    return;

                _isStarted = true;
                while (((Queue)Queue.Synchronized(_threadPool)).Count > 0)
                {
                    ((MetafilePrinter)((Queue)Queue.Synchronized(_threadPool)).Dequeue()).Print();
                    // PrintDocument.Print runs to completion inside Print, so one job is finished
                    // before this 200 ms pause and the next dequeue.
                    Thread.Sleep(200);
                }
                _isStarted = false;
            }

            /// <summary>
            /// Only enqueues; SetDevMode starts a separate thread that calls StartPrinterThread to
            /// drain the queue.
            /// </summary>
            internal static void AddJob(MetafilePrinter metafilePrinter)
            {
                ((Queue)Queue.Synchronized(_threadPool)).Enqueue(metafilePrinter);
            }
        }
        #endregion

        #region print functions
        /// <summary>
        /// Runs on its own thread for the whole job: picks the printer, applies the DEVMODE,
        /// optionally shows properties or print dialog, then calls PrintDocument.Print, which keeps
        /// calling PrintPage until a page reports no more pages. Errors are shown in a message box,
        /// not rethrown.
        /// </summary>
        private void Print()
        {
            try
            {
                if (this.Canceled) return;

                PrintDocument pd = new PrintDocument();
                // Target path for a preview JPEG; used only when the dialog's first page is an
                // EMF.
                String tmpFilename = TSPrintAddin.GetTSPrintSpoolFolder() + "\\" + Guid.NewGuid() + ".jpg";

                if (_documentName != null)
                    pd.DocumentName = _documentName;

                PrintController pc;

                // An explicit printer name takes precedence over the default printer.
                if (_printerName != null && !_printerName.Equals(""))
                {
                    pd.PrinterSettings.PrinterName = _printerName;
                    TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> printer name: " + _printerName, TWLogging.LogLevel.INFO, true);
                }
                else if (_printerFunction != 5)
                {
                    // PrinterSettings starts on the default printer; when its name is empty,
                    // PrintingHelper.GetDefaultPrinter is tried instead, and the name stays empty
                    // if that also fails.
                    String defaultPrinter = pd.PrinterSettings.PrinterName;
                    TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> print to printer (1): " + defaultPrinter, TWLogging.LogLevel.INFO, true);
                    if (defaultPrinter == null || defaultPrinter.Trim().Equals(""))
                    {
                        defaultPrinter = TSAddinInCS.PrintingHelper.PrintingHelper.GetDefaultPrinter();
                        TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> print to printer (2): " + defaultPrinter, TWLogging.LogLevel.INFO, true);
                        if (defaultPrinter != null && !defaultPrinter.Trim().Equals(""))
                        {
                            pd.PrinterSettings.PrinterName = defaultPrinter;
                        }
                    }
                }

                // With _printerFunction 5 the job DEVMODE replaces the printer's settings as-is;
                // otherwise, if mapping is on, only the fields CopyDevMode copies are taken over.
                if (_devMode != IntPtr.Zero && _printerFunction == 5)
                {
                    TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> print no dialog, set devmode", TWLogging.LogLevel.INFO, true);

                    pd.PrinterSettings.DefaultPageSettings.SetHdevmode(_devMode);
                    pd.PrinterSettings.SetHdevmode(_devMode);
                }
                else if (_devMode != IntPtr.Zero && _mapPrinterSettings)
                {
                    TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> map settings start", TWLogging.LogLevel.INFO, true);

                    // GetHdevmode returns a fresh handle holding the target printer's DEVMODE;
                    // CopyDevMode writes the merged values into that same memory.
                    IntPtr currentHdevmode = pd.PrinterSettings.GetHdevmode();
                    IntPtr newHdevMode = CopyDevMode(pd.PrinterSettings.PrinterName, _devMode, currentHdevmode);
                    pd.PrinterSettings.DefaultPageSettings.SetHdevmode(newHdevMode);
                    pd.PrinterSettings.SetHdevmode(newHdevMode);

                    TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> printDialog.GetPrinterSettings -> settings.Copies:" + pd.PrinterSettings.Copies, TWLogging.LogLevel.INFO, true);
                    TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> printDialog.GetPrinterSettings -> settings.LandscapeAngle:" + pd.PrinterSettings.LandscapeAngle, TWLogging.LogLevel.INFO, true);

                    TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> map settings end", TWLogging.LogLevel.INFO, true);

                    Marshal.FreeHGlobal(currentHdevmode);
                }


                // Opens the printer's own properties dialog on pd.PrinterSettings, using a
                // never-shown topmost form's handle as the owner window.
                if (_showPrinterOptions && !_showPrinterDialog && _printerFunction != 4 && _printerFunction != 5)
                {
                    System.Windows.Forms.Form f = new Form();
                    f.StartPosition = FormStartPosition.CenterScreen;
                    f.TopMost = true;
                    TSAddinInCS.PrintEngine.OpenPrinterPropertiesDialog(pd.PrinterSettings, f.Handle);
                }

                if (this._showPrinterDialog)
                {
                    // MetafilePrintMethod and MetafileSettings configure TwPrintDialog for this
                    // path; the dialog's result later replaces pd.PrinterSettings.
                    TwPrintDialog printDialog = new TwPrintDialog();
                    printDialog.MetafilePrintMethod = true;

                    printDialog.SetPrinterSettings(pd.PrinterSettings);
                    printDialog.MetafileSettings = pd.PrinterSettings;

                    //wait for adding emf page and preview image to queue
                    this._firstPageWaitHandle.WaitOne(600000, false);


                    // ToArray copies the queue, so the first page is read for the preview without
                    // being removed and is still printed by PrintPage.
                    if (_emfPageQueue.Count > 0)
                    {
                        MetafilePageInfo metafilePageInfo = (MetafilePageInfo)Queue.Synchronized(_emfPageQueue).ToArray().GetValue(0);
                        printDialog.MetaFileDocumentName = _documentName;
                        // A JPEG page is shown from its own file; an EMF page is first rendered to
                        // the temporary JPEG at tmpFilename.
                        if (metafilePageInfo.IsImage)
                        {
                            printDialog.MetafilePreviewImage = Image.FromFile(metafilePageInfo.MetafilePath);
                            printDialog.MetafilePreviewImagePath = metafilePageInfo.MetafilePath;
                        }
                        else
                        {
                            this.SaveMetafileAsJPEG(metafilePageInfo.MetafilePath, ref tmpFilename);
                            printDialog.MetafilePreviewImage = Image.FromFile(tmpFilename);
                            printDialog.MetafilePreviewImagePath = tmpFilename;
                        }
                    }

                    DialogResult result = (new WindowPositionHandler()).ShowDialogExt(printDialog);

                    // The preview image is released and detached from the dialog before printing
                    // continues, so its file can be deleted.
                    if (printDialog.MetafilePreviewImage != null)
                        printDialog.MetafilePreviewImage.Dispose();
                    printDialog.MetafilePreviewImage = null;
                    // The dialog's print-as-image choice decides whether PrintPage converts EMF
                    // pages while printing.
                    this._dialogPrintAsImage = printDialog.MetafilePrintAsImage;

                    // On cancel nothing is printed; DeletePagesQueue runs on a separate thread
                    // because further pages may still be arriving and must be removed as they
                    // come.
                    if (result == DialogResult.Cancel)
                    {
                        Thread t = new Thread(DeletePagesQueue);
                        t.Start();
                        return;
                    }
                    else
                    {
                        // The printer, copies and orientation chosen in the dialog replace the
                        // earlier settings, and the selected page list becomes _printRange.
                        pd.PrinterSettings = printDialog.GetPrinterSettings();
                        TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> printDialog.GetPrinterSettings -> settings.Copies:" + pd.PrinterSettings.Copies, TWLogging.LogLevel.INFO, true);
                        TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> printDialog.GetPrinterSettings -> settings.LandscapeAngle:" + pd.PrinterSettings.LandscapeAngle, TWLogging.LogLevel.INFO, true);
                        this._printRange = printDialog.MetaFileSelectedPages;
                    }
                }

                // StandardPrintController prints without showing a progress dialog.
                pc = new StandardPrintController();
                pd.PrintController = pc;
                // PrintDocument raises PrintPage again for as long as the handler sets
                // HasMorePages, then raises EndPrint once.
                pd.PrintPage += new PrintPageEventHandler(this.PrintPage);
                pd.EndPrint += new PrintEventHandler(pd_EndPrint);

                try
                {
                    // Blocks this thread until the last page has been drawn, including every wait
                    // in PrintPage for pages still being received.
                    pd.Print();
                }
                catch (Exception _e)
                {
                    // The last Win32 error picks the message: 0 shows nothing, 6 or a "No printers
                    // are installed" exception message shows the no-printer notice, anything else
                    // shows the exception details.
                    int _errCode = Marshal.GetLastWin32Error();
                    switch (_errCode)
                    {
                        case 0:
                            break;
                        case 6:
                            TWUIFramework.Forms.TwMessageBox.Show("No printers are installed.\n\nPlease use the Control Panel to select a default printer.", "TSPrint Client");
                            break;
                        default:
                            if (_e.Message.Contains("No printers are installed"))
                            {
                                TWUIFramework.Forms.TwMessageBox.Show("No printers are installed.\n\nPlease use the Control Panel to select a default printer.", "TSPrint Client");
                            }
                            else
                            {
                                TWUIFramework.Forms.TwMessageBox.Show("Exception on printing page start.\n\nMessage: " + _e.Message + "\n\nError code: " + _errCode + " (" + Marshal.GetHRForLastWin32Error() + ")" + "\n\nStack trace: " + _e.StackTrace, "TSPrint Client Error");
                            }
                            break;
                    }
                }

            }
            catch (Exception e)
            {
                // Same message choice as the inner catch, applied to failures before printing
                // starts; the details are also written to the log.
                int _errCode = Marshal.GetLastWin32Error();
                if (_errCode == 6 || e.Message.Contains("No printers are installed"))
                {
                    TWUIFramework.Forms.TwMessageBox.Show("No printers are installed.\n\nPlease use the Control Panel to select a default printer.", "TSPrint Client");
                }
                else
                {
                    TWUIFramework.Forms.TwMessageBox.Show("Exception on printing page start.\n\nMessage: " + e.Message + "\n\nError code: " + _errCode + " (" + Marshal.GetHRForLastWin32Error() + ")" + "\n\nStack trace: " + e.StackTrace, "TSPrint Client Error");
                }
                TWLogging.ZalvaTra.Instance.Debug("Exception on start printing.\n\nMessage: " + e.Message + "\n\nError code: " + _errCode + " (" + Marshal.GetHRForLastWin32Error() + ")", TWLogging.LogLevel.INFO, true);
            }
        }

        /// <summary>
        /// Stores a DEVMODE that ChangeDevMode applies when printing reaches pageNumber. Null or
        /// empty data is ignored; a second DEVMODE for the same page makes Hashtable.Add throw to
        /// the caller.
        /// </summary>
        internal void AddDevMode(ref byte[] devMode, uint pageNumber)
        {
            if (devMode == null || devMode.Length == 0)
                return;

            // The unmanaged copy is kept for the rest of the job, because ChangeDevMode hands the
            // pointer straight to SetHdevmode; FreeDevModeChanges frees it when the job ends.
            IntPtr wrappedDevMode = Marshal.AllocHGlobal(devMode.Length);
            Marshal.Copy(devMode, 0, wrappedDevMode, devMode.Length);

            this._devModeChanged.Add(pageNumber, wrappedDevMode);
            TWLogging.ZalvaTra.Instance.Debug("AddDevMode: pageNumber: " + pageNumber + ", devMode: " + devMode.Length, TWLogging.LogLevel.INFO, true);
        }

        /// <summary>
        /// Deletes metafiles and tmp files stored in queue if printing crashed or generate pdf from metafile
        /// </summary>
        private void DeletePagesQueue()
        {
            // Each pass removes at most one page, then sleeps 100 ms and takes 100 ms off the
            // 60000 ms budget, so the loop runs at most 600 passes. For example, a 10-page job
            // already fully queued needs at least ten passes, about one second, before the last
            // page is seen.
            bool printCompleted = false;
            int printTimeout = 60000;
            int waitInterval = 100;

            // The loop keeps running until the last page is seen or the 60 second timeout has
            // passed.
            while (printCompleted == false && printTimeout > 0)
            {
                if (_emfPageQueue.Count > 0)
                {
                    MetafilePageInfo metafilePageInfo = (MetafilePageInfo)Queue.Synchronized(_emfPageQueue).Dequeue();
                    printCompleted = metafilePageInfo.IsLastPage;

                    if (File.Exists(metafilePageInfo.MetafilePath))
                    {
                        try { File.Delete(metafilePageInfo.MetafilePath); }
                        catch (Exception) { }
                    }
                }

                Thread.Sleep(waitInterval);
                printTimeout -= waitInterval;
            }

            try
            {
                // Any failure here is swallowed, including a null handler when no page ever
                // arrived.
                _fontHandler.UnloadFonts();
            }
            catch (Exception) { }
            FreeDevModeChanges();
        }

        /// <summary>
        /// Processes registry settings
        /// </summary>
        private void LoadRegistrySettings()
        {
            // Only _printAsImage is reset to false; the other flags are only ever switched on, so
            // they start from their false field defaults.
            _printAsImage = false;
            RegistryInfo registryInfo = new RegistryInfo();
            if (registryInfo.GetDefaultPrintasImage() == "1") _printAsImage = true;
            if (registryInfo.GetDefaultPrintInOrder() == true) _printInOrder = true;
            // A missing map-settings value (null) counts as on, the same as "1".
            if (registryInfo.GetMapSettingse() == "1" || registryInfo.GetMapSettingse() == null) _mapPrinterSettings = true;
            if (registryInfo.GetPrinterOptions() == "1") _showPrinterOptions = true;
            if (registryInfo.GetFitTOpage() == "1") _fitToPage = true;

            TWLogging.ZalvaTra.Instance.Debug("Print in order: " + _printInOrder.ToString(), TWLogging.LogLevel.INFO, true);
        }

        /// <summary>
        /// Unload loaded fonts after printing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pd_EndPrint(object sender, PrintEventArgs e)
        {
            // Runs once after the last page; FreeDevModeChanges clears the table, so a later call
            // from DeletePagesQueue frees nothing twice.
            if (_fontHandler != null)
            {
                _fontHandler.UnloadFonts();
            }
            FreeDevModeChanges();
        }

        /// <summary>
        /// Frees the per-page DEVMODE copies that AddDevMode kept for the job.
        /// </summary>
        private void FreeDevModeChanges()
        {
            // Each stored pointer came from Marshal.AllocHGlobal in AddDevMode, so FreeHGlobal
            // matches it; Clear empties the table so repeated calls are harmless.
            foreach (IntPtr devMode in _devModeChanged.Values)
                Marshal.FreeHGlobal(devMode);
            _devModeChanged.Clear();
        }

        /// <summary>
        /// Copies checked settings from client configured printer settings to targeted printer settings using DEVMODE
        /// </summary>
        /// <param name="printerName"></param>
        /// <param name="CopyFrom"></param>
        /// <param name="CopyTo"></param>
        /// <returns></returns>
        IntPtr CopyDevMode(string printerName, IntPtr CopyFrom, IntPtr CopyTo)
        {
            TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> copy devmode", TWLogging.LogLevel.INFO, true);
            DEVMODE DmFrom = new DEVMODE();
            DEVMODE DmTo = new DEVMODE();

            Marshal.PtrToStructure(CopyFrom, DmFrom);
            IntPtr pDevToLock = GlobalLock(CopyTo);
            Marshal.PtrToStructure(pDevToLock, DmTo);
            TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> copy devmode 1; DmTo.dmCopies: " + DmTo.dmCopies + "; DmFrom.dmCopies: " + DmFrom.dmCopies, TWLogging.LogLevel.INFO, true);

            DmTo.dmCollate = DmFrom.dmCollate;
            DmTo.dmColor = DmFrom.dmColor;
            DmTo.dmCopies = DmFrom.dmCopies;
            MapDefaultSource(printerName, ref DmTo.dmDefaultSource, ref DmFrom.dmDefaultSource);
            DmTo.dmDitherType = DmFrom.dmDitherType;
            DmTo.dmDuplex = DmFrom.dmDuplex;
            // dmFields is taken over whole, so the target's field mask matches the source's
            // exactly.
            DmTo.dmFields = DmFrom.dmFields;
            DmTo.dmMediaType = DmFrom.dmMediaType;
            DmTo.dmOrientation = DmFrom.dmOrientation;
            DmTo.dmPaperLength = DmFrom.dmPaperLength;
            DmTo.dmPaperSize = DmFrom.dmPaperSize;
            DmTo.dmPaperWidth = DmFrom.dmPaperWidth;
            DmTo.dmPrintQuality = DmFrom.dmPrintQuality;
            DmTo.dmScale = DmFrom.dmScale;
            DmTo.dmSize = DmFrom.dmSize;
            DmTo.dmYResolution = DmFrom.dmYResolution;

            TWLogging.ZalvaTra.Instance.Debug("MetafilePrinter -> copy devmode 2; DmTo.dmCopies: " + DmTo.dmCopies + "; DmFrom.dmCopies: " + DmFrom.dmCopies, TWLogging.LogLevel.INFO, true);
            // Writes the merged fields back over the start of the locked block; any driver-private
            // data after the public fields is left as the target printer had it.
            Marshal.StructureToPtr(DmTo, pDevToLock, true);

            // The locked pointer, not the original handle, is what Print passes to SetHdevmode.
            return pDevToLock;
        }

        /// <summary>
        /// Maps default source of printer
        /// </summary>
        /// <param name="printerName"></param>
        /// <param name="toDefaultSource"></param>
        /// <param name="fromDefaultSource"></param>
        void MapDefaultSource(string printerName, ref short toDefaultSource, ref short fromDefaultSource)
        {
            PrinterSettings ps = new PrinterSettings();
            ps.PrinterName = printerName;

            if (ps.PaperSources.Count > 0 && fromDefaultSource == 15)
            {
                toDefaultSource = (short)ps.PaperSources[0].RawKind;
            }
            else if (ps.PaperSources.Count > 0 && fromDefaultSource == 267)
            {
                toDefaultSource = (short)ps.PaperSources[0].RawKind;
            }
            else
            {
                int idsBin = 267 - fromDefaultSource;
                if (ps.PaperSources.Count > idsBin + 1 && idsBin <= 10 && idsBin >= 1)
                {
                    toDefaultSource = (short)ps.PaperSources[idsBin].RawKind;
                }
                else if (ps.PaperSources.Count > 0)
                {
                    toDefaultSource = (short)ps.PaperSources[0].RawKind;
                }
            }
        }

        /// <summary>
        /// Printing function which prints the metafile   
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        private void PrintPage(Object o, PrintPageEventArgs e)
        {
            try
            {
                //Move to the first selected page for printing
                MoveToNextPrintSelected(e);
                // MoveToNextPrintSelected sets Cancel when the job's last page is outside the
                // selection, so nothing is drawn.
                if (e.Cancel) return;

                TWLogging.ZalvaTra.Instance.Debug("PrintPage -> printing page number: " + _currentPrintingPage, TWLogging.LogLevel.INFO, true);

                //Collection contains more metafiles for printing
                if (_emfPageQueue.Count > 0)
                {
                    MetafilePageInfo metafilePageInfo = (MetafilePageInfo)Queue.Synchronized(_emfPageQueue).Dequeue();

                    string tmpFilename = metafilePageInfo.MetafilePath;

                    //if page is metafile and print as image is selected, save jpeg image
                    if (_dialogPrintAsImage && !metafilePageInfo.IsImage)
                    {
                        tmpFilename = TSPrintAddin.GetTSPrintSpoolFolder() + "\\" + Guid.NewGuid() + ".jpg";
                        this.SaveMetafileAsJPEG(metafilePageInfo.MetafilePath, ref tmpFilename);
                        metafilePageInfo.IsImage = true;
                    }

                    if (metafilePageInfo.IsImage)
                    {
                        Image metafile = Image.FromFile(tmpFilename);
                        // Fit-to-page applies only when printable width plus hard margin reaches
                        // the paper width, or the same for height. Example in hundredths of an
                        // inch: bounds 0,0,850,1100, hard margins 25, paper 850x1100 gives 875 >=
                        // 850, so distX = distY = 25 and the page is drawn into 0,0,800,1050.
                        if (!this.IsRedirectedEMFPrinter && this._fitToPage) //EMFPrinter already gets paper size "from", no need to constrict again!
                        {
                            if (e.PageBounds.Width + (int)e.PageSettings.HardMarginX >= e.PageSettings.PaperSize.Width || e.PageBounds.Height + (int)e.PageSettings.HardMarginY >= e.PageSettings.PaperSize.Height)
                            {
                                int distX = Math.Abs(e.PageBounds.Left - (int)e.PageSettings.HardMarginX);
                                int distY = Math.Abs(e.PageBounds.Top - (int)e.PageSettings.HardMarginY);
                                Rectangle adjustedRect = new Rectangle(e.PageBounds.Left, e.PageBounds.Top, e.PageBounds.Width - distX * 2, e.PageBounds.Height - distY * 2);
                                e.Graphics.DrawImage(metafile, adjustedRect); //Render image with bounds
                            }
                            else
                            {
                                // Drawn at the origin with its own size and resolution, without
                                // scaling.
                                e.Graphics.DrawImage(metafile, new Point(0, 0));
                            }
                        }
                        else
                        {
                            e.Graphics.DrawImage(metafile, new Point(0, 0));
                        }

                        // Image.FromFile keeps the file locked until disposed, so disposing comes
                        // before the deletes below.
                        metafile.Dispose();
                    }
                    else
                    {
                        Metafile metafile = new Metafile(metafilePageInfo.MetafilePath);

                        if (!this.IsRedirectedEMFPrinter && this._fitToPage) //EMFPrinter already gets paper size "from", no need to constrict again!
                        {
                            if (e.PageBounds.Width + (int)e.PageSettings.HardMarginX >= e.PageSettings.PaperSize.Width || e.PageBounds.Height + (int)e.PageSettings.HardMarginY >= e.PageSettings.PaperSize.Height)
                            {
                                int distX = Math.Abs(e.PageBounds.Left - (int)e.PageSettings.HardMarginX);
                                int distY = Math.Abs(e.PageBounds.Top - (int)e.PageSettings.HardMarginY);
                                Rectangle adjustedRect = new Rectangle(e.PageBounds.Left, e.PageBounds.Top, e.PageBounds.Width - distX * 2, e.PageBounds.Height - distY * 2);
                                e.Graphics.DrawImage(metafile, adjustedRect); //Render image with bounds
                            }
                            else
                            {
                                e.Graphics.DrawImage(metafile, new Point(0, 0));
                            }
                        }
                        else
                        {
                            e.Graphics.DrawImage(metafile, new Point(0, 0));
                        }

                        metafile.Dispose();
                    }

                    // Deletes the received page and, when different, the JPEG made from it; delete
                    // failures are ignored.
                    try
                    {
                        if (File.Exists(metafilePageInfo.MetafilePath))
                            File.Delete(metafilePageInfo.MetafilePath);

                        if (File.Exists(tmpFilename))
                            File.Delete(tmpFilename);
                    }
                    catch (Exception) { }

                    //Last page of printing
                    if (metafilePageInfo.IsLastPage == true)
                    {
                        e.HasMorePages = false;
                        Marshal.FreeHGlobal(this._devMode);
                        return;
                    }

                    //Is it the last page which is print selected
                    if (!HasNextPrintSelected(_currentPrintingPage))
                    {
                        e.HasMorePages = false;
                        Marshal.FreeHGlobal(this._devMode);
                        return;
                    }
                    e.HasMorePages = true;

                    //Check if the same print settings are needed like for the previous page
                    ChangeDevMode(e);

                    TWLogging.ZalvaTra.Instance.Debug("HasNextPrintSelected return true, _emfPageQueue.Count: " + _emfPageQueue.Count, TWLogging.LogLevel.INFO, true);

                    //Emf collection is still not empty do not wait
                    if (_emfPageQueue.Count > 0)
                        return;

                    TWLogging.ZalvaTra.Instance.Debug("HasNextPrintSelected return true, WaitOne ", TWLogging.LogLevel.INFO, true);

                    //Wait for more metafles to arrive 
                    _pageWaitHandle.WaitOne();
                }
                else
                {
                    //Wait till printing processes complete if there are no pages in printing queue
                    _pageWaitHandle.WaitOne();

                    MetafilePageInfo metafilePageInfo = (MetafilePageInfo)Queue.Synchronized(_emfPageQueue).Dequeue();

                    string tmpFilename = metafilePageInfo.MetafilePath;

                    //if page is metafile and print as image is selected, save jpeg image
                    if (_dialogPrintAsImage && !metafilePageInfo.IsImage)
                    {
                        tmpFilename = TSPrintAddin.GetTSPrintSpoolFolder() + "\\" + Guid.NewGuid() + ".jpg";
                        this.SaveMetafileAsJPEG(metafilePageInfo.MetafilePath, ref tmpFilename);
                        metafilePageInfo.IsImage = true;
                    }

                    if (metafilePageInfo.IsImage)
                    {
                        Image metafile = Image.FromFile(tmpFilename);
                        if (!this.IsRedirectedEMFPrinter && this._fitToPage) //EMFPrinter already gets paper size "from", no need to constrict again!
                        {
                            if (e.PageBounds.Width + (int)e.PageSettings.HardMarginX >= e.PageSettings.PaperSize.Width || e.PageBounds.Height + (int)e.PageSettings.HardMarginY >= e.PageSettings.PaperSize.Height)
                            {
                                int distX = Math.Abs(e.PageBounds.Left - (int)e.PageSettings.HardMarginX);
                                int distY = Math.Abs(e.PageBounds.Top - (int)e.PageSettings.HardMarginY);
                                Rectangle adjustedRect = new Rectangle(e.PageBounds.Left, e.PageBounds.Top, e.PageBounds.Width - distX * 2, e.PageBounds.Height - distY * 2);
                                e.Graphics.DrawImage(metafile, adjustedRect); //Render image with bounds
                            }
                            else
                            {
                                e.Graphics.DrawImage(metafile, new Point(0, 0));
                            }
                        }
                        else
                        {
                            e.Graphics.DrawImage(metafile, new Point(0, 0));
                        }

                        metafile.Dispose();
                    }
                    else
                    {
                        Metafile metafile = new Metafile(metafilePageInfo.MetafilePath);

                        if (!this.IsRedirectedEMFPrinter && this._fitToPage) //EMFPrinter already gets paper size "from", no need to constrict again!
                        {
                            if (e.PageBounds.Width + (int)e.PageSettings.HardMarginX >= e.PageSettings.PaperSize.Width || e.PageBounds.Height + (int)e.PageSettings.HardMarginY >= e.PageSettings.PaperSize.Height)
                            {
                                int distX = Math.Abs(e.PageBounds.Left - (int)e.PageSettings.HardMarginX);
                                int distY = Math.Abs(e.PageBounds.Top - (int)e.PageSettings.HardMarginY);
                                Rectangle adjustedRect = new Rectangle(e.PageBounds.Left, e.PageBounds.Top, e.PageBounds.Width - distX * 2, e.PageBounds.Height - distY * 2);
                                e.Graphics.DrawImage(metafile, adjustedRect); //Render image with bounds
                            }
                            else
                            {
                                e.Graphics.DrawImage(metafile, new Point(0, 0));
                            }
                        }
                        else
                        {
                            e.Graphics.DrawImage(metafile, new Point(0, 0));
                        }

                        metafile.Dispose();
                    }

                    try
                    {
                        if (File.Exists(metafilePageInfo.MetafilePath))
                            File.Delete(metafilePageInfo.MetafilePath);

                        if (File.Exists(tmpFilename))
                            File.Delete(tmpFilename);
                    }
                    catch (Exception) { }

                    //Last page of printing
                    if (metafilePageInfo.IsLastPage == true)
                    {
                        e.HasMorePages = false;
                        Marshal.FreeHGlobal(this._devMode);
                        return;
                    }

                    //Is it the last page which is print selected
                    if (!HasNextPrintSelected(_currentPrintingPage))
                    {
                        e.HasMorePages = false;
                        Marshal.FreeHGlobal(this._devMode);
                        return;
                    }
                    e.HasMorePages = true;

                    //Check if the same print settings are needed like for the previous page
                    ChangeDevMode(e);

                    TWLogging.ZalvaTra.Instance.Debug("HasNextPrintSelected return true, _emfPageQueue.Count: " + _emfPageQueue.Count, TWLogging.LogLevel.INFO, true);

                    //Emf collection is still not empty do not wait
                    if (_emfPageQueue.Count > 0)
                        return;

                    TWLogging.ZalvaTra.Instance.Debug("HasNextPrintSelected return true, WaitOne ", TWLogging.LogLevel.INFO, true);

                    //Wait for more metafles to arrive 
                    _pageWaitHandle.WaitOne();
                }
            }
            catch (Exception ex)
            {
                TWLogging.ZalvaTra.Instance.Debug("PrintPage -> exception: " + ex.Message, TWLogging.LogLevel.INFO, true);
                TWUIFramework.Forms.TwMessageBox.Show("Exception while printing page.\n\nMessage: " + ex.Message, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Sets the same dev mode for current printing page if the dev mode was changed somewhere during printing
        /// </summary>
        private void ChangeDevMode(PrintPageEventArgs e)
        {
            if (this._devModeChanged.ContainsKey((uint)(_currentPrintingPage + 1)))
            {
                e.PageSettings.SetHdevmode((IntPtr)_devModeChanged[(uint)(_currentPrintingPage + 1)]);
            }
        }

        /// <summary>
        /// Checking if the printed metafile is the last page from intress page selections 
        /// </summary>
        /// <param name="argCurrentPrintingPage"></param>
        /// <returns></returns>
        private bool HasNextPrintSelected(int argCurrentPrintingPage)
        {
            argCurrentPrintingPage++;
            if (Queue.Synchronized(_emfPageQueue).Count == 0)
            {
                _pageWaitHandle.WaitOne();
                // Passing the number minus one makes the retry test the same candidate page after
                // the wait.
                return HasNextPrintSelected(argCurrentPrintingPage - 1);
            }

            if (IsPagePrintSelected(argCurrentPrintingPage, this._printRange) == true)
            {
                return true;
            }

            _currentPrintingPage++;

            MetafilePageInfo metafilePageInfo = (MetafilePageInfo)Queue.Synchronized(_emfPageQueue).Dequeue();

            //Delete not selected page for printing
            try
            {
                if (File.Exists(metafilePageInfo.MetafilePath))
                    File.Delete(metafilePageInfo.MetafilePath);
            }
            catch (Exception) { }

            if (metafilePageInfo.IsLastPage)
                return false;

            return HasNextPrintSelected(argCurrentPrintingPage);
        }

        /// <summary>
        /// Moves to the first selected page for printing
        /// </summary>
        /// <param name="e"></param>
        private void MoveToNextPrintSelected(PrintPageEventArgs e)
        {
            if (Queue.Synchronized(_emfPageQueue).Count == 0)
            {
                _pageWaitHandle.WaitOne();
                MoveToNextPrintSelected(e);
                return;
            }

            _currentPrintingPage++;

            if (!IsPagePrintSelected(_currentPrintingPage, this._printRange))
            {

                MetafilePageInfo metafilePageInfo = (MetafilePageInfo)Queue.Synchronized(_emfPageQueue).Dequeue();

                try
                {
                    if (File.Exists(metafilePageInfo.MetafilePath))
                        File.Delete(metafilePageInfo.MetafilePath);
                }
                catch (Exception) { }

                // If the last page of the job is not selected, printing stops here. HasMorePages
                // false tells PrintDocument to end the job, and Cancel keeps it from printing the
                // page it is on.
                if (metafilePageInfo.IsLastPage)
                {
                    e.HasMorePages = false;
                    e.Cancel = true;
                    Marshal.FreeHGlobal(this._devMode);
                    return;
                }

                MoveToNextPrintSelected(e);
            }
        }

        /// <summary>
        /// A null or empty range selects every page. Each comma part yields a first number and an
        /// optional second one after hyphens: "3" parses the second as 0 and matches only 3; "2-5"
        /// matches 2 through 5; "5-2" matches only 5 and 2, since the span needs the first number
        /// to be smaller. Parts without digits select nothing.
        /// </summary>
        internal static bool IsPagePrintSelected(int currentPrintingPage, string printRange)
        {
            if (printRange == null || printRange.Equals("")) return true;

            try
            {
                string[] printRanges = printRange.Split(',');
                foreach (string actualRange in printRanges)
                {
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"(\d+)-*(\d+)*");
                    System.Text.RegularExpressions.Match m = regex.Match(actualRange);

                    if (m.Success)
                    {
                        int pageFrom = 0, pageTo = 0;
                        Int32.TryParse(m.Groups[1].Value, out pageFrom);
                        Int32.TryParse(m.Groups[2].Value, out pageTo);

                        if (currentPrintingPage == pageFrom || currentPrintingPage == pageTo)
                        {
                            return true;
                        }
                        else if (pageFrom < pageTo && (currentPrintingPage >= pageFrom && currentPrintingPage <= pageTo))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception) { }

            return false;
        }
        #endregion

        #region AddEMFPage

        #region metafile decompress from memory

        /// <summary>
        /// Writes the compressed bytes to a temporary "c.emf" file, has the native DecompressEMF
        /// write the result to resultMetafile, and deletes the temporary file either way. A
        /// non-zero return only shows error 1008; the caller goes on with whatever file exists.
        /// </summary>
        private void MetafileDecompress(string resultMetafile, byte[] dataToDecompress)
        {
            Guid fileGuid = Guid.NewGuid();
            string tmpMetafilePath = TSPrintAddin.GetTSPrintSpoolFolder() + "\\" + fileGuid + "c.emf";

            ByteArrayToFile(tmpMetafilePath, dataToDecompress);

            if (NativeMethods.DecompressEMF(tmpMetafilePath, resultMetafile) != 0x00)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception while printing page. Error code: 1008." + "", "TSPrint Client Error");
            }

            if (File.Exists(tmpMetafilePath))
                File.Delete(tmpMetafilePath);
        }

        #endregion

        #region ByteArrayToFile - FileToByteArray

        /// <summary>
        /// Overwrites or creates the file. Null data returns false without writing; I/O errors show
        /// error 1009 and return false.
        /// </summary>
        private bool ByteArrayToFile(string fileName, byte[] byteArray)
        {
            try
            {
                if (byteArray == null)
                    return false;

                FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                fs.Write(byteArray, 0, byteArray.Length);
                fs.Close();
                return true;
            }
            catch (Exception ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception while printing page. Error code: 1009." + "\n\nMessage: " + ex.Message + "", "TSPrint Client Error");
            }
            return false;
        }

        /// <summary>
        /// Reads the whole file in one call; on any error shows error 1010 and returns an empty
        /// array.
        /// </summary>
        private byte[] FileToByteArray(string fileName)
        {
            try
            {
                System.IO.FileInfo fInfo = new System.IO.FileInfo(fileName);

                long numBytes = fInfo.Length;

                byte[] data = new byte[numBytes];

                FileStream fStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                fStream.Read(data, 0, (int)numBytes);

                fStream.Close();

                return data;
            }
            catch (Exception ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception while printing page. Error code: 1010." + "\n\nMessage: " + ex.Message + "", "TSPrint Client Error");
            }
            return new byte[0];
        }
        #endregion

        #region 7z load functions

        /// <summary>
        /// A 64-bit process, or a 32-bit one on 64-bit Windows (PROCESSOR_ARCHITEW6432 set), gets
        /// the x86 Program Files folder; a 32-bit process on 32-bit Windows gets ProgramFiles.
        /// </summary>
        private static string ProgramFilesx86()
        {
            if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Points the SevenZip wrapper at the native library matching NativeMethods.IsX86,
        /// preferring copies next to this assembly and falling back to a fixed folder under
        /// ProgramFilesx86(). SevenZipBase.SetLibraryPath is static, so the setting affects the
        /// whole process.
        /// </summary>
        private void Load7z()
        {
            if (_is7zloaded) return;

            string libraryPathX86 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "7z.dll");
            string libraryPathX64 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "7z64.dll");

            if (File.Exists(libraryPathX86) == false)
            {
                libraryPathX86 = ProgramFilesx86() + "\\QuaroRio\\TSPrint\\7z.dll";
            }

            if (File.Exists(libraryPathX64) == false)
            {
                libraryPathX64 = ProgramFilesx86() + "\\QuaroRio\\TSPrint\\7z64.dll";
            }

            if (NativeMethods.IsX86())
            {
                SevenZipBase.SetLibraryPath(libraryPathX86);
            }
            else
            {
                SevenZipBase.SetLibraryPath(libraryPathX64);
            }

            _is7zloaded = true;
        }
        #endregion

        /// <summary>
        /// Adds one page to printing queue and start printing if it is the last page
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="IsFirstPage"></param>
        /// <param name="IsLastPage"></param>
        public void AddEMFPage(ref byte[] Data, Boolean IsFirstPage, Boolean IsLastPage)
        {
            try
            {
                // A new handler per first page ties fonts to this job; the null check covers
                // callers whose first page was not flagged.
                if (IsFirstPage == true || _fontHandler == null)
                    _fontHandler = new MetafileFontHandler(_jobId);

                Guid fileGuid = Guid.NewGuid();

                string tmpFolder = TSPrintAddin.GetTSPrintSpoolFolder();
                String destFileName = tmpFolder + "\\" + fileGuid + ".emf";

                // The archive is written to a temporary ".emfc" file because SevenZipExtractor is
                // opened on a path; entry 0 is extracted into memory and the file deleted.
                if (_useZipCompression)
                {
                    //Write compressed emf data to temp file
                    String tmpCompressed = tmpFolder + "\\" + fileGuid + ".emfc";
                    ByteArrayToFile(tmpCompressed, Data);


                    Load7z();
                    SevenZipExtractor extractor = new SevenZipExtractor(tmpCompressed);
                    MemoryStream msDecompressed = new MemoryStream();
                    extractor.ExtractFile(0, msDecompressed);
                    extractor.Dispose();

                    TSPrintAddin.DeleteFile(tmpCompressed);

                    // 7-Zip output can additionally need the native EMF decompression step when
                    // JPEG compression is on.
                    if (this._useJpegCompression)
                    {
                        this.MetafileDecompress(destFileName, msDecompressed.ToArray());
                    }
                    else
                    {
                        ByteArrayToFile(destFileName, msDecompressed.ToArray());
                    }

                    this._fontHandler.ProcessFonts(destFileName);

                    //Send data to metafiles collection
                    msDecompressed.Close();
                    msDecompressed = new MemoryStream();

                    if (this._printAsImage)
                    {
                        String tmpFilename = TSPrintAddin.GetTSPrintSpoolFolder() + "\\" + Guid.NewGuid() + ".jpg";
                        this.SaveMetafileAsJPEG(destFileName, ref tmpFilename);

                        MetafilePageInfo metafilePageInfoJpeg = new MetafilePageInfo(tmpFilename, IsFirstPage, IsLastPage, true);
                        Queue.Synchronized(_emfPageQueue).Enqueue(metafilePageInfoJpeg);

                        TSPrintAddin.DeleteFile(destFileName);
                    }
                    else
                    {
                        MetafilePageInfo metafilePageInfo = new MetafilePageInfo(destFileName, IsFirstPage, IsLastPage);
                        Queue.Synchronized(_emfPageQueue).Enqueue(metafilePageInfo);
                    }
                    
                    // Set after the enqueue, so the printing thread woken by it sees the new page.
                    _pageWaitHandle.Set();
                    if (IsFirstPage) _firstPageWaitHandle.Set();

                    //Clear data
                    Data = null;
                }
                else
                {
                    // Without 7-Zip the received bytes are either run through MetafileDecompress
                    // or written straight to the .emf file.
                    if (this._useJpegCompression)
                    {
                        MetafileDecompress(destFileName, Data);
                    }
                    else
                    {
                        ByteArrayToFile(destFileName, Data);
                    }

                    this._fontHandler.ProcessFonts(destFileName);

                    if (this._printAsImage)
                    {
                        String tmpFilename = TSPrintAddin.GetTSPrintSpoolFolder() + "\\" + Guid.NewGuid() + ".jpg";
                        this.SaveMetafileAsJPEG(destFileName, ref tmpFilename);

                        MetafilePageInfo metafilePageInfoJpeg = new MetafilePageInfo(tmpFilename, IsFirstPage, IsLastPage, true);
                        Queue.Synchronized(_emfPageQueue).Enqueue(metafilePageInfoJpeg);

                        TSPrintAddin.DeleteFile(destFileName);
                    }
                    else
                    {
                        MetafilePageInfo metafilePageInfo = new MetafilePageInfo(destFileName, IsFirstPage, IsLastPage);
                        Queue.Synchronized(_emfPageQueue).Enqueue(metafilePageInfo);
                    }

                    _pageWaitHandle.Set();
                    if (IsFirstPage) _firstPageWaitHandle.Set();

                    //Clear data
                    Data = new byte[0];
                }
            }
            catch (Exception ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception while printing page. Error code: 1011." + "\n\nMessage: " + ex.Message + "\n\nStack: " + ex.StackTrace, "TSPrint Client Error");
            }
            
            try
            {
                // A full collection after each page releases the large byte arrays and streams
                // used for it.
                GC.Collect();
            }
            catch (Exception ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception while printing page. Error code: 1012." + "\n\nMessage: " + ex.Message + "", "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Renders the metafile onto a white bitmap of the metafile's pixel size and resolution,
        /// unscaled from the top-left corner, and writes it as JPEG to tmpFilename; the path is
        /// taken by ref but never changed.
        /// </summary>
        private void SaveMetafileAsJPEG(String metafilePath, ref String tmpFilename)
        {
            Metafile metafile = new Metafile(metafilePath);
            using (Bitmap bmp = new Bitmap(metafile.Width, metafile.Height))
            {
                bmp.SetResolution(metafile.HorizontalResolution, metafile.VerticalResolution);
                using (Graphics graphics = Graphics.FromImage(bmp))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImageUnscaled(metafile, 0, 0);
                }
                bmp.Save(tmpFilename, ImageFormat.Jpeg);
            }
            metafile.Dispose();
        }

        #endregion

        #region SetDevMode - function which process first received data

        /// <summary>
        /// Process first received data - DEVMODE, and start printing function or printing function as new thread
        /// </summary>
        /// <param name="Data"></param>
        public void SetDevMode(Byte[] Data)
        {
            try
            {
                if (Data != null && Data.Length > 0)
                {
                    _devMode = Marshal.AllocHGlobal(Data.Length);
                    Marshal.Copy(Data, 0, this._devMode, Data.Length);
                }
                else
                    _devMode = IntPtr.Zero;

                LoadRegistrySettings();

                if (_printInOrder)
                {
                    TWLogging.ZalvaTra.Instance.Debug("Start print in order thread", TWLogging.LogLevel.INFO, true);
                    PrintJobThread.AddJob(this);
                    // Each job starts its own thread for StartPrinterThread; because that method
                    // is synchronized, the thread may wait for a running drainer and then find the
                    // queue already emptied by it and return at once.
                    Thread printerThread = new Thread(new ThreadStart(PrintJobThread.StartPrinterThread));
                    printerThread.Start();
                }
                else
                {
                    TWLogging.ZalvaTra.Instance.Debug("Start print thread", TWLogging.LogLevel.INFO, true);
                    Thread printerThread = new Thread(new ThreadStart(Print));
                    printerThread.Start();
                }
                Data = null;
            }
            catch (Exception ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception while printing page. Error code: 1013." + "\n\nMessage: " + ex.Message + "\n\nStack trace: " + ex.StackTrace, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Takes effect for pages added afterwards by AddEMFPage.
        /// </summary>
        public void SetJpegCompression(Boolean UseJpegCompression)
        {
            this._useJpegCompression = UseJpegCompression;
        }

        public void SetZipCompression(Boolean UseZipCompression)
        {
            this._useZipCompression = UseZipCompression;
        }

        public void SetDocName(String DocName)
        {
            this._documentName = DocName;
        }

        /// <summary>
        /// Both values are read by Print on the printing thread.
        /// </summary>
        public void SetPrinterName(String customPrinter, ushort printerFunction)
        {
            this._printerName = customPrinter;
            this._printerFunction = printerFunction;
        }

        public void ShowPrinterDialog(bool showPrinterDialog)
        {
            this._showPrinterDialog = showPrinterDialog;
        }

        #endregion
        #region Add font to cache
        /// <summary>
        /// Unpacks font data when 7-Zip compression is on (temporary file in the font cache folder,
        /// first entry extracted, file deleted) and stores the result with
        /// FontCache.SaveFontDataToCache; errors show code 1014.
        /// </summary>
        internal void AddFontToCache(byte[] DataReceived)
        {
            try
            {
                if (_useZipCompression)
                {
                    String tmpCompressed = TSPrintAddin.GetTSPrintFontCacheFolder() + "\\" + Guid.NewGuid() + ".tmp";
                    File.WriteAllBytes(tmpCompressed, DataReceived);

                    Load7z();
                    SevenZipExtractor extractor = new SevenZipExtractor(tmpCompressed);
                    MemoryStream msDecompressed = new MemoryStream();
                    extractor.ExtractFile(0, msDecompressed);

                    extractor.Dispose();

                    if (File.Exists(tmpCompressed))
                        File.Delete(tmpCompressed);

                    byte[] fontData = msDecompressed.ToArray();
                    FontCache.SaveFontDataToCache(ref fontData);

                    msDecompressed.Close();

                    msDecompressed = new MemoryStream();

                }
                else
                {
                    FontCache.SaveFontDataToCache(ref DataReceived);
                }
            }
            catch (Exception ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception while printing page. Error code: 1014." + "\n\nMessage: " + ex.Message + "\n\nStack trace: " + ex.StackTrace, "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Reads a font file into unmanaged memory and installs it for this process with
        /// AddFontMemResourceEx; cFonts receives the number of fonts the call installed.
        /// </summary>
        private void LoadSystemFont(String tmpFilename)
        {
            byte[] fontBytes = File.ReadAllBytes(tmpFilename);
            var fontData = Marshal.AllocHGlobal(fontBytes.Length);
            Marshal.Copy(fontBytes, 0, fontData, fontBytes.Length);
            uint cFonts = 0;
            AddFontMemResourceEx(fontData, (uint)fontBytes.Length, IntPtr.Zero, ref cFonts);
        }
        #endregion
    }
}
