/*
 * Stores and retrieves the add-in's per-user settings as values under the current user's Software
 * registry hive, with no state kept between calls. Each method opens its key, creates it (along
 * with any missing parent keys) when the open returns null, reads or writes one value, and closes
 * the key before returning, so the methods can be called in any order. Settings sit in the base
 * key, its Default subkey, a nested flags subkey, or one subkey per printer mapping. String
 * getters pass an unset value through as null, while the integer and flag getters turn an absent
 * value into a fixed default.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Xps.Packaging;
using System.Printing;
using System.Windows.Xps;
using System.Printing.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
namespace TSAddinInCS
{
    /// <summary>
    /// Groups every registry read and write for these settings; each getter matches the setter that
    /// writes the same value name in the same key.
    /// </summary>
    class RegistryInfo
    {
        /// <summary>
        /// Reads printengine from the base key and returns the value written by SetPrintEngine.
        /// </summary>
        public string GetPrintEngine()
        {
            // Reading an absent value returns null and the string cast keeps it null, so this
            // empty string is never what a caller receives.
            string value = "";
            RegistryKey Key;
            // Opened read-only, which is enough for GetValue; the writing methods below pass true
            // instead.
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio");
            if (Key == null)
            {
                // Even a pure read creates the key when it is missing, so calling a getter leaves
                // the key in place afterwards.
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio");
            }
            value = (string)Key.GetValue("printengine");
            Key.Close();
            return value;
        }
        /// <summary>
        /// Each printer mapping is its own subkey named by the caller's key, e.g. key "P1" is read
        /// from CustomPrinterMappings\P1, value userdefinedprinter.
        /// </summary>
        public string GetUserDefinedPrinter(string key)
        {
            string value = "";
            RegistryKey Key;
            // The key string is joined to the path as it stands, so any backslash inside it adds
            // further subkey levels.
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\CustomPrinterMappings\\" + key);
            if (Key == null)
            {
                // CreateSubKey opens an existing key or builds every missing level, and returns it
                // writable.
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\CustomPrinterMappings\\" + key);
            }
            value = (string)Key.GetValue("userdefinedprinter");
            Key.Close();
            return value;
        }
        /// <summary>
        /// Stores the printer for one mapping, creating that mapping's subkey the first time a key
        /// is used.
        /// </summary>
        public void SetUserDefinedPrinter(string key, string value)
        {
            RegistryKey Key;
            // The second argument true opens the key writable; without it the SetValue below would
            // be refused.
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\CustomPrinterMappings\\" + key, true);

            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\CustomPrinterMappings\\" + key);
            }

            // Overwrites any printer already stored for the same key.
            Key.SetValue("userdefinedprinter", value);
            Key.Close();
        }
        /// <summary>
        /// Stores the argument as printengine in the base key even though the parameter is named
        /// key; GetPrintEngine reads it back.
        /// </summary>
        public void SetPrintEngine(string key)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio");
            }
            Key.SetValue("printengine", key);
            Key.Close();
        }
        /// <summary>
        /// Writes the FitToPage string in the base key; GetFitTOpage reads it back.
        /// </summary>
        public void SetFitTOpage(string key)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio");
            }
            Key.SetValue("FitToPage", key);

            Key.Close();
        }
        /// <summary>
        /// Writes MapSettings in the base key; GetMapSettingse reads it back.
        /// </summary>
        public void SetMapSettings(string key)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio");
            }
            Key.SetValue("MapSettings", key);
            Key.Close();
        }

        /// <summary>
        /// DefaultPrintasImage lives in the base key, while PrintasImage lives in the Default
        /// subkey, so the two are separate values.
        /// </summary>
        public void SetDefaultPrintasImage(string key)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio");
            }
            Key.SetValue("DefaultPrintasImage", key);
            Key.Close();
        }
        /// <summary>
        /// PrinterOptions, PageScalling, PrintasImage and PrintasImageColor are all kept in the
        /// Default subkey.
        /// </summary>
        public void SetPrinterOptions(string key)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio" + @"\Default", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\Default");
            }
            Key.SetValue("PrinterOptions", key);
            Key.Close();
        }
        /// <summary>
        /// The value name PageScalling must match the spelling GetPageScalling reads.
        /// </summary>
        public void SetPageScalling(string key)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio" + @"\Default", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\Default");
            }
            Key.SetValue("PageScalling", key);
            Key.Close();
        }

        public void SetPrintasImage(string key)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio" + @"\Default", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\Default");
            }
            Key.SetValue("PrintasImage", key);
            Key.Close();
        }

        /// <summary>
        /// The value written here is what GetPrintasImageResolution returns.
        /// </summary>
        public void SetPrintasImageColor(string key)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio" + @"\Default", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\Default");
            }
            Key.SetValue("PrintasImageColor", key);
            Key.Close();
        }


        /// <summary>
        /// Returns null when PageScalling was never written.
        /// </summary>
        public string GetPageScalling()
        {
            string value = "";
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio" + @"\Default", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\Default");
            }
            value = (string)Key.GetValue("PageScalling");
            Key.Close();

            return value;
        }
        /// <summary>
        /// Returns null when PrintasImage was never written.
        /// </summary>
        public string GetPrintasImage()
        {
            string value = "";
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio" + @"\Default", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\Default");
            }
            value = (string)Key.GetValue("PrintasImage");
            Key.Close();
            return value;
        }
        /// <summary>
        /// Returns null when PrinterOptions was never written.
        /// </summary>
        public string GetPrinterOptions()
        {
            string value = "";
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio" + @"\Default", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\Default");
            }
            value = (string)Key.GetValue("PrinterOptions");
            Key.Close();
            return value;
        }
        /// <summary>
        /// Reads DefaultPrintasImage through a base-key path that ends in a separator.
        /// </summary>
        public string GetDefaultPrintasImage()
        {
            string value = "";
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio" + @"\", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio" + @"\");
            }
            value = (string)Key.GetValue("DefaultPrintasImage");
            Key.Close();
            return value;
        }
        /// <summary>
        /// Reads PrintasImageColor, the value SetPrintasImageColor writes; no separate resolution
        /// value is stored.
        /// </summary>
        public string GetPrintasImageResolution()
        {
            string value = "";
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio" + @"\Default", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\Default");
            }
            value = (string)Key.GetValue("PrintasImageColor");
            Key.Close();
            return value;
        }
        /// <summary>
        /// Returns null when FitToPage was never written.
        /// </summary>
        public string GetFitTOpage()
        {
            string value = "";
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio");
            }
            value = (string)Key.GetValue("FitToPage");
            Key.Close();
            return value;
        }
        /// <summary>
        /// Returns the MapSettings string, or null when it was never written.
        /// </summary>
        public string GetMapSettingse()
        {
            string value = "";
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio");
            }
            value = (string)Key.GetValue("MapSettings");
            Key.Close();
            return value;
        }

        /// <summary>
        /// Stores the custompdfreader string in the base key.
        /// </summary>
        public void SetCustomPDF(string key)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio");
            }
            Key.SetValue("custompdfreader", key);
            Key.Close();
        }

        /// <summary>
        /// Returns the custompdfreader value, or null when it is unset.
        /// </summary>
        public string GetCustomPDF()
        {
            string value = "";
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio");
            }
            value = (string)Key.GetValue("custompdfreader");
            Key.Close();
            return value;
        }

        /// <summary>
        /// Flags are stored as the integers 1 and 0; SetValue with an int writes a DWORD, which the
        /// getters cast back to int.
        /// </summary>
        public void SetSessionInSession(bool value)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }

            if (value)
            {
                Key.SetValue("SessionInSession", 1);
            }
            else
            {
                Key.SetValue("SessionInSession", 0);
            }
            Key.Close();

        }
        /// <summary>
        /// Returns true only for a stored 1; an absent value or 0 gives false.
        /// </summary>
        public bool GetSessionInSession()
        {
            bool defalue = false;
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }

            Object value = Key.GetValue("SessionInSession");
            // The null test must come first, because casting null to int would throw.
            if (value != null && ((int)value) == 1)
            {
                defalue = true;
            }
            else
            {
                defalue = false;
            }
            Key.Close();
            return defalue;
        }
        /// <summary>
        /// Stores the dynamic printer list as one string; its format is left to the caller.
        /// </summary>
        internal void SaveDynamicPrinterList(string value)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }
            Key.SetValue("DynamicPrinterList", value);
            Key.Close();
        }
        /// <summary>
        /// Unlike the other string getters, this returns an empty string rather than null when
        /// nothing was saved.
        /// </summary>
        internal string GetDynamicPrinterList()
        {
            RegistryKey Key;
            string value = "";
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }
            Object result = Key.GetValue("DynamicPrinterList");
            if (result != null)
            {
                value = (string)result;
            }
            Key.Close();
            return value;
        }
        /// <summary>
        /// Despite a name without Set, this writes the flag; GetAlwaysMapDefPrinter reads it.
        /// </summary>
        internal void AlwaysMapDefPrinter(bool value)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }

            if (value)
            {
                // The value name AlwayMapDefPrinter must match the name GetAlwaysMapDefPrinter
                // reads, letter for letter.
                Key.SetValue("AlwayMapDefPrinter", 1);
            }
            else
            {
                Key.SetValue("AlwayMapDefPrinter", 0);
            }
            Key.Close();
        }
        /// <summary>
        /// Writes PrintInOrder as 1 or 0; GetDefaultPrintInOrder reads it.
        /// </summary>
        public void SetPrintInOrder(bool value)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }

            if (value)
            {
                Key.SetValue("PrintInOrder", 1);
            }
            else
            {
                Key.SetValue("PrintInOrder", 0);
            }
            Key.Close();
        }
        /// <summary>
        /// Returns true only for a stored 1; a missing value falls through to false.
        /// </summary>
        public bool GetDefaultPrintInOrder()
        {
            RegistryKey Key;

            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);

            bool value = false;

            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }
            Object result = Key.GetValue("PrintInOrder");
            if (result != null && ((int)result) == 1)
            {
                value = true;
            }
            else
            {
                value = false;
            }
            Key.Close();
            return value;
        }


        /// <summary>
        /// Defaults to true: 1 gives true, 0 or any other stored number gives false, and a missing
        /// value gives true, so mapping stays on until a 0 is saved.
        /// </summary>
        public bool GetAlwaysMapDefPrinter()
        {
            bool value = false;
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }
            Object result = Key.GetValue("AlwayMapDefPrinter");
            if (result != null && ((int)result) == 1)
            {
                value = true;
            }
            else if (result != null && ((int)result) != 1)
            {
                value = false;
            }
            else
            {
                value = true;
            }
            Key.Close();
            return value;
        }
        /// <summary>
        /// Turning logging on also records a path, and turning it off removes it, so the two values
        /// change together.
        /// </summary>
        internal void SetLoggingEnabled(bool value)
        {
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }

            if (value)
            {
                Key.SetValue("LoggingEnabled", 1);
                // Path holds whatever ServerCommunication.GetInstallDirectory returns for the file
                // name tsprintclient.ini.
                Key.SetValue("Path", ServerCommunication.GetInstallDirectory("tsprintclient.ini"));
            }
            else
            {
                Key.SetValue("LoggingEnabled", 0);
                // DeleteValue with only a name throws when the value is absent, so it is called
                // only after confirming Path exists.
                if (Key.GetValue("Path") != null)
                {
                    Key.DeleteValue("Path");
                }
            }
            Key.Close();
        }
        /// <summary>
        /// There is no branch for an absent value, so it keeps the initial false; only a stored 1
        /// enables logging.
        /// </summary>
        public bool GetLoggingEnabled()
        {
            bool value = false;
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }
            Object result = Key.GetValue("LoggingEnabled");
            if (result != null && ((int)result) == 1)
            {
                value = true;
            }
            else if (result != null && ((int)result) != 1)
            {
                value = false;
            }
            Key.Close();
            return value;
        }
        /// <summary>
        /// Returns the stored MaxFontCacheSizeMB as is, e.g. a stored 25 gives 25, and falls back
        /// to 10 when nothing is stored.
        /// </summary>
        public int GetMaxFontCacheSizeMB()
        {
            int value = 10;
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }
            Object result = Key.GetValue("MaxFontCacheSizeMB");
            if (result != null)
            {
                // The stored value must be an integer for this cast.
                value = (int)result;
            }
            Key.Close();
            return value;
        }


        /// <summary>
        /// Nothing in this class writes XPSFastCopy; fast copy stays on unless the value is exactly
        /// 0, e.g. 2 or an absent value both give true.
        /// </summary>
        public bool GetXPSUseFastCopy()
        {
            bool value = true;//default is true
            RegistryKey Key;
            Key = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("QuaroRio\\TSPrint", true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\QuaroRio\\TSPrint");
            }
            Object result = Key.GetValue("XPSFastCopy");
            if (result != null)
            {
                if ((int)result == 0)//if registry key exist do not init the default value, if does not exist , set default value to true
                    value = false;
            }
            Key.Close();
            return value;
        }
    }

}
