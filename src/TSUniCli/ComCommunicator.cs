/*
 * Connects named COM channels to managed listeners. When a channel opens, ComCommunicator reads
 * its name, picks a listener subclass by exact name or by name prefix, and keeps it in a list
 * guarded by a mutex. When the channel closes, the listener with that name is dropped. Each
 * listener registers itself with its channel, copies arriving bytes into a managed array and
 * passes them to its subclass. Outgoing data goes the other way: WriteOnChannel finds the listener
 * by name and writes through its channel.
 */
using System;
using UniCliComInterfaces;
using Microsoft.Win32;
using System.Diagnostics;
using TWLogging;

namespace TSUniCli
{
	public abstract class ComCommunicatorChannelListener : IComCommunicatorChannelListener
	
	{
		protected ComCommunicator communicator;
		protected volatile IComCommunicatorChannel channel;
		protected IntPtr chInterfacePtr = IntPtr.Zero;
	    public ComCommunicatorChannelListener(ComCommunicator comm, IComCommunicatorChannel ch)
		{
            ZalvaTra.Instance.Debug("ComCommunicatorChannelListener ctor ThreadApartmentState " + System.Threading.Thread.CurrentThread.GetApartmentState() + " channel=" + Name);
            communicator = comm;
			channel = ch;
            Name = GetChannelName(ch);

            System.Runtime.InteropServices.Marshal.AddRef(System.Runtime.InteropServices.Marshal.GetIUnknownForObject(channel));
            // Registration comes last, so communicator, channel and Name are already set when the
            // channel calls back into this listener.
            ch.SetListener(this);

		}
        ~ComCommunicatorChannelListener()
         {
         }

	    public string Name { get; internal set; }

	    public static string GetChannelName(IComCommunicatorChannel ch)
	    {
	        try
	        {	
				IntPtr bstrChName = System.Runtime.InteropServices.Marshal.StringToBSTR(""); //bstrChName = the char identifier of the com ((TSsend  - Send2Server, TSrecv- Recive from server...)
				
				ch.GetName(ref bstrChName);
				string s = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(bstrChName);
				// The returned BSTR is the caller's to free.
				System.Runtime.InteropServices.Marshal.FreeBSTR(bstrChName);

                return s;
	        }
            catch (Exception)
	        {
	            // A name that cannot be read becomes an empty string, which no test in
	            // OnOpenChannel matches, so that channel is rejected as unsupported.
	            return "";
	        }
		}
		#region IComCommunicatorChannelListener Members

		void IComCommunicatorChannelListener.OnDataArrived(IntPtr data, IntPtr len)
		{
            ZalvaTra.Instance.Debug("IComCommunicatorChannelListener.OnDataArrived size=" + len.ToInt32());

            // The pointer-sized length is narrowed to int for the array size and the copy, so the
            // subclass gets its own managed copy of the unmanaged buffer.
            uint l = (uint)len;
            byte[] bData = new byte[(int)l];
			System.Runtime.InteropServices.Marshal.Copy(data, bData, 0, (int)l);
			OnDataArrived(bData);
        }
        //IComCommunicatorChannel virtual functions calls	
        private void WriteOnChannel(IntPtr data, int len)
        {
            channel.Write(data, len);
        }

		public void Send(IntPtr data, int len)
		{
            ZalvaTra.Instance.Debug("Send on " + Name + " size=" + len);
            WriteOnChannel(data, len);
		}
		#endregion

		public abstract void OnDataArrived(byte[] data);
	};

    //Communicator interface between TWLDUniCli and TSClient or TSPdf
    public class ComCommunicator : IComCommunicator
	{		
		#region constants
		//channel names
		public const string ChannelNamereceive = "TSrecv";
		public const string ChannelNamesend = "TSsend";
		public const string ChannelNameService = "TScheck";
		public const string ChannelNameServiceEMF = "TSEMF";
		public const string ChannelNameServiceRDREMF = "TSPRDR";
		public const string CHANNEL_NAME_PDF = "TSPDFD";
		public const string CHANNEL_NAME_EMF = "TSEMFD";
		public const string CHANNEL_NAME_MAP_EMF = "TSPRDRD";
		
		#endregion

		#region members
		protected string name = "";
		/// <summary>
		/// Open listeners, searched by Name; every access in this class is made while holding
		/// s_mutex.
		/// </summary>
		System.Collections.Generic.List<ComCommunicatorChannelListener> listeners = new System.Collections.Generic.List<ComCommunicatorChannelListener>();
        /// <summary>
        /// An unnamed Mutex only serializes threads of this process and must be released by the
        /// thread that took it. Each WaitOne here is paired with a ReleaseMutex in a finally block.
        /// </summary>
        System.Threading.Mutex s_mutex = new System.Threading.Mutex();

