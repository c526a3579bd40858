/*
 * Drives the add-in's PDF channel (TSPDFD1) end to end. A command goes out as a package with no
 * data, named by the command prefix plus a command word. A file goes out as a package carrying its
 * bytes under its file name. Answers are read back from the last package the add-in wrote on
 * TSsend. Print results are checked by waiting for new completed jobs on a queue, then counting
 * the job's pages or extracting its text. Several commands set the method the next file uses, so
 * each test sends its method command before the file it applies to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TSAddinInCS.Tests
{
    public class PdfChannelTests : AddinTest
    {
        /// <summary>
        /// Every command name starts with this prefix, and the answers read through SentName start
        /// with it too, so the assertions build their expected answers from it.
        /// </summary>
        private const string CommandPrefix = "49#6%$9$3!1#%";
        private readonly TestChannel _pdf;
        private readonly TestChannel _send;

        public PdfChannelTests()
        {
            // xUnit creates a new instance for each test method, so every test gets a freshly
            // opened pair of channels.
            _pdf = Open("TSPDFD1");
            _send = Open("TSsend");
            // Resets the default printer kept in threadexchange before each test. A printer name
            // sent by the server becomes the default, so without this reset an earlier test could
            // steer this test's jobs.
            threadexchange.defaultprinter = "";
        }

        private void Command(string command)
        {
            // Only the package name carries the command; the data part stays null.
            _pdf.Send(Package(CommandPrefix + command, null));
        }

        private void SendFile(string name)
        {
            // The file is read whole from the test data folder and sent under its plain file name.
            _pdf.Send(Package(name, File.ReadAllBytes(Path.Combine(DataFolder, name))));
        }

        /// <summary>
        /// The name block of the last package the add-in wrote on TSsend.
        /// </summary>
        private string SentName()
        {
            // Only the newest TSsend package is read, so each call must follow the command whose
            // answer it checks.
            byte[] package = _send.Replies.Last();
            // The reply starts with an Int32 length, and the gzip stream follows at offset 4.
            // Limiting the view to that length keeps any trailing bytes out of the decompressor.
            using (GZipStream zip = new GZipStream(new MemoryStream(package, 4, BitConverter.ToInt32(package, 0)), CompressionMode.Decompress))
            using (MemoryStream unzipped = new MemoryStream())
            {
                zip.CopyTo(unzipped);
                // The name block is the first 1024 bytes of the unzipped package. If the unzipped
                // data is shorter than 1024 bytes, GetString throws ArgumentOutOfRangeException.
                string block = Encoding.ASCII.GetString(unzipped.ToArray(), 0, 1024);
                // The name is everything before the marker string. If the marker is missing,
                // IndexOf gives -1 and Substring throws.
                return block.Substring(0, block.IndexOf("x!2#$"));
            }
        }

        private static string[] Spooled(string name)
        {
            // The match is on the whole file name, including the literal backslash, in the temp
            // folder. With an empty name, it finds files named just the prefix.
            return Directory.GetFiles(Path.GetTempPath()).Where(f => Path.GetFileName(f) == "TSPrintSpool\\" + name).ToArray();
        }

        [Fact]
        public void Printer_services_answer_the_printer_list_and_the_default_on_TSsend()
        {
            // The queue's own default is read first, so the printerservices answers can be
            // compared against it.
            string defaultPrinter = new System.Drawing.Printing.PrinterSettings().PrinterName;

            // The list is read at once, because the next command's answer replaces the last TSsend
            // package.
            Command("printerservices!getallprinters");
            string all = SentName();
            Command("printerservices!getdefaultprinter");

            // The default printer must lead the list, and Office must appear somewhere in it.
            Assert.StartsWith(CommandPrefix + "<$PN$>" + defaultPrinter + "</$PN$>", all);
            Assert.Contains("<$PN$>Office</$PN$>", all);
            Assert.Equal(CommandPrefix + "<$PN$>" + defaultPrinter + "</$PN$>", SentName());
        }

        [Fact]
        public void A_pdf_prints_its_pages_on_the_printer_the_method_chooses()
        {
            // The jobs already completed on each queue are recorded, so WaitForNewJob only reports
            // jobs this test causes.
            List<int> onDefault = CompletedJobs("PDF");
            List<int> onOffice = CompletedJobs("Office");

            Command("default");
            SendFile("two-pages.pdf");
            int defaultJob = WaitForNewJob("PDF", onDefault);
            // The networkprinter method takes its printer name from after the <$PN$> tag.
            Command("networkprinter<$PN$>Office");
            SendFile("two-pages.pdf");
            int networkJob = WaitForNewJob("Office", onOffice);
            // The Office job just found is added to the known list, so the next wait on Office
            // only finds a later job.
            onOffice.Add(networkJob);
            // A printer the server named becomes the default; a name that is no printer, or a
            // command, does not.
            Command("Office");
            Command("networkprinter<$PN$>PDF");
            Command("default");
            SendFile("two-pages.pdf");
            // The default method now lands on Office. This shows the bare name Office stuck as the
            // default and the later networkprinter command for PDF did not replace it.
            int namedJob = WaitForNewJob("Office", onOffice);

            // Each send of the two-page file must keep both pages in the printed PDF.
            Assert.Equal(2, PdfPages(defaultJob));
            Assert.Equal(2, PdfPages(networkJob));
            Assert.NotEqual(-1, namedJob);
        }

        [Fact]
        public void A_text_file_prints_its_lines()
        {
            List<int> before = CompletedJobs("PDF");

            // The defaulttext method is selected before the text file is sent.
            Command("defaulttext");
            SendFile("note.txt");
            int job = WaitForNewJob("PDF", before);

            // pdftotext with "-" as its output writes the job's text to standard output, and the
            // assertion searches the text Run returns.
            Assert.Contains("Second line", Run("pdftotext", "\"" + PdfOfJob(job) + "\" -"));
        }

        [Fact]
        public void User_defined_and_dialog_methods_choose_the_printer_first()
        {
            // The empty user-defined name is mapped to Office, so the userdefinedprinter method
            // must put the next job on Office.
            new RegistryInfo().SetUserDefinedPrinter("", "Office");
            List<int> onOffice = CompletedJobs("Office");
            List<int> onRaw = CompletedJobs("PDF");

            Command("userdefinedprinter");
            SendFile("two-pages.pdf");
            int mappedJob = WaitForNewJob("Office", onOffice);
            // The handler is set up before adobeprintdialog is sent, so it is in place when the
            // dialog opens. It chooses PDF, asks for page 2 only, and presses Print.
            var dialog = WhenShown<TwPrintDialog>(form =>
            {
                Control<ComboBox>(form, "comboBoxPrinters").SelectedItem = "PDF";
                Control<TextBox>(form, "textBoxPages").Text = "2";
                Click(form, "twButtonPrint");
            });
            Command("adobeprintdialog");
            SendFile("two-pages.pdf");

            Assert.NotEqual(-1, mappedJob);
            Assert.NotNull(dialog.Result);
            // Only page 2 of the two-page file was asked for, so the PDF job has one page.
            Assert.Equal(1, PdfPages(WaitForNewJob("PDF", onRaw)));
        }

        [Fact]
        public void Client_options_save_what_the_printer_lists_and_jobs_then_use_and_cancel_saves_nothing()
        {
            // The EMF channel is opened to read the saved group printers back after the dialog is
            // saved.
            TestChannel emf = Open("TSEMFD1");
            var cancel = WhenShown<TwClientOptions>(form =>
            {
                Control<CheckBox>(form, "checkBoxFitToPage").Checked = true;
                Click(form, "twButtonCancel");
            });
            Command("clientoptions");
            Assert.NotNull(cancel.Result);
            // Fit to page was ticked and then cancelled. A null value shows nothing was written to
            // the registry.
            Assert.Null(new RegistryInfo().GetFitTOpage());

            var save = WhenShown<TwClientOptions>(form =>
            {
                CheckedListBox printers = Control<CheckedListBox>(form, "checkedListBoxPrinters");
                // Raw is ticked by its index in the printer list. The checkbox changes below set
                // the values the registry is checked for afterwards.
                printers.SetItemChecked(printers.Items.IndexOf("Raw"), true);
                Control<CheckBox>(form, "checkBoxAlwaysMapDefPrinter").Checked = false;
                Control<CheckBox>(form, "checkBoxMapSettings").Checked = false;
                Control<CheckBox>(form, "checkBoxPrintAsImage").Checked = true;
                Click(form, "twButtonSave");
            });
            Command("clientoptions");
            Assert.NotNull(save.Result);

            RegistryInfo saved = new RegistryInfo();
            // The group list holds Raw only, because the default printer is left out when
            // AlwaysMapDefPrinter is unticked.
            Assert.Equal("<$PN$>Raw</$PN$>", Text(emf.Ask(1, TSPrintDefinesAddinCSharp.GET_GROUP_PRINTERS)));
            Assert.Equal("0", saved.GetMapSettingse());
            Assert.Equal("1", saved.GetDefaultPrintasImage());
            // The save run never ticked fit to page, so the saved value is 0, not the tick from
            // the cancelled run.
            Assert.Equal("0", saved.GetFitTOpage());
        }

        [Fact]
        public void Openurl_starts_the_shell_for_web_addresses_only()
        {
            string folder = Path.Combine(Path.GetTempPath(), "explorer-test");
            string opened = Path.Combine(folder, "opened.txt");
            Directory.CreateDirectory(folder);
            // The record file is deleted first, so lines from an earlier run cannot reach the
            // assertion.
            File.Delete(opened);
            // A shell script named explorer, put first on PATH, appends each argument list it gets
            // to the record file instead of opening anything.
            File.WriteAllText(Path.Combine(folder, "explorer"), "#!/bin/sh\necho \"$@\" >> " + opened + "\n");
            Run("chmod", "+x " + Path.Combine(folder, "explorer"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            try
            {
                // The URL follows the command word as Base64 of its UTF-8 bytes. The file URL is
                // sent first and must not reach the shell.
                Command("openurl" + Convert.ToBase64String(Encoding.UTF8.GetBytes("file:///etc/passwd")));
                Command("openurl" + Convert.ToBase64String(Encoding.UTF8.GetBytes("https://localhost/help")));
                // The loop waits up to 40 × 100 ms = 4 s for the first record. The extra 300 ms
                // afterwards lets a late second launch still be caught.
                for (int i = 0; i < 40 && !File.Exists(opened); i++)
                    Thread.Sleep(100);
                Thread.Sleep(300);
            }
            finally
            {
                // PATH is restored even if the wait throws, so later tests run the real programs.
                Environment.SetEnvironmentVariable("PATH", path);
            }

            // A single line holding the https address shows that only the web address was opened.
            Assert.Equal(new[] { "https://localhost/help" }, File.ReadAllLines(opened));
        }

        [Fact]
        public void Helper_packs_a_file_that_the_unpacker_reads_back()
        {
            string file = Path.Combine(DataFolder, "note.txt");
            Command("sendfile");

            // The helper writes the packed file as a package on TSsend. That package is fed
            // straight back into the PDF channel to be unpacked.
            Helper.SendData(file);
            _pdf.Send(_send.Replies.Last());

            // Single requires exactly one spool file with that name. It is deleted after the byte
            // comparison so later runs start clean.
            string spooled = Spooled("note.txt").Single();
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(spooled));
            File.Delete(spooled);
        }

        [Fact]
        public void Bad_packages_and_the_recieve_command_leave_the_channel_working()
        {
            List<int> before = CompletedJobs("PDF");

            // A length prefix followed by plain text is not a valid package, and the channel must
            // survive it.
            _pdf.Send(Concat(BitConverter.GetBytes(5), Encoding.ASCII.GetBytes("plain")));
            Command("default");
            // This package has an empty name and three bytes. The Spooled("") check below shows it
            // produced no spool file.
            _pdf.Send(Package("", new byte[] { 1, 2, 3 }));
            Command("recieve");
            Command("printerservices!getdefaultprinter");

            // The recieve command is stored as the print method under that same spelling.
            Assert.Equal("recieve", threadexchange.metodaispisa);
            Assert.Empty(Spooled(""));
            // A later command is still answered on TSsend, which shows the channel kept working.
            Assert.StartsWith(CommandPrefix, SentName());
            // The third argument shortens the wait. A result of -1 means none of the bad packages
            // produced a PDF job.
            Assert.Equal(-1, WaitForNewJob("PDF", before, 2));
        }
    }
}
