/*
 * Handles EMF channels: each arriving block goes to the server communication instance kept under
 * the channel's name, with the RDR flag set when the name contains TSPRDR.
 */
using System;
using System.Linq;
using UniCliComInterfaces;
using TWLogging;

namespace TSUniCli
{
	public class EmfCommunication : ComCommunicatorChannelListener
	{
		public EmfCommunication(ComCommunicator comm, IComCommunicatorChannel ch) : base(comm, ch) 
		{
		}

		public override void OnDataArrived(byte[] data)
		{
			ZalvaTra.Instance.Debug("OnDataArrived on " + this.GetType() + " " + Name + " size=" + data.Length);

            bool isRDR = Name.Contains("TSPRDR");
            TSAddinInCS.ServerCommunication.GetInstance(Name).HandleServerMessages(false, false, isRDR, ref data, true, true);
        }

	};
}
