/*
 * Gives Messages codes the names that a switch on message codes uses. Because the underlying type
 * is ushort, a ushort code casts to this enum directly.
 */
namespace TSAddinInCS
{
    /// <summary>
    /// The message codes under the names ServerCommunication switches on; each value is the
    /// Messages constant of the same code.
    /// </summary>
    public enum TSPrintDefinesAddinCSharp : ushort
    {
        /// <summary>
        /// Each value must stay distinct, since two members with the same code would be duplicate
        /// case labels, and a switch on them would not compile.
        /// </summary>
        GETVERSION = Messages.GET_VERSION,
        JPEG_COMPRESSION = Messages.JPEG_COMPRESSION,
        ZIP_COMPRESSION = Messages.ZIP_COMPRESSION,
        SET_PRINTER_FUNCTION = Messages.PRINTER_FUNCTION,
        GET_CLIENT_PRINTERS = Messages.GET_PRINTER_LIST,
        GET_CLIENT_PRINTERS_W = Messages.GET_PRINTER_LIST_UNICODE,
        GET_FONT_LIST = Messages.GET_CLIENT_FONT_LIST,
        GET_PRINTER_CAPABILITIES = Messages.GET_PRINTER_CAPABILITIES,
        GET_PRINTER_DEFDEVMODE = Messages.GET_PRINTER_DEFDEVMODE,
        GET_PRINTER_DOCPROP = Messages.GET_PRINTER_DOCPROP,
        GET_PRINTER_DEVICEPROP = Messages.GET_PRINTER_DEVICEPROP,
        GET_PRINTER_PAPERINFO = Messages.GET_PRINTER_PAPER_INFO,
        GET_GROUP_PRINTERS = Messages.GET_PRINTER_LIST_RDR,
        IS_SERVER_PRINTER_MAPPING_DONE = Messages.PRINTER_REDIRECTION_ASYNC,
        GET_NEXT_PRINTER_MAPPING = Messages.PRINTER_NEXT_ASYNC,
        /// <summary>
        /// The four job codes are used under other names: EMF_FIRST and EMF_SINGLE carry the PDF
        /// members and EMF_MIDDLE and EMF_LAST the EMF ones. A Messages name alone therefore
        /// doesn't tell which case handles it.
        /// </summary>
        SENDAUTOSETTINGSPDF = Messages.EMF_FIRST,
        SENDPDFTOCLIENTORDER = Messages.EMF_SINGLE,
        SENDAUTOSETTINGSEMF = Messages.EMF_MIDDLE,
        SENDEMFTOCLIENTORDER = Messages.EMF_LAST,
        SETDEVICEMODE = Messages.EMF_DEVMODE,
        SETDOCNAME = Messages.EMF_DOC_NAME,
        ADDFONTTOCACHE = Messages.EMF_FONT,
        ADDDEVICEMODE = Messages.EMF_DEVMODE_CHANGED,
        SENDRAWTOCLIENT = Messages.RAW_JOB,
        RAW_SETRAWDOCNAME = Messages.RAW_DOC_NAME,
        RAW_SET_PRINTER_FUNCTION = Messages.RAW_PRINTER_FUNCTION
    }
}
