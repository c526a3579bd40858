// The host's part for trying the add-in: it calls TSPrintAddin.Start(), opens the channels it is
// told to, sends messages and packages on them and prints every reply. Each argument is one step:
//   open NAME | close NAME                      open / close a channel
//   msg CHANNEL CODE JOB FLAG [PART...]         an EMF-channel message (CODE: a message name or number)
//   cmd CHANNEL TEXT                            a PDF-channel command package
//   file CHANNEL PATH                           a PDF-channel file package
//   reg KEY NAME VALUE                          a value under HKCU (dword:N for a number)
//   wait SECONDS
// Message parts (%20 for a space): u8:N u16:N i32:N u32:N, wstr:TEXT ([u32 length][UTF-16]), str:TEXT ([u32 length][UTF-8]),
// wtext:TEXT (UTF-16), file:PATH (the bytes), blob:PATH ([u32 length][bytes]),
// logfont:FACE ([i32 60][LOGFONT]), devmode:orientation=2,copies=2,papersize=9 (a 220-byte DEVMODE).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using TSAddinInCS;
using UniCliComInterfaces;

namespace TSAddinExample
{
    /// <summary>
    /// A channel the host opens by name. Write prints what the add-in sends back on it, and Send
    /// passes bytes to the listener the add-in registered through SetListener.
    /// </summary>
    class ExampleChannel : IComCommunicatorChannel
    {
        /// <summary>
        /// Send needs SetListener to have been called first, because until then this field is null.
        /// </summary>
        private IComCommunicatorChannelListener _listener;

        public ExampleChannel(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void SetListener(IComCommunicatorChannelListener listener)
        {
            _listener = listener;
        }

        public void GetName(ref IntPtr name)
        {
            // The BSTR is allocated here and handed out through the ref pointer; nothing in this
            // class frees it.
            name = Marshal.StringToBSTR(Name);
        }

        public void Write(IntPtr data, int len)
        {
            // Write copies the len bytes into managed memory before describing them, so the
            // pointer only has to stay valid for the length of this call.
            byte[] bytes = new byte[len];
            Marshal.Copy(data, bytes, 0, len);
            Console.WriteLine(Name + " <- " + len + " bytes: " + Program.Describe(bytes));
        }

        public void Send(byte[] data)
        {
            // The bytes go through a fresh unmanaged buffer, which is freed as soon as
            // OnDataArrived returns. The listener therefore has to be done with the pointer before
            // it returns. The length travels as an IntPtr.
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, buffer, data.Length);
            _listener.OnDataArrived(buffer, new IntPtr(data.Length));
            Marshal.FreeHGlobal(buffer);
        }
    }

    static class Program
    {
        /// <summary>
        /// Holds the channels that are open now, keyed by name. Opening a name twice replaces its
        /// entry. A step that uses a name not held here throws KeyNotFoundException, which Main
        /// prints before going on to the next step.
        /// </summary>
        static Dictionary<string, ExampleChannel> channels = new Dictionary<string, ExampleChannel>();

