/*
 * Tests raw printing. A job goes out on TSEMFD1 as three messages under one job id: the printer
 * function, the document name, and the data. The Raw queue's output file is then compared byte for
 * byte with what was sent. Printer choice is also tested directly through
 * ClientSpoolHandler.SetRawPrinterFunction, reading the chosen printer back from its private
 * static _rawJobs dictionary by reflection. Dialog and error cases register handlers that act on
 * the form when it appears.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TWUIFramework.Forms;
using Xunit;

namespace TSAddinInCS.Tests
{
    public class RawJobTests : AddinTest
    {
        /// <summary>
        /// Where the Raw queue's backend (tests/cups/rawfile, set up by .ci/run) writes each job.
        /// </summary>
        private const string RawOutput = "/var/tmp/rawout/raw.prn";

        /// <summary>
        /// A fixed seed makes the bytes the same on every run, so a mismatch can be reproduced.
        /// </summary>
        private static byte[] Bytes(int count, int seed)
        {
            byte[] bytes = new byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        private static void SendRawJob(TestChannel channel, int job, ushort function, string parameter, byte[] data)
        {
            // All three messages use the same job id, which ties the function and the document
            // name to the data sent last. Flag 0 asks for no replies.
            channel.Ask(job, TSPrintDefinesAddinCSharp.RAW_SET_PRINTER_FUNCTION, Function(function, parameter), 0);
            channel.Ask(job, TSPrintDefinesAddinCSharp.RAW_SETRAWDOCNAME, Encoding.Unicode.GetBytes("Label"), 0);
            channel.Ask(job, TSPrintDefinesAddinCSharp.SENDRAWTOCLIENT, data, 0);
        }

        private static byte[] WaitForRawOutput(System.Collections.Generic.List<int> before)
        {
            Assert.NotEqual(-1, WaitForNewJob("Raw", before));
            // The file is read only after a new Raw job completes. Every job goes to this one
            // path, so it is read right after the job it checks.
            return File.ReadAllBytes(RawOutput);
        }

        private static string RawPrinterOfJob(string jobId)
        {
            // _rawJobs maps a job id to a record whose PrinterName field holds the printer chosen
            // for that job.
            IDictionary jobs = (IDictionary)typeof(ClientSpoolHandler).GetField("_rawJobs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            object job = jobs[jobId];
            return (string)job.GetType().GetField("PrinterName").GetValue(job);
        }

        [Fact]
        public void A_raw_job_reaches_the_printer_byte_for_byte()
        {
            TestChannel channel = Open("TSEMFD1");
            byte[] data = Bytes(5000, 1);
            var before = CompletedJobs("Raw");

            SendRawJob(channel, 300, PrinterFunction.NETWORK, "Raw", data);

            Assert.Equal(data, WaitForRawOutput(before));
        }

        /// <summary>
        /// DEFAULT ignores its parameter and takes the default queue, PDF. USER_DEFINED looks the
        /// parameter up in the user-defined mapping. NETWORK and PRINTER_NO_DIALOG take the
        /// parameter itself as the printer.
        /// </summary>
        [Theory]
        [InlineData(PrinterFunction.DEFAULT, "ignored", "PDF")]
        [InlineData(PrinterFunction.USER_DEFINED, "Labels", "Raw")]
        [InlineData(PrinterFunction.NETWORK, "Office", "Office")]
        [InlineData(PrinterFunction.PRINTER_NO_DIALOG, "Office", "Office")]
        public void Printer_function_chooses_the_printer_of_a_raw_job(ushort function, string parameter, string printerName)
        {
            new RegistryInfo().SetUserDefinedPrinter("Labels", "Raw");
            // Each function gets its own job id, so the cases never share a record.
            string job = "raw-function-" + function;

            ClientSpoolHandler.SetRawPrinterFunction(job, function, parameter);

            Assert.Equal(printerName, RawPrinterOfJob(job));
        }

        [Fact]
        public void The_printer_dialog_picks_the_printer_and_cancel_prints_nothing()
        {
            var save = WhenShown<ChangePrinterDialog>(form =>
            {
                Control<ComboBox>(form, "printerListComboBox").SelectedItem = "Office";
                Click(form, "twButton2");
            });
            // The handler picks Office and saves, so the job's record must name Office.
            ClientSpoolHandler.SetRawPrinterFunction("raw-dialog-save", PrinterFunction.PRINTER_DIALOG, "");
            Assert.NotNull(save.Result);
            Assert.Equal("Office", RawPrinterOfJob("raw-dialog-save"));

            TestChannel channel = Open("TSEMFD1");
            var before = CompletedJobs("Raw");
            // Cancelling the dialog must leave the Raw queue with no new job within the shortened
            // wait.
            var cancel = WhenShown<ChangePrinterDialog>(form => Click(form, "twButton1"));
            SendRawJob(channel, 301, PrinterFunction.PRINTER_DIALOG, "", Bytes(100, 2));
            Assert.NotNull(cancel.Result);
            Assert.Equal(-1, WaitForNewJob("Raw", before, 3));
        }

        [Fact]
        public void A_printer_that_is_not_installed_fails_with_a_message_and_the_next_job_prints()
        {
            TestChannel channel = Open("TSEMFD1");
            string message = null;
            // The handler keeps the message text and closes the box, so the channel can go on to
            // the next job.
            var messageBox = WhenShown<TwMessageBox>(form => { message = form.MessageText; form.Close(); });

            SendRawJob(channel, 302, PrinterFunction.NETWORK, "NotInstalled", Bytes(100, 3));
            Assert.NotNull(messageBox.Result);
            // The message must quote the name of the missing printer.
            Assert.Contains("\"NotInstalled\"", message);

            // Known Raw jobs are recorded only after the failed job, so the wait finds just the
            // following one.
            var before = CompletedJobs("Raw");
            byte[] data = Bytes(2000, 4);
            SendRawJob(channel, 303, PrinterFunction.NETWORK, "Raw", data);
            Assert.Equal(data, WaitForRawOutput(before));
        }

        [Fact]
        public void The_default_printer_is_the_spoolers_default()
        {
            // lpstat -d prints the default queue after a colon. With no default set there is no
            // colon, and indexing [1] throws.
            Assert.Equal(Run("lpstat", "-d").Split(':')[1].Trim(), PrintingHelper.PrintingHelper.GetDefaultPrinter());
        }
    }
}
