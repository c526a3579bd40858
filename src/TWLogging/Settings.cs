/*
 * Holds logging configuration as plain get/set properties with defaults of one file, 5 MB, INFO
 * level and debug off. Nothing here validates, loads or saves values, so any range checks belong
 * to the caller.
 */
using TWSharedModules;

namespace TWLogging
{
    class Settings
    {
        public Settings()
        {
            
        }

        #region Fields

        /// <summary>
        /// Starts false, and nothing in this class sets it except through the IsValidKey property.
        /// </summary>
        bool _isValidKey = false;
        bool _Console, _Thread;
        /// <summary>
        /// These strings start as null, unlike LogFileName and LogFolder, which start as empty
        /// strings, so readers of these properties must handle null.
        /// </summary>
        string _IncludedModules, _ExcludedModules,_PrivateKeyLocation;
        bool _IsLoggingEnabled;
        #endregion

        #region Properties

        #region Show Thread Info
        public bool ShowThreadInfo
        {
            get { return _Thread; }
            set { _Thread = value; }
        }

        #endregion

        #region Excluded Modules

        public string ExcludedModules
        {
            get { return _ExcludedModules; }
            set { _ExcludedModules = value; }
        }

        #endregion

        #region Included Modules
        public string IncludedModules
        {
            get { return _IncludedModules; }
            set { _IncludedModules = value; }
        }
        #endregion
        #region LogFileName
        private string _LogFileName = "";
        public string LogFileName
        {
            get { return _LogFileName; }
            set { _LogFileName = value; }
        }
        #endregion
        #region LogFolder
        private string _LogFolder = "";
        public string LogFolder
        {
            get { return _LogFolder; }
            set { _LogFolder = value; }
        }
        #endregion
        #region ShowInConsoleProp
        public  bool ShowInConsoleProp
        {
            get { return _Console; }
            set { _Console = value; }
        }
        #endregion
        #region IsValidKey
        public  bool IsValidKey
        {
            get { return _isValidKey; }
            set { _isValidKey = value; }
        }
        #endregion
        #region IsDebug
        /// <summary>
        /// Stores its value inverted in _Crypted, so the default of _Crypted = true makes IsDebug
        /// false, and setting IsDebug to true sets _Crypted to false.
        /// </summary>
        public  bool IsDebug
        {
            get { return !_Crypted; }
            set { _Crypted = !value; }
        }
        #endregion
        #region MaxFileNumber
        /// <summary>
        /// Nothing here stops zero or negative values from being stored.
        /// </summary>
        private int _MaxFileNumber = 1;// 1 file by default
        public int MaxFileNumber
        {
            get { return _MaxFileNumber; }
            set { _MaxFileNumber = value; }
        }
        #endregion

        #region MaxFileSize
        private int _MaxFileSize = 5;// 5 MB by defaut
        public  int MaxFileSize
        {
            get { return _MaxFileSize; }
            set { _MaxFileSize = value; }
        }

        #endregion

        #region LogLevel
        private LogLevel _LogLevel = LogLevel.INFO;// INFO by default
        public  LogLevel LogLevel
        {
            get { return _LogLevel; }
            set { _LogLevel = value; }
        }
        #endregion

        #region _Crypted
        /// <summary>
        /// Read and written only through IsDebug in this class, which exposes the opposite value.
        /// </summary>
        private bool _Crypted = true;// Crypted by Default
        #endregion

        #region PrivateKeyLocationProp
        public  string PrivateKeyLocationProp
        {
            get { return _PrivateKeyLocation; }
            set { _PrivateKeyLocation = value; }
        }
        #endregion

        #region IsLoggingEnabled
        /// <summary>
        /// Defaults to false, and because the setter is internal, only code in this assembly can
        /// change it.
        /// </summary>
        public  bool IsLoggingEnabled
        {
            get { return _IsLoggingEnabled; }
            internal set { _IsLoggingEnabled = value; }
        }
        #endregion
        #endregion
    }
}