        /// <summary>
        /// Each argument is one step. Any exception a step throws is printed after "!" and the loop
        /// continues. An unknown step ends the run with 2; otherwise Main returns 0 after the last
        /// step.
        /// </summary>
        static int Main(string[] args)
        {
            // Windows always has HKCU\Software; Mono's registry may not yet.
            Registry.CurrentUser.CreateSubKey("Software").Close();
            // Start runs once, before any step, and every step below goes through the communicator
            // it returns.
            IComCommunicator communicator = TSPrintAddin.Start();
            foreach (string step in args)
            {
                // Runs of spaces produce no empty words. Because a space always splits words,
                // message parts spell a space as %20. An empty argument leaves words empty, so
                // words[0] throws inside the try and is printed.
                string[] words = step.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    Console.WriteLine("> " + step);
                    switch (words[0])
                    {
                        case "open":
                            ExampleChannel channel = new ExampleChannel(words[1]);
                            // The communicator hears about the channel before it is stored, so if
                            // OnOpenChannel throws, the name is never added.
                            communicator.OnOpenChannel(channel);
                            channels[words[1]] = channel;
                            break;
                        case "close":
                            communicator.OnCloseChannel(channels[words[1]]);
                            channels.Remove(words[1]);
                            break;
                        case "msg":
                            // Example: "msg ch 5 7 1 u32:3" calls Message("5", 7, 1, ["u32:3"]),
                            // giving a 12-byte header followed by a 4-byte payload.
                            channels[words[1]].Send(Message(words[2], int.Parse(words[3]), ushort.Parse(words[4]), words.Skip(5)));
                            break;
                        case "cmd":
                            // The text is everything after the channel name in the original step,
                            // so its spaces are kept. For "cmd pdf print now", IndexOf gives 4,
                            // plus 3 plus 1 is 8, which yields "print now". The fixed prefix is
                            // what makes Package send the name block alone.
                            channels[words[1]].Send(Package("49#6%$9$3!1#%" + step.Substring(step.IndexOf(words[1]) + words[1].Length + 1), new byte[0]));
                            break;
                        case "file":
                            // The package is named by the file name without its directory, and the
                            // content is the whole file.
                            channels[words[1]].Send(Package(Path.GetFileName(words[2]), File.ReadAllBytes(words[2])));
                            break;
                        case "reg":
                            // CreateSubKey opens the key under HKCU, or creates it first. The
                            // value is the remaining words joined by single spaces. "reg
                            // Software\X N dword:5" stores the DWORD 5; any other value is stored
                            // as a string.
                            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(words[1]))
                            {
                                string value = string.Join(" ", words.Skip(3));
                                if (value.StartsWith("dword:"))
                                    key.SetValue(words[2], int.Parse(value.Substring(6)), RegistryValueKind.DWord);
                                else
                                    key.SetValue(words[2], value);
                            }
                            break;
                        case "wait":
                            // Fractional seconds are allowed: 0.5 becomes 500 ms.
                            Thread.Sleep((int)(double.Parse(words[1]) * 1000));
                            break;
                        default:
                            Console.WriteLine("unknown step: " + words[0]);
                            return 2;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("! " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            return 0;
        }

        /// <summary>
        /// [int32 job id][uint16 message][int32 payload length][uint16 request-response flag][payload]
        /// </summary>
        static byte[] Message(string code, int jobId, ushort flag, IEnumerable<string> parts)
        {
            // A numeric code is used as it is. Otherwise it must be a name in
            // TSPrintDefinesAddinCSharp, and an unknown name makes Enum.Parse throw.
            ushort message;
            if (!ushort.TryParse(code, out message))
                message = (ushort)(TSPrintDefinesAddinCSharp)Enum.Parse(typeof(TSPrintDefinesAddinCSharp), code);
            // The payload goes into its own stream first, because its length has to be written
            // into the header before it.
            MemoryStream payload = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(payload);
            foreach (string part in parts)
            {
                // Only the first colon splits the kind from the value, so values such as paths can
                // contain colons. A part with no colon makes Substring throw. Unescaping turns %20
                // into a space.
                string kind = part.Substring(0, part.IndexOf(':'));
                string value = Uri.UnescapeDataString(part.Substring(kind.Length + 1));
                switch (kind)
                {
                    case "u8": writer.Write(byte.Parse(value)); break;
                    case "u16": writer.Write(ushort.Parse(value)); break;
                    case "i32": writer.Write(int.Parse(value)); break;
                    case "u32": writer.Write(uint.Parse(value)); break;
                    case "wstr": WriteBlob(writer, Encoding.Unicode.GetBytes(value)); break;
                    case "str": WriteBlob(writer, Encoding.UTF8.GetBytes(value)); break;
                    case "wtext": writer.Write(Encoding.Unicode.GetBytes(value)); break;
                    case "file": writer.Write(File.ReadAllBytes(value)); break;
                    case "blob": WriteBlob(writer, File.ReadAllBytes(value)); break;
                    // The int32 60 comes before the 60 LOGFONT bytes, as a length.
                    case "logfont": writer.Write(60); writer.Write(LogFont(value)); break;
                    // The DEVMODE goes in as 220 bytes, with no length before it.
                    case "devmode": writer.Write(DevMode(value)); break;
                    default: throw new ArgumentException("unknown part " + part);
                }
            }
            byte[] data = payload.ToArray();
            MemoryStream message2 = new MemoryStream();
            BinaryWriter header = new BinaryWriter(message2);
            // BinaryWriter writes little-endian: 4 bytes of job id, 2 of message, 4 of payload
            // length, 2 of flag, then the payload.
            header.Write(jobId);
            header.Write(message);
            header.Write(data.Length);
            header.Write(flag);
            header.Write(data);
            return message2.ToArray();
        }

        static void WriteBlob(BinaryWriter writer, byte[] bytes)
        {
            // The length is an unsigned 32-bit little-endian count of the bytes that follow.
            writer.Write((uint)bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// A LOGFONT of the given face: 5 int32, 8 bytes, 32 ANSI characters.
        /// </summary>
        static byte[] LogFont(string face)
        {
            // At offset 0 lfHeight is -16, and at offset 16 lfWeight is 400. The face name starts
            // at 28, and the 32 bytes left hold it; a longer face makes CopyTo throw, and
            // non-ASCII characters become '?'.
            byte[] logFont = new byte[60];
            BitConverter.GetBytes(-16).CopyTo(logFont, 0);
            BitConverter.GetBytes(400).CopyTo(logFont, 16);
            Encoding.ASCII.GetBytes(face).CopyTo(logFont, 28);
            return logFont;
        }

        /// <summary>
        /// A 220-byte DEVMODE as MetafilePrinter.DEVMODE lays it out, with the given fields set.
        /// </summary>
        static byte[] DevMode(string fields)
        {
            // Offsets: 64 dmSpecVersion, 68 dmSize, 72 dmFields, 76 orientation, 78 paper size, 86
            // copies. The device name in bytes 0 to 63 stays zero. Example:
            // "orientation=2,copies=2" sets dmFields to 0x101.
            byte[] devMode = new byte[220];
            BitConverter.GetBytes((short)0x0401).CopyTo(devMode, 64);
            BitConverter.GetBytes((short)220).CopyTo(devMode, 68);
            int dmFields = 0;
            foreach (string field in fields.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A field without "=" makes nameValue[1] throw, and a value outside the short
                // range makes short.Parse throw.
                string[] nameValue = field.Split('=');
                short value = short.Parse(nameValue[1]);
                switch (nameValue[0])
                {
                    case "orientation": dmFields |= 0x1; BitConverter.GetBytes(value).CopyTo(devMode, 76); break;
                    case "papersize": dmFields |= 0x2; BitConverter.GetBytes(value).CopyTo(devMode, 78); break;
                    case "copies": dmFields |= 0x100; BitConverter.GetBytes(value).CopyTo(devMode, 86); break;
                    default: throw new ArgumentException("unknown DEVMODE field " + nameValue[0]);
                }
            }
            BitConverter.GetBytes(dmFields).CopyTo(devMode, 72);
            return devMode;
        }

        /// <summary>
        /// [int32 n][n bytes of gzip]: a 1024-byte name block, then for a file its content and the
        /// block again.
        /// </summary>
        static byte[] Package(string name, byte[] content)
        {
            // The 1024-byte block holds the ASCII name, then a fixed suffix, then zero padding, so
            // a name over 1019 bytes makes CopyTo throw.
            byte[] block = new byte[1024];
            Encoding.ASCII.GetBytes(name + "x!2#$").CopyTo(block, 0);
            MemoryStream zipped = new MemoryStream();
            // The stream is left open so zipped can be read once the GZipStream is disposed;
            // disposing it is what writes out the rest of the compressed data.
            using (GZipStream zip = new GZipStream(zipped, CompressionMode.Compress, true))
            {
                zip.Write(block, 0, block.Length);
                // A command package, which starts with the same prefix that Main's "cmd" step
                // adds, carries only the name block.
                if (!name.StartsWith("49#6%$9$3!1#%"))
                {
                    zip.Write(content, 0, content.Length);
                    zip.Write(block, 0, block.Length);
                }
            }
            // The int32 length prefix counts only the gzip bytes after it.
            byte[] package = new byte[4 + zipped.Length];
            BitConverter.GetBytes((int)zipped.Length).CopyTo(package, 0);
            zipped.ToArray().CopyTo(package, 4);
            return package;
        }

        /// <summary>
        /// A reply as text: a PDF-channel package by its name block, UTF-16 or ASCII text, a
        /// 4-byte length as a number, anything else as hex.
        /// </summary>
        public static string Describe(byte[] bytes)
        {
            // A reply counts as a package when its int32 prefix equals the number of bytes left
            // and those bytes start with the gzip signature 1f 8b. Its name is read from the first
            // 1024 decompressed bytes.
            if (bytes.Length > 4 && BitConverter.ToInt32(bytes, 0) == bytes.Length - 4 && bytes[4] == 0x1f && bytes[5] == 0x8b)
            {
                using (GZipStream zip = new GZipStream(new MemoryStream(bytes, 4, bytes.Length - 4), CompressionMode.Decompress))
                using (MemoryStream unzipped = new MemoryStream())
                {
                    zip.CopyTo(unzipped);
                    return "package " + Encoding.ASCII.GetString(unzipped.ToArray(), 0, 1024).TrimEnd('\0');
                }
            }
            // A 4-byte reply is shown as a number, because the package test above needs more than
            // 4 bytes.
            if (bytes.Length == 4)
                return "int32 " + BitConverter.ToInt32(bytes, 0);
            // This is tested before the UTF-16 guess, which a DEVMODE with a one-letter device
            // name would also pass.
            if (bytes.Length == 220 && BitConverter.ToInt16(bytes, 68) == 220)
                return "DEVMODE device=" + Encoding.ASCII.GetString(bytes, 0, 64).TrimEnd('\0') + " orientation=" + BitConverter.ToInt16(bytes, 76) +
                    " paper=" + BitConverter.ToInt16(bytes, 78) + " form=" + Encoding.ASCII.GetString(bytes, 102, 64).TrimEnd('\0') + " copies=" + BitConverter.ToInt16(bytes, 86);
            // An even length with a first character in the ASCII range is taken as UTF-16; for
            // example 41 00 42 00 becomes "AB".
            if (bytes.Length >= 2 && bytes.Length % 2 == 0 && bytes[1] == 0 && bytes[0] != 0)
                return Encoding.Unicode.GetString(bytes);
            // An empty reply passes All and is shown as "".
            if (bytes.All(b => b >= 0x20 && b < 0x7f))
                return Encoding.ASCII.GetString(bytes);
            // Only the first 64 bytes appear in hex; "..." marks that more followed.
            return BitConverter.ToString(bytes.Take(64).ToArray()) + (bytes.Length > 64 ? "..." : "");
        }
    }
}
