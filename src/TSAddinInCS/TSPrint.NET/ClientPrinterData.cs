/*
 * Holds one client printer's name, default flag, capabilities and DEVMODE bytes, and serializes
 * them to an XML fragment.
 */
using System;
using System.Text;
using System.Xml;

namespace TSPrint.NET
{
    /// <summary>
    /// One client printer for printer mapping: its name, whether it is the default, and its
    /// capabilities and default DEVMODE (Base64).
    /// </summary>
    class ClientPrinterData
    {
        private string _printerName;
        private byte[] _capabilities;
        private byte[] _devMode;
        private bool _isDefault;

        public ClientPrinterData(string printerName, byte[] capabilities, byte[] devMode, bool isDefault)
        {
            _printerName = printerName;
            _capabilities = capabilities;
            _devMode = devMode;
            _isDefault = isDefault;
        }

        public string ToXML()
        {
            StringBuilder xml = new StringBuilder();
            // No XML declaration is written, so the result is a bare element that can be embedded
            // in a larger message.
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("ClientPrinterData");
                writer.WriteElementString("Name", _printerName);
                // bool.ToString writes "True" or "False".
                writer.WriteElementString("IsDefault", _isDefault.ToString());
                // Base64 lets the binary blobs travel as element text; a null array makes Convert
                // throw ArgumentNullException.
                writer.WriteElementString("Capabilities", Convert.ToBase64String(_capabilities));
                writer.WriteElementString("DevMode", Convert.ToBase64String(_devMode));
                writer.WriteEndElement();
            }
            return xml.ToString();
        }
    }
}
