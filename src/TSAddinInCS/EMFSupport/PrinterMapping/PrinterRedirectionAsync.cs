/*
 * Builds XML descriptions of local printers on a background thread and hands them to a caller one
 * at a time through a shared queue. Start picks the set of printers from a substring of the
 * redirection type: the client-selected printers, all printers, or the default printer. For each
 * printer it fetches capability and default DEVMODE bytes from PrinterManager, and it queues the
 * printer only when both arrays are non-empty. The multi-printer paths query each printer on its
 * own thread and join them all before the run clears the running flag. GetNext is polled to
 * dequeue one entry or to learn whether more may still come.
 */
using System;
using System.Text;
using TWLogging;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.Threading;
using TSPrint.NET;

namespace TSAddinInCS.EMFSupport.PrinterMapping
{
    class PrinterRedirectionAsync
    {
   
        /// <summary>
        /// Created lazily by GetInstance, while the queue and flag are static and shared by every
        /// caller.
        /// </summary>
        static PrinterRedirectionAsync instance = null;
        static readonly object padlock = new object();
        static readonly object queueLock = new object();

        /// <summary>
        /// True from Start until the chosen prepare method returns, including the joins on its
        /// per-printer threads; GetNext uses it to choose between the pending and not-running
        /// answers.
        /// </summary>
        static bool running = false;
        /// <summary>
        /// Holds the ToXML strings; it is replaced, enqueued to and dequeued from only under
        /// queueLock.
        /// </summary>
        static Queue<string> redirectPrinterQueue = new Queue<string>();

        /// <summary>
        /// The lock makes concurrent first calls create a single instance.
        /// </summary>
        internal static PrinterRedirectionAsync GetInstance()
        {
            lock (padlock)
            {
                if (instance == null)
                    instance = new PrinterRedirectionAsync();
                return instance;
            }
        }

        /// <summary>
        /// Each call replaces the shared queue and starts a new thread, so entries not yet read
        /// from an earlier run are dropped. The flag is set before the thread starts, so a GetNext
        /// right after Start answers pending.
        /// </summary>
        internal void Start(string redirectionType)
        {
            running = true;
            lock (queueLock)
                redirectPrinterQueue = new Queue<string>();
            new Thread(() =>
            {
                ZalvaTra.Instance.Debug("PrinterRedirectionAsync started, type: " + redirectionType);
                // The checks run in this order. A type matching none of them queues nothing, so
                // GetNext moves straight from pending to not running with no data.
                if(redirectionType.Contains("Use Client Settings"))
                    PrepareClientSelectedPrinters();
                else if(redirectionType.Contains("Redirect All Printers"))
                    PrepareAllPrinters();
                else if(redirectionType.Contains("Redirect Default Printer"))
                    PrepareDefaultPrinter();
                running = false;
                ZalvaTra.Instance.Debug("PrinterRedirectionAsync completed, type: " + redirectionType);
            }).Start();
        }

        /// <summary>
        /// Encodes the UTF-16 bytes of the text, so "A" becomes the bytes 0x41 0x00 and the string
        /// "QQA=".
        /// </summary>
        private String Base64Encode(string plainText)
        {
            return System.Convert.ToBase64String(Encoding.Unicode.GetBytes(plainText));
        }

