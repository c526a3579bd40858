using System.Drawing;
using System.Windows.Forms;

namespace TWUIFramework.Controls
{
    /// <summary>
    /// A flat button; the confirm style is the blue one of a dialog's main action.
    /// </summary>
    public class TwButton : Button
    {
        private bool _confirmButtonStyle;

        public TwButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            ConfirmButtonStyle = false;
        }

        public bool ConfirmButtonStyle
        {
            get { return _confirmButtonStyle; }
            set
            {
                _confirmButtonStyle = value;
                BackColor = value ? Color.FromArgb(0, 120, 215) : Color.Silver;
                ForeColor = value ? Color.White : Color.Black;
                FlatAppearance.MouseOverBackColor = BackColor;
            }
        }
    }
}
