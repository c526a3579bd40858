// Stand-in: the remote-desktop client's channel component is a native COM component of its own
// that is not part of this project. These are the three interfaces of its contract that the
// add-in uses, written from the add-in's calls: the host hands an IComCommunicatorChannel to
// IComCommunicator.OnOpenChannel / OnCloseChannel, and calls the listener that the add-in
// registers on it whenever data arrives.
using System;

namespace UniCliComInterfaces
{
    /// <summary>
    /// The add-in's side: the host calls it when a named channel opens or closes.
    /// </summary>
    public interface IComCommunicator
    {
        void OnOpenChannel(IComCommunicatorChannel pCh);
        void OnCloseChannel(IComCommunicatorChannel pCh);
    }

    /// <summary>
    /// One named channel of the host.
    /// </summary>
    public interface IComCommunicatorChannel
    {
        void SetListener(IComCommunicatorChannelListener listener);
        /// <summary>
        /// Hands back the channel name as a BSTR, which the caller frees.
        /// </summary>
        void GetName(ref IntPtr name);
        void Write(IntPtr data, int len);
    }

    /// <summary>
    /// Registered on a channel; called once for every buffer that arrives on it.
    /// </summary>
    public interface IComCommunicatorChannelListener
    {
        void OnDataArrived(IntPtr data, IntPtr len);
    }
}
