/*
 * Drives the add-in end to end as a client would: each test opens a channel, sends an EMF job
 * message by message (mostly through SendJob), then waits for a new job on a named local printer
 * and counts its PDF pages. Job ids come from one static counter, so jobs of different tests never
 * share an id. Spooled page files are compared with a snapshot taken when the test instance is
 * built, so only pages left by the current test count. The later tests reach into MetafilePrinter
 * and ClientSpoolHandler through reflection to check the printer choice, the DEVMODE bookkeeping,
 * the page range rule and the paper source mapping without printing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EmfParser;
using Xunit;

namespace TSAddinInCS.Tests
{
    public class EmfJobTests : AddinTest
    {
        /// <summary>
        /// Shared by every test; Interlocked.Increment makes the first job 101 and keeps ids unique
        /// when tests run in parallel.
        /// </summary>
        private static int _jobId = 100;

        private static byte[] Page(int n, string extension = ".emf")
        {
            // Page n is read from DataFolder as "page<n>.emf" by default, or for example
            // "page1.7z" for the compressed variant.
            return File.ReadAllBytes(Path.Combine(DataFolder, "page" + n + extension));
        }

        /// <summary>
        /// Sends a whole EMF job: the settings, the printer function, an empty DEVMODE and the pages.
        /// </summary>
        private static int SendJob(TestChannel channel, ushort function, string parameter, byte[][] pages, params TSPrintDefinesAddinCSharp[] switchedOn)
        {
            int job = Interlocked.Increment(ref _jobId);
            // Each setting in switchedOn is sent with the one-byte value 1, ahead of the printer
            // function and the pages.
            foreach (TSPrintDefinesAddinCSharp setting in switchedOn)
                channel.Ask(job, setting, new byte[] { 1 }, 0);
            channel.Ask(job, TSPrintDefinesAddinCSharp.SET_PRINTER_FUNCTION, Function(function, parameter), 0);
            channel.Ask(job, TSPrintDefinesAddinCSharp.SETDOCNAME, System.Text.Encoding.Unicode.GetBytes("Report"), 0);
            channel.Ask(job, TSPrintDefinesAddinCSharp.SETDEVICEMODE, new byte[0], 0);
            for (int i = 0; i < pages.Length; i++)
            {
                // The message type marks each page's place in the job: a lone page goes as
                // SENDPDFTOCLIENTORDER; otherwise the first page is SENDAUTOSETTINGSPDF, the last
                // SENDEMFTOCLIENTORDER and every page between SENDAUTOSETTINGSEMF. Three pages
                // thus go as PDF, EMF, EMFTOCLIENTORDER.
                TSPrintDefinesAddinCSharp message = pages.Length == 1 ? TSPrintDefinesAddinCSharp.SENDPDFTOCLIENTORDER
                    : i == 0 ? TSPrintDefinesAddinCSharp.SENDAUTOSETTINGSPDF
                    : i == pages.Length - 1 ? TSPrintDefinesAddinCSharp.SENDEMFTOCLIENTORDER
                    : TSPrintDefinesAddinCSharp.SENDAUTOSETTINGSEMF;
                channel.Ask(job, message, pages[i], 0);
            }
            return job;
        }

        private static byte[][] ThreePages()
        {
            return new[] { Page(1), Page(2), Page(3) };
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so this snapshot holds the spool files
        /// present just before the current test started.
        /// </summary>
        private readonly string[] _spooledBefore = AllSpooledPages();

        private static string[] AllSpooledPages()
        {
            // Matches files in the temp folder whose own name begins with "TSPrintSpool\" and ends
            // in .emf; where the backslash is not a path separator, a path joined with one lands
            // in the temp folder as a single file with that prefix.
            return Directory.GetFiles(Path.GetTempPath()).Where(f => Path.GetFileName(f).StartsWith("TSPrintSpool\\") && f.EndsWith(".emf")).ToArray();
        }

        /// <summary>
        /// The page files this test's jobs left in the spool folder.
        /// </summary>
        private string[] SpooledPages()
        {
            // Only pages absent from the snapshot are returned, so files left by earlier runs
            // never fail a test.
            return AllSpooledPages().Except(_spooledBefore).ToArray();
        }

        [Fact]
        public void A_job_prints_its_pages_on_the_default_printer_or_the_named_one()
        {
            TestChannel channel = Open("TSEMFD1");
            // The jobs already finished on each printer let WaitForNewJob tell the new job apart
            // from older ones.
            List<int> onDefault = CompletedJobs("PDF");
            List<int> onOffice = CompletedJobs("Office");

            SendJob(channel, PrinterFunction.DEFAULT, "", ThreePages());
            int defaultJob = WaitForNewJob("PDF", onDefault);
            // NETWORK takes the printer name from the parameter, so this job goes to "Office"
            // instead of "PDF".
            SendJob(channel, PrinterFunction.NETWORK, "Office", ThreePages());
            int officeJob = WaitForNewJob("Office", onOffice);

            Assert.Equal(3, PdfPages(defaultJob));
            Assert.Equal(3, PdfPages(officeJob));
            Assert.Empty(SpooledPages());
        }

        [Fact]
        public void Jpeg_and_7z_compressed_pages_print_like_plain_ones()
        {
            TestChannel channel = Open("TSEMFD1");
            List<int> before = CompletedJobs("PDF");

            // EMFUtil's compressed form of a page without images: an empty image table, then the page.
            SendJob(channel, PrinterFunction.DEFAULT, "", new[] { Concat(new byte[4], Page(1)), Concat(new byte[4], Page(2)) }, TSPrintDefinesAddinCSharp.JPEG_COMPRESSION);
            int jpegJob = WaitForNewJob("PDF", before);
            // Adding the first job to the list keeps the second wait from returning it again.
            before.Add(jpegJob);
            // With ZIP_COMPRESSION switched on, the .7z variants of the same pages are sent
            // unchanged and must also print as two pages.
            SendJob(channel, PrinterFunction.DEFAULT, "", new[] { Page(1, ".7z"), Page(2, ".7z") }, TSPrintDefinesAddinCSharp.ZIP_COMPRESSION);
            int zipJob = WaitForNewJob("PDF", before);

            Assert.Equal(2, PdfPages(jpegJob));
            Assert.Equal(2, PdfPages(zipJob));
        }

        [Fact]
        public void A_user_defined_printer_prints_on_its_saved_mapping_and_asks_for_one_when_none_is_saved()
        {
            TestChannel channel = Open("TSEMFD1");
            // The mapping from "Saved" to "Office" is written before the first job, so
            // USER_DEFINED resolves it without asking.
            new RegistryInfo().SetUserDefinedPrinter("Saved", "Office");
            List<int> before = CompletedJobs("Office");

            SendJob(channel, PrinterFunction.USER_DEFINED, "Saved", new[] { Page(1) });
            before.Add(WaitForNewJob("Office", before));
            // The handler is registered before the job for "Accounts", which has no mapping and
            // brings up TwSelectPrinter; choosing "Office" with twButton1 must also save that
            // mapping, as the later GetUserDefinedPrinter assertion shows.
            var selectPrinter = WhenShown<TwSelectPrinter>(form =>
            {
                Control<ComboBox>(form, "comboBoxPrinterList").SelectedItem = "Office";
                Click(form, "twButton1");
            });
            SendJob(channel, PrinterFunction.USER_DEFINED, "Accounts", new[] { Page(1) });

            Assert.NotEqual(-1, before[0]);
            Assert.NotNull(selectPrinter.Result);
            Assert.Equal("Office", new RegistryInfo().GetUserDefinedPrinter("Accounts"));
            Assert.NotEqual(-1, WaitForNewJob("Office", before));
        }

        [Fact]
        public void The_print_dialog_prints_the_chosen_pages_and_cancel_prints_nothing()
        {
            TestChannel channel = Open("TSEMFD1");
            List<int> before = CompletedJobs("PDF");

            // The answer "1,3" picks pages 1 and 3 of three, so the PDF must have 2 pages;
            // MetafilePreviewImage must already be set when the dialog shows.
            var printDialog = WhenShown<TwPrintDialog>(form =>
            {
                Assert.NotNull(form.MetafilePreviewImage);
                Control<TextBox>(form, "textBoxPages").Text = "1,3";
                Click(form, "twButtonPrint");
            });
            SendJob(channel, PrinterFunction.PRINTER_DIALOG, "", ThreePages());
            int job = WaitForNewJob("PDF", before);
            before.Add(job);
            Assert.NotNull(printDialog.Result);
            Assert.Equal(2, PdfPages(job));

            // The second page arrives after the first has printed, while the next one is awaited.
            WhenShown<TwPrintDialog>(form =>
            {
                Control<TextBox>(form, "textBoxPages").Text = "1-2";
                Click(form, "twButtonPrint");
            });
            // Sent message by message instead of through SendJob, with no SETDOCNAME and a 3
            // second pause after the first page; the range "1-2" must still yield 2 of the 3
            // pages.
            int late = Interlocked.Increment(ref _jobId);
            channel.Ask(late, TSPrintDefinesAddinCSharp.SET_PRINTER_FUNCTION, Function(PrinterFunction.PRINTER_DIALOG, ""), 0);
            channel.Ask(late, TSPrintDefinesAddinCSharp.SETDEVICEMODE, new byte[0], 0);
            channel.Ask(late, TSPrintDefinesAddinCSharp.SENDAUTOSETTINGSPDF, Page(1), 0);
            Thread.Sleep(3000);
            channel.Ask(late, TSPrintDefinesAddinCSharp.SENDAUTOSETTINGSEMF, Page(2), 0);
            channel.Ask(late, TSPrintDefinesAddinCSharp.SENDEMFTOCLIENTORDER, Page(3), 0);
            job = WaitForNewJob("PDF", before);
            before.Add(job);
            Assert.Equal(2, PdfPages(job));

            // Cancelling must print nothing and still remove every spooled page of the job.
            var cancelDialog = WhenShown<TwPrintDialog>(form => Click(form, "twButtonCancel"));
            SendJob(channel, PrinterFunction.PRINTER_DIALOG, "", ThreePages());
            Assert.NotNull(cancelDialog.Result);
            // Removal can lag behind the dialog, so the folder is polled up to 40 times at 250 ms,
            // about 10 seconds, before the assertion.
            for (int i = 0; i < 40 && SpooledPages().Length > 0; i++)
                Thread.Sleep(250);
            Assert.Empty(SpooledPages());
            // -1 stands for no new job within the wait.
            Assert.Equal(-1, WaitForNewJob("PDF", before, 5));

            var noPageDialog = WhenShown<TwPrintDialog>(form =>
            {
                // Page 7 lies beyond the three pages sent, so the range selects none of them.
                Control<TextBox>(form, "textBoxPages").Text = "7";
                Click(form, "twButtonPrint");
            });
            SendJob(channel, PrinterFunction.PRINTER_DIALOG, "", ThreePages());
            Assert.NotNull(noPageDialog.Result);
            // No page of the job prints; Mono still ends a cancelled document with a blank sheet.
            int noPageJob = WaitForNewJob("PDF", before, 10);
            Assert.True(noPageJob == -1 || IsBlank(noPageJob));
            Assert.Empty(SpooledPages());
        }

        private static bool IsBlank(int job)
        {
            // With -singlefile pdftoppm renders only the first page, in gray at 10 dpi, to
            // blank-check.pgm.
            string image = Path.Combine(Path.GetTempPath(), "blank-check");
            Run("pdftoppm", "-r 10 -gray -singlefile \"" + PdfOfJob(job) + "\" " + image);
            byte[] pixels = File.ReadAllBytes(image + ".pgm");
            File.Delete(image + ".pgm");
            // the last width * height bytes after the PGM header
            string[] header = System.Text.Encoding.ASCII.GetString(pixels, 0, 20).Split('\n');
            string[] size = header[1].Split(' ');
            int count = int.Parse(size[0]) * int.Parse(size[1]);
            return pixels.Skip(pixels.Length - count).All(p => p > 250);
        }

        [Fact]
        public void Print_as_image_from_the_registry_prints_the_pages_as_pictures()
        {
            TestChannel channel = Open("TSEMFD1");
            new RegistryInfo().SetDefaultPrintasImage("1");
            List<int> before = CompletedJobs("PDF");

            SendJob(channel, PrinterFunction.DEFAULT, "", new[] { Page(1), Page(2) });
            int job = WaitForNewJob("PDF", before);

            // pdfimages -list prints two heading lines and then one line per image, so two pages
            // printed as pictures leave 2 after the headings are subtracted.
            string images = Run("pdfimages", "-list \"" + PdfOfJob(job) + "\"");
            Assert.Equal(2, images.Split('\n').Count(l => l.Trim().Length > 0) - 2);
        }

        /// <summary>
        /// An empty range selects every page; "1-3,5" selects pages 2 and 5 but not 4; with the
        /// reversed range "3-1" page 3 is selected and page 2 is not; text that is no range, such
        /// as "x", selects nothing.
        /// </summary>
        [Theory]
        [InlineData(1, "", true)]
        [InlineData(2, "1-3,5", true)]
        [InlineData(5, "1-3,5", true)]
        [InlineData(4, "1-3,5", false)]
        [InlineData(3, "3-1", true)]
        [InlineData(2, "3-1", false)]
        [InlineData(1, "x", false)]
        public void Page_range_rule(int page, string range, bool selected)
        {
            Assert.Equal(selected, MetafilePrinter.IsPagePrintSelected(page, range));
        }

        private static object Field(object target, string name)
        {
            // Reads a private instance field by name, so the tests can check MetafilePrinter state
            // that has no public accessor.
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static MetafilePrinter PrinterOfJob(string jobId)
        {
            // ClientSpoolHandler keeps one MetafilePrinter per job id in the private static
            // _printers dictionary; the indexer throws KeyNotFoundException when the job has none.
            var printers = (Dictionary<string, MetafilePrinter>)typeof(ClientSpoolHandler).GetField("_printers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return printers[jobId];
        }

        /// <summary>
        /// DEFAULT ignores the parameter and leaves the name empty, USER_DEFINED looks the
        /// parameter up in the saved mappings ("Saved" to "Office"), NETWORK and PRINTER_NO_DIALOG
        /// use it as the printer name, and only PRINTER_DIALOG sets the dialog flag.
        /// </summary>
        [Theory]
        [InlineData(PrinterFunction.DEFAULT, "ignored", "", false)]
        [InlineData(PrinterFunction.PRINTER_DIALOG, "ignored", "", true)]
        [InlineData(PrinterFunction.USER_DEFINED, "Saved", "Office", false)]
        [InlineData(PrinterFunction.NETWORK, "Raw", "Raw", false)]
        [InlineData(PrinterFunction.PRINTER_NO_DIALOG, "Raw", "Raw", false)]
        public void Printer_function_chooses_the_printer_of_an_emf_job(ushort function, string parameter, string printerName, bool dialog)
        {
            new RegistryInfo().SetUserDefinedPrinter("Saved", "Office");
            // One job id per function keeps each row's entry in the shared static dictionary apart
            // from the others.
            string job = "function-" + function;

            ClientSpoolHandler.SetPrinterFunction(job, function, parameter, true);
            MetafilePrinter printer = PrinterOfJob(job);

            Assert.Equal(printerName, Field(printer, "_printerName"));
            Assert.Equal(function, Field(printer, "_printerFunction"));
            Assert.Equal(dialog, Field(printer, "_showPrinterDialog"));
            Assert.True(printer.IsRedirectedEMFPrinter);
        }

        [Fact]
        public void A_changed_devmode_applies_to_the_next_page_to_arrive()
        {
            string job = "devmode-job";
            byte[] devMode = new byte[220];
            // After this call the job has a MetafilePrinter entry, which PrinterOfJob then reads.
            ClientSpoolHandler.SetZipCompression(job, false);
            MetafilePrinter printer = PrinterOfJob(job);
            // The printer is marked canceled before the page is queued; the test checks only the
            // DEVMODE bookkeeping.
            printer.Canceled = true;
            byte[] page = Page(1);
            ClientSpoolHandler.AddToQueue(job, ref page, true, false);

            ClientSpoolHandler.AddDevMode(job, ref devMode);

            // With one page already queued, the DEVMODE is recorded against page 2, the next to
            // arrive, so the keys of _devModeChanged must be exactly { 2u }.
            Assert.Equal(new object[] { 2u }, ((Hashtable)Field(printer, "_devModeChanged")).Keys.Cast<object>().ToArray());
        }

        [Fact]
        public void Paper_source_codes_map_onto_the_local_printers_sources()
        {
            // The private method takes the printer name, the local source and a source code;
            // Invoke writes a changed ref value back into the argument array, which the assertions
            // read.
            MethodInfo map = typeof(MetafilePrinter).GetMethod("MapDefaultSource", BindingFlags.NonPublic | BindingFlags.Instance);
            var sources = new System.Drawing.Printing.PrinterSettings { PrinterName = "PDF" }.PaperSources;
            object[] firstSource = { "PDF", (short)-1, (short)15 };
            object[] outOfRange = { "PDF", (short)-1, (short)100 };

            // Code 15 and the out-of-range code 100 must both end on the printer's first source.
            map.Invoke(new MetafilePrinter("sources"), firstSource);
            map.Invoke(new MetafilePrinter("sources"), outOfRange);

            // With no sources reported the local value stays as it was.
            short expected = sources.Count > 0 ? (short)sources[0].RawKind : (short)-1;
            Assert.Equal(expected, firstSource[1]);
            Assert.Equal(expected, outOfRange[1]);
        }
    }
}
