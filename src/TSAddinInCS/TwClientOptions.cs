/*
 * Shows the client's print options as checkboxes plus a list of installed printers to redirect.
 * Their state is loaded from RegistryInfo when the form loads, and every value is written back
 * only when Save is clicked. The printer list round-trips through one registry string of names
 * joined by "||". InitializeComponent builds the controls and hooks the Load handler, so the
 * registry is read when the form is first shown, not at construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using TWUIFramework.Controls;

namespace TSAddinInCS
{
    /// <summary>
    /// The client's print options. They are loaded from the registry when the form opens; Save
    /// writes them back through RegistryInfo, Cancel writes nothing.
    /// </summary>
    public class TwClientOptions : TWUIFramework.Forms.TwForm
    {
        private CheckBox checkBoxFitToPage;
        private CheckBox checkBoxMapSettings;
        private CheckBox checkBoxPrintAsImage;
        private CheckBox checkBoxPrinterOptions;
        private CheckBox checkBoxPrintInOrder;
        private CheckBox checkBoxAlwaysMapDefPrinter;
        private CheckBox checkBoxLoggingEnabled;
        private Label labelPrinters;
        private CheckedListBox checkedListBoxPrinters;
        private TwButton twButtonSave;
        private TwButton twButtonCancel;

        public TwClientOptions()
        {
            InitializeComponent();
        }

        private void TwClientOptions_Load(object sender, EventArgs e)
        {
            TwLanguage.LanguageManager.TranslateControls(this, TwLanguage.RegistryLanguageProductId.TSPrintClient);

            RegistryInfo registryInfo = new RegistryInfo();
            // Only the exact string "1" checks the box; null, "0" or any other value leaves it
            // clear.
            checkBoxFitToPage.Checked = registryInfo.GetFitTOpage() == "1";
            // MetafilePrinter maps the settings when the value is missing too.
            string mapSettings = registryInfo.GetMapSettingse();
            checkBoxMapSettings.Checked = mapSettings == "1" || mapSettings == null;
            checkBoxPrintAsImage.Checked = registryInfo.GetDefaultPrintasImage() == "1";
            checkBoxPrinterOptions.Checked = registryInfo.GetPrinterOptions() == "1";
            checkBoxPrintInOrder.Checked = registryInfo.GetDefaultPrintInOrder();
            checkBoxAlwaysMapDefPrinter.Checked = registryInfo.GetAlwaysMapDefPrinter();
            checkBoxLoggingEnabled.Checked = registryInfo.GetLoggingEnabled();

            // RemoveEmptyEntries turns an empty list string into no names and a string like "A||B"
            // into A and B.
            List<string> redirectedPrinters = new List<string>(registryInfo.GetDynamicPrinterList().Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries));
            checkedListBoxPrinters.Items.Clear();
            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                // Only installed printers are listed, so a saved name for a printer that is no
                // longer installed is dropped at the next Save.
                checkedListBoxPrinters.Items.Add(printerName, redirectedPrinters.Contains(printerName));
            }
        }

        private void twButtonSave_Click(object sender, EventArgs e)
        {
            RegistryInfo registryInfo = new RegistryInfo();
            // These four options are stored as "1"/"0" strings and the remaining three as
            // booleans, matching the getters read at load.
            registryInfo.SetFitTOpage(checkBoxFitToPage.Checked ? "1" : "0");
            registryInfo.SetMapSettings(checkBoxMapSettings.Checked ? "1" : "0");
            registryInfo.SetDefaultPrintasImage(checkBoxPrintAsImage.Checked ? "1" : "0");
            registryInfo.SetPrinterOptions(checkBoxPrinterOptions.Checked ? "1" : "0");
            registryInfo.SetPrintInOrder(checkBoxPrintInOrder.Checked);
            registryInfo.AlwaysMapDefPrinter(checkBoxAlwaysMapDefPrinter.Checked);
            registryInfo.SetLoggingEnabled(checkBoxLoggingEnabled.Checked);

            List<string> redirectedPrinters = new List<string>();
            foreach (object printerName in checkedListBoxPrinters.CheckedItems)
            {
                redirectedPrinters.Add(printerName.ToString());
            }
            // Checked printers A and B are saved as "A||B"; with none checked, an empty string is
            // saved.
            registryInfo.SaveDynamicPrinterList(String.Join("||", redirectedPrinters.ToArray()));

            DialogResult = DialogResult.OK;
            Close();
        }

        private void twButtonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Places a checkbox at the fixed left edge and width; InitializeComponent passes tops 26
        /// pixels apart.
        /// </summary>
        private CheckBox AddCheckBox(string name, string text, int top)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Name = name;
            checkBox.Text = text;
            checkBox.Location = new Point(17, top);
            checkBox.Size = new Size(366, 24);
            // Controls go into ContainterForm from the TwForm base, not directly onto the form.
            ContainterForm.Controls.Add(checkBox);
            return checkBox;
        }

        private void InitializeComponent()
        {
            this.ContainterForm.SuspendLayout();
            this.SuspendLayout();
            this.checkBoxFitToPage = AddCheckBox("checkBoxFitToPage", "Fit to page", 12);
            this.checkBoxMapSettings = AddCheckBox("checkBoxMapSettings", "Map the server's print settings", 38);
            this.checkBoxPrintAsImage = AddCheckBox("checkBoxPrintAsImage", "Print as image", 64);
            this.checkBoxPrinterOptions = AddCheckBox("checkBoxPrinterOptions", "Show printer options before printing", 90);
            this.checkBoxPrintInOrder = AddCheckBox("checkBoxPrintInOrder", "Print jobs in order", 116);
            this.checkBoxAlwaysMapDefPrinter = AddCheckBox("checkBoxAlwaysMapDefPrinter", "Always map the default printer", 142);
            this.checkBoxLoggingEnabled = AddCheckBox("checkBoxLoggingEnabled", "Enable logging", 168);
            //
            // labelPrinters
            //
            this.labelPrinters = new Label();
            this.labelPrinters.Location = new Point(17, 200);
            this.labelPrinters.Size = new Size(366, 20);
            this.labelPrinters.Text = "Printers to redirect:";
            this.ContainterForm.Controls.Add(this.labelPrinters);
            //
            // checkedListBoxPrinters
            //
            this.checkedListBoxPrinters = new CheckedListBox();
            this.checkedListBoxPrinters.Name = "checkedListBoxPrinters";
            this.checkedListBoxPrinters.CheckOnClick = true;
            this.checkedListBoxPrinters.Location = new Point(17, 222);
            this.checkedListBoxPrinters.Size = new Size(366, 100);
            this.checkedListBoxPrinters.Tag = "LocalizationDisabled";
            this.ContainterForm.Controls.Add(this.checkedListBoxPrinters);
            //
            // twButtonSave
            //
            this.twButtonSave = new TwButton();
            this.twButtonSave.ConfirmButtonStyle = true;
            this.twButtonSave.Name = "twButtonSave";
            this.twButtonSave.Location = new Point(177, 336);
            this.twButtonSave.Size = new Size(100, 32);
            this.twButtonSave.Text = "Save";
            this.twButtonSave.Click += new EventHandler(this.twButtonSave_Click);
            this.ContainterForm.Controls.Add(this.twButtonSave);
            //
            // twButtonCancel
            //
            this.twButtonCancel = new TwButton();
            this.twButtonCancel.Name = "twButtonCancel";
            this.twButtonCancel.Location = new Point(283, 336);
            this.twButtonCancel.Size = new Size(100, 32);
            this.twButtonCancel.Text = "Cancel";
            this.twButtonCancel.Click += new EventHandler(this.twButtonCancel_Click);
            this.ContainterForm.Controls.Add(this.twButtonCancel);
            //
            // TwClientOptions
            //
            this.ClientSize = new Size(400, 384);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "TwClientOptions";
            this.ShowIcon = false;
            this.Text = "TSPrint Client Options";
            this.Load += new EventHandler(this.TwClientOptions_Load);
            this.ContainterForm.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
