using Microsoft.Win32;
using System.Windows;
using TSHelper;


namespace TSAddinInCS
{
    /// <summary>
    /// Message codes exchanged with the server side; both ends must use the same numbers, so
    /// existing values must not be renumbered.
    /// </summary>
    class Messages
    {
        public const ushort GET_VERSION = 1;
        public const ushort JPEG_COMPRESSION = 2;
        public const ushort ZIP_COMPRESSION = 3;
        public const ushort PRINTER_FUNCTION = 4;
        public const ushort GET_PRINTER_LIST = 5;
        public const ushort GET_PRINTER_LIST_UNICODE = 6;
        public const ushort GET_CLIENT_FONT_LIST = 8;
        public const ushort GET_PRINTER_CAPABILITIES = 9;
        public const ushort GET_PRINTER_DEFDEVMODE = 10;
        public const ushort GET_PRINTER_DOCPROP = 11;
        public const ushort GET_PRINTER_DEVICEPROP = 12;
        public const ushort GET_PRINTER_PAPER_INFO = 13;
        public const ushort GET_PRINTER_LIST_RDR = 14;

        /// <summary>
        /// Printer mapping starts with PRINTER_REDIRECTION_ASYNC, then the server pulls one printer
        /// per PRINTER_NEXT_ASYNC.
        /// </summary>
        public const ushort PRINTER_REDIRECTION_ASYNC = 20;
        public const ushort PRINTER_NEXT_ASYNC = 21;

        /// <summary>
        /// EMF_FIRST, EMF_MIDDLE and EMF_LAST frame a job sent in several pieces; EMF_SINGLE
        /// carries a whole job in one.
        /// </summary>
        public const ushort EMF_FIRST = 100;
        public const ushort EMF_SINGLE = 101;
        public const ushort EMF_MIDDLE = 102;
        public const ushort EMF_LAST = 103;
        public const ushort EMF_DEVMODE = 104;
        public const ushort EMF_DOC_NAME = 105;
        public const ushort EMF_FONT = 106;
        public const ushort EMF_DEVMODE_CHANGED = 107;

        public const ushort RAW_JOB = 200;
        public const ushort RAW_DOC_NAME = 201;
        public const ushort RAW_PRINTER_FUNCTION = 202;
    }

    /// <summary>
    /// Sub-codes that select how a printer function is carried out.
    /// </summary>
    class PrinterFunction
    {
        public const ushort DEFAULT = 1;
        public const ushort PRINTER_DIALOG = 2;
        public const ushort USER_DEFINED = 3;
        public const ushort NETWORK = 4;
        public const ushort PRINTER_NO_DIALOG = 5;
    }

  
    /// <summary>
    /// Position of a chunk in a multi-part package, Only meaning it is not split.
    /// </summary>
    class CitrixPackageFlag
    {
        public const ushort Only = 1;
        public const ushort First = 2;
        public const ushort Middle = 3;
        public const ushort Last = 4;
    }

    
}
