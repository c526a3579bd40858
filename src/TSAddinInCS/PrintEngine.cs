/*
 * Prints received files on local printers in three ways: PDF pages are rendered to PNG images and
 * scaled onto the page, text files are drawn line by line in a monospace font, and XPS files go
 * straight to the print queue. The PDF and text paths share CreateDocument and keep a queue that
 * each PrintPage call drains, so the pagination state lives in that queue until Print returns. It
 * also opens the print settings dialog over a raw owner window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Printing;
using System.Windows.Forms;
using TWLogging;

namespace TSAddinInCS
{
    /// <summary>
    /// Prints the files that arrive on the PDF channels, and shows the printer properties
    /// dialog.
    /// </summary>
    class PrintEngine
    {
        /// <summary>
        /// Shows the standard print settings dialog for the settings, owned by the window.
        /// </summary>
        internal static DialogResult OpenPrinterPropertiesDialog(PrinterSettings printerSettings, IntPtr owner)
        {
            using (PrintDialog printDialog = new PrintDialog())
            {
                // The dialog edits this same PrinterSettings object, so the caller sees the
                // choices after OK.
                printDialog.PrinterSettings = printerSettings;
                printDialog.AllowSomePages = true;
                printDialog.UseEXDialog = true;
                // ShowDialog needs an IWin32Window, so the raw handle is wrapped to act as the
                // owner.
                return printDialog.ShowDialog(new WindowWrapper(owner));
            }
        }

        /// <summary>
        /// Renders the PDF's pages and prints them, fitted to the page. pageRange as in the print
        /// dialog ("" = all pages, as MetafilePrinter reads it).
        /// </summary>
        internal static void PrintPdf(string fileName, string documentName, PrinterSettings printerSettings, string pageRange)
        {
            byte[] pdf = File.ReadAllBytes(fileName);
            int pageCount = PDFtoImage.Conversion.GetPageCount(pdf);
            Queue<int> pages = new Queue<int>();
            for (int page = 1; page <= pageCount; page++)
            {
                // Pages are tested 1-based against the range but queued 0-based for SavePng; a
                // range selecting pages 2 and 3 queues 1 and 2.
                if (MetafilePrinter.IsPagePrintSelected(page, pageRange))
                    pages.Enqueue(page - 1);
            }
            // With no page selected, nothing is sent to the printer.
            if (pages.Count == 0)
                return;

            PrintDocument pd = CreateDocument(documentName, printerSettings);
            pd.PrintPage += (sender, e) =>
            {
                using (MemoryStream png = new MemoryStream())
                {
                    PDFtoImage.Conversion.SavePng(png, pdf, null, pages.Dequeue());
                    png.Position = 0;
                    using (Image image = Image.FromStream(png))
                    {
                        e.Graphics.DrawImage(image, FitToPage(image.Size, e.PageBounds));
                    }
                }
                // Each PrintPage call prints one queued page, and printing stops once the queue is
                // empty.
                e.HasMorePages = pages.Count > 0;
            };
            pd.Print();
        }

        /// <summary>
        /// Prints a text file line by line within the page margins.
        /// </summary>
        internal static void PrintText(string fileName, string documentName, PrinterSettings printerSettings)
        {
            Queue<string> lines = new Queue<string>(File.ReadAllLines(fileName));
            PrintDocument pd = CreateDocument(documentName, printerSettings);
            using (Font font = new Font(FontFamily.GenericMonospace, 10))
            {
                pd.PrintPage += (sender, e) =>
                {
                    float y = e.MarginBounds.Top;
                    // The line height is measured against each page's own Graphics.
                    float lineHeight = font.GetHeight(e.Graphics);
                    // A line is drawn only if it fits wholly above the bottom margin; the
                    // remaining lines stay queued for the next page.
                    while (lines.Count > 0 && y + lineHeight <= e.MarginBounds.Bottom)
                    {
                        e.Graphics.DrawString(lines.Dequeue(), font, Brushes.Black, e.MarginBounds.Left, y);
                        y += lineHeight;
                    }
                    e.HasMorePages = lines.Count > 0;
                };
                pd.Print();
            }
        }

        /// <summary>
        /// Sends an XPS file to the printer's queue.
        /// </summary>
        internal static void PrintXps(string fileName, string documentName, string printerName)
        {
            using (LocalPrintServer printServer = new LocalPrintServer())
            {
                PrintQueue queue = printServer.GetPrintQueue(printerName);
                queue.AddJob(documentName, fileName, new RegistryInfo().GetXPSUseFastCopy());
            }
        }

        private static PrintDocument CreateDocument(string documentName, PrinterSettings printerSettings)
        {
            PrintDocument pd = new PrintDocument();
            pd.PrinterSettings = printerSettings;
            // The page settings are cloned, so changes to the document's page settings don't alter
            // the printer settings' defaults.
            pd.DefaultPageSettings = (PageSettings)printerSettings.DefaultPageSettings.Clone();
            pd.DocumentName = documentName;
            // StandardPrintController prints without the progress dialog that the default
            // controller shows.
            pd.PrintController = new StandardPrintController();
            return pd;
        }

        private static Rectangle FitToPage(Size image, Rectangle page)
        {
            // The smaller ratio keeps the aspect ratio: a 1000×2000 image on an 850×1100 page
            // scales by 0.55 to 550×1100 and is centered 150 from the left.
            double scale = Math.Min((double)page.Width / image.Width, (double)page.Height / image.Height);
            int width = (int)(image.Width * scale);
            int height = (int)(image.Height * scale);
            return new Rectangle(page.Left + (page.Width - width) / 2, page.Top + (page.Height - height) / 2, width, height);
        }
    }
}