		#endregion
		#region IComCommunicator Members
		public ComCommunicator()
		{
		}

		/// <summary>
		/// Exact names are tested before prefixes. "TSEMF" and "TSPRDR" get EmfCommunication, while
		/// "TSrecv", "TSsend" and "TScheck" get PdfCommunication. Otherwise "TSPDFD1" starts with
		/// TSPDFD and gets PdfCommunication, and "TSEMFD2" or "TSPRDRD3" get
		/// EmfCommunicationDynamic. Any other name throws, and the finally block still releases the
		/// mutex.
		/// </summary>
		void IComCommunicator.OnOpenChannel(IComCommunicatorChannel pCh)
		{
			try
			{
				s_mutex.WaitOne();
                ZalvaTra.Instance.Debug("OnOpenChannel " + ComCommunicatorChannelListener.GetChannelName(pCh));

                string name = ComCommunicatorChannelListener.GetChannelName(pCh);
                // On this client kind, a listener already kept under the same name is removed
                // first, so the new listener takes its place.
                if (TSAddinInCS.TSPrintAddin.IsEricomBlazeClient())
                {
                    DeleteOldListener(name);
                }
				if (name == TSUniCli.ComCommunicator.ChannelNameServiceEMF || name == TSUniCli.ComCommunicator.ChannelNameServiceRDREMF)
				{
					listeners.Add(new TSUniCli.EmfCommunication(this, pCh));
					return;
				}
				if (name == TSUniCli.ComCommunicator.ChannelNamereceive || name == TSUniCli.ComCommunicator.ChannelNamesend || name == TSUniCli.ComCommunicator.ChannelNameService)
				{
					listeners.Add(new TSUniCli.PdfCommunication(this, pCh, true));
					return;
				}
				if (name.StartsWith(CHANNEL_NAME_PDF))
				{
					listeners.Add(new TSUniCli.PdfCommunication(this, pCh, true));
					return;
				}
				if (name.StartsWith(CHANNEL_NAME_EMF) || name.StartsWith(CHANNEL_NAME_MAP_EMF))
				{
					listeners.Add(new TSUniCli.EmfCommunicationDynamic(this, pCh));
					return;
				}


				throw new ApplicationException("Unsupported channel!");
            }
			finally
			{
				s_mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Only the first listener with a matching Name is removed. Returning right after Remove
		/// means the foreach does not continue over the changed list. Callers hold s_mutex.
		/// </summary>
		private void DeleteOldListener(string chName)
		{
			foreach (ComCommunicatorChannelListener l in listeners)
			{
				if (l.Name == chName)
				{
                    ZalvaTra.Instance.Debug("Delete old listener for " + chName);
                    listeners.Remove(l);   
                    return;
				}
			}
		}

		void IComCommunicator.OnCloseChannel(IComCommunicatorChannel pCh)
		{
            // The listener and the server communication instance kept for this name are dropped,
            // so a channel reopened under the name is served by its new listener.
            string s = ComCommunicatorChannelListener.GetChannelName(pCh);
            ZalvaTra.Instance.Debug("OnCloseChannel " + s);
            try
            {
                s_mutex.WaitOne();
                DeleteOldListener(s);
            }
            finally
            {
                s_mutex.ReleaseMutex();
            }
            TSAddinInCS.ServerCommunication.DeleteInstance(s);
		}
        #endregion
        #region public members

		//try to find widch client  serves this channel name
        private ComCommunicatorChannelListener GetListener(string channelName)
        {

            ZalvaTra.Instance.Debug("GetListener " + channelName);
            try
            {
                s_mutex.WaitOne();
                foreach (ComCommunicatorChannelListener l in listeners)
                {
                    if (l.Name == channelName)
                    {
                        return l;
                    }
                }
                return null;


            }
            finally
            {
                s_mutex.ReleaseMutex();
            }
        }
		//channel use always synchronous method to write-call returns when the data was written
        //delegated from PDF and EMF communication...
        public void WriteOnChannel(string channelName, IntPtr data, uint len)
        {
            // The mutex is held only while searching, so Send runs outside it, and the uint length
            // is cast to int for the channel's Write.
            ComCommunicatorChannelListener c = GetListener(channelName);
            c.Send(data, (int)len);
        }
		#endregion
	}		
}
