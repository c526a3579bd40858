using System;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using TWSharedModules;
using TWUIFramework.Forms;
using System.Printing;
using Microsoft.Win32;
using System.Windows;
namespace TSAddinInCS
{
    class Helper
    {
        static Random rnd = new System.Random();
        static System.Collections.ArrayList Arnd = new System.Collections.ArrayList();
        static System.Collections.Hashtable hs = new System.Collections.Hashtable();
        /// <summary>
        /// Wrapper method for sending communication data to TS-Client
        /// Only for Print Server scenario, RG or RAIL
        /// For Citrix Scenario, send method is different
        /// </summary>
        public static void communicationservice(string datamethod)
        {
            try
            {
                string path = "49#6%$9$3!1#%";
                path += datamethod;
                // The prefix and the method text are packed into one 1024-byte zero-padded block.
                // If the text is longer than 1024 bytes, Array.Copy throws and the catch below
                // shows the error.
                MemoryStream strmgziped = new MemoryStream();
                // leaveOpen is true, so closing the gzip stream writes its footer but keeps the
                // MemoryStream readable afterwards.
                System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(strmgziped, System.IO.Compression.CompressionMode.Compress, true);

                byte[] data = new byte[1024];
                byte[] filenameB = frmMain.StrToByteArray(path + "x!2#$");
                Array.Copy(filenameB, data, filenameB.Length);
                byte[] igi = new byte[1024];

                zipStream.Write( data, 0, data.Length);
                zipStream.Flush();
                // Close has to come before reading the buffer; the gzip footer is only written
                // when the stream is flushed and closed.
                zipStream.Close();
                byte[] gziped = new byte[strmgziped.Length];

                strmgziped.Position = 0;
                strmgziped.Read(gziped, 0, (int)strmgziped.Length);
                byte[] newbyte = gziped;
                // Channel buffer layout: a 4-byte length, then the gzip bytes. For example, 300
                // gzip bytes give num = 304.
                int num = 4 + newbyte.Length;
                IntPtr intPtr = Marshal.AllocHGlobal(num);
                Marshal.WriteInt32(intPtr, 0, newbyte.Length);

                // Pointer arithmetic must use the native width; ToInt32 on a 64-bit address can
                // overflow.
                if (IntPtr.Size == 8)
                {
                    Marshal.Copy(newbyte, 0, new IntPtr(intPtr.ToInt64() + 4L), newbyte.Length);
                }
                else
                {
                    Marshal.Copy(newbyte, 0, new IntPtr(intPtr.ToInt32() + 4), newbyte.Length);
                }

                zipStream.Dispose();
                strmgziped.Close();

                // The unmanaged buffer is passed as-is with its total size, including the 4-byte
                // prefix.
                TSPrintAddin.unicli.WriteOnChannel("TSsend", intPtr, (uint)num);
                Marshal.FreeHGlobal(intPtr);

            }
            catch (Exception ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show(ex.Message + "\n\n" + ex.StackTrace, "TSPrint Print Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sending PDF Data throug Citrix VC Channel
        /// This method is thread-safe, multiple call to this method will wait for
        /// previous file to be sent before sending a new one
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public static void SendDataCitrix(Byte[] gziped)
        {
            // Transforming Zip File as Byte Array
            Byte[] gz = gziped;

            int i = 0;

            byte[] multiplebyte;

     
            // Each call gets one transaction number in 1000..99999, and every chunk of this file
            // carries it.
            int seqint = rnd.Next(1000, 100000);

            // Header Bytes: contain a randomnumber generated for this transaction
            // These numbers will be added to the queue to be checksumized later to validate
            // That the file is difinetely sent and is complete
            byte[] header = System.BitConverter.GetBytes(seqint);

            // A full chunk is 4996 bytes: the 4-byte header plus 4992 payload bytes. For example,
            // the second chunk starts at i = 4992.
            while (i < gz.Length)
            {
                {
                    //Byte Size within one read
                    int len = 4996; //approx 5k
                    int rem = gz.Length - i;
                    multiplebyte = new byte[4996];

                    // to not read above the End position of the Zip File, to avoid IndexOutRangeOfArray
                    if (rem < 4992) 
                    {
                        len = rem + 4;
                        multiplebyte = new byte[rem + 4];
                    }
                 
                    //Copy the header to the Sending Bytes, to let the client know
                    // which CHeckSum to validate, and which line to ignore
                    Buffer.BlockCopy(header, 0, multiplebyte, 0, 4);

                    //Copy the Data
                    Buffer.BlockCopy(gz, i, multiplebyte, 4, len - 4);
  
                    // The step is 4992 bytes, not 4996, because the first 4 bytes of each chunk
                    // hold the header, not file data.
                    i += 4992;
                    // Each chunk sent is recorded under this transaction's number.
                    Arnd.Add(seqint);
                    byte[] newbyte = multiplebyte;

                    //Allocate some memory (as a unmanaged buffer, so that can sent through citrix channel
                    IntPtr intPtr = Marshal.AllocHGlobal(newbyte.Length);

                    //Write the length of the data in the beginning of this intPtr memory data
                   Marshal.WriteInt32(intPtr, 0, newbyte.Length);

                   //Write the data from the start of the buffer
                   Marshal.Copy(newbyte, 0, new IntPtr(intPtr.ToInt64()), newbyte.Length);
                    
                   //Send Data through Citrix Channel
                    TSPrintAddin.SendData(intPtr, multiplebyte.Length);
                    Marshal.FreeHGlobal(intPtr);

                    // After the last chunk, send a message to client to exit from the riceiving function
                    if (i >= gz.Length)
                    {
                        //Header 
                        byte[] Data = new byte[8];
                        // The marker reuses the transaction header, so the client links it to this
                        // file.
                        Buffer.BlockCopy(header, 0, Data, 0, 4);

                        //Dammy Data so that does not entering the writing file function in client-side
                        Buffer.BlockCopy(BitConverter.GetBytes(554795), 0, Data, 4, 4);
                        // seqint + 1 is recorded to tell the end marker apart from the data
                        // chunks.
                        Arnd.Add(seqint + 1);
                        byte[] newbytes = Data;
                        IntPtr intPtr1 = Marshal.AllocHGlobal(newbytes.Length);
                        Marshal.WriteInt32(intPtr1, 0, newbytes.Length);
                        Marshal.Copy(newbytes, 0, new IntPtr(intPtr1.ToInt64()), newbytes.Length);
                        TSPrintAddin.SendData(intPtr1, Data.Length);
                        Marshal.FreeHGlobal(intPtr1);
                    }
                }
            }
        }

        /// <summary>
        /// Sending PDF file in DoubleClicked file.
        /// Actually no needed, but just kept here for future purpose
        /// </summary>
        public static void SendData(string filenamefull)
        {
            try
            {
                // Only the file name, not the path, goes into the name block.
                string filename = Path.GetFileName(filenamefull);
                MemoryStream strmgziped = new MemoryStream();
                System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(strmgziped, System.IO.Compression.CompressionMode.Compress, true);

                FileStream file = File.OpenRead(filenamefull);

                int byteRead = 0;
                byte[] buf = new byte[1024];                
                byte[] data = new byte[1024];
                byte[] filenameB = frmMain.StrToByteArray(filename + "x!2#$");
                Array.Copy(filenameB, data, filenameB.Length);
                // The name block is written both before and after the file contents, so the same
                // 1024-byte block brackets the data.
                zipStream.Write(data, 0, data.Length );

                // The file is streamed in 1024-byte reads; a read of 0 means end of file.
                while ((byteRead = file.Read(buf, 0, 1024)) != 0)
                {
                    zipStream.Write(buf, 0, byteRead);
                }
                zipStream.Write(data, 0, data.Length );
                zipStream.Close();
                byte[] gziped = new byte[strmgziped.Length];

                strmgziped.Position = 0;
                strmgziped.Read(gziped, 0, (int)strmgziped.Length);
                byte[] newbyte = gziped;
                int num = 4 + newbyte.Length;
                IntPtr intPtr = Marshal.AllocHGlobal(num);
                Marshal.WriteInt32(intPtr, 0, newbyte.Length);

                // Same native-width pointer arithmetic as in communicationservice.
                if (IntPtr.Size == 8)
                {
                    Marshal.Copy(newbyte, 0, new IntPtr(intPtr.ToInt64() + 4L), newbyte.Length);
                }
                else
                {
                    Marshal.Copy(newbyte, 0, new IntPtr(intPtr.ToInt32() + 4), newbyte.Length);
                }

                zipStream.Dispose();
                strmgziped.Close();
                file.Dispose();

                TSPrintAddin.unicli.WriteOnChannel("TSsend", intPtr, (uint)num);
                Marshal.FreeHGlobal(intPtr);

            }
            catch (Exception ex)
            {
                TWUIFramework.Forms.TwMessageBox.Show(ex.Message + "\n\n" + ex.StackTrace, "TSPrint Print Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }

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
