/*
 * Lets the user pick a printer, a copy count, a page range and, for metafile jobs, print as image,
 * beside a preview image. The printer and copies are seeded from _printerSettings when the form
 * loads, so SetPrinterSettings must come before showing it to take effect. After OK,
 * GetPrinterSettings, MetaFileSelectedPages and MetafilePrintAsImage return the choices.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using TWUIFramework.Controls;

namespace TSAddinInCS
{
    /// <summary>
    /// The print dialog: printer, copies, page range and, for metafile jobs, print as image,
    /// with a preview of the first page.
    /// </summary>
    public class TwPrintDialog : TWUIFramework.Forms.TwForm
    {
        /// <summary>
        /// Starts as the default printer's settings, so the dialog still fills in if
        /// SetPrinterSettings is never called.
        /// </summary>
        private PrinterSettings _printerSettings = new PrinterSettings();
        private TwComboBox comboBoxPrinters;
        private NumericUpDown numericUpDownCopies;
        private RadioButton radioButtonAllPages;
        private RadioButton radioButtonPages;
        private TextBox textBoxPages;
        private CheckBox checkBoxPrintAsImage;
        private PictureBox pictureBoxPreview;
        private Label labelDocumentName;
        private TwButton twButtonPrint;
        private TwButton twButtonCancel;

        public TwPrintDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True for a metafile (EMF) job: the print-as-image choice is offered.
        /// </summary>
        public bool MetafilePrintMethod { get; set; }

        public PrinterSettings MetafileSettings { get; set; }

        public string MetaFileDocumentName
        {
            get { return labelDocumentName.Text; }
            set { labelDocumentName.Text = value; }
        }

        public Image MetafilePreviewImage
        {
            get { return pictureBoxPreview.Image; }
            set { pictureBoxPreview.Image = value; }
        }

        public string MetafilePreviewImagePath { get; set; }

        public bool MetafilePrintAsImage
        {
            get { return checkBoxPrintAsImage.Checked; }
        }

        /// <summary>
        /// The pages chosen, such as "1,3-5"; "" for all pages.
        /// </summary>
        public string MetaFileSelectedPages
        {
            // The text is trimmed, and with "All" selected the typed range is ignored.
            get { return radioButtonPages.Checked ? textBoxPages.Text.Trim() : ""; }
        }

        public void SetPrinterSettings(PrinterSettings printerSettings)
        {
            _printerSettings = printerSettings;
        }

        /// <summary>
        /// The settings of the printer chosen, with the copies chosen.
        /// </summary>
        public PrinterSettings GetPrinterSettings()
        {
            PrinterSettings printerSettings = _printerSettings;
            // A fresh PrinterSettings is made only when another printer was chosen; otherwise the
            // caller's own object gets the new copy count. Choosing B over A yields B's defaults
            // with none of A's other settings.
            if (comboBoxPrinters.Text != "" && comboBoxPrinters.Text != printerSettings.PrinterName)
            {
                printerSettings = new PrinterSettings();
                printerSettings.PrinterName = comboBoxPrinters.Text;
            }
            // The control's range of 1 to 999 always fits in a short.
            printerSettings.Copies = (short)numericUpDownCopies.Value;
            return printerSettings;
        }

        private void TwPrintDialog_Load(object sender, EventArgs e)
        {
            TwLanguage.LanguageManager.TranslateControls(this, TwLanguage.RegistryLanguageProductId.TSPrintClient);
            comboBoxPrinters.Items.Clear();
            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                comboBoxPrinters.Items.Add(printerName);
            }
            // Preselects the incoming printer in the drop-down list.
            comboBoxPrinters.Text = _printerSettings.PrinterName;
            // The value is clamped to at least 1, the control's minimum.
            numericUpDownCopies.Value = Math.Max((int)_printerSettings.Copies, 1);
            // The box is hidden for other jobs; MetafilePrintAsImage still reports its state,
            // which starts unchecked.
            checkBoxPrintAsImage.Visible = MetafilePrintMethod;
        }

        private void twButtonPrint_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void twButtonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void textBoxPages_TextChanged(object sender, EventArgs e)
        {
            // Typing a range selects "Pages" so that the range takes effect. Clearing the box also
            // selects it, and an empty range then means all pages anyway.
            radioButtonPages.Checked = true;
        }

        private Label AddLabel(string text, int top)
        {
            Label label = new Label();
            label.Text = text;
            // The label sits four pixels lower than the control it labels at the same top, to line
            // up their text.
            label.Location = new Point(17, top + 4);
            label.Size = new Size(90, 20);
            ContainterForm.Controls.Add(label);
            return label;
        }

        private void InitializeComponent()
        {
            this.ContainterForm.SuspendLayout();
            this.SuspendLayout();
            //
            // labelDocumentName
            //
            this.labelDocumentName = new Label();
            this.labelDocumentName.Location = new Point(17, 12);
            this.labelDocumentName.Size = new Size(330, 20);
            this.labelDocumentName.Tag = "LocalizationDisabled";
            this.ContainterForm.Controls.Add(this.labelDocumentName);
            //
            // comboBoxPrinters
            //
            AddLabel("Printer:", 40);
            this.comboBoxPrinters = new TwComboBox();
            this.comboBoxPrinters.Name = "comboBoxPrinters";
            this.comboBoxPrinters.DrawMode = DrawMode.OwnerDrawFixed;
            this.comboBoxPrinters.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxPrinters.ItemHeight = 26;
            this.comboBoxPrinters.Location = new Point(110, 40);
            this.comboBoxPrinters.Size = new Size(237, 32);
            this.ContainterForm.Controls.Add(this.comboBoxPrinters);
            //
            // numericUpDownCopies
            //
            AddLabel("Copies:", 84);
            this.numericUpDownCopies = new NumericUpDown();
            this.numericUpDownCopies.Name = "numericUpDownCopies";
            this.numericUpDownCopies.Minimum = 1;
            this.numericUpDownCopies.Maximum = 999;
            this.numericUpDownCopies.Location = new Point(110, 84);
            this.numericUpDownCopies.Size = new Size(80, 24);
            this.ContainterForm.Controls.Add(this.numericUpDownCopies);
            //
            // radioButtonAllPages, radioButtonPages, textBoxPages
            //
            AddLabel("Pages:", 120);
            this.radioButtonAllPages = new RadioButton();
            this.radioButtonAllPages.Name = "radioButtonAllPages";
            this.radioButtonAllPages.Text = "All";
            this.radioButtonAllPages.Checked = true;
            this.radioButtonAllPages.Location = new Point(110, 120);
            this.radioButtonAllPages.Size = new Size(60, 24);
            this.ContainterForm.Controls.Add(this.radioButtonAllPages);
            this.radioButtonPages = new RadioButton();
            this.radioButtonPages.Name = "radioButtonPages";
            this.radioButtonPages.Text = "Pages";
            this.radioButtonPages.Location = new Point(170, 120);
            this.radioButtonPages.Size = new Size(70, 24);
            this.ContainterForm.Controls.Add(this.radioButtonPages);
            this.textBoxPages = new TextBox();
            this.textBoxPages.Name = "textBoxPages";
            this.textBoxPages.Location = new Point(240, 120);
            this.textBoxPages.Size = new Size(107, 24);
            this.textBoxPages.TextChanged += new EventHandler(this.textBoxPages_TextChanged);
            this.ContainterForm.Controls.Add(this.textBoxPages);
            //
            // checkBoxPrintAsImage
            //
            this.checkBoxPrintAsImage = new CheckBox();
            this.checkBoxPrintAsImage.Name = "checkBoxPrintAsImage";
            this.checkBoxPrintAsImage.Text = "Print as image";
            this.checkBoxPrintAsImage.Location = new Point(110, 156);
            this.checkBoxPrintAsImage.Size = new Size(237, 24);
            this.ContainterForm.Controls.Add(this.checkBoxPrintAsImage);
            //
            // pictureBoxPreview
            //
            this.pictureBoxPreview = new PictureBox();
            this.pictureBoxPreview.BorderStyle = BorderStyle.FixedSingle;
            this.pictureBoxPreview.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBoxPreview.Location = new Point(363, 12);
            this.pictureBoxPreview.Size = new Size(170, 220);
            this.ContainterForm.Controls.Add(this.pictureBoxPreview);
            //
            // twButtonPrint
            //
            this.twButtonPrint = new TwButton();
            this.twButtonPrint.ConfirmButtonStyle = true;
            this.twButtonPrint.Name = "twButtonPrint";
            this.twButtonPrint.Text = "Print";
            this.twButtonPrint.Location = new Point(327, 246);
            this.twButtonPrint.Size = new Size(100, 32);
            this.twButtonPrint.Click += new EventHandler(this.twButtonPrint_Click);
            this.ContainterForm.Controls.Add(this.twButtonPrint);
            //
            // twButtonCancel
            //
            this.twButtonCancel = new TwButton();
            this.twButtonCancel.Name = "twButtonCancel";
            this.twButtonCancel.Text = "Cancel";
            this.twButtonCancel.Location = new Point(433, 246);
            this.twButtonCancel.Size = new Size(100, 32);
            this.twButtonCancel.Click += new EventHandler(this.twButtonCancel_Click);
            this.ContainterForm.Controls.Add(this.twButtonCancel);
            //
            // TwPrintDialog
            //
            this.ClientSize = new Size(550, 294);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "TwPrintDialog";
            this.ShowIcon = false;
            this.Text = "TSPrint Print";
            this.Load += new EventHandler(this.TwPrintDialog_Load);
            this.ContainterForm.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
