/*
 * Queries the add-in on the TSEMFD1 channel for printer capabilities, DEVMODEs, paper sizes,
 * printer mapping and fonts, and compares the answers with what System.Drawing.Printing reports
 * for the same queues. Text answers decode as UTF-16 XML or plain strings. DEVMODE answers are
 * 220-byte blocks turned back into structures by PrinterManager.DevModeFromBytes. The font tests
 * empty the cache first, then send fonts and check both the cached files and the FID_LIST part of
 * the font list.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using TSAddinInCS.EMFSupport;
using TSAddinInCS.EMFSupport.PrinterMapping;
using Xunit;

namespace TSAddinInCS.Tests
{
    public class PrinterDetailsTests : AddinTest
    {
        /// <summary>
        /// The test machine must have this font file. Its bytes are sent to the add-in and compared
        /// with the cached copy.
        /// </summary>
        private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        private static MetafilePrinter.DEVMODE DevMode(byte[] reply)
        {
            // Every DEVMODE answer must be exactly 220 bytes. A text answer such as
            // MESSAGE_NOT_SUPPORTED fails here before any parsing.
            Assert.Equal(220, reply.Length);
            return PrinterManager.DevModeFromBytes(reply);
        }

        /// <summary>
        /// Builds a 60-byte LOGFONT with weight 400 at offset 16 and the ASCII face name at offset
        /// 28, preceded by its Int32 length. A face name longer than the 32 bytes left after offset
        /// 28 makes CopyTo throw.
        /// </summary>
        private static byte[] LogFont(string face)
        {
            byte[] logFont = new byte[60];
            BitConverter.GetBytes(400).CopyTo(logFont, 16);
            Encoding.ASCII.GetBytes(face).CopyTo(logFont, 28);
            return Concat(BitConverter.GetBytes(60), logFont);
        }

        /// <summary>
        /// The font cache starts empty: its folder and the files named after it beside it go.
        /// </summary>
        private static string EmptyFontCache()
        {
            string folder = TSPrintAddin.GetTSPrintFontCacheFolder();
            // Files are matched in the parent folder by the literal prefix FontCache plus a
            // backslash in their names.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(folder)).Where(f => Path.GetFileName(f).StartsWith("FontCache\\")))
                File.Delete(file);
            return folder;
        }

        [Fact]
        public void Capabilities_describe_the_queue_and_an_unknown_printer_is_not_supported()
        {
            TestChannel channel = Open("TSEMFD1");
            PrinterSettings settings = new PrinterSettings { PrinterName = "PDF" };

            // The capabilities answer decodes as UTF-16 XML with Papers, Resolutions and Color
            // elements.
            XElement capabilities = XElement.Parse(Encoding.Unicode.GetString(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_PRINTER_CAPABILITIES, W("PDF"))));
            string unknown = Encoding.Unicode.GetString(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_PRINTER_CAPABILITIES, W("NotInstalled")));

            Assert.Equal(settings.PaperSizes.Count, capabilities.Element("Papers").Elements("Paper").Count());
            XElement a4 = capabilities.Element("Papers").Elements("Paper").Single(p => (string)p.Attribute("name") == "A4");
            // Paper sizes are in tenths of a millimetre: A4 is 210 mm wide, so about 2100, with a
            // small range allowed for rounding.
            Assert.InRange((int)a4.Attribute("width"), 2090, 2110);
            Assert.Equal(settings.PrinterResolutions.Count, capabilities.Element("Resolutions").Elements().Count());
            Assert.Equal(settings.SupportsColor.ToString(), (string)capabilities.Element("Color"));
            // An unknown queue gets the plain not-supported string instead of XML.
            Assert.Equal("MESSAGE_NOT_SUPPORTED", unknown);
        }

        [Fact]
        public void Default_devmode_holds_the_queues_defaults_and_document_properties_apply_the_sent_fields()
        {
            TestChannel channel = Open("TSEMFD1");
            PageSettings defaults = new PrinterSettings { PrinterName = "PDF" }.DefaultPageSettings;
            byte[] sent = channel.Ask(1, TSPrintDefinesAddinCSharp.GET_PRINTER_DEFDEVMODE, W("PDF"));
            MetafilePrinter.DEVMODE defaultDevMode = DevMode(sent);
            // landscape (dmFields DM_ORIENTATION) and 2 copies (DM_COPIES)
            BitConverter.GetBytes(0x101).CopyTo(sent, 72);
            // Offset 76 of the Unicode DEVMODE is dmOrientation, and 2 means landscape. dmFields
            // at offset 72 is set to 0x101, which is DM_ORIENTATION (0x1) plus DM_COPIES (0x100).
            BitConverter.GetBytes((short)2).CopyTo(sent, 76);
            // Offset 86 is dmCopies.
            BitConverter.GetBytes((short)2).CopyTo(sent, 86);
            // The request is two Int32 values, the printer name, the DEVMODE's byte count as a
            // uint, and then the DEVMODE bytes.
            byte[] request = Concat(BitConverter.GetBytes(2), BitConverter.GetBytes(2), W("PDF"), BitConverter.GetBytes((uint)sent.Length), sent);

            MetafilePrinter.DEVMODE changed = DevMode(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_PRINTER_DOCPROP, request));

            Assert.Equal("PDF", defaultDevMode.pDeviceName);
            Assert.Equal(defaults.PaperSize.PaperName, defaultDevMode.dmFormName);
            Assert.Equal(defaults.Landscape ? 2 : 1, defaultDevMode.dmOrientation);
            Assert.Equal(2, changed.dmOrientation);
            Assert.Equal(2, changed.dmCopies);
            // Paper size was not flagged in dmFields, so it must keep its default value.
            Assert.Equal(defaultDevMode.dmPaperSize, changed.dmPaperSize);
        }

        [Fact]
        public void Device_properties_and_a_prompting_document_request_show_the_printer_dialog()
        {
            TestChannel channel = Open("TSEMFD1");
            // Any form that appears is closed at once. A non-null Result shows that a dialog was
            // shown.
            var deviceDialog = WhenShown<Form>(form => form.Close());
            channel.Ask(1, TSPrintDefinesAddinCSharp.GET_PRINTER_DEVICEPROP, Concat(BitConverter.GetBytes(0), BitConverter.GetBytes(0), W("PDF")));
            Assert.NotNull(deviceDialog.Result);

            var promptDialog = WhenShown<Form>(form => form.Close());
            // The second value is 4 here instead of 2, and the DEVMODE length is 0. The add-in
            // still answers with a full DEVMODE for PDF after the dialog.
            byte[] reply = channel.Ask(1, TSPrintDefinesAddinCSharp.GET_PRINTER_DOCPROP, Concat(BitConverter.GetBytes(2), BitConverter.GetBytes(4), W("PDF"), BitConverter.GetBytes(0u)));
            Assert.NotNull(promptDialog.Result);
            Assert.Equal("PDF", DevMode(reply).pDeviceName);
        }

        [Fact]
        public void Paper_info_answers_the_asked_papers()
        {
            TestChannel channel = Open("TSEMFD1");

            // The wanted papers are sent as a single bar-separated list after the printer name.
            XElement info = XElement.Parse(Encoding.Unicode.GetString(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_PRINTER_PAPERINFO, Concat(W("PDF"), W("A4|A5")))));

            var papers = info.Element("Papers").Elements("Paper").ToDictionary(p => (string)p.Attribute("name"), p => (int)p.Attribute("height"));
            Assert.Equal(new[] { "A4", "A5" }, papers.Keys.OrderBy(k => k));
            // Heights are in tenths of a millimetre: A4 is 297 mm, so about 2970, and A5 is 210
            // mm, so about 2100.
            Assert.InRange(papers["A4"], 2960, 2980);
            Assert.InRange(papers["A5"], 2090, 2110);
        }

        /// <summary>
        /// Starts mapping for the given redirection type, then polls GET_NEXT_PRINTER_MAPPING up to
        /// 400 times, sleeping 50 ms after each answer that is not XML. PRINTER_THREAD_NOT_RUNNING
        /// ends the loop only after a printer has arrived or after 20 polls, so a thread that has
        /// not started yet is not mistaken for a finished one. The whole loop takes at most about
        /// 20 s.
        /// </summary>
        private static List<XElement> Mapping(TestChannel channel, string type)
        {
            channel.Ask(1, TSPrintDefinesAddinCSharp.IS_SERVER_PRINTER_MAPPING_DONE, W(type));
            List<XElement> printers = new List<XElement>();
            for (int i = 0; i < 400; i++)
            {
                string answer = Encoding.Unicode.GetString(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_NEXT_PRINTER_MAPPING));
                if (answer == "PRINTER_THREAD_NOT_RUNNING" && (printers.Count > 0 || i > 20))
                    break;
                if (answer.StartsWith("<"))
                    printers.Add(XElement.Parse(answer));
                else
                    Thread.Sleep(50);
            }
            return printers;
        }

        [Fact]
        public void Printer_mapping_answers_one_printer_data_per_mapped_printer()
        {
            TestChannel channel = Open("TSEMFD1");
            RegistryInfo registryInfo = new RegistryInfo();
            // Office is the only saved printer, and the default is not added, so Use Client
            // Settings must answer with Office alone.
            registryInfo.SaveDynamicPrinterList("Office");
            registryInfo.AlwaysMapDefPrinter(false);
            string defaultPrinter = new PrinterSettings().PrinterName;

            List<XElement> all = Mapping(channel, "Redirect All Printers");
            List<XElement> defaultOnly = Mapping(channel, "Redirect Default Printer");
            List<XElement> clientSettings = Mapping(channel, "Use Client Settings");

            // Redirect All Printers must answer every installed queue, with exactly the system
            // default flagged IsDefault.
            Assert.Equal(PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(n => n), all.Select(p => (string)p.Element("Name")).OrderBy(n => n));
            Assert.Equal(new[] { defaultPrinter }, all.Where(p => (string)p.Element("IsDefault") == "True").Select(p => (string)p.Element("Name")));
            Assert.Equal(new[] { defaultPrinter }, defaultOnly.Select(p => (string)p.Element("Name")));
            Assert.Equal(new[] { "Office" }, clientSettings.Select(p => (string)p.Element("Name")));
            // Each mapped printer carries its DEVMODE as Base64, and that DEVMODE names the same
            // queue.
            MetafilePrinter.DEVMODE devMode = PrinterManager.DevModeFromBytes(Convert.FromBase64String((string)clientSettings[0].Element("DevMode")));
            Assert.Equal("Office", devMode.pDeviceName);
        }

        [Fact]
        public void A_font_sent_plain_or_7z_compressed_lands_in_the_font_cache_and_the_font_list()
        {
            string folder = EmptyFontCache();
            TestChannel channel = Open("TSEMFD1");
            byte[] font = File.ReadAllBytes(DejaVuSans);

            // The font data is the length-prefixed LOGFONT followed by the font file. Flag 0 asks
            // for no reply, as the unknown-message test shows.
            channel.Ask(200, TSPrintDefinesAddinCSharp.ADDFONTTOCACHE, Concat(LogFont("DejaVu Sans"), font), 0);
            // Compression is switched on for job 201 only after the plain font has gone out as job
            // 200. The next font on job 201 is the 7z file.
            channel.Ask(201, TSPrintDefinesAddinCSharp.ZIP_COMPRESSION, new byte[] { 1 }, 0);
            channel.Ask(201, TSPrintDefinesAddinCSharp.ADDFONTTOCACHE, File.ReadAllBytes(Path.Combine(DataFolder, "font.7z")), 0);
            string fontList = Encoding.ASCII.GetString(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_FONT_LIST));

            string cached = FontCache.GetFontFromCache("DejaVu Sans");
            Assert.StartsWith(folder, cached);
            Assert.Equal(font, File.ReadAllBytes(cached));
            // The compressed file unpacks to a 64-byte font cached under the face Packed Font.
            Assert.Equal(64, File.ReadAllBytes(FontCache.GetFontFromCache("Packed Font")).Length);
            string entries = fontList.Substring(fontList.IndexOf("[FID_LIST]"));
            // Only [FID] markers after [FID_LIST] are counted; two fonts sent must give two
            // entries.
            Assert.Equal(2, entries.Split(new[] { "[FID]" }, StringSplitOptions.None).Length - 1);
            // Each entry carries [FH] followed by the hex MD5 of the font bytes.
            Assert.Contains("[FH]" + FontCache.ByteArrayToHexString(System.Security.Cryptography.MD5.Create().ComputeHash(font)), entries);
        }

        [Fact]
        public void The_font_cache_keeps_one_record_per_logfont()
        {
            EmptyFontCache();
            byte[] first = Concat(LogFont("Same Face"), new byte[] { 1, 2, 3 });
            byte[] again = Concat(LogFont("Same Face"), new byte[] { 4, 5, 6 });

            FontCache.SaveFontDataToCache(ref first);
            string path = FontCache.GetFontFromCache("Same Face");
            FontCache.SaveFontDataToCache(ref again);

            // A second save with the same LOGFONT but different bytes keeps the first path and a
            // single [FID] entry.
            Assert.Equal(path, FontCache.GetFontFromCache("Same Face"));
            Assert.Equal(1, FontCache.GetFontFromCache().Split(new[] { "[FID]" }, StringSplitOptions.None).Length - 1);
            // A face that is not cached gives the empty string.
            Assert.Equal("", FontCache.GetFontFromCache("Other Face"));
        }
    }
}
