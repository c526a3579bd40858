using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using TWSharedModules;

namespace TWLogging
{
	#region INITIALIZE LOGGER
	/// <summary>
	/// Lazily created process-wide logger. Settings come from an ini file, and entries are
	/// RSA-encrypted unless a private key that decrypts them is found.
	/// </summary>
	internal class ZalvaTra
	{
        static ZalvaTra _instance;
        private RegistryLocation _RegistryKeyToSettingsPath;

        internal RegistryLocation RegistryKeyToSettingsPath
        {
            get { return _RegistryKeyToSettingsPath; }
            // Setting the registry location reloads the configuration, because the registry is one
            // of the places searched for the ini file.
            set { _RegistryKeyToSettingsPath = value; Initialize(); }
        }

        //This method will provide the access to the ZalvaTra instance
        public static ZalvaTra Instance
        {
			get
			{
				if (_instance == null)
				{
				    _instance = new ZalvaTra();
				    return _instance;
				}
				return _instance;
			}
        }
        /// <summary>
        /// Each failure is written into the list as a line instead of being thrown, so a partial
        /// report is still returned.
        /// </summary>
        public static List<string> GetSystemInfo()
        {
            List<string> systemInfo = new List<string>();
            try
            {
                //Get assembly version information
                Assembly assembly = Assembly.GetExecutingAssembly();
                AssemblyName assemm = assembly.GetName();
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(assembly.Location);
                systemInfo.Add(String.Format("Assembly full name={0}", assembly.FullName));
                systemInfo.Add(String.Format("Program version={0}", version.ProductVersion));

                //Get OS information
                systemInfo.Add(String.Format("commandLine= {0}", Environment.CommandLine));
                systemInfo.Add(String.Format("currentDirectory={0}", Environment.CurrentDirectory));
                systemInfo.Add(String.Format("OSVersion={0}", Environment.OSVersion));
                systemInfo.Add(String.Format("User running the process={0}", System.Security.Principal.WindowsIdentity.GetCurrent().Name));
                systemInfo.Add(String.Format("Environment.UserName ={0}", Environment.UserName));
                systemInfo.Add(String.Format("Environment.UserDomainName={0}", Environment.UserDomainName));
                systemInfo.Add(String.Format("Current process is running in user interactive mode={0}", Environment.UserInteractive));
                systemInfo.Add(String.Format("Environment.NET version major={0} minor={1}", Environment.Version.Major, Environment.Version.Minor));

                systemInfo.Add(String.Format("Assembly.ImageRuntimeVersion = " + assembly.ImageRuntimeVersion));
                systemInfo.Add(String.Format("Is running app 32 bit={0}", IntPtr.Size == 4));
                systemInfo.Add(String.Format("Assembly.ProcessorArchitecture = " + assemm.ProcessorArchitecture));

                // Separate try, so a failure while listing assemblies keeps the lines already
                // gathered and still lets the environment variables be read.
                try
                {
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        AssemblyName CurrentAssemblyName = asm.GetName();
                        // The first loaded assembly whose name starts with "System" is taken as
                        // the runtime version.
                        if (CurrentAssemblyName.Name.StartsWith("System"))
                        {
                            systemInfo.Add(String.Format("AppDomain.CurrentDomain .NET version = " + CurrentAssemblyName.Version));
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    systemInfo.Add("Problem reading AppDomain.CurrentDomain .NET version. Error = " + ex.Message);
                }
                //Get Environment Variables related to the OS
                var envVariables = Environment.GetEnvironmentVariables();
                List<string> osEnvVars = new List<string>() { "ProgramFiles(x86)", "ProgramW6432", "ProgramFiles", "PROCESSOR_ARCHITECTURE", "PROCESSOR_IDENTIFIER" };
                foreach (System.Collections.DictionaryEntry pair in envVariables)
                {
                    // Only the five listed variables are reported; the key match is
                    // case-sensitive.
                    if (osEnvVars.Contains(pair.Key.ToString()))
                        systemInfo.Add(String.Format("{0}={1}", pair.Key, pair.Value));
                }
            }
            catch(Exception e)
            {
                systemInfo.Add("Problem reading GetSystemInfo. Error = " + e.Message);
            }
            return systemInfo;
        }

        /// <summary>
        /// Write the system information to the log as info  
        /// </summary>
        public void WriteSystemInfo(LogLevel selectedLogLevel)
        {
            // The start and end markers use the INFO default, while the items use the caller's
            // level.
            Instance.Write("Helper.WriteSystemInfo start");
            foreach (var item in GetSystemInfo())
            {
                Instance.Write(item, selectedLogLevel);
            }
            Instance.Write("Helper.WriteSystemInfo end");
        }
        #endregion

        #region Properties
        private Settings _Settings = new Settings();

        private string _CurrentModule = "";
	    #endregion

		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		private ZalvaTra()
        {
            //Load the settings xml
            Initialize();
        }
		#endregion


        /// <summary>
        /// Errors are swallowed, because reporting them through the log would call back into this
        /// loader.
        /// </summary>
        public void Initialize()
        {
            try
            {
                LoadConfiguration();
            }
            catch (Exception)
            {

            }
        }

        private string ThisAssemblyDirectory
        {
            get
            {
                //http://stackoverflow.com/questions/52797/how-do-i-get-the-path-of-the-assembly-the-code-is-executing-in
                var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
            }
        }

        /// <summary>
        /// Search order: "&lt;exe path&gt;.ini", then tw2016log.ini beside this assembly, then the
        /// registry value. If none exists, tw2016log.ini in the app base directory is used.
        /// </summary>
        private string GetSettingsFilePath()
        {
            //take default location
            string settingsFilePath = AppDomain.CurrentDomain.BaseDirectory + "tw2016log.ini";
            string settingsFilePath3 = Process.GetCurrentProcess().MainModule.FileName + ".ini";
            string settingsFilePath2 = ThisAssemblyDirectory +"\\tw2016log.ini";
            string settingsFilePath4 = GetSettingFilePathFromRegistry();

            if (File.Exists(settingsFilePath3))
            {
                settingsFilePath = settingsFilePath3;
            }
            else if (File.Exists(settingsFilePath2))
            {
                settingsFilePath = settingsFilePath2;
            }
            else if (File.Exists(settingsFilePath4))
            {
                settingsFilePath = settingsFilePath4;
            }

            return settingsFilePath;
        }

        private string GetSettingFilePathFromRegistry()
        {
            string filePath = "";
            RegistryKey key = null;
            try
            {
                // With no registry location set, "" is returned, and File.Exists is false for it.
                if (RegistryKeyToSettingsPath == null)
                    return filePath;

                switch (RegistryKeyToSettingsPath.Hive)
                {
                    case RegistryHive.CurrentUser:
                        key = Registry.CurrentUser.OpenSubKey(RegistryKeyToSettingsPath.Path, false);
                        break;
                    case RegistryHive.LocalMachine:
                        key = Registry.LocalMachine.OpenSubKey(RegistryKeyToSettingsPath.Path, false);
                        break;
                }
                if (key != null)
                {
                    object val = key.GetValue(RegistryKeyToSettingsPath.Value);
                    if (val != null)
                        filePath = val as string;
                    key.Close();
                }
            }
            catch (Exception)
            {
                //ignore
            }
            return filePath;
        }

        #region Load Configuration Methods
        private void LoadConfiguration()
        {     
            try
            {
                string settingsFile = GetSettingsFilePath();
                if (File.Exists(settingsFile))
                {
                    IniFile ini = new IniFile(settingsFile);
                    _Settings.IncludedModules = ini.IniReadValue("Log", "IncludedModules", _Settings.IncludedModules);
                    _Settings.ExcludedModules = ini.IniReadValue("Log", "ExcludedModules", _Settings.ExcludedModules);
                    _Settings.LogFileName = ini.IniReadValue("Log", "FileName", _Settings.LogFileName);
                    _Settings.LogFolder = ini.IniReadValue("Log", "Folder", _Settings.LogFolder);
                    // A value that fails to parse throws; the keys after it keep their previous
                    // values, and the key check on the next line is skipped too.
                    _Settings.MaxFileNumber = int.Parse(ini.IniReadValue("Log", "MaxFileNumber", _Settings.MaxFileNumber.ToString()));
                    _Settings.MaxFileSize = int.Parse(ini.IniReadValue("Log", "MaxFileSize", _Settings.MaxFileSize.ToString()));
                    _Settings.ShowThreadInfo = bool.Parse(ini.IniReadValue("Log", "ShowThreadInfo", _Settings.ShowThreadInfo.ToString()));
                    _Settings.ShowInConsoleProp = bool.Parse(ini.IniReadValue("Log", "ShowInConsole", _Settings.ShowInConsoleProp.ToString()));
                    _Settings.LogLevel = LogLevelFromString(ini.IniReadValue("Log", "Level", LogLevelToString(_Settings.LogLevel)));
                    _Settings.PrivateKeyLocationProp = ini.IniReadValue("Log", "PrivateKeyLocation", _Settings.PrivateKeyLocationProp);
                    // Logging stays off unless the ini file has Enabled=true; without an ini file
                    // it keeps the Settings default.
                    _Settings.IsLoggingEnabled = Boolean.Parse(ini.IniReadValue("Log", "Enabled", false.ToString()));
                    // Environment variables are expanded only after both values have been read
                    // from the file.
                    _Settings.LogFolder = CheckEnvironmentVaribales(_Settings.LogFolder);
                    _Settings.LogFileName = CheckEnvironmentVaribales(_Settings.LogFileName);
                    // Runs after the size and count are parsed, so the cap applies to the
                    // configured numbers.
                    CheckLogsMaxSize();                    
                }
                // Runs even when no ini file exists, so the decision to encrypt is always made.
                _Settings.IsValidKey = CheckPrivateKeyValidity();                
            }
            catch (Exception)
            {
                //trying to write to the log will do recursion 
            }
        }

        /// <summary>
        /// Work on CheckLogsMaxSize
        /// </summary>
        private void CheckLogsMaxSize()
        {
            // Caps the total of all rotated files at 2000 MB. For example, 5 files of 1000 MB
            // total 5000, so each file becomes 2000/5 = 400 MB, and 3 files get 666 MB from
            // integer division. The cap also keeps MaxFileSize*1024*1024 within int: 2000 MB gives
            // 2,097,152,000 bytes.
            if (_Settings.MaxFileNumber > 0 && _Settings.MaxFileSize > 0 && _Settings.MaxFileNumber * _Settings.MaxFileSize > 2000)
            {
                    if (_Settings.MaxFileNumber == 1)
                    {
                        _Settings.MaxFileSize = 2000;
                    }
                    else
                    {
                        //we don't want files larger than 2GB (2000MB), but each part from MaxFileNUmber can be maximum MaxFileSize
                        // we will treat even MaxFileSize if MaxFileNumer*MaxFileSize < 2000 (2GB) or give us new MaxPileSize
                        int processedSize = (2000 / _Settings.MaxFileNumber);
                        _Settings.MaxFileSize = processedSize;
                    }
            }
        }

        string CheckEnvironmentVaribales(string logFileName)
        {
            /* we can set path to include Environment variables (e.g. %USERPROFILE%\Application Data\TWAIN-direct\log\) */
            string retString = logFileName;
            try
            {
                Regex rd = new Regex("(%[^%]+%)+", RegexOptions.IgnoreCase);
                // Each %NAME% token is replaced by the variable's value; an undefined variable
                // gives null, and String.Replace then removes the token.
                for (Match ma = rd.Match(logFileName); ma.Success; ma = ma.NextMatch())
                {
                    string environmentVariablesValue = Environment.GetEnvironmentVariable(ma.Value.Replace("%", ""));
                    retString = retString.Replace(ma.Value, environmentVariablesValue);
                }
            }
            catch (Exception)
            {
                //noop...
            }
            return retString;
        }
        #endregion

        /// <summary>
		///  Converts the given string (INFO, MEDIUM, ERROR) to the corresponding enumeration value LOGLEVEL
		/// </summary>
		/// <param name="sLogLevel">String containing the log level</param>
		/// <returns>A corresponding LOGLEVEL enumeration value</returns>
		private LogLevel LogLevelFromString(string sLogLevel)
		{
            switch (sLogLevel)
            {
                case "INFO":
                    return LogLevel.INFO;
                case "MEDIUM":
                    return LogLevel.MEDIUM;
                case "ERROR":
                    return LogLevel.ERROR;
                default:
                    return LogLevel.UNKNOWN;
            }			
		}

        /// <summary>
        /// The key counts as valid only if it decrypts a message encrypted with the built-in public
        /// key. A missing file or a failed decrypt returns the ciphertext unchanged, so the check
        /// fails.
        /// </summary>
        private bool CheckPrivateKeyValidity()
        {
            bool isValidKey = false;
            string privateKeyLocation = String.Empty;

            //for legacy reasons if program sent me private key location -> i will continue with thid privatKeyLocation
            if (!String.IsNullOrEmpty(_Settings.PrivateKeyLocationProp))
            {
                privateKeyLocation = _Settings.PrivateKeyLocationProp;
            }
            else if (Environment.GetEnvironmentVariable("PrivateKeyLocation") != null)
            {
                //get from environment variable									
                privateKeyLocation = Environment.GetEnvironmentVariable("PrivateKeyLocation");
            }

            //Check that we can encrypt and decrypt with thid privatKeyLocation
            string testMessage = "test";
            string encryptMessage = Encrypt(testMessage);
            string decryptMessage = Decrypt(encryptMessage, privateKeyLocation);

            if (decryptMessage == testMessage)
            {
                isValidKey = true;
            }
            else
            {
                isValidKey = false; //i will log in Encrypte/Decrype mode..
            }
            return isValidKey;
        }

        private static string Encrypt(string toEncrypt)
        {
            //use default public key from the dll code
            string publicOnlyKeyXML = @"<RSAKeyValue><Modulus>4P7ckXZ5aL9rNocH2K62nR9aDVTipkhZu3WpvsiDSji3NaASWCx03Et5Peu16rNDWKZ4VRWyoEAFSppqhgtOHXL3NTWgeMuznyF2j+PITcZMHMHMtrfkOLt+u7zhP5gHAdOa/LtkqzA03DgVyFRFcIJLo7s10faIy1fUI5HoeFg9mw3JmmH5X0jkOOlB6dCuNjI28azm2VnZJkkVaJHB3gtL6xCpXrENJu1rjGofbiAMutMx4FIXVa9lOznPBi4xD3NUZeJXiakhKdpVo6vI34CHgV4D/VTIJwa0Q4I1jlg7+3zH9aqrpnku6+0nlSQmATWN61Oz3IykK7rbWUZsGQiYg7MfLbmnC6z1VnniIdXjNLkq0d/tSDiMkeEc64rG6ISLSchSDrYEY8TH4pd2+6Jj+4ZGSboSpmHzPBtAcHoLoMucI3HS14u9YE3fG3R4bs0tU2MGaGasdb9jkWDECxjkGfpRdkJlrKL3i7ygpFxf4vpppkzv9tWs6Y4w87qSUNIY+1jVW7/mGVYDHVhcYvD2f2AEgY6aArc0iDyEvo8NqgeA+zZWSWjDedAcdmYwSlE1Az1/lPaQFbaBrLKdcQjaDvTmphX7dxv65ypyYDu0KG4REN6Hwn0a6Bs+7dCC6qw/DDu3b8alcgJlybXnv2bxsLG5o12kmtN+eEPef2aKuoIZoa5ixnw+Bgx+FsQDphOYFp8enNVLTjsrp6Vy3edFKTcFSkOFiLryBSYbE9uutjvp2sgN/80PIgk1oAuf65Yo+zb157Db2SsU4Tp+qW3LFa1sRpBZAxNvKs+uxupQxKYGEviQkNJ64m70lkupoq6ed0fJlfxmcRdvPLwfCQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            byte[] dataToEncrypt = System.Text.Encoding.UTF8.GetBytes(toEncrypt);
            // FromXmlString replaces the key generated for this size with the built-in public key.
            // RSA encrypts a single block, so a text longer than the key's OAEP limit throws;
            // Write hands longer entries over in pieces.
            using (var RSA = new System.Security.Cryptography.RSACryptoServiceProvider(5120))
            {
                try
                {
                    // client encrypting data with public key issued by server									
                    RSA.FromXmlString(publicOnlyKeyXML.ToString());
                    // true selects OAEP padding; Decrypt must use the same padding.
                    return Convert.ToBase64String(RSA.Encrypt(dataToEncrypt, true));
                }
                finally
                {
                    // Keeps the imported key out of the machine's key container after disposal.
                    RSA.PersistKeyInCsp = false;
                }
            }
        }

        private static string Decrypt(string cipherString, string privateKeyLocation)
        {
            // Returns the input unchanged instead of throwing; callers detect failure by comparing
            // with the plaintext.
            if (!File.Exists(privateKeyLocation))
            {
                return cipherString;
            }
            string privateKeyParameter = File.ReadAllText(privateKeyLocation);            
            using (var RSA = new System.Security.Cryptography.RSACryptoServiceProvider(5120))
            {
                try
                {
                    RSA.FromXmlString(privateKeyParameter);
                    byte[] dataToDecrypt = Convert.FromBase64String(cipherString);
                    byte[] plainText = RSA.Decrypt(dataToDecrypt, true);
                    return System.Text.Encoding.UTF8.GetString(plainText).ToString();
                }
                catch (Exception)
                {
                    return cipherString;
                }
                finally
                {
                    RSA.PersistKeyInCsp = false;
                }
            }
        }

        /// <summary>
        /// Converts the log level enumeration value to the corresponding string
        /// </summary>
        /// <param name="LogLevel">A LOGLEVEL value</param>
        /// <returns>string containing the log level (INFO, MEDIUM, ERROR)</returns>
        private string LogLevelToString(LogLevel LogLevel)
        {
            switch (LogLevel)
            {
                case LogLevel.INFO:
                    return "INFO";
                case LogLevel.MEDIUM:
                    return "MEDIUM";
                case LogLevel.ERROR:
                    return "ERROR";
                default:
                    return "UNKNOWN";
            }			
        }

        /// <summary>
        /// Debug entries go to the .dbg.log file and are never encrypted.
        /// </summary>
        public void Debug(string message, LogLevel logLevel = LogLevel.INFO, bool isDebug = true)
        {
            Write(message, _CurrentModule, logLevel, isDebug);
        }
	    /// <summary>
		/// This method writes the given message to the log with the given level on the CurrentModule logger
		/// </summary>
		/// <param name="message">The message to be logged</param>
		/// <param name="logLevel">The log level - INFO is the default</param>
		public void Write(string message, LogLevel logLevel = LogLevel.INFO)
		{
            Write(message, _CurrentModule, logLevel,false);
		}

		/// <summary>
		/// This method writes the given message to the log with the given level on the given module logger
		/// </summary>
		/// <param name="message">The message to be logged</param>
		/// <param name="module">The module to log to</param>
		/// <param name="logLevel">The log level - INFO is the default</param>
		public void Write(string message, string module, LogLevel logLevel = LogLevel.INFO, bool isDebug = false)
		{
            StreamWriter sw = null;
		    // One static lock serialises all writers, so lines from different threads don't
		    // interleave and rotation decisions don't race.
		    lock (logWriteLock)
		    {
		        try
		        {
                    if (!_Settings.IsLoggingEnabled)
                        return;

                    //if the log level is higher than what is defined in the configuration
                    if (logLevel < _Settings.LogLevel)
                        return;

                    //Only include the module in the log if it is included in the configuration
                    if (!IsModuleIncluded(module))
                        return;
                    //Only exclude the module in the log if it is included in the configuration
                    if (IsModuleExcluded(module))
                        return;
                    /* we now have the file path, get ready to log... */
                    DateTime currentDateTime = DateTime.Now;

                    string logFile = "";
                    // Non-short-circuit OR: the global debug flag and the per-call flag each route
                    // the entry to the debug file.
                    if (_Settings.IsDebug | isDebug)
                    {
                        logFile = GetLogFileName(true);
                    }
                    else
                    {
                        logFile = GetLogFileName(false);
                    }
                    if (!File.Exists(logFile))
                    {
                        //Create the file if it doesn't exist			
                        File.Create(logFile).Close();
                    }
                    sw = File.AppendText(logFile);
                    // Pads the level and PID to eight columns; "[INFO]" becomes "[INFO]  ".
                    string sMessageStart = string.Format("{0,-8}", "[" + LogLevelToString(logLevel) + "]");
                    string sPID = string.Format("{0,-8}", "[" + Process.GetCurrentProcess().Id + "]");
                    string mandatoryFieldsLog = currentDateTime.ToString("dd/MM/yyyy HH:mm:ss.ffff") + " " + sPID + sMessageStart + "[" + module + "] -> ";
                    string messageToLog = mandatoryFieldsLog + message + GetThreadInfo();

                    // Normal entries are written as Base64 RSA ciphertext lines whenever no
                    // valid private key was found; debug entries stay plain.
                    if (!_Settings.IsDebug && !isDebug && !_Settings.IsValidKey)
                    {
                        // One RSA block holds at most 598 bytes, so a longer entry is encrypted as
                        // several lines of up to 598 bytes each.
                        string plainEntry = mandatoryFieldsLog + message + GetThreadInfo();
                        messageToLog = "";
                        while (plainEntry.Length > 0)
                        {
                            int take = Math.Min(598, plainEntry.Length);
                            while (Encoding.UTF8.GetByteCount(plainEntry.Substring(0, take)) > 598)
                                take--;
                            messageToLog += (messageToLog.Length > 0 ? Environment.NewLine : "") + ZalvaTra.Encrypt(plainEntry.Substring(0, take));
                            plainEntry = plainEntry.Substring(take);
                        }
                    }
                    if (_Settings.ShowInConsoleProp)
                        Console.WriteLine(messageToLog);
                    sw.WriteLine(messageToLog);
                    sw.Flush();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ZalvaTra error:" + ex.Message);
                }
                finally
                {
                    try
                    {
                        if (sw != null)
                            sw.Close();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("ZalvaTra error:" + ex.Message);
                    }
                }			    
		    }
		}

		/// <summary>
		/// This method get the current thread information
		/// </summary>
		/// <returns></returns>
		private string GetThreadInfo()
		{
			if (!this._Settings.ShowThreadInfo)
                return "";
			string threadInfo = "thread= ";
			try
			{
				// The thread name and managed id are joined without a separator, so an unnamed
				// thread shows as "thread= 7".
				threadInfo += Thread.CurrentThread.Name;
				threadInfo += Thread.CurrentThread.ManagedThreadId;
			}
			catch (Exception)
			{
			}
			return " [" + threadInfo + "]";
		}


		#region IO Methods
		/// <summary>
        /// This method checks if the given path is valid
        /// </summary>
        /// <param name="a_path">A given path</param>
        /// <returns>Whether the path is valid</returns>
        bool IsDirPathValid(string a_path)
        {
            if (a_path.Trim() == string.Empty)
                return false;

            /* check for the root of the path */
            string rootPart;
            try
            {
                rootPart = Path.GetPathRoot(a_path);
            }
            catch (ArgumentException)
            {
                return false;
            }

            // Only the root is checked for invalid characters; the rest of the path is left to
            // CreateDirectory.
            if (rootPart.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return false;
            return true;
        }

		/// <summary>
		/// This method creates the given directory recursively (or just the last part)
		/// assuming the root path exists 			
		/// </summary>
		/// <param name="path">Path of the directory</param>
		void CreateDirectoryRecursively(string path)
		{
            if (!IsDirPathValid(path))
                return;
		    try
		    {
		        // Builds each prefix with a trailing backslash: "C:\Logs\App" yields "C:\",
		        // "C:\Logs\" and "C:\Logs\App\".
		        string[] subDirs = path.Split('\\');
		        string tempFindFolder = "";
		        for (int i = 0; i < subDirs.Length; i++)
		        {
		            tempFindFolder += subDirs[i] + @"\";
		            if (!Directory.Exists(tempFindFolder))
		            {
		                Directory.CreateDirectory(tempFindFolder);

		            }
		        }
		    }
		    catch (Exception)
		    {
                //ignore
		    }
		}

		/// <summary>
		/// This method returns the path of the directory that holds the logs by the settings,
		/// if it does not exist it will create it
		/// </summary>
		/// <returns>The directory path</returns>
		private string GetLoggerDirectory()
		{
            try
            {
                if (_Settings.LogFolder == null || _Settings.LogFolder.Equals(""))
                {
                    return AppDomain.CurrentDomain.BaseDirectory;
                }
                // The log folder is used only if it exists after creation; otherwise the app base
                // directory is used.
                if (_Settings.LogFolder != null && !_Settings.LogFolder.Equals(""))
                {
                    CreateDirectoryRecursively(_Settings.LogFolder);
                }
                if (Directory.Exists(_Settings.LogFolder))
                    return _Settings.LogFolder;
            }
            catch (Exception)
            {
                //ignore
            }

		    return AppDomain.CurrentDomain.BaseDirectory;
		}

        String GetLogFileName(bool isDebug = false)
        {
            string logFileNameExt = ".log";
            string logFileDirectory = GetLoggerDirectory();

            //By default the name of the log is the user name
            string logFileName = WindowsIdentity.GetCurrent().Name;
            logFileName = logFileName.Replace(@"\", ".");


            //if we are in debug mode - log to debug logs
            if (isDebug)
            {
                logFileNameExt = ".dbg.log";
            } 

            //The zero index log file
            string zeroIndexLogFileName = logFileDirectory + "\\" + logFileName + "-" + 0 + logFileNameExt;

            //one of the properties (filename) is not null
            if (!String.IsNullOrEmpty(_Settings.LogFileName))
            {
                logFileName = _Settings.LogFileName;
            } 

            // With a configured name and at most one file, a single file is reused: it is emptied
            // in place once it reaches MaxFileSize megabytes.
            if (_Settings.MaxFileNumber <= 1 && !String.IsNullOrEmpty(_Settings.LogFileName)) //there is a value in file name, and MaxFileNumber <=1
            {
                
                zeroIndexLogFileName = logFileDirectory + "\\" + _Settings.LogFileName + logFileNameExt;

                //check the size of the 0 index file
                FileInfo logFile = new FileInfo(zeroIndexLogFileName);
                //When size is exceeded from maximum file size empty it
                if (File.Exists(zeroIndexLogFileName) && (ulong)logFile.Length >= (ulong)(_Settings.MaxFileSize * 1024 * 1024))
                {

                    try
                    {
                        File.WriteAllText(zeroIndexLogFileName, string.Empty);
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                }
                //In any case that return the zeroIndexLogFileName
                return zeroIndexLogFileName;
            }
            //Loop on the files
            for (int i = 0; i < _Settings.MaxFileNumber; i++)
            {
                //build log file name
                zeroIndexLogFileName = logFileDirectory + "\\" + logFileName + "-" + i + logFileNameExt;

                //check the size of the file
                FileInfo logFile = new FileInfo(zeroIndexLogFileName);
                //When size is exceeded from maximum file size goto to the next file

                //Check if we can still use this file and if we have done so OR the file does not exist (not written yet...) - use this file!
                if ((File.Exists(zeroIndexLogFileName) && (ulong)logFile.Length < (ulong)(_Settings.MaxFileSize * 1024 * 1024)) || !File.Exists(zeroIndexLogFileName))
                {
                    break;
                }
                else
                {
                    // All files are full: the least recently written file matching the pattern is
                    // deleted, and its path is returned so that Write recreates it.
                    if (i + 1 == _Settings.MaxFileNumber)
                    {
                        //Truncate the oldest file:
                        zeroIndexLogFileName = GetOldestFile(logFileDirectory, logFileName + "-*" + logFileNameExt);
                        try
                        {
                            File.Delete(zeroIndexLogFileName);
                        }
                        catch (Exception)
                        {
                            //ignore;
                        }
                    }
                }
            }
            return zeroIndexLogFileName;
        }

        string GetOldestFile(string LogsDirectory, string pattern)
        {
            // Fallback when listing fails, including an empty folder, where LogFiles[0] throws.
            string entryData = LogsDirectory + "\\user-" + 0 + ".log";
            try
            {
                // "name-*.log" also matches the debug files "name-N.dbg.log"; they are left out
                // unless the pattern asks for debug files.
                string[] LogFiles = Array.FindAll(Directory.GetFiles(LogsDirectory, pattern), f => pattern.EndsWith(".dbg.log") || !f.EndsWith(".dbg.log"));
                DateTime[] creationTimes = new DateTime[LogFiles.Length];
                for (int i = 0; i < LogFiles.Length; i++)
                {
                    creationTimes[i] = new FileInfo(LogFiles[i]).LastWriteTime;
                }
                // Array.Sort(keys, items) orders the paths by last write time, oldest first.
                Array.Sort(creationTimes, LogFiles);
                return LogFiles[0];
            }
            catch (Exception)
            {
                //ignore
            }
            return entryData;
        }
	    #endregion 

        #region Exclude/Include Module Methods

        /// <summary>
        /// Check if the module has to be excluded from writing to the log
        /// </summary>
        /// <param name="module">The module</param>
        /// <returns>Whether the module has to be excluded</returns>
        private bool IsModuleExcluded(string module)
        {
            if (_Settings !=null &&
                _Settings.ExcludedModules != null)
            {
                // Matching ignores case but not spaces: "a, b" holds the entry " b". Empty entries
                // name no module.
                foreach (string b in _Settings.ExcludedModules.ToLower().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (b.Equals(module.ToLower()))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check if the module has to be included from writing to the log
        /// </summary>
        /// <param name="module">The module</param>
        /// <returns>Whether the module has to be included</returns>
        private bool IsModuleIncluded(string module)
        {
            if (_Settings != null &&
                !String.IsNullOrEmpty(_Settings.IncludedModules))
            {
                // A null or empty list goes to the branch below, which includes every module.
                foreach (string b in _Settings.IncludedModules.ToLower().Split(','))
                {
                    if (b.Equals(module.ToLower()))
                        return true;
                }
            }
	        else
            {
                if (_Settings != null &&(_Settings.IncludedModules == null || _Settings.IncludedModules.Equals(""))) 
                    return true;
        	}
            return false;
        }
        #endregion
        
        #region Take From Log Configurations Methods
        /// <summary>
		/// Gets and sets the current module
		/// </summary>
		public string Module { 
			get
			{
				return _CurrentModule;
			}
			set{
				 _CurrentModule = value;
			}
		}

		/// <summary>
		/// Returns the setting object
		/// </summary>
		internal Settings Settings {
			get { return _Settings; }
		}
		#endregion

        private static object logWriteLock = new object(); 
    }
}
