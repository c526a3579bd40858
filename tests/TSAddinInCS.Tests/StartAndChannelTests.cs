/*
 * Covers channel start-up, version answers, printer and font lists, and message parsing. Channels
 * are opened by name through the test base, sent messages, and their replies decoded as ASCII or
 * UTF-16 and compared with what the printing API reports. Other tests call ServerCommunication and
 * Communicator directly: closing a channel must drop its ServerCommunication, and lengths that do
 * not fit a packet must be refused.
 */
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using Xunit;

namespace TSAddinInCS.Tests
{
    public class StartAndChannelTests : AddinTest
    {
        /// <summary>
        /// The system default queue is read once for the class; every printer list must start with
        /// it.
        /// </summary>
        private static readonly string DefaultPrinter = new PrinterSettings().PrinterName;

        [Fact]
        public void Start_serves_the_known_channels_and_refuses_others()
        {
            // Opening each supported name must not throw. Only an unknown name raises
            // ApplicationException with this message.
            foreach (string name in new[] { "TSEMF", "TSPRDR", "TSrecv", "TSsend", "TScheck", "TSPDFD1", "TSEMFD1", "TSPRDRD1" })
                Open(name);

            ApplicationException refused = Assert.Throws<ApplicationException>(() => Open("TSUNKNOWN"));
            Assert.Equal("Unsupported channel!", refused.Message);
        }

        [Fact]
        public void Closing_a_channel_drops_its_server_communication_and_a_reopened_one_answers()
        {
            TestChannel channel = Open("TSEMFD7");
            // This is the instance held for TSEMFD7 before closing; after closing, a new instance
            // must take its place.
            ServerCommunication before = ServerCommunication.GetInstance("TSEMFD7");
            TestChannel service = Open("TScheck");

            Communicator.OnCloseChannel(channel);
            Communicator.OnCloseChannel(service);
            TestChannel reopened = Open("TScheck");
            // GETVERSION on TSEMF is answered on TScheck. The closed service channel receives
            // nothing, and the reopened one receives both reply packets.
            Open("TSEMF").Ask(1, TSPrintDefinesAddinCSharp.GETVERSION);

            Assert.NotSame(before, ServerCommunication.GetInstance("TSEMFD7"));
            Assert.Empty(service.Replies);
            Assert.Equal(2, reopened.Replies.Count);
        }

        [Fact]
        public void GetVersion_answers_the_file_version_on_the_channel_or_on_TScheck()
        {
            string version = FileVersionInfo.GetVersionInfo(typeof(TSPrintAddin).Assembly.Location).FileVersion;
            TestChannel dynamicChannel = Open("TSEMFD1");
            TestChannel service = Open("TScheck");
            TestChannel emf = Open("TSEMF");

            Assert.Equal(version, Encoding.ASCII.GetString(dynamicChannel.Ask(1, TSPrintDefinesAddinCSharp.GETVERSION)));

            // On TSEMF the version goes out on TScheck as two packets: the Int32 length first,
            // then the ASCII text.
            emf.Ask(1, TSPrintDefinesAddinCSharp.GETVERSION);
            Assert.Equal(2, service.Replies.Count);
            Assert.Equal(version.Length, BitConverter.ToInt32(service.Replies[0], 0));
            Assert.Equal(version, Encoding.ASCII.GetString(service.Replies[1]));
        }

        [Fact]
        public void Client_printer_lists_name_every_queue_with_the_default_first()
        {
            TestChannel channel = Open("TSEMFD1");
            string expectedStart = "<$PN$>" + DefaultPrinter + "</$PN$>";

            string ascii = Encoding.ASCII.GetString(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_CLIENT_PRINTERS));
            string unicode = Encoding.Unicode.GetString(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_CLIENT_PRINTERS_W));

