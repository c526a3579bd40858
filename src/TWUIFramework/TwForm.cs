using System.Drawing;
using System.Windows.Forms;

namespace TWUIFramework.Forms
{
    /// <summary>
    /// The base of the add-in's dialogs: their controls sit in ContainterForm, which fills the
    /// form.
    /// </summary>
    public class TwForm : Form
    {
        protected UserControl ContainterForm;

        public TwForm()
        {
            ContainterForm = new UserControl();
            ContainterForm.Dock = DockStyle.Fill;
            ContainterForm.BackColor = Color.White;
            Controls.Add(ContainterForm);
            Font = new Font("Segoe UI", 9F);
        }
    }
}
