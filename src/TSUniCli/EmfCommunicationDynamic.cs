using System;
using TSAddinInCS;
using System.Runtime.InteropServices;

#if DYNAMIC_NEW

// note : comment out for debug
namespace TSUniCli
{
	public class EmfCommunicationDynamic : ComCommunicatorChannelListener
	{
		public EmfCommunicationDynamic(ComCommunicator comm,  UniCliComInterfaces.IComCommunicatorChannel ch)
			: base(comm, ch)
		{
		}

		public override void OnDataArrived(byte[] data)
		{
            TWLogging.ZalvaTra.Instance.Debug("OnDataArrived on " + this.GetType() + " " + this.Name + " size=" + data.Length, TWLogging.LogLevel.INFO, true);
            bool isRedirectedEMF = Name.Contains("TSPRDR");
			TSAddinInCS.ServerCommunication comm = TSAddinInCS.ServerCommunication.GetInstance(Name);
			byte[] buff = comm.HandleServerMessages(true, false, isRedirectedEMF, ref data, true, true);
			IntPtr pRxData = Marshal.AllocHGlobal(buff.Length);
			Marshal.Copy(buff, 0, pRxData, buff.Length);
			Send(pRxData, buff.Length);
			Marshal.FreeHGlobal(pRxData);
		}
	}
}
#endif
