/*
 * Dispatches one text command string. An "openurl" command is handed to URL.URLAction and ends
 * processing. Any other string goes through substring checks and then an exact-match switch that
 * store the print method, printing properties or custom printer name in threadexchange fields,
 * call PrintService, open the client options dialog or start a received file in a new frmMain. A
 * string no branch claims is kept as the default printer name. Later checks overwrite earlier
 * writes to the same field.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace TSAddinInCS
{
    class remotefunction
    {
        /// <summary>
        /// Special hWndInsertAfter handles for SetWindowPos: -1 places a window above all
        /// non-topmost windows and keeps it there, -2 moves it above non-topmost windows and clears
        /// its topmost state.
        /// </summary>
        public IntPtr HWND_TOPMOST = new IntPtr(-1);
        public IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        /// <summary>
        /// SetWindowPos flag that keeps the window's current size, so cx and cy are ignored.
        /// </summary>
        public int SWP_NOSIZE = 0x0001;

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        public static extern int SetWindowPos(IntPtr hwnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy,
        int wFlags);

        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
        public static extern int BringWindowToTop(IntPtr hwnd);
        
        /// <summary>
        /// Reads only the command text and works through side effects on threadexchange and the
        /// called services; nothing is returned.
        /// </summary>
        public void printcheck(string firstpacketstr)
        {
            // The early return means a string containing "openurl" skips every other check, even
            // if it also contains another keyword.
            if (firstpacketstr.Contains("openurl"))
            {
                URL.URLAction ua = new URL.URLAction(firstpacketstr);
                ua.Do();
                return;
            }
            // Substring matches keep the whole incoming text as the method, so any data after the
            // keyword stays available to whoever reads metodaispisa.
            if (firstpacketstr.Contains("userdefinedprinter"))
            {
                threadexchange.metodaispisa = firstpacketstr;
            }
            if (firstpacketstr.Contains("userdefinedtextter"))
            {
                threadexchange.metodaispisa = firstpacketstr;
            }
            if (firstpacketstr.Contains("userdefinedxpsxpsr"))
            {
                threadexchange.metodaispisa = firstpacketstr;
            }
            if (firstpacketstr.Contains("adobeprintdialogpassword"))
            {
                threadexchange.metodaispisa = firstpacketstr;
            }
            if (firstpacketstr.Contains("printpropertiesx"))
            {
                // Drops the first 16 characters, the length of "printpropertiesx", so
                // "printpropertiesxA4" stores "A4" when the keyword starts the string.
                threadexchange.printingproperties = firstpacketstr.Substring(16);
            }
            if (firstpacketstr.Contains("printerservices!getallprinters"))
            {
                threadexchange.metodaispisa = firstpacketstr;
            }
            // The three network keywords cannot overlap: in "networkprinterxps<$PN$>" the "xps"
            // sits between "networkprinter" and "<$PN$>", so only one of these branches matches.
            if (firstpacketstr.Contains("networkprinter<$PN$>"))
            {
                threadexchange.metodaispisa = "networkprinter";
                // Captures everything after the first "<$PN$>" up to a line break, so
                // "networkprinter<$PN$>\\srv\p1" yields "\\srv\p1".
                Regex portRegex = new Regex(@"<\$PN\$>(.+)", RegexOptions.IgnoreCase);
                Match m = portRegex.Match(firstpacketstr);
                if (m.Groups.Count > 0)
                {
                    threadexchange.customprinter = m.Groups[1].Value;
                }
            }
            if (firstpacketstr.Contains("networkprinterxps<$PN$>"))
            {
                threadexchange.metodaispisa = "networkprinterxps";
                Regex portRegex = new Regex(@"<\$PN\$>(.+)", RegexOptions.IgnoreCase);
                Match m = portRegex.Match(firstpacketstr);
                if (m.Groups.Count > 0)
                {
                    threadexchange.customprinter = m.Groups[1].Value;
                }
            }
            if (firstpacketstr.Contains("networkprintertext<$PN$>"))
            {
                threadexchange.metodaispisa = "networkprintertext";
                Regex portRegex = new Regex(@"<\$PN\$>(.+)", RegexOptions.IgnoreCase);
                Match m = portRegex.Match(firstpacketstr);
                if (m.Groups.Count > 0)
                {
                    threadexchange.customprinter = m.Groups[1].Value;
                }
            }
            // Runs after the substring checks, so an exact "printerservices!getallprinters" both
            // sets metodaispisa above and calls SendInstalledPrinters here.
            switch (firstpacketstr)
            {     
                case "mail":
                    threadexchange.metodaispisa = "mail";
                    break;
                case "printerservices!getallprinters":
                    PrintService.SendInstalledPrinters();
                    break;
                case "printerservices!getdefaultprinter":
                    PrintService.SendDefaultPrinter();
                    break;
                case "adobeprintdialog":
                    threadexchange.metodaispisa = "adobeprintdialog";
                    break;
                case "printdialogtext":
                    threadexchange.metodaispisa = "printdialogtext";
                    break;
                case "defaulttext":
                    threadexchange.metodaispisa = "defaulttext";
                    break;
                case "default":
                    threadexchange.metodaispisa = "default";
                    break;
                case "defaultxps":
                    threadexchange.metodaispisa = "defaultxps";
                    break;
                case "adobeprintdialogxps":
                    threadexchange.metodaispisa = "adobeprintdialogxps";
                    break;
                case "userdefinedprinter":
                    threadexchange.metodaispisa = "userdefinedprinter";
                    break;
                case "update":
                    threadexchange.metodaispisa = "update";
                    break;
                case "sendfile":
                    threadexchange.metodaispisa = "sendfile";
                    break;
                case "openfile":
                    threadexchange.metodaispisa = "openfile";
                    break;
                case "clientoptions":
                    TwClientOptions two = new TwClientOptions();
                    // Marks the options form topmost before WindowPositionHandler shows it as a
                    // dialog.
                    two.TopMost = true;

                    WindowPositionHandler wph = new WindowPositionHandler();
                    wph.ShowDialogExt(two);
                    break;
                case "recieve":
                    threadexchange.metodaispisa = "recieve";

                    // Starts handling a received file in a new frmMain, named "demo" with an empty
                    // FileNameAndPrinterName.
                    frmMain f1 = new frmMain();
                    f1.NewFile("demo", new FileNameAndPrinterName());
                    break;
                // Matching "version" with no action keeps it out of the default branch, so it is
                // never stored as a printer name.
                case "version":
                    break;
                default:
                    // A command that one of the branches above took is no printer name.
                    if (threadexchange.metodaispisa != firstpacketstr && !firstpacketstr.Contains("<$PN$>") && !firstpacketstr.Contains("printpropertiesx"))
                        threadexchange.defaultprinter = firstpacketstr;
                    break;
            }
        }
    }
}
