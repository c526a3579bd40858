/*
 * Opens a web address received as a command string. It strips "openurl", Base64-decodes the rest
 * as UTF-8 and removes double quotes. It then hands the address to explorer only when it is an
 * absolute http or https URI, and logs any failure.
 */
using System;
using System.Diagnostics;
using System.Text;
using TSAddinInCS;
using TWLogging;

namespace TSAddinInCS.URL {
    class URLAction {
        private string data;
        public URLAction(string data) {
            this.data = data;
        }
        internal void Do() {
            try {
                // Replace removes every occurrence of the word, not only a leading one.
                string newData = data.Replace("openurl","");
                newData = Base64Decode(newData);
                newData = newData.Replace("\"", "");
                ZalvaTra.Instance.Debug("URLAction url: " + newData, LogLevel.INFO);
                Uri uri;
                // Relative addresses and other schemes, such as file or ftp, are logged and
                // dropped before any process starts.
                if (!Uri.TryCreate(newData, UriKind.Absolute, out uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) {
                    ZalvaTra.Instance.Debug("URLAction unsupported url: " + newData, LogLevel.INFO);
                    return;
                }
                // The surrounding quotes pass the address as one argument; the inner quotes were
                // already stripped, so this pair is the only one.
                var pStart = new Process {
                    StartInfo = {
                        FileName = "explorer",
                        Arguments = "\"" + newData + "\""
                    }
                };
                pStart.Start();
                pStart.Dispose();
            } catch (Exception ex) {
                ZalvaTra.Instance.Debug("URLAction exception: " + ex.Message, LogLevel.INFO);
            }
        }
        /// <summary>
        /// FromBase64String throws on malformed input, and Do catches and logs that.
        /// </summary>
        private string Base64Decode(string base64EncodedData) {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
