/*
 * Builds a modal dialog with a wrapping message label and a right-aligned row of buttons, one for
 * each DialogResult of the chosen button set. The first result gets the confirm style and answers
 * the Enter key. Show logs the text, shows the box and disposes of it once it closes, returning
 * the clicked button's result.
 */
using System.Drawing;
using System.Windows.Forms;
using TWUIFramework.Controls;

namespace TWUIFramework.Forms
{
    /// <summary>
    /// The add-in's message box, in the style of its dialogs.
    /// </summary>
    public class TwMessageBox : TwForm
    {
        private Label messageLabel;

        private TwMessageBox(string text, string caption, MessageBoxButtons buttons)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;

            messageLabel = new Label();
            messageLabel.Text = text;
            messageLabel.Location = new Point(17, 17);
            // A maximum height of 0 means no height limit, so AutoSize wraps long text at 460
            // pixels and lets the label grow downward.
            messageLabel.MaximumSize = new Size(460, 0);
            messageLabel.AutoSize = true;
            ContainterForm.Controls.Add(messageLabel);
            // The 34 covers the 17-pixel top margin and a 17-pixel gap; the client height adds the
            // 32-pixel button and a 17-pixel bottom margin. For a 20-pixel label, the buttons sit
            // at 54 and the client height is 103.
            int buttonTop = messageLabel.PreferredSize.Height + 34;
            ClientSize = new Size(494, buttonTop + 49);

            // Buttons are placed right to left from 477 (494 minus a 17-pixel margin), each 100
            // wide with a 6-pixel gap. For YesNoCancel this puts Cancel at 377, No at 271 and Yes
            // at 165, so the first result ends up leftmost.
            int right = 477;
            DialogResult[] results = GetResults(buttons);
            for (int i = results.Length - 1; i >= 0; i--)
            {
                TwButton button = new TwButton();
                button.ConfirmButtonStyle = i == 0;
                // The caption is the enum name, for example "OK" or "Retry".
                button.Text = results[i].ToString();
                // Setting DialogResult makes a click close the modal form with that result.
                button.DialogResult = results[i];
                button.Size = new Size(100, 32);
                button.Location = new Point(right - 100, buttonTop);
                right -= 106;
                ContainterForm.Controls.Add(button);
                if (i == 0)
                    AcceptButton = button;
            }
        }

        private static DialogResult[] GetResults(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                    return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo:
                    return new DialogResult[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel:
                    return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.RetryCancel:
                    return new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore:
                    return new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                default:
                    // Any other set, including OK, gives a single OK button.
                    return new DialogResult[] { DialogResult.OK };
            }
        }

        public string MessageText
        {
            get { return messageLabel.Text; }
        }

        public static DialogResult Show(string text)
        {
            return Show(text, "", MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult Show(string text, string caption)
        {
            return Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            TWLogging.ZalvaTra.Instance.Debug("TwMessageBox: " + caption + ": " + text);
            // Forms shown with ShowDialog are not disposed when they close, so the using block
            // disposes of the box after its result is read.
            using (TwMessageBox messageBox = new TwMessageBox(text, caption, buttons))
            {
                return messageBox.ShowDialog();
            }
        }
    }
}