        /// <summary>
        /// The default flag is passed as true directly. Exceptions are logged with their stack
        /// trace, and the thread still clears running afterwards.
        /// </summary>
        private void PrepareDefaultPrinter()
        {
            try
            {
                String printerName = GetDefaultPrinterName();
                byte[] printerCapabilityBytes = PrinterManager.GetPrinterCapabilities(printerName);
                byte[] devModeBytes = PrinterManager.GetPrinterDefaultDevMode(printerName);
                ZalvaTra.Instance.Debug("PrepareDefaultPrinter, printerName: " + printerName);

                // A printer with an empty capability or DEVMODE array is skipped without a log
                // entry.
                if (printerCapabilityBytes.Length != 0 && devModeBytes.Length != 0)
                {
                    ClientPrinterData printerData = new ClientPrinterData(printerName, printerCapabilityBytes, devModeBytes, true);
                    lock (queueLock)
                        redirectPrinterQueue.Enqueue(printerData.ToXML());
                }
            }
            catch (Exception ex)
            {
                ZalvaTra.Instance.Debug("PrepareDefaultPrinter, message: " + ex.Message);
                ZalvaTra.Instance.Debug("PrepareDefaultPrinter, stack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// A new PrinterSettings starts on the system default printer, so its name is the default
        /// printer's name.
        /// </summary>
        private String GetDefaultPrinterName()
        {
            PrinterSettings printerSettings = new PrinterSettings();
            return printerSettings.PrinterName;
        }

        private void PrepareAllPrinters()
        {
            List<Thread> listPrinterThread = new List<Thread>();
            foreach (String printerName in PrinterSettings.InstalledPrinters)
            {
                // Each printer gets its own thread so slow driver queries overlap; queue order
                // therefore follows completion, not the installed list.
                Thread printerThread = new Thread(() =>
                {
                    // A printer whose query throws is logged and left out; the others go on.
                    try
                    {
                        byte[] printerCapabilityBytes = PrinterManager.GetPrinterCapabilities(printerName);
                        byte[] devModeBytes = PrinterManager.GetPrinterDefaultDevMode(printerName);
                        ZalvaTra.Instance.Debug("PrepareAllPrinters, printerName: " + printerName);
                        if (printerCapabilityBytes.Length != 0 && devModeBytes.Length != 0)
                        {
                            ClientPrinterData printerData = new ClientPrinterData(printerName, printerCapabilityBytes, devModeBytes, IsDefaultPrinter(printerName));
                            lock (queueLock)
                                redirectPrinterQueue.Enqueue(printerData.ToXML());
                        }
                    }
                    catch (Exception ex)
                    {
                        ZalvaTra.Instance.Debug("PrepareAllPrinters, printerName: " + printerName + ", message: " + ex.Message);
                    }
                });
                printerThread.Start();
                listPrinterThread.Add(printerThread);
            }

            // Joining every thread keeps this method, and so the running flag, from finishing
            // before all printers are queued.
            foreach (Thread printerThread in listPrinterThread)
            {
                try
                {
                    printerThread.Join();
                }
                catch (Exception ex)
                {
                    ZalvaTra.Instance.Debug("Wait printer thread to finish, message: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Re-reads the default printer on each call and compares with exact, case-sensitive
        /// equality.
        /// </summary>
        private Boolean IsDefaultPrinter(String printerName)
        {
            if (GetDefaultPrinterName().Equals(printerName))
                return true;
            return false;
        }

        /// <summary>
        /// Queries only installed printers whose names appear in the client list; a listed name
        /// that is not installed is ignored.
        /// </summary>
        private void PrepareClientSelectedPrinters()
        {
            List<Thread> listPrinterThread = new List<Thread>();
            List<String> listClientSelectedPrinters = GetClientSelectedPrinters();
            foreach (String printerName in PrinterSettings.InstalledPrinters)
            {
                if (listClientSelectedPrinters.Contains(printerName))
                {
                    Thread printerThread = new Thread(() =>
                    {
                        try
                        {
                            byte[] printerCapabilityBytes = PrinterManager.GetPrinterCapabilities(printerName);
                            byte[] devModeBytes = PrinterManager.GetPrinterDefaultDevMode(printerName);
                            ZalvaTra.Instance.Debug("PrepareClientSelectedPrinters, printerName: " + printerName);

                            if (printerCapabilityBytes.Length != 0 && devModeBytes.Length != 0)
                            {
                                ClientPrinterData printerData = new ClientPrinterData(printerName, printerCapabilityBytes, devModeBytes, IsDefaultPrinter(printerName));
                                lock (queueLock)
                                    redirectPrinterQueue.Enqueue(printerData.ToXML());
                            }
                        }
                        catch (Exception ex)
                        {
                            ZalvaTra.Instance.Debug("PrepareClientSelectedPrinters, printerName: " + printerName + ", message: " + ex.Message);
                        }
                    });
                    printerThread.Start();
                    listPrinterThread.Add(printerThread);
                }
            }

            foreach (Thread printerThread in listPrinterThread)
            {
                try
                {
                    printerThread.Join();
                }
                catch (Exception ex)
                {
                    ZalvaTra.Instance.Debug("Wait printer thread to finish, message: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// On an exception the list built so far is returned, which is empty if the registry read
        /// failed.
        /// </summary>
        private List<String> GetClientSelectedPrinters()
        {
            List<String> listClientSelectedPrinters = new List<String>();
            try
            {
                String defaultPrinter = GetDefaultPrinterName();
                RegistryInfo registryInfo = new RegistryInfo();
                // The stored names are separated by "||", so "A||B" gives A and B, and an empty
                // value gives one empty name that matches no printer.
                listClientSelectedPrinters = new List<String>(registryInfo.GetDynamicPrinterList().Split(new string[] { "||" }, StringSplitOptions.None));
                // The default printer is added only when the always-map setting is on and the name
                // is not already listed, so it never appears twice.
                if (registryInfo.GetAlwaysMapDefPrinter() && !listClientSelectedPrinters.Contains(defaultPrinter))
                {
                    listClientSelectedPrinters.Add(defaultPrinter);
                }
            }
            catch (Exception ex)
            {
                ZalvaTra.Instance.Debug("Get client selected printer exception, message: " + ex.Message);
            }
            return listClientSelectedPrinters;
        }

        /// <summary>
        /// Each call removes at most one entry and returns it as UTF-16 bytes, or else a marker
        /// string encoded the same way, so the caller keeps polling while it gets the pending
        /// marker.
        /// </summary>
        internal byte[] GetNext()
        {
            ZalvaTra.Instance.Debug("Read printer data running=" + running + ", count=" + redirectPrinterQueue.Count);
            lock (queueLock)
            {
                if (redirectPrinterQueue.Count > 0)
                {
                    String printerData = redirectPrinterQueue.Dequeue();
                    return Encoding.Unicode.GetBytes(printerData);
                }
                // This check runs inside the lock, so no printer can be queued between the
                // dequeue attempt and the flag being read.
                if(running && redirectPrinterQueue.Count == 0)
                {
                    ZalvaTra.Instance.Debug("Read printer data thread is pending.");
                    return Encoding.Unicode.GetBytes("PRINTER_THREAD_PENDING");
                }
            }
            // Reached only when the queue is empty and the background run has finished.
            ZalvaTra.Instance.Debug("Read printer data thread is not running.");
            return Encoding.Unicode.GetBytes("PRINTER_THREAD_NOT_RUNNING");
        }
    }
}
