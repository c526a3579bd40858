/*
 * Prints or opens a file that has already been written to the spool folder, following the method
 * string in threadexchange.metodaispisa. NewFile first picks a printer from that string, then
 * shows a TwPrintDialog for the dialog methods, seeding it with that printer and taking back its
 * settings and page range. It then hands the file to PrintEngine's XPS, text or PDF path. Methods
 * it does not recognise leave the file in place, and any exception is shown in a TwMessageBox
 * instead of reaching the caller.
 */
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using TWLogging;

namespace TSAddinInCS
{
    /// <summary>
    /// Prints a file received on a PDF channel by the method the last command chose
    /// (threadexchange.metodaispisa).
    /// </summary>
    class frmMain
    {
        /// <summary>
        /// The user-defined methods carry the user-defined printer's name after this many
        /// characters ("userdefinedprinter", "userdefinedtextter", "userdefinedxpsxpsr").
        /// </summary>
        private const int UserDefinedPrefixLength = 18;

        public static byte[] StrToByteArray(string str)
        {
            // Encoding.ASCII turns every character outside 0–127 into '?', so non-ASCII text does
            // not round-trip.
            return Encoding.ASCII.GetBytes(str);
        }

        public void NewFile(string fileName, FileNameAndPrinterName fileNameAndPrinterName)
        {
            // A null method becomes "" so the string tests below cannot throw; "" matches no
            // branch and ends in the keep-the-file return.
            string method = threadexchange.metodaispisa ?? "";
            ZalvaTra.Instance.Debug("NewFile " + fileName + ", method: " + method);
            try
            {
                if (method.Equals("openfile"))
                {
                    // Shell execute opens the document with its associated program; without it the
                    // file itself would be started as an executable.
                    Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
                    return;
                }

                // The dialog methods match none of the printer prefixes below, so they reach the
                // dialog with a fresh PrinterSettings, which names the system default printer.
                bool showDialog = method.StartsWith("adobeprintdialog") || method.Equals("printdialogtext");
                PrinterSettings printerSettings = new PrinterSettings();
                if (method.StartsWith("default"))
                {
                    // An unknown or missing stored default printer leaves the fresh settings on
                    // the system default printer instead.
                    if (IsInstalled(threadexchange.defaultprinter))
                        printerSettings.PrinterName = threadexchange.defaultprinter;
                }
                else if (method.StartsWith("networkprinter"))
                {
                    printerSettings.PrinterName = threadexchange.customprinter;
                }
                else if (method.StartsWith("userdefined"))
                {
                    // For example, "userdefinedprinter2" gives the key "2", while a method of
                    // exactly 18 characters gives "".
                    string key = method.Length > UserDefinedPrefixLength ? method.Substring(UserDefinedPrefixLength) : "";
                    string printerName = ClientSpoolHandler.GetUserDefinedPrinter(key);
                    // When no printer is configured for the key, nothing is printed and the
                    // spooled file stays.
                    if (printerName == "")
                        return;
                    printerSettings.PrinterName = printerName;
                }
                else if (!showDialog)
                {
                    // Any other method keeps the received file.
                    return;
                }

                // The caller's name wins when it has one; GetFileName drops any folder so only the
                // bare name is shown as the document name.
                string documentName = Path.GetFileName(fileNameAndPrinterName.FileName != "" ? fileNameAndPrinterName.FileName : fileName);
                string pageRange = "";
                if (showDialog)
                {
                    TwPrintDialog printDialog = new TwPrintDialog();
                    printDialog.MetafilePrintMethod = false;
                    printDialog.MetaFileDocumentName = documentName;
                    printDialog.SetPrinterSettings(printerSettings);
                    // Cancelling or closing the dialog prints nothing.
                    if (new WindowPositionHandler().ShowDialogExt(printDialog) != DialogResult.OK)
                        return;
                    printerSettings = printDialog.GetPrinterSettings();
                    // Only the PDF path below uses the selected page range.
                    pageRange = printDialog.MetaFileSelectedPages;
                }

                // The caller's object is updated to the spooled path and the printer actually
                // used.
                fileNameAndPrinterName.FileName = fileName;
                fileNameAndPrinterName.PrinterName = printerSettings.PrinterName;
                // "xps" is tested before "text", so a method containing both goes to XPS; the XPS
                // path gets only the printer name, not the dialog's other settings.
                if (method.Contains("xps"))
                    PrintEngine.PrintXps(fileName, documentName, printerSettings.PrinterName);
                else if (method.Contains("text"))
                    PrintEngine.PrintText(fileName, documentName, printerSettings);
                else
                    PrintEngine.PrintPdf(fileName, documentName, printerSettings, pageRange);
            }
            catch (Exception ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show("Exception while printing file.\n\nMessage: " + ex.Message, "TSPrint Client Error");
            }
        }

        private static bool IsInstalled(string printerName)
        {
            // Matching is exact and case-sensitive, and a null name never matches.
            foreach (string installed in PrinterSettings.InstalledPrinters)
            {
                if (installed.Equals(printerName))
                    return true;
            }
            return false;
        }
    }
}
