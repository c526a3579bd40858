/*
 * Shows a modal dialog that lets the user pick one of the locally installed printers and returns
 * the chosen name to the caller. ShowPrinterSelection clears the stored choice and then blocks on
 * ShowDialog. While the dialog is shown, the Load handler fills the drop-down list and preselects
 * the default printer. Save copies the list text into selectedprinter and Cancel clears it, so an
 * empty result means no choice was made.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;

using TWUIFramework.Controls;
using TWUIFramework.Forms;
using TSAddinInCS.PrintingHelper;

namespace TSAddinInCS
{
    public class ChangePrinterDialog : TwForm
    {
        private System.ComponentModel.IContainer components;
        private TwButton twButton2;
        private TwButton twButton1;
        private TwComboBox printerListComboBox;
        
        // Holds the printer selected
        private string selectedprinter = "";

        // Constructor
        public ChangePrinterDialog()
        {
            InitializeComponent();
        }

        // Form load
        private void ChangePrinterDialog_Load(object sender, EventArgs e)
        {
            // Translate the form
            TwLanguage.LanguageManager.TranslateControls(this, TwLanguage.RegistryLanguageProductId.TSPrintClient);
            TwLanguage.LanguageManager.TranslateConstantClass(typeof(TextConstants), TwLanguage.RegistryLanguageProductId.TSPrintClient);
            
            // Check if there is any printers installed
            if (PrinterSettings.InstalledPrinters != null)
            {
                // There are printers to add to the combobox
                printerListComboBox.Items.Clear();
                // Each installed printer name becomes one list entry, in the order the system
                // reports them.
                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    printerListComboBox.Items.Add(printerName);
                }

                // Set the selected item
                printerListComboBox.Text = PrintingHelper.PrintingHelper.GetDefaultPrinter();
            }
        }

        // Show the dialog
        public string ShowPrinterSelection(IWin32Window window)
        {
            // Show the dialog; a choice from an earlier showing does not count
            this.selectedprinter = "";
            // Blocks until a button handler calls Close or the user closes the window; closing
            // from the title bar leaves the field empty, the same as Cancel.
            ShowDialog(window);

            // Return the selected printer
            return this.selectedprinter;
        }

        // Cancel button
        private void twButton1_Click(object sender, EventArgs e)
        {
            // Just set the printer to blank string and close the form
            this.selectedprinter = "";
            this.Close();
        }

        // Save button
        private void twButton2_Click(object sender, EventArgs e)
        {
            // Set the selected printer and close
            this.selectedprinter = printerListComboBox.Text;
            // With no item selected the text is empty, so the caller cannot tell this apart from a
            // cancel.
            this.Close();
        }

        #region Private methods

        protected override void Dispose(bool disposing)
        {
            // components stays null here because InitializeComponent never creates it, so this
            // check skips disposing it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Init dialog
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChangePrinterDialog));
            this.printerListComboBox = new TWUIFramework.Controls.TwComboBox();
            this.twButton1 = new TWUIFramework.Controls.TwButton();
            this.twButton2 = new TWUIFramework.Controls.TwButton();
            this.ContainterForm.SuspendLayout();
            this.SuspendLayout();
            // 
            // ContainterForm
            // 
            this.ContainterForm.BackColor = System.Drawing.Color.White;
            this.ContainterForm.ClientSize = new System.Drawing.Size(380, 104);
            this.ContainterForm.Controls.Add(this.twButton2);
            this.ContainterForm.Controls.Add(this.twButton1);
            this.ContainterForm.Controls.Add(this.printerListComboBox);
            // 
            // printerListComboBox
            // 
            this.printerListComboBox.BackColor = System.Drawing.Color.Silver;
            this.printerListComboBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.printerListComboBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawVariable;
            this.printerListComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.printerListComboBox.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.printerListComboBox.ForeColor = System.Drawing.SystemColors.ControlText;
            this.printerListComboBox.FormattingEnabled = true;
            this.printerListComboBox.ItemHeight = 26;
            this.printerListComboBox.Location = new System.Drawing.Point(17, 17);
            this.printerListComboBox.Name = "printerListComboBox";
            this.printerListComboBox.Size = new System.Drawing.Size(347, 32);
            this.printerListComboBox.TabIndex = 3;
            // 
            // twButton1
            // 
            this.twButton1.BackColor = System.Drawing.Color.Silver;
            this.twButton1.ConfirmButtonStyle = false;
            this.twButton1.FlatAppearance.BorderSize = 0;
            this.twButton1.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Silver;
            this.twButton1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.twButton1.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.twButton1.ForeColor = System.Drawing.Color.Black;
            this.twButton1.Location = new System.Drawing.Point(264, 55);
            this.twButton1.Name = "twButton1";
            this.twButton1.Size = new System.Drawing.Size(100, 32);
            this.twButton1.TabIndex = 4;
            this.twButton1.Text = "Cancel";
            this.twButton1.UseVisualStyleBackColor = false;
            this.twButton1.Click += new System.EventHandler(this.twButton1_Click);
            // 
            // twButton2
            // 
            this.twButton2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(120)))), ((int)(((byte)(215)))));
            this.twButton2.ConfirmButtonStyle = true;
            this.twButton2.FlatAppearance.BorderSize = 0;
            this.twButton2.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(120)))), ((int)(((byte)(215)))));
            this.twButton2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.twButton2.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.twButton2.ForeColor = System.Drawing.Color.White;
            this.twButton2.Location = new System.Drawing.Point(158, 55);
            this.twButton2.Name = "twButton2";
            this.twButton2.Size = new System.Drawing.Size(100, 32);
            this.twButton2.TabIndex = 5;
            this.twButton2.Text = "Save";
            this.twButton2.UseVisualStyleBackColor = false;
            this.twButton2.Click += new System.EventHandler(this.twButton2_Click);
            // 
            // ChangePrinterDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(382, 138);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ChangePrinterDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Select Local Printer";
            this.Load += new System.EventHandler(this.ChangePrinterDialog_Load);
            this.ContainterForm.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
