namespace TSAddinInCS
{
    /// <summary>
    /// Texts built at run time; LanguageManager.TranslateConstantClass translates them.
    /// </summary>
    public class TextConstants
    {
        public static string PleaseSelectPrinterString = "Please select the local printer to which the TSPrint User Defined printer \"{0}\" should automatically print.";
    }
}
