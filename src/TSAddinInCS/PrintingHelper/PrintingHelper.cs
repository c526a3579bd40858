/*
 * Reads the spooler's default printer name through GetDefaultPrinterW and returns an empty string
 * when there is none or the call fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TSAddinInCS.PrintingHelper
{
    public static class PrintingHelper
    {
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetDefaultPrinterW")]
        private static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int pcchBuffer);

        /// <summary>
        /// The spooler's default printer, or "" when there is none.
        /// </summary>
        public static string GetDefaultPrinter()
        {
            try
            {
                int size = 0;
                // Called with no buffer, the function fails but sets size to the characters
                // needed, terminating null included; that size then allocates the buffer for the
                // second call.
                GetDefaultPrinter(null, ref size);
                if (size <= 0)
                    return "";

                StringBuilder name = new StringBuilder(size);
                if (GetDefaultPrinter(name, ref size))
                    return name.ToString();
            }
            catch (Exception ex)
            {
                TWLogging.ZalvaTra.Instance.Debug("GetDefaultPrinter: " + ex.Message, TWLogging.LogLevel.INFO, true);
            }
            return "";
        }
    }
}
