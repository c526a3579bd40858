namespace TSAddinInCS
{
    /// <summary>
    /// A received file's name and the printer frmMain.NewFile chose for it.
    /// </summary>
    class FileNameAndPrinterName
    {
        public FileNameAndPrinterName()
        {
            FileName = "";
            PrinterName = "";
        }

        public FileNameAndPrinterName(string fileName, string printerName)
        {
            FileName = fileName;
            PrinterName = printerName;
        }

        public string FileName { get; set; }

        public string PrinterName { get; set; }
    }
}
