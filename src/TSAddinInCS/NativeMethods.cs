/*
 * Turns a compressed page file back into a metafile on disk and reports any failure as a nonzero
 * code instead of throwing. It also tells whether the process runs as 32-bit.
 */
using System;
using System.IO;

namespace TSAddinInCS
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Turns a page in the JPEG-compressed form (EMFUtil.EncryptEmf) back into a metafile.
        /// Returns 0 on success.
        /// </summary>
        internal static int DecompressEMF(string sourceFile, string destFile)
        {
            try
            {
                byte[] metafile = new EmfParser.EMFUtil().DecryptEmfEmf(File.ReadAllBytes(sourceFile));
                // A null or empty result counts as failure, so no empty destination file is
                // written.
                if (metafile == null || metafile.Length == 0)
                    return 1;
                File.WriteAllBytes(destFile, metafile);
                return 0;
            }
            catch (Exception ex)
            {
                TWLogging.ZalvaTra.Instance.Debug("DecompressEMF: " + ex.Message, TWLogging.LogLevel.INFO, true);
                return 1;
            }
        }

        internal static bool IsX86()
        {
            // A 4-byte pointer means a 32-bit process.
            return IntPtr.Size == 4;
        }
    }
}
