/*
 * Tests the logging library through the add-in's own start-up: each test writes an ini file beside
 * a fresh temp folder, points the registry at it, starts the add-in and then checks the files the
 * ZalvaTra singleton writes into that folder. The singleton's settings outlive a test, so Dispose
 * switches logging off, clears the module filters and file name, and removes every file and folder
 * whose path starts with the test's folder. The last test reads an ini file directly through
 * IniFile without starting anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using TWLogging;
using TWSharedModules;
using Xunit;

namespace TSAddinInCS.Tests
{
    /// <summary>
    /// Logging is switched on the way the add-in finds it: Start() reads the ini path from the
    /// registry value that RegistryInfo.SetLoggingEnabled writes.
    /// </summary>
    public class LoggingTests : AddinTest, IDisposable
    {
        /// <summary>
        /// Unique per test instance; the ini file sits beside it as &lt;folder&gt;.ini, so one
        /// prefix finds both for cleanup.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "tslog-" + Guid.NewGuid().ToString("N"));
        private readonly string _ini;
        /// <summary>
        /// The account name with its backslash turned into a dot starts the log file names, such as
        /// "&lt;user&gt;-0.log" and "&lt;user&gt;-0.dbg.log".
        /// </summary>
        private readonly string _user = WindowsIdentity.GetCurrent().Name.Replace(@"\", ".");

        public LoggingTests()
        {
            Directory.CreateDirectory(_folder);
            _ini = _folder + ".ini";
        }

        public void Dispose()
        {
            ZalvaTra.Instance.Settings.IsLoggingEnabled = false;
            ZalvaTra.Instance.Settings.IncludedModules = null;
            ZalvaTra.Instance.Settings.ExcludedModules = null;
            ZalvaTra.Instance.Settings.LogFileName = "";
            foreach (string file in Directory.GetFiles(Path.GetTempPath()).Where(f => f.StartsWith(_folder)))
                File.Delete(file);
            foreach (string folder in Directory.GetDirectories(Path.GetTempPath()).Where(f => f.StartsWith(_folder)))
                Directory.Delete(folder, true);
        }

        private void StartWithLogging(string extraSettings = "", string level = "INFO", int maxFileNumber = 2, int maxFileSize = 1)
        {
            // The ini names the folder only as %TSLOGTEST%, so it reaches the logger through
            // expansion of this variable.
            Environment.SetEnvironmentVariable("TSLOGTEST", _folder);
            // MaxFileSize counts megabytes: the rotation tests treat a 1024 × 1024-byte file as
            // full at size 1.
            File.WriteAllText(_ini, "[Log]\nEnabled=true\nLevel=" + level + "\nFolder=%TSLOGTEST%\nMaxFileNumber=" + maxFileNumber +
                "\nMaxFileSize=" + maxFileSize + "\nShowThreadInfo=false\nShowInConsole=false\n" + extraSettings);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint"))
                key.SetValue("Path", _ini);
            Communicator = TSPrintAddin.Start();
        }

        /// <summary>
        /// The folder and the name are joined with a backslash, as the logger does.
        /// </summary>
        private string LogFile(string name)
        {
            return _folder + "\\" + name;
        }

        private string[] Lines(string name)
        {
            // A missing log file counts as no lines.
            return File.Exists(LogFile(name)) ? File.ReadAllLines(LogFile(name)) : new string[0];
        }

        [Fact]
        public void Debug_lines_are_plain_other_lines_encrypted_and_system_info_is_written()
        {
            StartWithLogging();
            Open("TSEMFD1").Ask(1, TSPrintDefinesAddinCSharp.GETVERSION);
            ZalvaTra.Instance.Write("visible secret");
            int before = Lines(_user + "-0.log").Length;

            ZalvaTra.Instance.WriteSystemInfo(LogLevel.INFO);

            Assert.Contains(Lines(_user + "-0.dbg.log"), l => l.Contains("OnDataArrived on TSUniCli.EmfCommunicationDynamic TSEMFD1"));
            // Non-debug lines hold Base64 of the encrypted text, so the plain word must not appear
            // and decoding must not throw.
            string secret = Lines(_user + "-0.log")[0];
            Assert.DoesNotContain("visible", secret);
            Convert.FromBase64String(secret);
            // WriteSystemInfo adds one line per system info entry plus two more.
            Assert.Equal(before + ZalvaTra.GetSystemInfo().Count + 2, Lines(_user + "-0.log").Length);
        }

        [Fact]
        public void Level_and_module_filters_leave_lines_out()
        {
            // Level MEDIUM drops the INFO line, the excluded list wins over the included one for
            // "spool", and "fonts" is in neither list, so only the MEDIUM printing line remains.
            StartWithLogging("IncludedModules=printing,spool\nExcludedModules=spool\n", "MEDIUM");

            ZalvaTra.Instance.Write("info line", "printing", LogLevel.INFO, true);
            ZalvaTra.Instance.Write("medium line", "printing", LogLevel.MEDIUM, true);
            ZalvaTra.Instance.Write("excluded line", "spool", LogLevel.ERROR, true);
            ZalvaTra.Instance.Write("other line", "fonts", LogLevel.ERROR, true);

            string[] lines = Lines(_user + "-0.dbg.log");
            Assert.Single(lines);
            Assert.Contains("[MEDIUM][printing] -> medium line", lines[0]);
        }

        [Fact]
        public void An_empty_excluded_list_leaves_the_default_module_in()
        {
            StartWithLogging("ExcludedModules=\n");

            ZalvaTra.Instance.Debug("default module line");

            // The default module is empty and shows as "[]"; an empty excluded list must not
            // filter it out.
            Assert.Contains(Lines(_user + "-0.dbg.log"), l => l.EndsWith("[] -> default module line"));
        }

        [Fact]
        public void A_long_entry_is_encrypted_over_several_lines()
        {
            StartWithLogging();
            int before = Lines(_user + "-0.log").Length;

            // A 1000-character entry is split over several lines, each valid Base64 on its own.
            ZalvaTra.Instance.Write(new string('x', 1000));

            string[] lines = Lines(_user + "-0.log");
            Assert.True(lines.Length - before > 1);
            Assert.All(lines, l => Convert.FromBase64String(l));
        }

        [Fact]
        public void A_full_file_rotates_to_the_next_index()
        {
            StartWithLogging();
            // A file already at 1 MB with MaxFileSize 1 sends the next line to index 1 and leaves
            // index 0 untouched.
            File.WriteAllBytes(LogFile(_user + "-0.dbg.log"), new byte[1024 * 1024]);

            ZalvaTra.Instance.Debug("second file");

            Assert.Equal(1024 * 1024, new FileInfo(LogFile(_user + "-0.dbg.log")).Length);
            Assert.EndsWith("-> second file", Lines(_user + "-1.dbg.log").Single());
        }

        [Fact]
        public void A_single_named_file_is_emptied_when_full()
        {
            // With FileName set and one file allowed, a full file is emptied and holds only the
            // new line.
            StartWithLogging("FileName=single\n", "INFO", 1, 1);
            File.WriteAllBytes(LogFile("single.dbg.log"), new byte[1024 * 1024]);

            ZalvaTra.Instance.Debug("after emptying");

            Assert.Single(Lines("single.dbg.log"));
        }

        [Theory]
        [InlineData(5, 1000, 400)]
        [InlineData(3, 1000, 666)]
        [InlineData(1, 3000, 2000)]
        [InlineData(2, 500, 500)]
        public void The_total_log_size_is_capped_at_2000_MB(int maxFileNumber, int maxFileSize, int expectedFileSize)
        {
            StartWithLogging("", "INFO", maxFileNumber, maxFileSize);

            Assert.Equal(expectedFileSize, ZalvaTra.Instance.Settings.MaxFileSize);
        }

        [Fact]
        public void IniFile_reads_keys_by_section_and_falls_back_to_the_default()
        {
            // Sections and keys match regardless of case, spaces around "=" are trimmed and an
            // empty value comes back as ""; a missing key, section or file yields the given
            // default, null included.
            File.WriteAllText(_ini, "; comment\n[Log]\nLevel = ERROR\nEnabled=true\n\n[Other]\nLevel=INFO\nEmpty=\n");
            IniFile ini = new IniFile(_ini);

            Assert.Equal("ERROR", ini.IniReadValue("Log", "Level", "x"));
            Assert.Equal("INFO", ini.IniReadValue("other", "level", "x"));
            Assert.Equal("", ini.IniReadValue("Other", "Empty", "x"));
            Assert.Null(ini.IniReadValue("Log", "Missing", null));
            Assert.Equal("x", ini.IniReadValue("Missing", "Level", "x"));
            Assert.Equal("x", new IniFile(_ini + ".none").IniReadValue("Log", "Level", "x"));
        }
    }
}
