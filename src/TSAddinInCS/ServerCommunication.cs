/*
 * Reassembles framed messages that arrive in one or more chunks, dispatches each complete message
 * by its message code, and sends or returns a reply. Instances are kept per string channel id, so
 * each channel has its own reassembly buffer and header state. A caller passes chunks in order to
 * HandleServerMessages and marks the first and the last. The first chunk carries a 12-byte header
 * that GetPackageData parses; later chunks are appended to the buffer, and only the last chunk
 * triggers the switch on the message code. Replies go out through SendResponse over a Citrix send
 * call or a named channel, or are returned as bytes when the caller runs a dynamic channel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TWLogging;

namespace TSAddinInCS
{
    /// <summary>
    /// Holds the reassembly state for one channel id. Apart from GetInstallDirectory, all shared
    /// access goes through the static registry below.
    /// </summary>
    internal class ServerCommunication
    {
        /// <summary>
        /// Registry of instances keyed by channel id. Every lookup, insert and removal on it
        /// happens under a lock on the dictionary itself, in GetInstance(String) and
        /// DeleteInstance.
        /// </summary>
        private static IDictionary<string, ServerCommunication> _instances = new Dictionary<string, ServerCommunication>();
        /// <summary>
        /// Sized to the total payload length declared in the first chunk's header, filled chunk by
        /// chunk, and set back to null once the last chunk has been handled.
        /// </summary>
        private byte[] DataReceived;
        /// <summary>
        /// Next write offset into DataReceived, which equals the number of payload bytes received
        /// so far for the current message.
        /// </summary>
        private int DataReceivedPosition;

        /// <summary>
        /// Message code taken from header bytes 4–5. It selects the switch case once the last chunk
        /// arrives.
        /// </summary>
        private ushort _Message;
        /// <summary>
        /// Taken from header bytes 10–11. A value of 1 means the sender expects a reply. Each case
        /// that sends or returns a reply sets it to 0, and a value still at 1 after the switch
        /// triggers a 4-byte zero acknowledgement.
        /// </summary>
        private ushort _RequestResponse;
        /// <summary>
        /// Declared payload length from header bytes 6–9, not counting the 12-byte header itself.
        /// </summary>
        private int _TotalData;
        /// <summary>
        /// Taken from header bytes 0–3 and passed as a decimal string to the ClientSpoolHandler
        /// calls.
        /// </summary>
        private int _ID;

        /// <summary>
        /// Private, so instances are only created through GetInstance(String).
        /// </summary>
        private ServerCommunication()
        {
        }

        /// <summary>
        /// Builds a path under a fixed subfolder of Program Files. It uses the ProgramFiles(x86)
        /// environment variable when that is defined, which on 64-bit Windows points at the 32-bit
        /// program folder, and otherwise falls back to the ProgramFiles special folder. The file
        /// argument is appended as given.
        /// </summary>
        public static String GetInstallDirectory(String file)
        {
            String progPath = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (progPath == null)
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\QuaroRio\\TSPrint\\" + file;
            else
                return progPath + "\\QuaroRio\\TSPrint\\" + file;
        }

        /// <summary>
        /// Returns the instance for id, creating and registering it on the first request, so
        /// repeated calls with the same id share one reassembly state. The lock covers the lookup
        /// and the insert together, so two threads asking for a new id at the same time get the
        /// same object.
        /// </summary>
        public static ServerCommunication GetInstance(String id)
        {
            ServerCommunication comm = null;
            lock (_instances)
            {
                if (!_instances.TryGetValue(id, out comm))
                {
                    comm = new ServerCommunication();
                    _instances.Add(id, comm);
                }
            }
            return comm;
        }

        /// <summary>
        /// Removes the instance for id from the registry; an unknown id is ignored because
        /// Dictionary.Remove just returns false. A later GetInstance with the same id creates a
        /// fresh instance with empty state.
        /// </summary>
        public static void DeleteInstance(String id)
        {
            lock (_instances)
            {
                _instances.Remove(id);
            }
        }

        /// <summary>
        /// Guid-keyed lookup is not supported: this overload always throws ApplicationException,
        /// and callers must use the String overload.
        /// </summary>
        public static ServerCommunication GetInstance(Guid id)
        {
            throw new System.ApplicationException("Ne radi vise preko Guida");
        }

        /// <summary>
        /// Sends a bare acknowledgement: a 4-byte zero length with no payload, which the receiver
        /// reads as an empty reply. On Citrix it goes through TSPrintAddin.SendData; otherwise it
        /// is written on the "TScheck" channel, whatever the message's redirected flag.
        /// </summary>
        private void SendResponse(bool isCitrix)
        {
            if (isCitrix)
            {
                // The send calls take a pointer, so the zero is written into unmanaged memory that
                // is freed after the send.
                IntPtr pLen = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(pLen, 0, 0);
                TSPrintAddin.SendData(pLen, 4);
                Marshal.FreeHGlobal(pLen);
            }
            else
            {
                IntPtr pRxDataLen = Marshal.AllocHGlobal(4);
                // Exceptions from the channel write are shown to the user in an error message box
                // and not rethrown. The finally block still frees the buffer.
                try
                {
                    Marshal.WriteInt32(pRxDataLen, 0, 0);
                    TSPrintAddin.unicli.WriteOnChannel("TScheck", pRxDataLen, 4);
                }
                catch (Exception ex)
                {
                    TWUIFramework.Forms.TwMessageBox.Show(ex.Message + "\n\n" + ex.StackTrace, "TSPrint Print Error!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                finally
                {
                    Marshal.FreeHGlobal(pRxDataLen);
                }
            }
        }

        /// <summary>
        /// Sends data as a length-prefixed frame: first a 4-byte length, then the payload bytes, in
        /// two separate sends. For example, a 10-byte reply goes out as the int32 10 followed by
        /// the 10 bytes. Marshal.WriteInt32 stores the length in native byte order. Citrix uses
        /// TSPrintAddin.SendData; otherwise the frame is written on "TSPRDR" for redirected EMF
        /// traffic and on "TScheck" for everything else.
        /// </summary>
        private void SendResponse(bool isCitrix, bool isRedirectedEMF, byte[] data)
        {
            if (isCitrix)
            {
                // prvo posalji duzinu, pa onda string 
                IntPtr pRxDataLen = Marshal.AllocHGlobal(4);
                IntPtr pRxData = Marshal.AllocHGlobal(data.Length);

                Marshal.WriteInt32(pRxDataLen, 0, data.Length);
                Marshal.Copy(data, 0, pRxData, data.Length);
                // The length is sent before the payload, each in its own call, so the receiver
                // learns how many bytes follow.
                TSPrintAddin.SendData(pRxDataLen, 4);
                TSPrintAddin.SendData(pRxData, data.Length);
                Marshal.FreeHGlobal(pRxDataLen);
                Marshal.FreeHGlobal(pRxData);
            }
            else
            {
                IntPtr pRxDataLen = Marshal.AllocHGlobal(4);
                IntPtr pRxData = Marshal.AllocHGlobal(data.Length);
                try
                {
                    Marshal.WriteInt32(pRxDataLen, 0, data.Length);
                    Marshal.Copy(data, 0, pRxData, data.Length);
                    // Redirected EMF replies go back on the TSPRDR channel; all other replies go
                    // on TScheck.
                    String channelName = isRedirectedEMF ? "TSPRDR" : "TScheck";
                    ZalvaTra.Instance.Debug("SendResponse, on channel: " + channelName + ", length: " + data.Length, LogLevel.INFO,
                                     true);

                    // A missing client is only logged here. The write below then throws, and the
                    // catch handles it.
                    if (TSPrintAddin.unicli == null)
                        ZalvaTra.Instance.Debug("UniCli not initialized", LogLevel.INFO, true);

                    TSPrintAddin.unicli.WriteOnChannel(channelName, pRxDataLen, 4);
                    TSPrintAddin.unicli.WriteOnChannel(channelName, (pRxData), (uint) data.Length);
                }
                catch (Exception ex)
                {
                    // Failures are logged twice, once with the message and once with the trace,
                    // then shown in a message box. They are not rethrown, so the caller sees no
                    // error.
                    ZalvaTra.Instance.Debug("SendResponse, stack trace: " + ex.Message, LogLevel.INFO, true);
                    ZalvaTra.Instance.Debug("SendResponse, stack trace: " + ex.StackTrace, LogLevel.INFO, true);
                    TWUIFramework.Forms.TwMessageBox.Show("Exception thrown.\nMessage: " + ex.Message + "\nTrace: " + ex.StackTrace, "TSPrint Client Error");
                }
                finally
                {
                    // Both unmanaged buffers are freed whether the writes succeed or fail.
                    Marshal.FreeHGlobal(pRxDataLen);
                    Marshal.FreeHGlobal(pRxData);
                }
            }
        }

        /// <summary>
        /// Parses the 12-byte header at the start of the first chunk: int32 ID at offset 0, uint16
        /// message code at 4, int32 total payload length at 6, and uint16 request/response flag at
        /// 10. BitConverter reads in the machine's byte order, which is little-endian on x86 and
        /// x64. A chunk shorter than 12 bytes makes one of the BlockCopy calls throw
        /// ArgumentException. The data parameter is passed by ref but is not reassigned.
        /// </summary>
        private void GetPackageData(ref byte[] data)
        {
            var idBytes = new byte[4];
            var messageBytes = new byte[2];
            var totalDataBytes = new byte[4];
            var requestResponseBytes = new byte[2];
            Buffer.BlockCopy(data, 0, idBytes, 0, 4);
            Buffer.BlockCopy(data, 4, messageBytes, 0, 2);
            Buffer.BlockCopy(data, 6, totalDataBytes, 0, 4);
            Buffer.BlockCopy(data, 10, requestResponseBytes, 0, 2);
            _ID = BitConverter.ToInt32(idBytes, 0);
            _Message = BitConverter.ToUInt16(messageBytes, 0);
            _TotalData = BitConverter.ToInt32(totalDataBytes, 0);
            _RequestResponse = BitConverter.ToUInt16(requestResponseBytes, 0);
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException unless count bytes starting at offset fit inside
        /// source. The sum is computed as a long, so a uint count near its maximum cannot wrap
        /// around. Example: with a 20-byte source and offset 4, count 16 passes (4+16=20) and count
        /// 17 throws.
        /// </summary>
        private static void CheckRange(byte[] source, long offset, uint count)
        {
            if (offset < 0 || offset + count > source.Length)
                throw new ArgumentOutOfRangeException("count");
        }

        /// <summary>
        /// Handles one chunk of a message, so chunks for a given instance must arrive in order.
        /// FirstPackage resets the state and reads the header; other chunks are appended. When
        /// LastPackage is true, the reassembled payload is dispatched by _Message and the state is
        /// cleared. When isDynamicChannel is true and a reply is due, the reply bytes are returned;
        /// otherwise the result is an empty array, because replies for other channels go out
        /// through SendResponse. A single-chunk message passes both flags as true, as the dynamic
        /// EMF listener does.
        /// </summary>
        public byte[] HandleServerMessages(bool isDynamicChannel, bool isCitrix, bool isRedirectedEMF, ref byte[] data, bool FirstPackage, bool LastPackage)
        {
            ZalvaTra.Instance.Debug("ServerCommunication isDynamicChannel: " + isDynamicChannel.ToString() + ", isCitrix: " + isCitrix.ToString() + ", isRedirectedEMF: " + isRedirectedEMF.ToString() +
                ", FirstPackage: " + FirstPackage.ToString() + ", LastPackage: " + LastPackage.ToString() + ", data size: " + data.Length, LogLevel.INFO,
                                  true);
            // Default result is empty. It is what non-final chunks, non-dynamic channels and cases
            // that build no reply return.
            var valToReturn = new byte[0];
            if (FirstPackage)
            {
                // Drops any partly assembled earlier message, so a new first chunk always starts
                // over.
                DataReceived = null;
                DataReceivedPosition = 0;
                GetPackageData(ref data);
                // The first chunk must not carry more payload than the header declares. Example: a
                // 112-byte chunk holds 100 payload bytes, so a declared total of 300 passes and a
                // declared total of 80 throws.
                if (_TotalData < data.Length - 12)
                    throw new ArgumentOutOfRangeException("data");
                // The buffer is sized once to the declared total, and the first chunk's payload
                // after the header is copied to its start. With the 112-byte chunk and a total of
                // 300, the position becomes 100.
                DataReceived = new byte[_TotalData];
                Buffer.BlockCopy(data, 12, DataReceived, DataReceivedPosition, data.Length - 12);
                DataReceivedPosition += data.Length - 12;
            }
            else
            {
                // Continuing chunks are appended at the current position after a bounds check.
                // Continuing the example, a 200-byte second chunk fits (100+200=300) and moves the
                // position to 300; a 201-byte chunk throws.
                if (DataReceived != null)
                    CheckRange(DataReceived, DataReceivedPosition, (uint)data.Length);
                Buffer.BlockCopy(data, 0, DataReceived, DataReceivedPosition, data.Length);
                DataReceivedPosition += data.Length;
            }
            // Clears the caller's variable through the ref parameter, so the caller no longer
            // holds the chunk after this call returns.
            data = null;

            if (LastPackage)
            {
                ZalvaTra.Instance.Debug("ServerCommunication _Message: " + _Message, LogLevel.INFO, true);
                // Cases that hand data to ClientSpoolHandler pass the whole payload and the ID as
                // a string, and send nothing themselves; if the flag asks for a reply, they get
                // the bare acknowledgement after the switch. Cases that build a reply either send
                // it through SendResponse or return it, then clear _RequestResponse so no second
                // acknowledgement follows.
                switch (_Message)
                {
                    case (ushort)TSPrintDefinesAddinCSharp.RAW_SETRAWDOCNAME:
                        {
                            ClientSpoolHandler.SetRawDocName(_ID.ToString(), ref DataReceived);
                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.SETDOCNAME:
                        {
                            ClientSpoolHandler.SetDocName(_ID.ToString(), ref DataReceived);
                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.SETDEVICEMODE:
                        {
                            ClientSpoolHandler.SetDevMode(_ID.ToString(), ref DataReceived);
                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.ADDDEVICEMODE:
                        {
                            // An empty payload is ignored for this code and for ADDFONTTOCACHE.
                            // The other spool cases forward the buffer as it stands.
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                ClientSpoolHandler.AddDevMode(_ID.ToString(), ref DataReceived);
                            }

                            break;
                        }
                    // The four queue codes differ only in the two flags passed to AddToQueue. The
                    // first flag is true for the PDF codes and false for the EMF codes. The second
                    // is true for the TOCLIENTORDER codes and false for the AUTOSETTINGS codes.
                    case (ushort)TSPrintDefinesAddinCSharp.SENDPDFTOCLIENTORDER:
                        {
                            ClientSpoolHandler.AddToQueue(_ID.ToString(), ref DataReceived, true, true);
                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.SENDAUTOSETTINGSPDF:
                        {
                            ClientSpoolHandler.AddToQueue(_ID.ToString(), ref DataReceived, true, false);
                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.SENDAUTOSETTINGSEMF:
                        {
                            ClientSpoolHandler.AddToQueue(_ID.ToString(), ref DataReceived, false, false);
                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.SENDEMFTOCLIENTORDER:
                        {
                            ClientSpoolHandler.AddToQueue(_ID.ToString(), ref DataReceived, false, true);
                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.SENDRAWTOCLIENT:
                        {
                            ClientSpoolHandler.AddToRawQueue(_ID.ToString(), ref DataReceived);
                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.ADDFONTTOCACHE:
                        {
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                ClientSpoolHandler.AddFontToCache(_ID.ToString(), ref DataReceived);
                            }

                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.GETVERSION:
                        {
                            // Replies with the FileVersion string of the assembly that holds this
                            // code, ASCII-encoded and without a terminator.
                            System.Diagnostics.FileVersionInfo versionInfo =
                                System.Diagnostics.FileVersionInfo.GetVersionInfo(
                                    (System.Reflection.Assembly.GetExecutingAssembly().Location));
                            var buff = System.Text.Encoding.ASCII.GetBytes(versionInfo.FileVersion);
                            if (!isDynamicChannel)
                            {
                                SendResponse(isCitrix, isRedirectedEMF, buff);
                            }
                            else
                            {
                                valToReturn = buff;
                            }
                            _RequestResponse = 0;
                            break;
                        }
                    // When present, the payload is a uint32 byte length followed by a UTF-16 path,
                    // and the trimmed path starts the asynchronous printer redirection. A one-byte
                    // zero reply is sent or returned whether or not a payload was present.
                    case (ushort)TSPrintDefinesAddinCSharp.IS_SERVER_PRINTER_MAPPING_DONE:
                        {
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                var executablePathLen = BitConverter.ToUInt32(DataReceived, 0);
                                // CheckRange rejects a declared length that runs past the end of
                                // the payload before any copy happens; the printer-name cases
                                // below use the same length-prefixed UTF-16 pattern.
                                CheckRange(DataReceived, 4, executablePathLen);
                                var executablePathBytes = new byte[executablePathLen];
                                Buffer.BlockCopy(DataReceived, 4, executablePathBytes, 0, (int)executablePathLen);
                                var executablePath = System.Text.Encoding.Unicode.GetString(executablePathBytes).Trim();
                                TSAddinInCS.EMFSupport.PrinterMapping.PrinterRedirectionAsync.GetInstance().Start(executablePath);
                            }
                            
                            var buff = new byte[1];
                            if (!isDynamicChannel)
                            {
                                SendResponse(isCitrix, isRedirectedEMF, buff);
                            }
                            else
                            {
                                valToReturn = buff;
                            }
                            _RequestResponse = 0;
                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.GET_NEXT_PRINTER_MAPPING:
                        {
                            // Replies with whatever the redirection singleton returns as its next
                            // mapping entry, passed through unchanged.
                            var buff = TSAddinInCS.EMFSupport.PrinterMapping.PrinterRedirectionAsync.GetInstance().GetNext();
                            if (!isDynamicChannel)
                            {
                                SendResponse(isCitrix, isRedirectedEMF, buff);
                            }
                            else
                            {
                                valToReturn = buff;
                            }
                            _RequestResponse = 0;
                            break;
                        }
                    // Both codes build the same list of installed printers, with each name wrapped
                    // in <$PN$>…</$PN$> and the default printer moved to the front. Example:
                    // installed printers A, B and C with B as default give B, A, C in that order.
                    case (ushort)TSPrintDefinesAddinCSharp.GET_CLIENT_PRINTERS:
                    case (ushort)TSPrintDefinesAddinCSharp.GET_CLIENT_PRINTERS_W:
                        {
                            String printerList = "";
                            var defPrinterSetting = new System.Drawing.Printing.PrinterSettings();
                            String defaultPrinter = defPrinterSetting.PrinterName;
                            foreach (String printerName in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                            {
                                String printerNameString = "<$PN$>" + printerName + "</$PN$>";
                                // Prepending moves the default printer to the front, while every
                                // other printer keeps its enumeration order.
                                if (defaultPrinter.Equals(printerName))
                                {
                                    printerNameString = "<$PN$>" + printerName + "</$PN$>";
                                    printerList = printerNameString + printerList;
                                }
                                else
                                    printerList += printerNameString;
                            }
                            byte[] buff = System.Text.Encoding.ASCII.GetBytes(printerList);
                            // The plain code's ASCII encoding turns non-ASCII characters into '?'.
                            // The _W code re-encodes the same string as UTF-16.
                            if (_Message == (ushort)TSPrintDefinesAddinCSharp.GET_CLIENT_PRINTERS_W)
                            {
                                buff = System.Text.Encoding.Unicode.GetBytes(printerList);
                            }
                            if (!isDynamicChannel)
                            {
                                SendResponse(isCitrix, isRedirectedEMF, buff);
                            }
                            else
                            {
                                valToReturn = buff;
                            }
                            _RequestResponse = 0;
                            break;
                        }
                    // Works like GET_CLIENT_PRINTERS but keeps only the names listed in the
                    // registry string, which is split on "||". The default printer goes first when
                    // it is listed; when it is not listed and the registry asks to always map the
                    // default, it is prepended anyway. The output is always UTF-16.
                    case (ushort) TSPrintDefinesAddinCSharp.GET_GROUP_PRINTERS:
                        {
                            bool AlwaysMapDefPrinter=false;
                            String printerList = "";
                            var visibleInstalledPrinters = new List<string>();
                            // If reading the printer list fails, the filter stays empty and
                            // AlwaysMapDefPrinter stays false, so the reply is an empty string. If
                            // only the second read fails, the filter is kept but the default
                            // printer is not forced in.
                            try
                            {
                                var info = new RegistryInfo();
                                visibleInstalledPrinters = new List<string>(info.GetDynamicPrinterList().Split(new string[] { "||" }, StringSplitOptions.None));
                                AlwaysMapDefPrinter = info.GetAlwaysMapDefPrinter();
                            }
                            catch (Exception)
                            {
                                // nothing
                            }
                            var defPrinterSetting = new System.Drawing.Printing.PrinterSettings();
                            String defaultPrinter = defPrinterSetting.PrinterName;
                            bool defPrintExists = false;
                            foreach (String printerName in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                            {
                                String printerNameString = "<$PN$>" + printerName + "</$PN$>";
                                // The match is exact and case-sensitive, because List.Contains
                                // uses default string equality.
                                if (visibleInstalledPrinters.Contains(printerName))
                                {
                                    if (defaultPrinter.Equals(printerName))
                                    {
                                        printerNameString = "<$PN$>" + printerName + "</$PN$>";
                                        printerList = printerNameString + printerList;
                                        defPrintExists = true;
                                    }
                                    else
                                        printerList += printerNameString;
                                }
                            }
                            // A default printer that is missing from the filter is still sent,
                            // placed first, when the registry flag is set.
                            if (!defPrintExists && AlwaysMapDefPrinter)
                                printerList = "<$PN$>" + defaultPrinter + "</$PN$>" + printerList;
                            byte[] buff = System.Text.Encoding.Unicode.GetBytes(printerList);
                            
                            if (!isDynamicChannel)
                            {
                                SendResponse(isCitrix, isRedirectedEMF, buff);
                            }
                            else
                            {
                                valToReturn = buff;
                            }
                            _RequestResponse = 0;
                            break;
                        }
                    // Payload layout: uint32 name length in bytes, the UTF-16 printer name, a
                    // uint32 paper list length, then that many bytes of paper list. Example: the
                    // name "AB" gives length 4 and occupies bytes 4–7, so the list length sits at
                    // offset 8 and the list starts at 12. A zero list length leaves the list
                    // empty. An empty payload sends no reply here, which leaves the flag for the
                    // acknowledgement after the switch.
                    case (ushort)TSPrintDefinesAddinCSharp.GET_PRINTER_PAPERINFO:
                        {
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                var printerNameLen = BitConverter.ToUInt32(DataReceived, 0);
                                CheckRange(DataReceived, 4, printerNameLen);
                                var printerNameBytes = new byte[printerNameLen];
                                Buffer.BlockCopy(DataReceived, 4, printerNameBytes, 0, (int)printerNameLen);
                                var printerName = System.Text.Encoding.Unicode.GetString(printerNameBytes).Trim();

                                var paperListLen = BitConverter.ToUInt32(DataReceived, 4 + (int)printerNameLen);
                                var paperListBytes = new byte[0];
                                if (paperListLen > 0)
                                {
                                    CheckRange(DataReceived, 4 + (long) printerNameLen + 4, paperListLen);
                                    paperListBytes = new byte[paperListLen];
                                    Buffer.BlockCopy(DataReceived, 4 + (int) printerNameLen + 4, paperListBytes, 0, (int) paperListLen);
                                }

                                var buff = new byte[0];
                                // Queries the paper info up to three times and stops at the first
                                // non-empty result. If all three attempts come back empty, the
                                // empty array is still sent.
                                for (int retry = 0; retry < 3; retry++)
                                {
                                    buff = TSAddinInCS.EMFSupport.PrinterMapping.PrinterManager.GetPaperInfo(printerName, ref paperListBytes);
                                    if (buff.Length > 0) break;
                                    ZalvaTra.Instance.Debug("Get paper info retry " + retry, LogLevel.INFO, true);
                                }
                                ZalvaTra.Instance.Debug("bPaperInfo: " + buff.Length, LogLevel.INFO, true);
                                ZalvaTra.Instance.Debug("isRedirectedEMF: " + isRedirectedEMF.ToString(), LogLevel.INFO, true);
                                ZalvaTra.Instance.Debug("isDynamicChannel: " + isDynamicChannel.ToString(), LogLevel.INFO, true);
                                ZalvaTra.Instance.Debug("isCitrix: " + isCitrix.ToString(), LogLevel.INFO, true);
                                if (!isDynamicChannel)
                                {
                                    SendResponse(isCitrix, isRedirectedEMF, buff);
                                }
                                else
                                {
                                    valToReturn = buff;
                                }
                                _RequestResponse = 0;
                            }
                            break;
                        }
                    // The payload is a uint32 length followed by a UTF-16 name. An empty
                    // capabilities result is replaced by the UTF-16 text MESSAGE_NOT_SUPPORTED, so
                    // this reply is never empty. An empty payload builds no reply here.
                    case (ushort)TSPrintDefinesAddinCSharp.GET_PRINTER_CAPABILITIES:
                        {
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                var printerNameLen = BitConverter.ToUInt32(DataReceived, 0);
                                CheckRange(DataReceived, 4, printerNameLen);
                                var printerNameBytes = new byte[printerNameLen];
                                Buffer.BlockCopy(DataReceived, 4, printerNameBytes, 0, (int)printerNameLen);
                                var printerName = System.Text.Encoding.Unicode.GetString(printerNameBytes).Trim();
                                ZalvaTra.Instance.Debug("GET_PRINTER_CAPABILITIES, printerName: " + printerName + ", printerNameLen: " + printerNameLen, LogLevel.INFO, true);

                                var buff = TSAddinInCS.EMFSupport.PrinterMapping.PrinterManager.GetPrinterCapabilities(printerName);
                                ZalvaTra.Instance.Debug("GET_PRINTER_CAPABILITIES, printerName: " + printerName + ", capabilities len: " + buff.Length, LogLevel.INFO, true);
                                if (buff.Length == 0)
                                {
                                    buff = System.Text.Encoding.Unicode.GetBytes("MESSAGE_NOT_SUPPORTED");
                                }
                                if (!isDynamicChannel)
                                {
                                    SendResponse(isCitrix, isRedirectedEMF, buff);
                                }
                                else
                                {
                                    valToReturn = buff;
                                }
                                _RequestResponse = 0;
                            }
                            break;
                        }
                    // Uses the same payload as the capabilities case. A null or empty default
                    // DEVMODE is replaced by the UTF-16 text MESSAGE_NOT_SUPPORTED.
                    case (ushort)TSPrintDefinesAddinCSharp.GET_PRINTER_DEFDEVMODE:
                        {
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                var printerNameLen = BitConverter.ToUInt32(DataReceived, 0);
                                CheckRange(DataReceived, 4, printerNameLen);
                                var printerNameBytes = new byte[printerNameLen];
                                Buffer.BlockCopy(DataReceived, 4, printerNameBytes, 0, (int)printerNameLen);
                                var printerName = System.Text.Encoding.Unicode.GetString(printerNameBytes).Trim();
                                ZalvaTra.Instance.Debug("GET_PRINTER_DEFDEVMODE, printerName: " + printerName + ", printerNameLen: " + printerNameLen, LogLevel.INFO, true);
                                
                                var buff = TSAddinInCS.EMFSupport.PrinterMapping.PrinterManager.GetPrinterDefaultDevMode(printerName);
                                if (buff == null)
                                {
                                    ZalvaTra.Instance.Debug("GET_PRINTER_DEFDEVMODE, printerName: " + printerName + ", bPrinterDefaultDevMode is NULL ", LogLevel.INFO, true);
                                    buff = new byte[0];
                                }

                                ZalvaTra.Instance.Debug("GET_PRINTER_DEFDEVMODE, printerName: " + printerName + ", bPrinterDefaultDevMode: " + buff.Length, LogLevel.INFO, true);
                                if (buff.Length == 0)
                                {
                                    buff = System.Text.Encoding.Unicode.GetBytes("MESSAGE_NOT_SUPPORTED");
                                }

                                if (!isDynamicChannel)
                                {
                                    SendResponse(isCitrix, isRedirectedEMF, buff);
                                }
                                else
                                {
                                    valToReturn = buff;
                                }
                                _RequestResponse = 0;
                            }
                            break;
                        }
                    // Payload layout: int32 type at 0, int32 flag at 4, uint32 name length at 8,
                    // the UTF-16 name from 12, then a uint32 DEVMODE size and that many DEVMODE
                    // bytes. Example: a name length of 10 puts the size at offset 22 and the
                    // DEVMODE at 26. A null or empty result is replaced by four zero bytes.
                    case (ushort)TSPrintDefinesAddinCSharp.GET_PRINTER_DOCPROP:
                        {
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                var devModeType = BitConverter.ToInt32(DataReceived, 0);
                                var devModeFlag = BitConverter.ToInt32(DataReceived, 4);

                                var printerNameLen = BitConverter.ToUInt32(DataReceived, 8);
                                CheckRange(DataReceived, 12, printerNameLen);
                                var printerNameBytes = new byte[printerNameLen];
                                Buffer.BlockCopy(DataReceived, 12, printerNameBytes, 0, (int)printerNameLen);
                                var printerName = System.Text.Encoding.Unicode.GetString(printerNameBytes).Trim();

                                var devModeSize = BitConverter.ToUInt32(DataReceived, 12 + (int) printerNameLen);
                                ZalvaTra.Instance.Debug("GET_PRINTER_DOCPROP, printerName: " + printerName + ", printerNameLen: " + printerNameLen + ", devModeSize: " + devModeSize, LogLevel.INFO, true);
                                var devMode = new byte[0];
                                if (devModeSize > 0)
                                {
                                    CheckRange(DataReceived, 12 + (long) printerNameLen + 4, devModeSize);
                                    devMode = new byte[devModeSize];
                                    Buffer.BlockCopy(DataReceived, 12 + (int) printerNameLen + 4, devMode, 0, (int) devModeSize);
                                }

                                var buff = TSAddinInCS.EMFSupport.PrinterMapping.PrinterManager.GetPrinterDocumentProperties(printerName, devMode, devModeType, devModeFlag);
                                if (buff == null || buff.Length == 0)
                                {
                                    buff = new byte[4];
                                }

                                if (!isDynamicChannel)
                                {
                                    SendResponse(isCitrix, isRedirectedEMF, buff);
                                }
                                else
                                {
                                    valToReturn = buff;
                                }
                                _RequestResponse = 0;
                            }
                            break;
                        }
                    // Reads the same type, flag and name fields as GET_PRINTER_DOCPROP but no
                    // DEVMODE. The properties call's result is not used and no reply is sent;
                    // clearing the flag also suppresses the acknowledgement after the switch.
                    case (ushort) TSPrintDefinesAddinCSharp.GET_PRINTER_DEVICEPROP:
                        {
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                var devModeType = BitConverter.ToInt32(DataReceived, 0);
                                var devModeFlag = BitConverter.ToInt32(DataReceived, 4);

                                var printerNameLen = BitConverter.ToUInt32(DataReceived, 8);
                                CheckRange(DataReceived, 12, printerNameLen);
                                var printerNameBytes = new byte[printerNameLen];
                                Buffer.BlockCopy(DataReceived, 12, printerNameBytes, 0, (int) printerNameLen);
                                var printerName = System.Text.Encoding.Unicode.GetString(printerNameBytes).Trim();
                                ZalvaTra.Instance.Debug("GET_PRINTER_DEVICEPROP, printerName: " + printerName + ", printerNameLen: " + printerNameLen, LogLevel.INFO, true);
                                
                                TSAddinInCS.EMFSupport.PrinterMapping.PrinterManager.GetPrinterDeviceProperties(printerName, devModeType, devModeFlag);
                                _RequestResponse = 0;
                            }
                            break;
                        }
                    // The reply is every installed font family name joined by commas, followed
                    // directly by the font cache string with no separator added here, all
                    // ASCII-encoded. If enumeration throws, the exception is logged and whatever
                    // names were gathered so far are sent along with the cache string.
                    case (ushort) TSPrintDefinesAddinCSharp.GET_FONT_LIST:
                        {
                            String fontString = "";
                            try
                            {
                                var fonts = new System.Drawing.Text.InstalledFontCollection();
                                var ffs = fonts.Families;
                                for (var i = 0; i < ffs.Length; i++)
                                {
                                    var str = ffs[i].Name;
                                    fontString += str;
                                    fontString += ",";
                                }
                                // Drops the trailing comma; for example, "Arial,Verdana," becomes
                                // "Arial,Verdana".
                                if (fontString.EndsWith(","))
                                {
                                    fontString = fontString.Substring(0, fontString.Length - 1);
                                }
                            }
                            catch(Exception ex)
                            {
                                ZalvaTra.Instance.Debug("Exception in get font list, message: " + ex.Message, LogLevel.INFO, true);
                            }
                            var fontCacheStr = TSAddinInCS.EMFSupport.FontCache.GetFontFromCache();
                            var buff = System.Text.Encoding.ASCII.GetBytes(fontString + fontCacheStr);
                            if (!isDynamicChannel)
                            {
                                SendResponse(isCitrix, isRedirectedEMF, buff);
                            }
                            else
                            {
                                valToReturn = buff;
                            }
                            _RequestResponse = 0;
                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.JPEG_COMPRESSION:
                        {
                            // The first payload byte is read as a boolean, where nonzero means
                            // true, and stored for this ID. No reply is built here, and the ZIP
                            // case below does the same.
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                var test = BitConverter.ToBoolean(DataReceived, 0);
                                ClientSpoolHandler.SetJpegCompression(_ID.ToString(), test);
                            }

                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.ZIP_COMPRESSION:
                        {
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                var test = BitConverter.ToBoolean(DataReceived, 0);
                                ClientSpoolHandler.SetZipCompression(_ID.ToString(), test);
                            }

                            break;
                        }
                    case (ushort)TSPrintDefinesAddinCSharp.SET_PRINTER_FUNCTION:
                    case (ushort)TSPrintDefinesAddinCSharp.RAW_SET_PRINTER_FUNCTION:
                        {
                            // Payload layout: uint16 function id, uint32 parameter length, then
                            // the UTF-8 parameter bytes from offset 6. The RAW code routes to
                            // SetRawPrinterFunction and the other code to SetPrinterFunction
                            // together with the redirected flag. Any exception, including a failed
                            // range check, is logged and swallowed.
                            if ((DataReceived != null) && (DataReceived.Length > 0))
                            {
                                try
                                {
                                    var functionId = BitConverter.ToUInt16(DataReceived, 0);
                                    var functionParamLen = BitConverter.ToUInt32(DataReceived, 2);
                                    CheckRange(DataReceived, 6, functionParamLen);
                                    var functionParam = new byte[functionParamLen];
                                    Buffer.BlockCopy(DataReceived, 6, functionParam, 0, (int)functionParamLen);
                                    var functionParamStr = System.Text.Encoding.UTF8.GetString(functionParam);
                                    if (_Message == (ushort)TSPrintDefinesAddinCSharp.RAW_SET_PRINTER_FUNCTION)
                                    {
                                        ClientSpoolHandler.SetRawPrinterFunction(_ID.ToString(), functionId,
                                            functionParamStr);
                                    }
                                    else
                                    {
                                        ClientSpoolHandler.SetPrinterFunction(_ID.ToString(), functionId,
                                            functionParamStr, isRedirectedEMF);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ZalvaTra.Instance.Debug("SET_PRINTER_FUNCTION, message: " + ex.Message, LogLevel.INFO, true);
                                }
                            }

                            break;
                        }
                    default:
                        {
                            // Unknown codes reply with the ASCII text MESSAGE_NOT_SUPPORTED only
                            // when the sender asked for a reply, then clear the flag so no
                            // acknowledgement follows.
                            var buff = System.Text.Encoding.ASCII.GetBytes("MESSAGE_NOT_SUPPORTED");
                            if (_RequestResponse == 1)
                            {
                                if (!isDynamicChannel)
                                {
                                    SendResponse(isCitrix, isRedirectedEMF, buff);
                                }
                                else
                                {
                                    valToReturn = buff;
                                }
                                _RequestResponse = 0;
                            }
                            break;
                        }
                }
                // The reassembly state is cleared after dispatch, so the next message must start
                // with a first chunk.
                DataReceived = null;
                DataReceivedPosition = 0;
                // Any message whose case built no reply while its flag is still 1 gets an
                // acknowledgement of four zero bytes. On other channels it is sent as a bare
                // length; on dynamic channels it is returned.
                if (_RequestResponse == 1)
                {
                    if (!isDynamicChannel)
                    {
                        SendResponse(isCitrix);
                    }
                    else
                    {
                        valToReturn = new byte[4];
                    }
                }
            }
            return valToReturn;
        }
    }
}
