using Microsoft.Win32;

namespace TWLogging
{
    /// <summary>
    /// A registry value that holds the path of the logging ini file.
    /// </summary>
    internal class RegistryLocation
    {
        public RegistryLocation(RegistryHive hive, string path, string value)
        {
            Hive = hive;
            Path = path;
            Value = value;
        }

        public RegistryHive Hive { get; set; }

        public string Path { get; set; }

        public string Value { get; set; }
    }
}
