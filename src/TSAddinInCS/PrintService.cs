using System.Drawing.Printing;

namespace TSAddinInCS
{
    /// <summary>
    /// Answers the server's printer questions on the PDF channel.
    /// </summary>
    class PrintService
    {
        /// <summary>
        /// The installed printers, the default first.
        /// </summary>
        public static void SendInstalledPrinters()
        {
            string defaultPrinter = new PrinterSettings().PrinterName;
            string printerList = "";
            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                if (printerName.Equals(defaultPrinter))
                    printerList = "<$PN$>" + printerName + "</$PN$>" + printerList;
                else
                    printerList += "<$PN$>" + printerName + "</$PN$>";
            }
            Helper.communicationservice(printerList);
        }

        public static void SendDefaultPrinter()
        {
            Helper.communicationservice("<$PN$>" + new PrinterSettings().PrinterName + "</$PN$>");
        }
    }
}
