using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using TSUniCli;
using TWLogging;
using UniCliComInterfaces;

namespace TSAddinInCS
{
    /// <summary>
    /// The add-in's entry point: the host calls Start() and opens its channels on the
    /// communicator it gets back.
    /// </summary>
    public static class TSPrintAddin
    {
        public static ComCommunicator unicli;

        public static IComCommunicator Start()
        {
            // The log's ini path is the value RegistryInfo.SetLoggingEnabled writes.
            ZalvaTra.Instance.RegistryKeyToSettingsPath = new RegistryLocation(RegistryHive.CurrentUser, "Software\\QuaroRio\\TSPrint", "Path");
            ZalvaTra.Instance.Debug("TSPrintAddin Start");
            unicli = new ComCommunicator();
            return unicli;
        }

        public static string GetTSPrintSpoolFolder()
        {
            return GetFolder(Path.Combine(Path.GetTempPath(), "TSPrintSpool"));
        }

        public static string GetTSPrintFontCacheFolder()
        {
            return GetFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TSPrint", "FontCache"));
        }

        private static string GetFolder(string folder)
        {
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder;
        }

        public static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                ZalvaTra.Instance.Debug("DeleteFile " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// True when the host process is the Ericom Blaze client.
        /// </summary>
        public static bool IsEricomBlazeClient()
        {
            string processName = Process.GetCurrentProcess().ProcessName;
            return processName.IndexOf("Blaze", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The Citrix path. Here the host serves every channel, so the data goes out on the
        /// service channel.
        /// </summary>
        public static void SendData(IntPtr data, int len)
        {
            unicli.WriteOnChannel(ComCommunicator.ChannelNameService, data, (uint)len);
        }
    }
}
