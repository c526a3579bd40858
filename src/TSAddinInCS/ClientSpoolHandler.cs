/*
 * Turns the per-job calls into print state kept in static dictionaries keyed by job id. EMF calls
 * all go through GetPrinter, which creates a MetafilePrinter and a page count of zero on first
 * use, so any call can start a job. AddToQueue counts each page and drops the job when its last
 * page arrives. RAW calls go through GetRawJob, which starts a job on the default printer;
 * AddToRawQueue removes the job and writes its bytes as one winspool document. Each dictionary is
 * locked on itself, the page counts share the _printers lock, and MetafilePrinter methods are
 * called outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TWLogging;

namespace TSAddinInCS
{
    /// <summary>
    /// Keeps the state of every print job by its job id: a MetafilePrinter for an EMF job (let go
    /// after its last page) and the printer and document name of a RAW job.
    /// </summary>
    internal static class ClientSpoolHandler
    {
        /// <summary>
        /// These defaults hold until SetRawPrinterFunction or SetRawDocName runs. GetRawJob
        /// replaces the empty printer name as soon as it creates the job.
        /// </summary>
        private class RawJob
        {
            public string PrinterName = "";
            public string DocName = "document";
        }

        private static Dictionary<string, MetafilePrinter> _printers = new Dictionary<string, MetafilePrinter>();
        /// <summary>
        /// Pages received per EMF job. Entries are added and removed together with _printers and
        /// are read or changed only under the _printers lock.
        /// </summary>
        private static Dictionary<string, uint> _pagesReceived = new Dictionary<string, uint>();
        private static Dictionary<string, RawJob> _rawJobs = new Dictionary<string, RawJob>();

        #region winspool

        /// <summary>
        /// A class, so the marshaller passes StartDocPrinter a pointer to it, as level 1 expects.
        /// pOutputFile is left null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOC_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDatatype;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBuf, int cbBuf, out int pcWritten);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        #endregion

        #region EMF jobs

        /// <summary>
        /// Creating the printer under the lock means two threads that see the same new job id share
        /// one MetafilePrinter and one count.
        /// </summary>
        private static MetafilePrinter GetPrinter(string jobId)
        {
            lock (_printers)
            {
                MetafilePrinter printer;
                if (!_printers.TryGetValue(jobId, out printer))
                {
                    printer = new MetafilePrinter(jobId);
                    _printers.Add(jobId, printer);
                    _pagesReceived[jobId] = 0;
                }
                return printer;
            }
        }

        internal static void SetJpegCompression(string jobId, bool useJpegCompression)
        {
            GetPrinter(jobId).SetJpegCompression(useJpegCompression);
        }

        internal static void SetZipCompression(string jobId, bool useZipCompression)
        {
            GetPrinter(jobId).SetZipCompression(useZipCompression);
        }

        /// <summary>
        /// IsRedirectedEMFPrinter is set before the switch, whatever function follows. NETWORK and
        /// PRINTER_NO_DIALOG use the parameter itself as the printer name; USER_DEFINED may show a
        /// dialog through GetUserDefinedPrinter; any other id leaves the name empty.
        /// </summary>
        internal static void SetPrinterFunction(string jobId, ushort functionId, string functionParam, bool isRedirectedEMF)
        {
            ZalvaTra.Instance.Debug("SetPrinterFunction job: " + jobId + ", function: " + functionId + ", param: " + functionParam);
            MetafilePrinter printer = GetPrinter(jobId);
            printer.IsRedirectedEMFPrinter = isRedirectedEMF;
            switch (functionId)
            {
                case PrinterFunction.PRINTER_DIALOG:
                    printer.SetPrinterName("", functionId);
                    printer.ShowPrinterDialog(true);
                    break;
                case PrinterFunction.USER_DEFINED:
                    string mappedPrinter = GetUserDefinedPrinter(functionParam);
                    // No printer chosen for the mapping: the job is dropped.
                    printer.Canceled = mappedPrinter == "";
                    printer.SetPrinterName(mappedPrinter, functionId);
                    break;
                case PrinterFunction.NETWORK:
                case PrinterFunction.PRINTER_NO_DIALOG:
                    printer.SetPrinterName(functionParam, functionId);
                    break;
                default:
                    printer.SetPrinterName("", functionId);
                    break;
            }
        }

        internal static void SetDocName(string jobId, ref byte[] data)
        {
            GetPrinter(jobId).SetDocName(GetText(data));
        }

        /// <summary>
        /// The DEVMODE of the job; the printer starts printing here.
        /// </summary>
        internal static void SetDevMode(string jobId, ref byte[] data)
        {
            GetPrinter(jobId).SetDevMode(data);
        }

        /// <summary>
        /// A changed DEVMODE applies from the next page to arrive.
        /// </summary>
        internal static void AddDevMode(string jobId, ref byte[] data)
        {
            // The count includes every page AddToQueue has taken, so after 3 pages the new DEVMODE
            // is attached to page 4.
            MetafilePrinter printer = GetPrinter(jobId);
            uint nextPage;
            lock (_printers)
            {
                nextPage = _pagesReceived[jobId] + 1;
            }
            printer.AddDevMode(ref data, nextPage);
        }

        /// <summary>
        /// The page is counted even when the job is canceled. On the last page, the job leaves the
        /// maps before AddEMFPage runs, so a later call with the same id starts a new
        /// MetafilePrinter. A last page with no earlier calls creates the entry, counts to 1 and
        /// removes it again.
        /// </summary>
        internal static void AddToQueue(string jobId, ref byte[] data, bool isFirstPage, bool isLastPage)
        {
            MetafilePrinter printer = GetPrinter(jobId);
            lock (_printers)
            {
                _pagesReceived[jobId]++;
                if (isLastPage)
                {
                    _printers.Remove(jobId);
                    _pagesReceived.Remove(jobId);
                }
            }
            // Pages of a canceled job are still counted above but never reach the printer.
            if (printer.Canceled)
                return;
            printer.AddEMFPage(ref data, isFirstPage, isLastPage);
        }

        internal static void AddFontToCache(string jobId, ref byte[] data)
        {
            GetPrinter(jobId).AddFontToCache(data);
        }

        #endregion

        #region RAW jobs

        /// <summary>
        /// The default printer is looked up once, when the job is created, and stays unless
        /// SetRawPrinterFunction replaces it.
        /// </summary>
        private static RawJob GetRawJob(string jobId)
        {
            lock (_rawJobs)
            {
                RawJob job;
                if (!_rawJobs.TryGetValue(jobId, out job))
                {
                    job = new RawJob();
                    job.PrinterName = PrintingHelper.PrintingHelper.GetDefaultPrinter();
                    _rawJobs.Add(jobId, job);
                }
                return job;
            }
        }

        /// <summary>
        /// Each branch replaces the printer name. The dialog or a USER_DEFINED mapping with nothing
        /// chosen can leave it null or empty, and AddToRawQueue then drops the data.
        /// </summary>
        internal static void SetRawPrinterFunction(string jobId, ushort functionId, string functionParam)
        {
            ZalvaTra.Instance.Debug("SetRawPrinterFunction job: " + jobId + ", function: " + functionId + ", param: " + functionParam);
            RawJob job = GetRawJob(jobId);
            switch (functionId)
            {
                case PrinterFunction.PRINTER_DIALOG:
                    job.PrinterName = new ChangePrinterDialog().ShowPrinterSelection(null);
                    break;
                case PrinterFunction.USER_DEFINED:
                    job.PrinterName = GetUserDefinedPrinter(functionParam);
                    break;
                case PrinterFunction.NETWORK:
                case PrinterFunction.PRINTER_NO_DIALOG:
                    job.PrinterName = functionParam;
                    break;
                default:
                    job.PrinterName = PrintingHelper.PrintingHelper.GetDefaultPrinter();
                    break;
            }
        }

        internal static void SetRawDocName(string jobId, ref byte[] data)
        {
            GetRawJob(jobId).DocName = GetText(data);
        }

        /// <summary>
        /// Sends the bytes unchanged to the job's printer as one RAW document.
        /// </summary>
        internal static void AddToRawQueue(string jobId, ref byte[] data)
        {
            // The job is removed before printing, so one call ends it whether or not printing
            // succeeds; a later call with the same id starts again on the default printer.
            RawJob job = GetRawJob(jobId);
            lock (_rawJobs)
            {
                _rawJobs.Remove(jobId);
            }
            if (job.PrinterName == null || job.PrinterName.Equals(""))
            {
                ZalvaTra.Instance.Debug("AddToRawQueue job: " + jobId + ", no printer chosen");
                return;
            }
            if (!SendBytesToPrinter(job.PrinterName, job.DocName, data))
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception while printing RAW data on printer \"" + job.PrinterName + "\". Error code: " + Marshal.GetLastWin32Error() + ".", "TSPrint Client Error");
            }
        }

        /// <summary>
        /// Calls run Open, StartDoc, StartPage, Write, EndPage, EndDoc, then Close. EndDoc runs
        /// whenever StartDoc succeeded, even after a failed page. Success needs every byte written
        /// and EndDoc to succeed. The data is copied to unmanaged memory because WritePrinter takes
        /// a pointer, and the finally frees it and closes the printer.
        /// </summary>
        private static bool SendBytesToPrinter(string printerName, string docName, byte[] data)
        {
            IntPtr hPrinter;
            bool success = false;
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                return false;

            IntPtr pBytes = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, pBytes, data.Length);
                DOC_INFO_1 docInfo = new DOC_INFO_1();
                docInfo.pDocName = docName;
                docInfo.pDatatype = "RAW";
                if (StartDocPrinter(hPrinter, 1, docInfo) != 0)
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        int written;
                        success = WritePrinter(hPrinter, pBytes, data.Length, out written) && written == data.Length;
                        EndPagePrinter(hPrinter);
                    }
                    success = EndDocPrinter(hPrinter) && success;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pBytes);
                ClosePrinter(hPrinter);
            }
            return success;
        }

        #endregion

        /// <summary>
        /// The local printer saved for a user-defined printer; when none is saved yet,
        /// TwSelectPrinter asks for one and saves it. "" when none was chosen.
        /// </summary>
        internal static string GetUserDefinedPrinter(string userDefinedPrinter)
        {
            RegistryInfo registryInfo = new RegistryInfo();
            string printerName = registryInfo.GetUserDefinedPrinter(userDefinedPrinter);
            if (String.IsNullOrEmpty(printerName))
            {
                TwSelectPrinter selectPrinter = new TwSelectPrinter(userDefinedPrinter);
                new WindowPositionHandler().ShowDialogExt(selectPrinter);
                // The dialog's choice reaches this method only through the saved value, so the
                // registry is read again.
                printerName = registryInfo.GetUserDefinedPrinter(userDefinedPrinter);
            }
            return printerName ?? "";
        }

        /// <summary>
        /// Names arrive as UTF-16 text, possibly ending in zeros.
        /// </summary>
        private static string GetText(byte[] data)
        {
            if (data == null)
                return "";
            // For example, 44 00 6F 00 63 00 00 00 becomes "Doc"; surrounding whitespace is
            // trimmed as well.
            return System.Text.Encoding.Unicode.GetString(data).TrimEnd('\0').Trim();
        }
    }
}
