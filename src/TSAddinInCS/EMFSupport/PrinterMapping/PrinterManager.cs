/*
 * Builds the replies about a local printer found by name. There are two kinds: XML listings,
 * returned as UTF-16 bytes, of papers, sources, resolutions and printer flags, and DEVMODE
 * structures marshalled to bytes in MetafilePrinter.DEVMODE's layout. Each query takes
 * printerLock, resolves PrinterSettings through GetPrinterSettings, and gives an empty array or
 * does nothing when that yields null. DEVMODE replies start from the printer's defaults
 * (DevModeFromSettings) and lay on top the fields the caller's DEVMODE marks (ApplyDevMode). With
 * the prompt flag, the result also goes into PrinterSettings, through the properties dialog, and
 * back.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using TWLogging;

namespace TSAddinInCS.EMFSupport.PrinterMapping
{
    /// <summary>
    /// Answers the server's questions about a local printer from its PrinterSettings. A printer
    /// that is not installed gives an empty array.
    /// </summary>
    static class PrinterManager
    {
        /// <summary>
        /// These are the dmFields bits of a DEVMODE. They choose which fields ApplyDevMode copies,
        /// and the same bit values are written by the example host's DevMode builder.
        /// </summary>
        private const int DM_ORIENTATION = 0x1;
        private const int DM_PAPERSIZE = 0x2;
        private const int DM_PAPERLENGTH = 0x4;
        private const int DM_PAPERWIDTH = 0x8;
        private const int DM_SCALE = 0x10;
        private const int DM_COPIES = 0x100;
        private const int DM_DEFAULTSOURCE = 0x200;
        private const int DM_PRINTQUALITY = 0x400;
        private const int DM_COLOR = 0x800;
        private const int DM_DUPLEX = 0x1000;
        private const int DM_YRESOLUTION = 0x2000;
        private const int DM_COLLATE = 0x8000;
        private const int DM_FORMNAME = 0x10000;

        /// <summary>
        /// The fMode flag that asks for the properties dialog first.
        /// </summary>
        private const int DM_IN_PROMPT = 4;

        /// <summary>
        /// Printer mapping asks from several threads at once; Mono's printing services are not
        /// safe for that, so the questions go one at a time.
        /// </summary>
        private static readonly object printerLock = new object();

        /// <summary>
        /// A name that is not an installed printer gives IsValid false or an exception. Both end in
        /// null, and the exception is also logged.
        /// </summary>
        private static PrinterSettings GetPrinterSettings(string printerName)
        {
            try
            {
                PrinterSettings printerSettings = new PrinterSettings();
                // Mono throws here for a printer that is not installed.
                printerSettings.PrinterName = printerName;
                return printerSettings.IsValid ? printerSettings : null;
            }
            catch (Exception ex)
            {
                ZalvaTra.Instance.Debug("PrinterManager, printer " + printerName + ": " + ex.Message);
                return null;
            }
        }

        internal static byte[] GetPrinterCapabilities(string printerName)
        {
            lock (printerLock)
            {
                PrinterSettings ps = GetPrinterSettings(printerName);
                if (ps == null)
                    return new byte[0];

                // The result looks like <PrinterCapabilities
                // printer="P"><Papers/><Sources/><Resolutions/><Color>True</Color><Duplex>False</Duplex><Copies>n</Copies></PrinterCapabilities>.
                // The booleans use .NET's "True"/"False" text.
                return WriteXml("PrinterCapabilities", printerName, writer =>
                {
                    WritePapers(writer, ps, null);
                    writer.WriteStartElement("Sources");
                    foreach (PaperSource source in ps.PaperSources)
                    {
                        writer.WriteStartElement("Source");
                        writer.WriteAttributeString("name", source.SourceName);
                        writer.WriteAttributeString("kind", source.RawKind.ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteStartElement("Resolutions");
                    foreach (PrinterResolution resolution in ps.PrinterResolutions)
                    {
                        writer.WriteStartElement("Resolution");
                        writer.WriteAttributeString("kind", resolution.Kind.ToString());
                        writer.WriteAttributeString("x", resolution.X.ToString());
                        writer.WriteAttributeString("y", resolution.Y.ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteElementString("Color", ps.SupportsColor.ToString());
                    writer.WriteElementString("Duplex", ps.CanDuplex.ToString());
                    writer.WriteElementString("Copies", ps.MaximumCopies.ToString());
                });
            }
        }

        /// <summary>
        /// paperListBytes: UTF-16 paper names separated by "|"; an empty list asks for every paper.
        /// </summary>
        internal static byte[] GetPaperInfo(string printerName, ref byte[] paperListBytes)
        {
            lock (printerLock)
            {
                PrinterSettings ps = GetPrinterSettings(printerName);
                if (ps == null)
                    return new byte[0];

                // For example, "A4|Letter" becomes two names and trailing zeros are ignored.
                // Matching is exact and case-sensitive, so a name the printer does not offer is
                // simply absent from the reply.
                List<string> paperNames = new List<string>(Encoding.Unicode.GetString(paperListBytes).TrimEnd('\0').Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                return WriteXml("PaperInfo", printerName, writer => WritePapers(writer, ps, paperNames.Count > 0 ? paperNames : null));
            }
        }

        internal static byte[] GetPrinterDefaultDevMode(string printerName)
        {
            lock (printerLock)
            {
                PrinterSettings ps = GetPrinterSettings(printerName);
                if (ps == null)
                    return new byte[0];
                // The byte count is Marshal.SizeOf of MetafilePrinter.DEVMODE, whatever that
                // layout is.
                return DevModeToBytes(DevModeFromSettings(ps));
            }
        }

        /// <summary>
        /// The printer's DEVMODE with the fields the sent one marks in dmFields applied; when
        /// the flags ask for a prompt, the properties dialog is shown first.
        /// </summary>
        internal static byte[] GetPrinterDocumentProperties(string printerName, byte[] devMode, int devModeType, int devModeFlag)
        {
            lock (printerLock)
            {
                ZalvaTra.Instance.Debug("GetPrinterDocumentProperties, printerName: " + printerName + ", type: " + devModeType + ", flag: " + devModeFlag);
                PrinterSettings ps = GetPrinterSettings(printerName);
                if (ps == null)
                    return new byte[0];

                // The order matters: the printer's defaults first, then the caller's marked
                // fields, so unmarked fields keep the printer's values. An empty or null devMode
                // leaves the defaults as they are.
                MetafilePrinter.DEVMODE dm = DevModeFromSettings(ps);
                if (devMode != null && devMode.Length > 0)
                    ApplyDevMode(DevModeFromBytes(devMode), dm);

                // With the prompt bit (4) set, the merged values go into the settings, the user
                // edits them in the dialog, and every field DevModeFromSettings marks is read back
                // over dm.
                if ((devModeFlag & DM_IN_PROMPT) != 0)
                {
                    ApplyToSettings(dm, ps);
                    ShowPropertiesDialog(ps);
                    ApplyDevMode(DevModeFromSettings(ps), dm);
                }
                return DevModeToBytes(dm);
            }
        }

        /// <summary>
        /// Only shows the dialog; nothing it changes is returned. A missing printer shows nothing.
        /// </summary>
        internal static void GetPrinterDeviceProperties(string printerName, int devModeType, int devModeFlag)
        {
            lock (printerLock)
            {
                PrinterSettings ps = GetPrinterSettings(printerName);
                if (ps == null)
                    return;
                ShowPropertiesDialog(ps);
            }
        }

        private static void ShowPropertiesDialog(PrinterSettings ps)
        {
            // The form is never shown. Reading Handle creates its window, so the dialog has a
            // topmost owner, and the form is disposed once the dialog returns.
            using (Form owner = new Form())
            {
                owner.TopMost = true;
                PrintEngine.OpenPrinterPropertiesDialog(ps, owner.Handle);
            }
        }

        private static byte[] WriteXml(string root, string printerName, Action<XmlWriter> writeContent)
        {
            StringBuilder xml = new StringBuilder();
            // No XML declaration is written. ToString is called only after the using block, once
            // disposing the writer has flushed everything into the builder.
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(root);
                writer.WriteAttributeString("printer", printerName);
                writeContent(writer);
                writer.WriteEndElement();
            }
            // Encoding.Unicode.GetBytes gives UTF-16 little-endian with no byte-order mark.
            return Encoding.Unicode.GetBytes(xml.ToString());
        }

        /// <summary>
        /// Papers with name, kind and size in tenths of a millimetre.
        /// </summary>
        private static void WritePapers(XmlWriter writer, PrinterSettings ps, List<string> paperNames)
        {
            writer.WriteStartElement("Papers");
            foreach (PaperSize paper in ps.PaperSizes)
            {
                if (paperNames != null && !paperNames.Contains(paper.PaperName))
                    continue;
                writer.WriteStartElement("Paper");
                writer.WriteAttributeString("name", paper.PaperName);
                writer.WriteAttributeString("kind", paper.RawKind.ToString());
                writer.WriteAttributeString("width", ToTenthsOfMillimetre(paper.Width).ToString());
                writer.WriteAttributeString("height", ToTenthsOfMillimetre(paper.Height).ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// PaperSize measures in hundredths of an inch, and one hundredth is 2.54 tenths of a
        /// millimetre. Letter's 850 x 1100 becomes 2159 x 2794.
        /// </summary>
        private static short ToTenthsOfMillimetre(int hundredthsOfInch)
        {
            return (short)Math.Round(hundredthsOfInch * 2.54);
        }

        /// <summary>
        /// This uses DEVMODE's codes: orientation 1 portrait, 2 landscape; color 1 mono, 2 color.
        /// Duplex.Default has no DEVMODE value and becomes Simplex (1). Copies are at least 1.
        /// DM_DEFAULTSOURCE is marked only when the page has a paper source.
        /// </summary>
        private static MetafilePrinter.DEVMODE DevModeFromSettings(PrinterSettings ps)
        {
            PageSettings page = ps.DefaultPageSettings;
            MetafilePrinter.DEVMODE dm = new MetafilePrinter.DEVMODE();
            dm.pDeviceName = ps.PrinterName;
            dm.dmSpecVersion = 0x0401;
            dm.dmSize = (short)Marshal.SizeOf(typeof(MetafilePrinter.DEVMODE));
            dm.dmFields = DM_ORIENTATION | DM_PAPERSIZE | DM_PAPERLENGTH | DM_PAPERWIDTH | DM_SCALE | DM_COPIES | DM_PRINTQUALITY | DM_COLOR | DM_DUPLEX | DM_YRESOLUTION | DM_COLLATE | DM_FORMNAME;
            dm.dmOrientation = (short)(page.Landscape ? 2 : 1);
            dm.dmPaperSize = (short)page.PaperSize.RawKind;
            dm.dmPaperLength = ToTenthsOfMillimetre(page.PaperSize.Height);
            dm.dmPaperWidth = ToTenthsOfMillimetre(page.PaperSize.Width);
            dm.dmFormName = page.PaperSize.PaperName;
            dm.dmScale = 100;
            dm.dmCopies = (short)Math.Max((int)ps.Copies, 1);
            if (page.PaperSource != null)
            {
                dm.dmDefaultSource = (short)page.PaperSource.RawKind;
                dm.dmFields |= DM_DEFAULTSOURCE;
            }
            if (page.PrinterResolution != null)
            {
                dm.dmPrintQuality = (short)page.PrinterResolution.X;
                dm.dmYResolution = (short)page.PrinterResolution.Y;
            }
            dm.dmColor = (short)(page.Color ? 2 : 1);
            dm.dmDuplex = (short)(ps.Duplex == Duplex.Default ? Duplex.Simplex : ps.Duplex);
            dm.dmCollate = (short)(ps.Collate ? 1 : 0);
            return dm;
        }

        /// <summary>
        /// Copies the fields that from marks in dmFields.
        /// </summary>
        private static void ApplyDevMode(MetafilePrinter.DEVMODE from, MetafilePrinter.DEVMODE to)
        {
            // Only the fields marked in from are copied, and their bits are added to to's
            // dmFields. pDeviceName is never copied, so to keeps its own printer name. Example:
            // dmFields 0x101 copies just orientation and copies.
            int fields = from.dmFields;
            if ((fields & DM_ORIENTATION) != 0) to.dmOrientation = from.dmOrientation;
            if ((fields & DM_PAPERSIZE) != 0) to.dmPaperSize = from.dmPaperSize;
            if ((fields & DM_PAPERLENGTH) != 0) to.dmPaperLength = from.dmPaperLength;
            if ((fields & DM_PAPERWIDTH) != 0) to.dmPaperWidth = from.dmPaperWidth;
            if ((fields & DM_SCALE) != 0) to.dmScale = from.dmScale;
            if ((fields & DM_COPIES) != 0) to.dmCopies = from.dmCopies;
            if ((fields & DM_DEFAULTSOURCE) != 0) to.dmDefaultSource = from.dmDefaultSource;
            if ((fields & DM_PRINTQUALITY) != 0) to.dmPrintQuality = from.dmPrintQuality;
            if ((fields & DM_COLOR) != 0) to.dmColor = from.dmColor;
            if ((fields & DM_DUPLEX) != 0) to.dmDuplex = from.dmDuplex;
            if ((fields & DM_YRESOLUTION) != 0) to.dmYResolution = from.dmYResolution;
            if ((fields & DM_COLLATE) != 0) to.dmCollate = from.dmCollate;
            if ((fields & DM_FORMNAME) != 0) to.dmFormName = from.dmFormName;
            to.dmFields |= fields;
        }

        /// <summary>
        /// Only orientation, copies, collate, color, duplex and paper size are written into the
        /// settings. Duplex is set only for a defined value, so the 0 of a zeroed DEVMODE leaves it
        /// alone. The paper is matched by RawKind, and kind 0 (custom) also needs the form name to
        /// match. With no match, the current paper stays.
        /// </summary>
        private static void ApplyToSettings(MetafilePrinter.DEVMODE dm, PrinterSettings ps)
        {
            ps.DefaultPageSettings.Landscape = dm.dmOrientation == 2;
            ps.Copies = dm.dmCopies;
            ps.Collate = dm.dmCollate == 1;
            ps.DefaultPageSettings.Color = dm.dmColor == 2;
            if (Enum.IsDefined(typeof(Duplex), (int)dm.dmDuplex))
                ps.Duplex = (Duplex)dm.dmDuplex;
            foreach (PaperSize paper in ps.PaperSizes)
            {
                if (paper.RawKind == dm.dmPaperSize && (dm.dmPaperSize != 0 || paper.PaperName == dm.dmFormName))
                {
                    ps.DefaultPageSettings.PaperSize = paper;
                    break;
                }
            }
        }

        private static byte[] DevModeToBytes(MetafilePrinter.DEVMODE dm)
        {
            int size = Marshal.SizeOf(typeof(MetafilePrinter.DEVMODE));
            byte[] bytes = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the buffer is newly allocated and holds nothing to
                // release.
                Marshal.StructureToPtr(dm, buffer, false);
                Marshal.Copy(buffer, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return bytes;
        }

        /// <summary>
        /// A DEVMODE shorter than the structure reads as zeros past its end.
        /// </summary>
        internal static MetafilePrinter.DEVMODE DevModeFromBytes(byte[] devMode)
        {
            int size = Marshal.SizeOf(typeof(MetafilePrinter.DEVMODE));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // The buffer is zeroed first so that input shorter than the structure reads as
                // zeros; input longer than the structure is cut to its size.
                Marshal.Copy(new byte[size], 0, buffer, size);
                Marshal.Copy(devMode, 0, buffer, Math.Min(size, devMode.Length));
                MetafilePrinter.DEVMODE dm = new MetafilePrinter.DEVMODE();
                Marshal.PtrToStructure(buffer, dm);
                return dm;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
