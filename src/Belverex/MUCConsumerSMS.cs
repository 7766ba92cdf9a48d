/*
 * Sends SMS through the sms context and reports their delivery. SendSMS blocks until the matching
 * SendSMSResponse and returns the server's transaction id, or -1. A delivery report arrives later
 * as an UnsolicitedEventSMS and is raised through SMSDeleveryReportEvent with the same transaction
 * id, which links each report to its send.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Belverex
{
	public partial class MUCConsumer
	{
		/// <summary>
		/// Returns -1 on timeout, on a dropped link, or when Result is false. Otherwise it returns
		/// TransactionId, which must be present. From is sent only when it is not empty.
		/// </summary>
		public int SendSMS(string from, string to, string message)
		{
			ValidateSession();
			XElement xmlSendSMS = new XElement("SendSMSRequest",
				new XElement("To", to), new XElement("Message", message));
			if (!string.IsNullOrEmpty(from)) { xmlSendSMS.Add(new XElement("From", from)); }
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.sms, invokeId);
			xmlRoot.Add(xmlSendSMS);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(20)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				if (!(bool)xmlResult.Element("Result")) return -1;
				return (int)xmlResult.Element("TransactionId");
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return -1;
		}
		/// <summary>
		/// Same as SendSMS with no From element.
		/// </summary>
		public int SendSMS(string to, string message)
		{
			return SendSMS(null, to, message);
		}
		public IAsyncResult BeginSendSMS(string from, string to, string message, AsyncCallback callBack, object state)
		{
			Task<int> task = Task<int>.Factory.StartNew((_) => { return SendSMS(from, to, message); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public IAsyncResult BeginSendSMS(string to, string message, AsyncCallback callBack, object state)
		{
			return BeginSendSMS(null, to, message, callBack, state);
		}
		public int EndSendSMS(IAsyncResult ar)
		{
			try
			{
				Task<int> task = (Task<int>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Dispatches on the first child's name; unknown names are ignored and exceptions are
		/// logged.
		/// </summary>
		private void SMSContextXml(MUCConsumer state, XElement xmlRoot)
		{
			try
			{
				XElement xmlSMS = xmlRoot.Elements().First();
				switch (xmlSMS.Name.LocalName)
				{
					case "SendSMSResponse":
						SendSMSResponseXml(state, xmlSMS, xmlRoot);
						break;
					case "UnsolicitedEventSMS":
						UnsolicitedEventSMSXml(state, xmlSMS, xmlRoot);
						break;
				}
			}
			catch (Exception e)
			{
				ToTrace(TraceLevel.Error, "SMSContextXml - Type:" + e.GetType() + ", Exception:" + e.Message);
			}
		}
		private void SendSMSResponseXml(MUCConsumer state, XElement xmlSMS, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "SendSMSResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlSMS;
				outstandingMUCRequest.WaitEvent.Set();
			}
			else ToTrace(System.Diagnostics.TraceLevel.Error, "SendSMSResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}

		/// <summary>
		/// Payload of one delivery report; TransactionId matches a value returned by SendSMS.
		/// </summary>
		public class MUCSMSDeleveryReport
		{
			public readonly MUCConsumer Consumer;
			public readonly int TransactionId;
			public readonly bool Delivered;
			public readonly DateTime Timestamp = DateTime.Now;
			public Object Tag;

			public MUCSMSDeleveryReport(MUCConsumer consumer, int transactionId, bool delivered)
			{
				Consumer = consumer;
				TransactionId = transactionId;
				Delivered = delivered;
			}

			public override string ToString()
			{
				return TransactionId + "/" + Delivered + "@" + Timestamp;
			}
		}

		public event Action<MUCSMSDeleveryReport> SMSDeleveryReportEvent;
		void OnSMSDeleveryReportEvent(MUCSMSDeleveryReport report)
		{
			var handler = SMSDeleveryReportEvent; if (handler != null) { handler(report); }
		}
		/// <summary>
		/// Needs a DeleveryReport element with transactionId and delivered attributes; if one is
		/// missing the cast throws and SMSContextXml logs it.
		/// </summary>
		private void UnsolicitedEventSMSXml(MUCConsumer state, XElement xmlSMS, XElement xmlRoot)
		{
			OnSMSDeleveryReportEvent(new MUCSMSDeleveryReport(this,
				(int)xmlSMS.Element("DeleveryReport").Attribute("transactionId"),
				(bool)xmlSMS.Element("DeleveryReport").Attribute("delivered")));
		}
	}
}
