using System.Windows.Forms;

namespace TSAddinInCS
{
    public class WindowPositionHandler
    {
        /// <summary>
        /// Shows the form modal, centred on the screen and on top of other windows.
        /// </summary>
        public DialogResult ShowDialogExt(Form form)
        {
            form.StartPosition = FormStartPosition.CenterScreen;
            form.TopMost = true;
            return form.ShowDialog();
        }
    }
}
