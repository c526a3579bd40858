using System;
using System.Windows.Threading;
using TSAddinInCS;
using System.Windows;

#if DYNAMIC_NEW

// note : comment out for debug
namespace TSUniCli
{
	public class PdfCommunication : ComCommunicatorChannelListener
	{
		public PdfCommunication(ComCommunicator comm, UniCliComInterfaces.IComCommunicatorChannel ch, bool useDispatcher)
			: base(comm, ch)
		{
		}

		public override void OnDataArrived(byte[] data)
        {
            try
            {
                TWLogging.ZalvaTra.Instance.Debug("OnDataArrived on " + this.GetType() + " " + this.Name + " size=" + data.Length, TWLogging.LogLevel.INFO, true);

                TWLogging.ZalvaTra.Instance.Debug("Post Name() " + Name, TWLogging.LogLevel.INFO, true);
                TSAddinInCS.Unpacker unpackerQtPdf = new TSAddinInCS.Unpacker((uint) data.Length);
                TWLogging.ZalvaTra.Instance.Debug("Unpacker constructed", TWLogging.LogLevel.INFO, true);
                unpackerQtPdf.DataRecived(data);
                TWLogging.ZalvaTra.Instance.Debug("Post DataRecived", TWLogging.LogLevel.INFO, true);

                unpackerQtPdf.Unpack(Name.StartsWith("TSPDFD") ? Name : "TScheck", false);
                TWLogging.ZalvaTra.Instance.Debug("Post Unpack", TWLogging.LogLevel.INFO, true);
            }
            catch(Exception ex)
            {
                TWLogging.ZalvaTra.Instance.Debug("OnDataArrived Exception" + ex.Message, TWLogging.LogLevel.INFO, true);
            }
            
		}
	}
}
#endif
