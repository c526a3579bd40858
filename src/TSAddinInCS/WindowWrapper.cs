/*
 * Wraps a raw window handle in IWin32Window so the handle can be passed wherever Windows Forms
 * expects an owner window.
 */
using System;
using System.Windows.Forms;

namespace TSAddinInCS
{
    public class WindowWrapper : IWin32Window
    {
        private IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        #region IWin32Window Members

        public IntPtr Handle
        {
            get { return _hwnd; }
        }

        #endregion
    }
}
