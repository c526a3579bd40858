/*
 * Drives the add-in as a remote-desktop host would. Each test clears the add-in's registry key,
 * starts it and opens TestChannels on it. It then sends messages built in the wire layouts below
 * through unmanaged buffers and reads back what the add-in writes. Printed output is checked
 * through CUPS: lpstat gives completed job ids, cups-pdf writes each job as a PDF in the user's
 * PDF folder, and pdfinfo counts its pages. Dialogs are driven from a worker thread that waits for
 * them to open. Parallel runs are disabled because the tests share the registry key, the print
 * queues and the open forms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using TSAddinInCS;
using UniCliComInterfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSAddinInCS.Tests
{
    /// <summary>
    /// A channel of the host: hands the add-in what the test sends and keeps what it writes back.
    /// </summary>
    class TestChannel : IComCommunicatorChannel
    {
        /// <summary>
        /// Stays null until the add-in calls SetListener, so Send throws before that.
        /// </summary>
        private IComCommunicatorChannelListener _listener;
        public readonly List<byte[]> Replies = new List<byte[]>();

        public TestChannel(string name)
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
            name = Marshal.StringToBSTR(Name);
        }

        public void Write(IntPtr data, int len)
        {
            byte[] bytes = new byte[len];
            Marshal.Copy(data, bytes, 0, len);
            // The lock keeps writes that arrive from other threads from corrupting the list.
            lock (Replies)
                Replies.Add(bytes);
        }

        public void Send(byte[] data)
        {
            // The listener takes a raw pointer, so the bytes are copied to unmanaged memory; the
            // buffer is freed as soon as OnDataArrived returns, so the add-in must copy anything
            // it keeps.
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, buffer, data.Length);
            _listener.OnDataArrived(buffer, new IntPtr(data.Length));
            Marshal.FreeHGlobal(buffer);
        }

        /// <summary>
        /// Sends an EMF-channel message and returns the reply written back on this channel.
        /// </summary>
        public byte[] Ask(int jobId, TSPrintDefinesAddinCSharp message, byte[] payload = null, ushort flag = 1)
        {
            // Clearing first means the last reply belongs to this message. The result is null when
            // the add-in writes nothing back before Send returns.
            Replies.Clear();
            Send(AddinTest.Message(jobId, (ushort)message, flag, payload ?? new byte[0]));
            return Replies.LastOrDefault();
        }
    }

    /// <summary>
    /// Each test starts the add-in as the host does, with the add-in's registry settings cleared.
    /// </summary>
    public abstract class AddinTest
    {
        protected const string DataFolder = "data";
        protected IComCommunicator Communicator;

        protected AddinTest()
        {
            // Ensures the Software key exists; the delete then removes any stored settings, and
            // the false flag means no exception when they are already gone.
            Registry.CurrentUser.CreateSubKey("Software").Close();
            Registry.CurrentUser.DeleteSubKeyTree("Software\\QuaroRio", false);
            // xUnit builds a new instance for each test, so every test gets a freshly started
            // add-in.
            Communicator = TSPrintAddin.Start();
        }

        internal TestChannel Open(string name)
        {
            TestChannel channel = new TestChannel(name);
            Communicator.OnOpenChannel(channel);
            return channel;
        }

        /// <summary>
        /// [int32 job id][uint16 message][int32 payload length][uint16 request-response flag][payload]
        /// </summary>
        internal static byte[] Message(int jobId, ushort message, ushort flag, byte[] payload)
        {
            // For example, job 5, message 3 and an empty payload give 4+2+4+2 = 12 bytes;
            // BitConverter uses the machine's byte order.
            return Concat(BitConverter.GetBytes(jobId), BitConverter.GetBytes(message), BitConverter.GetBytes(payload.Length), BitConverter.GetBytes(flag), payload);
        }

        internal static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// [uint32 byte length][UTF-16 text]
        /// </summary>
        internal static byte[] W(string text)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            // The prefix counts bytes, not characters: "ab" gives 4.
            return Concat(BitConverter.GetBytes((uint)bytes.Length), bytes);
        }

        /// <summary>
        /// A printer function: [uint16 function][uint32 length][UTF-8 parameter]
        /// </summary>
        internal static byte[] Function(ushort function, string parameter)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(parameter);
            return Concat(BitConverter.GetBytes(function), BitConverter.GetBytes((uint)bytes.Length), bytes);
        }

        /// <summary>
        /// A PDF-channel package: [int32 n][gzip of the 1024-byte name block, content, block].
        /// </summary>
        internal static byte[] Package(string name, byte[] content)
        {
            byte[] block = new byte[1024];
            // The name and end marker fill the start of the block and the rest stays zero; a name
            // longer than 1019 characters does not fit, and CopyTo throws.
            Encoding.ASCII.GetBytes(name + "x!2#$").CopyTo(block, 0);
            MemoryStream zipped = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed, and
            // disposing flushes the gzip trailer before the length is taken.
            using (GZipStream zip = new GZipStream(zipped, CompressionMode.Compress, true))
            {
                zip.Write(block, 0, block.Length);
                // Without content the package holds only the name block, as a command package
                // does; the unpacker then computes max(1024−2048, 0) = 0 content bytes.
                if (content != null)
                {
                    zip.Write(content, 0, content.Length);
                    zip.Write(block, 0, block.Length);
                }
            }
            return Concat(BitConverter.GetBytes((int)zipped.Length), zipped.ToArray());
        }

        internal static string Text(byte[] reply)
        {
            // ASCII characters encoded as UTF-16LE have a zero second byte, so that byte decides
            // the decoding; replies of one byte are read as ASCII.
            return reply.Length > 1 && reply[1] == 0 ? Encoding.Unicode.GetString(reply) : Encoding.ASCII.GetString(reply);
        }

        internal static string Run(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The ids of the queue's completed CUPS jobs.
        /// </summary>
        internal static List<int> CompletedJobs(string queue)
        {
            // A line such as "queue-12 user …" yields the text after "queue-" up to the first
            // space, here 12.
            return Run("lpstat", "-W completed -o " + queue).Split('\n')
                .Where(l => l.StartsWith(queue + "-"))
                .Select(l => int.Parse(l.Substring(queue.Length + 1).Split(' ')[0])).ToList();
        }

        /// <summary>
        /// Waits for a job on the queue that is not among the given ones; -1 when none comes.
        /// </summary>
        internal static int WaitForNewJob(string queue, List<int> before, int seconds = 40)
        {
            // The loop polls every 250 ms, four times per second.
            for (int i = 0; i < seconds * 4; i++)
            {
                // DefaultIfEmpty keeps Max from throwing when there is no new job; with several
                // new jobs the highest id wins.
                int job = CompletedJobs(queue).Except(before).DefaultIfEmpty(-1).Max();
                if (job != -1)
                    return job;
                Thread.Sleep(250);
            }
            return -1;
        }

        /// <summary>
        /// The PDF cups-pdf wrote for the job.
        /// </summary>
        internal static string PdfOfJob(int job)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            for (int i = 0; i < 80; i++)
            {
                // The file is waited for until it has a non-zero size, then given 250 ms more to
                // finish writing; 80 tries come to about 20 seconds.
                string file = Directory.Exists(folder) ? Directory.GetFiles(folder, "*job_" + job + ".pdf").FirstOrDefault() : null;
                if (file != null && new FileInfo(file).Length > 0)
                {
                    Thread.Sleep(250);
                    return file;
                }
                Thread.Sleep(250);
            }
            throw new FileNotFoundException("no PDF for job " + job);
        }

        internal static int PdfPages(int job)
        {
            string info = Run("pdfinfo", "\"" + PdfOfJob(job) + "\"");
            // "Pages:" is 6 characters, so Substring(6) leaves the count.
            return int.Parse(info.Split('\n').First(l => l.StartsWith("Pages:")).Substring(6).Trim());
        }

        /// <summary>
        /// Waits on another thread for a form of type T to open, then runs the action on it on the
        /// form's own thread.
        /// </summary>
        internal static Task<T> WhenShown<T>(Action<T> action, int seconds = 40) where T : Form
        {
            return Task.Run(() =>
            {
                for (int i = 0; i < seconds * 10; i++)
                {
                    // Application.OpenForms is read from the worker thread, every 100 ms.
                    T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                    if (form != null)
                    {
                        // The pause gives the form time to finish loading before the action
                        // touches its controls.
                        Thread.Sleep(300);
                        // Invoke runs the action on the form's UI thread and waits for it; after
                        // the timeout the task yields null.
                        form.Invoke(action, form);
                        return form;
                    }
                    Thread.Sleep(100);
                }
                return null;
            });
        }

        internal static T Control<T>(Form form, string name) where T : Control
        {
            // The recursive search reaches controls nested in containers such as ContainterForm;
            // First throws when no control has that name.
            return (T)form.Controls.Find(name, true).First();
        }

        internal static void Click(Form form, string buttonName)
        {
            // PerformClick raises Click as a user click would; call it inside a WhenShown action
            // so it runs on the form's thread.
            Control<Button>(form, buttonName).PerformClick();
        }
    }
}