            Assert.StartsWith(expectedStart, ascii);
            // The ASCII and UTF-16 variants must decode to the same text.
            Assert.Equal(ascii, unicode);
            foreach (string printer in PrinterSettings.InstalledPrinters)
                Assert.Contains("<$PN$>" + printer + "</$PN$>", ascii);
        }

        [Fact]
        public void Group_printers_are_the_saved_ones_plus_the_default_when_always_mapped()
        {
            TestChannel channel = Open("TSEMFD1");
            RegistryInfo registryInfo = new RegistryInfo();
            // Saved printers are separated by a double bar, so "Office||Raw" lists Office and then
            // Raw.
            registryInfo.SaveDynamicPrinterList("Office||Raw");

            registryInfo.AlwaysMapDefPrinter(false);
            Assert.Equal("<$PN$>Office</$PN$><$PN$>Raw</$PN$>", Text(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_GROUP_PRINTERS)));

            registryInfo.AlwaysMapDefPrinter(true);
            // When the default is always mapped, it is put ahead of the saved printers.
            Assert.Equal("<$PN$>" + DefaultPrinter + "</$PN$><$PN$>Office</$PN$><$PN$>Raw</$PN$>", Text(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_GROUP_PRINTERS)));
        }

        [Fact]
        public void Font_list_names_the_installed_families_then_the_cache()
        {
            TestChannel channel = Open("TSEMFD1");

            string fonts = Encoding.ASCII.GetString(channel.Ask(1, TSPrintDefinesAddinCSharp.GET_FONT_LIST));

            // The installed family names come first, each followed by a comma, and the cached
            // fonts follow after [FID_LIST].
            Assert.Contains("DejaVu Sans,", fonts);
            Assert.Contains("[FID_LIST]", fonts);
        }

        [Fact]
        public void Unknown_message_answers_not_supported_only_when_asked_and_a_bare_request_gets_four_zeros()
        {
            TestChannel channel = Open("TSEMFD1");

            // With the default flag an undefined code is answered with MESSAGE_NOT_SUPPORTED; with
            // flag 0 the answer is empty.
            Assert.Equal("MESSAGE_NOT_SUPPORTED", Encoding.ASCII.GetString(channel.Ask(1, (TSPrintDefinesAddinCSharp)999)));
            Assert.Empty(channel.Ask(1, (TSPrintDefinesAddinCSharp)999, flag: 0));
            // JPEG_COMPRESSION with value 0 on job 42 is answered with four zero bytes.
            Assert.Equal(new byte[4], channel.Ask(42, TSPrintDefinesAddinCSharp.JPEG_COMPRESSION, new byte[] { 0 }));
        }

        [Fact]
        public void Packet_lengths_that_do_not_fit_the_data_are_refused()
        {
            ServerCommunication communication = ServerCommunication.GetInstance("range-test");
            byte[] tooLong = Message(1, (ushort)TSPrintDefinesAddinCSharp.GETVERSION, 1, new byte[8]);
            // The Int32 at offset 6 is set to 4, a length that does not fit the 8-byte payload.
            BitConverter.GetBytes(4).CopyTo(tooLong, 6);
            // The leading uint claims 100 bytes of printer name, but only 4 bytes follow it.
            byte[] nameBeyondPayload = Message(1, (ushort)TSPrintDefinesAddinCSharp.GET_PRINTER_CAPABILITIES, 1, Concat(BitConverter.GetBytes(100u), new byte[4]));

            // Both packets must be refused with ArgumentOutOfRangeException rather than read past
            // their data.
            Assert.Throws<ArgumentOutOfRangeException>(() => communication.HandleServerMessages(true, false, false, ref tooLong, true, true));
            Assert.Throws<ArgumentOutOfRangeException>(() => communication.HandleServerMessages(true, false, false, ref nameBeyondPayload, true, true));
        }

        [Fact]
        public void Message_names_carry_the_protocol_codes()
        {
            // Each pair checks that a Messages constant and an enum value carry the same code,
            // even where the names differ, as EMF_FIRST and SENDAUTOSETTINGSPDF do.
            Assert.Equal(Messages.GET_VERSION, (ushort)TSPrintDefinesAddinCSharp.GETVERSION);
            Assert.Equal(Messages.PRINTER_FUNCTION, (ushort)TSPrintDefinesAddinCSharp.SET_PRINTER_FUNCTION);
            Assert.Equal(Messages.GET_PRINTER_LIST_RDR, (ushort)TSPrintDefinesAddinCSharp.GET_GROUP_PRINTERS);
            Assert.Equal(Messages.PRINTER_NEXT_ASYNC, (ushort)TSPrintDefinesAddinCSharp.GET_NEXT_PRINTER_MAPPING);
            Assert.Equal(Messages.EMF_FIRST, (ushort)TSPrintDefinesAddinCSharp.SENDAUTOSETTINGSPDF);
            Assert.Equal(Messages.EMF_SINGLE, (ushort)TSPrintDefinesAddinCSharp.SENDPDFTOCLIENTORDER);
            Assert.Equal(Messages.EMF_MIDDLE, (ushort)TSPrintDefinesAddinCSharp.SENDAUTOSETTINGSEMF);
            Assert.Equal(Messages.EMF_LAST, (ushort)TSPrintDefinesAddinCSharp.SENDEMFTOCLIENTORDER);
            Assert.Equal(Messages.EMF_DEVMODE_CHANGED, (ushort)TSPrintDefinesAddinCSharp.ADDDEVICEMODE);
            Assert.Equal(Messages.RAW_PRINTER_FUNCTION, (ushort)TSPrintDefinesAddinCSharp.RAW_SET_PRINTER_FUNCTION);
        }
    }
}
