/*
 * Shows a dialog that lists the installed printers and preselects the system default. When the
 * button is clicked, it saves the chosen local printer against the user-defined printer name
 * passed to the constructor, then closes with an OK result. The prompt text is localized before it
 * is formatted with that name. A separate static class holds process-wide string and integer
 * values.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Win32;
using TWUIFramework.Controls;
using System.Printing;
using System.Security.Policy;
using TSAddinInCS.PrintingHelper;
using System.Drawing.Printing;

namespace TSAddinInCS
{
    //=========================================================================
    public class TwSelectPrinter : TWUIFramework.Forms.TwForm
    {
        #region Members
        /// <summary>
        /// Used both in the prompt text and as the first argument when the selection is saved.
        /// </summary>
        string PrinterName = ""; 
        private IContainer components;
        private TwButton twButton1;
        private TwComboBox comboBoxPrinterList;
        private Label label1;

        #endregion

        #region Constructors

        public TwSelectPrinter(string printerName)
        {
            #region Designer
            InitializeComponent();
            #endregion
            // Set after InitializeComponent, which only wires up the Load handler, so the name is
            // ready before Load formats it into the prompt.
            PrinterName = printerName;
        }
        
        #endregion

        #region Event Handlers

        private void twButton1_Click(object sender, EventArgs e)
        {
            RegistryInfo rInfo = new RegistryInfo();
            rInfo.SetUserDefinedPrinter(PrinterName, comboBoxPrinterList.Text);

            // Setting DialogResult lets a ShowDialog caller read OK after Close ends the dialog.
            DialogResult = DialogResult.OK;
            this.Close();
        }

        private void ContainterForm_Load(object sender, EventArgs e)
        {
            TwLanguage.LanguageManager.TranslateControls(this,TwLanguage.RegistryLanguageProductId.TSPrintClient);
            // The constants are translated before label1's text is built from them, so the prompt
            // uses the translated format string.
            TwLanguage.LanguageManager.TranslateConstantClass(typeof(TextConstants), TwLanguage.RegistryLanguageProductId.TSPrintClient);

            // Any formatting exception is swallowed, which leaves the designer's default label
            // text in place.
            try { label1.Text = string.Format(TextConstants.PleaseSelectPrinterString, PrinterName); } catch (Exception) { }

            if (System.Drawing.Printing.PrinterSettings.InstalledPrinters != null)
            {
                // Clearing first means the list holds only the printers found on this load.
                comboBoxPrinterList.Items.Clear();

                foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    comboBoxPrinterList.Items.Add(printer);
                }

                // The default printer is preselected so that pressing the button without choosing
                // still saves a printer.
                String defaultPrinterName = TSAddinInCS.PrintingHelper.PrintingHelper.GetDefaultPrinter();
                        comboBoxPrinterList.Text = defaultPrinterName;
            }
        }

        #endregion


        #region Dispose and Designer Code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

       

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.twButton1 = new TWUIFramework.Controls.TwButton();
            this.comboBoxPrinterList = new TWUIFramework.Controls.TwComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.ContainterForm.SuspendLayout();
            this.SuspendLayout();
            //
            // ContainterForm
            //
            this.ContainterForm.BackColor = System.Drawing.Color.White;
            this.ContainterForm.ClientSize = new System.Drawing.Size(400, 167);
            this.ContainterForm.Controls.Add(this.label1);
            this.ContainterForm.Controls.Add(this.comboBoxPrinterList);
            this.ContainterForm.Controls.Add(this.twButton1);
            this.ContainterForm.Load += new System.EventHandler(this.ContainterForm_Load);
            //
            // twButton1
            //
            this.twButton1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(120)))), ((int)(((byte)(215)))));
            this.twButton1.ConfirmButtonStyle = true;
            this.twButton1.FlatAppearance.BorderSize = 0;
            this.twButton1.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(120)))), ((int)(((byte)(215)))));
            this.twButton1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.twButton1.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.twButton1.ForeColor = System.Drawing.Color.White;
            this.twButton1.Location = new System.Drawing.Point(211, 114);
            this.twButton1.Name = "twButton1";
            this.twButton1.Size = new System.Drawing.Size(164, 32);
            this.twButton1.TabIndex = 6;
            this.twButton1.Text = "Save Printer";
            this.twButton1.UseVisualStyleBackColor = false;
            this.twButton1.Click += new System.EventHandler(this.twButton1_Click);
            //
            // comboBoxPrinterList
            //
            this.comboBoxPrinterList.BackColor = System.Drawing.Color.Silver;
            this.comboBoxPrinterList.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.comboBoxPrinterList.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.comboBoxPrinterList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxPrinterList.DropDownWidth = 250;
            this.comboBoxPrinterList.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.comboBoxPrinterList.ForeColor = System.Drawing.SystemColors.ControlText;
            this.comboBoxPrinterList.FormattingEnabled = true;
            this.comboBoxPrinterList.ItemHeight = 26;
            this.comboBoxPrinterList.Location = new System.Drawing.Point(25, 76);
            this.comboBoxPrinterList.Name = "comboBoxPrinterList";
            this.comboBoxPrinterList.Size = new System.Drawing.Size(350, 32);
            this.comboBoxPrinterList.TabIndex = 7;
            //
            // label1
            //
            this.label1.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label1.Location = new System.Drawing.Point(25, 12);
            this.label1.MaximumSize = new System.Drawing.Size(350, 63);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(347, 53);
            this.label1.TabIndex = 8;
            this.label1.Tag = "LocalizationDisabled";
            this.label1.Text = "Please select the local printer to which the TSPrint User Defined printer \"Printe" +
    "r Name\" should automatically print.";
            //
            // TwSelectPrinter
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(402, 201);
            this.Name = "TwSelectPrinter";
            this.ShowIcon = false;
            this.Text = "TSPrint Select Printer";
            this.ContainterForm.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #endregion

    }


    //========================================================================
    class threadexchange
    {
        #region Members
        /// <summary>
        /// Every field is static, so all code in the process shares one copy of each; the strings
        /// start empty and the int starts at zero.
        /// </summary>
        public static string defaultprinter = string.Empty;
        public static string metodaispisa = string.Empty;
        public static string customprinter = string.Empty;
        public static string PrintingVersion = string.Empty;
        public static string PDFPassword = string.Empty;
        public static int OpenChannelSend = 0;
        public static String printingproperties = string.Empty;
        #endregion

    }
}
