using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using TWLogging;

namespace TSAddinInCS
{
    /// <summary>
    /// Reads one package of a PDF channel: [int32 n][n bytes of gzip]. Unzipped, it starts with a
    /// 1024-byte block holding an ASCII name that ends in "x!2#$": a name starting with the command
    /// prefix is a command, any other name a file whose content runs up to a closing copy of the
    /// block (as Helper.communicationservice and Helper.SendData build them).
    /// </summary>
    class Unpacker
    {
        private const string CommandPrefix = "49#6%$9$3!1#%";
        private const string NameEnd = "x!2#$";
        private const int NameBlockSize = 1024;

        private MemoryStream _received;

        public Unpacker(uint size)
        {
            _received = new MemoryStream((int)size);
        }

        public void DataRecived(byte[] data)
        {
            _received.Write(data, 0, data.Length);
        }

        public void Unpack(string channelName, bool isCitrix)
        {
            byte[] package = _received.ToArray();
            int zippedLength = BitConverter.ToInt32(package, 0);
            byte[] unzipped;
            using (GZipStream zipStream = new GZipStream(new MemoryStream(package, 4, Math.Min(zippedLength, package.Length - 4)), CompressionMode.Decompress))
            using (MemoryStream result = new MemoryStream())
            {
                zipStream.CopyTo(result);
                unzipped = result.ToArray();
            }
            if (unzipped.Length < NameBlockSize)
                throw new InvalidDataException("The package has no name block.");

            string name = Encoding.ASCII.GetString(unzipped, 0, NameBlockSize);
            int nameEnd = name.IndexOf(NameEnd, StringComparison.Ordinal);
            name = nameEnd >= 0 ? name.Substring(0, nameEnd) : name.TrimEnd('\0');
            ZalvaTra.Instance.Debug("Unpack on " + channelName + ": " + name);

            if (name.StartsWith(CommandPrefix))
            {
                new remotefunction().printcheck(name.Substring(CommandPrefix.Length));
                return;
            }

            string fileName = Path.GetFileName(name.Trim());
            if (fileName.Length == 0)
            {
                ZalvaTra.Instance.Debug("Unpack: a file without a name is refused");
                return;
            }
            int contentLength = Math.Max(unzipped.Length - 2 * NameBlockSize, 0);
            string filePath = TSPrintAddin.GetTSPrintSpoolFolder() + "\\" + fileName;
            using (FileStream file = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                file.Write(unzipped, NameBlockSize, contentLength);
            }
            new frmMain().NewFile(filePath, new FileNameAndPrinterName(fileName, ""));
        }
    }
}
