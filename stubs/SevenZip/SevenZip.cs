// Stand-in: the add-in extracts 7z-compressed pages and fonts through a 7-Zip wrapper library
// and its native 7z.dll, which are not part of this project. This replacement has only the
// members the add-in calls and hands the extraction on to the SharpCompress package.
using System;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;

namespace SevenZip
{
    public abstract class SevenZipBase
    {
        /// <summary>
        /// SharpCompress needs no native library, so the path is not used.
        /// </summary>
        public static void SetLibraryPath(string libraryPath)
        {
        }
    }

    public class SevenZipExtractor : SevenZipBase, IDisposable
    {
        private readonly SevenZipArchive _archive;

        public SevenZipExtractor(string archiveFullName)
        {
            _archive = SevenZipArchive.Open(archiveFullName);
        }

        /// <summary>
        /// Writes the file entry with the given index (folders not counted) to the stream.
        /// </summary>
        public void ExtractFile(int index, Stream stream)
        {
            var entry = _archive.Entries.Where(e => !e.IsDirectory).ElementAt(index);
            entry.WriteTo(stream);
        }

        public void Dispose()
        {
            _archive.Dispose();
        }
    }
}
