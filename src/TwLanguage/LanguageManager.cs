using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TwLanguage
{
    /// <summary>
    /// The products whose registry key names the language file.
    /// </summary>
    public enum RegistryLanguageProductId
    {
        TSPrintClient
    }

    /// <summary>
    /// Translates texts with the language file that the product's registry value "Language"
    /// names: Languages\&lt;name&gt;.lng in the install folder, one "English text=translation"
    /// per line. With no language set, or no such file, the English texts stay.
    /// </summary>
    public static class LanguageManager
    {
        private const string LocalizationDisabled = "LocalizationDisabled";

        /// <summary>
        /// The registry key of TSPrintClient, the one product there is.
        /// </summary>
        private const string ProductKey = "Software\\QuaroRio\\TSPrint";

        private static Dictionary<string, string> LoadTranslations(RegistryLanguageProductId productId)
        {
            Dictionary<string, string> translations = new Dictionary<string, string>();
            try
            {
                string language = null;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ProductKey))
                {
                    if (key != null)
                        language = key.GetValue("Language") as string;
                }
                if (String.IsNullOrEmpty(language))
                    return translations;

                string languageFile = TSAddinInCS.ServerCommunication.GetInstallDirectory("Languages\\" + language + ".lng");
                if (!File.Exists(languageFile))
                    return translations;

                foreach (string line in File.ReadAllLines(languageFile, Encoding.UTF8))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                        translations[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
            catch (Exception ex)
            {
                TWLogging.ZalvaTra.Instance.Debug("LanguageManager: " + ex.Message);
            }
            return translations;
        }

        public static void TranslateControls(Control control, RegistryLanguageProductId productId)
        {
            Dictionary<string, string> translations = LoadTranslations(productId);
            if (translations.Count > 0)
                TranslateControl(control, translations);
        }

        private static void TranslateControl(Control control, Dictionary<string, string> translations)
        {
            if (LocalizationDisabled.Equals(control.Tag))
                return;
            string translation;
            if (control.Text != null && translations.TryGetValue(control.Text, out translation))
                control.Text = translation;
            foreach (Control child in control.Controls)
                TranslateControl(child, translations);
        }

        /// <summary>
        /// Replaces the public static strings of the class with their translations.
        /// </summary>
        public static void TranslateConstantClass(Type constantClass, RegistryLanguageProductId productId)
        {
            Dictionary<string, string> translations = LoadTranslations(productId);
            foreach (FieldInfo field in constantClass.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                string value = field.GetValue(null) as string;
                string translation;
                if (field.FieldType == typeof(string) && !field.IsLiteral && !field.IsInitOnly && value != null && translations.TryGetValue(value, out translation))
                    field.SetValue(null, translation);
            }
        }
    }
}
