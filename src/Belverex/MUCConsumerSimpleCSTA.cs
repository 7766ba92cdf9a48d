/*
 * Tracks call state for the simplecsta context. MakeCall and ClearCall responses are routed to
 * their waiting requests by invokeId. Unsolicited Originated, Established and ConnectionCleared
 * notices become SimpleCSTAStateChanged events, with the latest kept in SimpleCSTAState;
 * CloseStream also raises ConnectionCleared when the link drops.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace Belverex
{
	public partial class MUCConsumer
	{
		public enum MUCSimpleCallState { Originated = 0, Established, ConnectionCleared }
		public class MUCSimpleCSTAStateChangedEvent
		{
			public readonly MUCConsumer Consumer;
			public readonly MUCSimpleCallState CallState;
			public readonly DateTime Timestamp = DateTime.Now;
			public Object Tag;

			public MUCSimpleCSTAStateChangedEvent(MUCConsumer consumer, MUCSimpleCallState callState)
			{
				Consumer = consumer;
				CallState = callState;
			}

			public override string ToString()
			{
				return CallState + "@" + Timestamp;
			}
		}
		/// <summary>
		/// Null until the first call-state event. It is updated before the event is raised, so
		/// handlers read the new value.
		/// </summary>
		public MUCSimpleCSTAStateChangedEvent SimpleCSTAState { get; set; }
		public event Action<MUCSimpleCSTAStateChangedEvent> SimpleCSTAStateChanged;
		private void OnSimpleCSTAStateChanged(MUCSimpleCSTAStateChangedEvent state)
		{
			SimpleCSTAState = state;
			var handler = SimpleCSTAStateChanged; if (handler != null) { handler(state); }
		}

		/// <summary>
		/// Dispatches on the first child's name; unknown names are ignored and exceptions are
		/// logged.
		/// </summary>
		private void SimpleCSTAContextXml(MUCConsumer state, XElement xmlRoot)
		{
			try
			{
				XElement xmlSimpleCSTA = xmlRoot.Elements().First();
				switch (xmlSimpleCSTA.Name.LocalName)
				{
					case "MakeCallResponse":
						MakeCallResponseXml(state, xmlSimpleCSTA, xmlRoot);
						break;
					case "ClearCallResponse":
						ClearCallResponseXml(state, xmlSimpleCSTA, xmlRoot);
						break;
					case "UnsolicitedEventCSTA":
						UnsolicitedEventSimpleCSTAXml(state, xmlSimpleCSTA, xmlRoot);
						break;
				}
			}
			catch (Exception e)
			{
				ToTrace(TraceLevel.Error, "SimpleCSTAContextXml - Type:" + e.GetType() + ", Exception:" + e.Message);
			}
		}

		/// <summary>
		/// Completes MakeCall by invokeId; the caller reads Result from the stored element.
		/// </summary>
		private void MakeCallResponseXml(MUCConsumer state, XElement xmlSimpleCSTA, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "MakeCallResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlSimpleCSTA;
				outstandingMUCRequest.WaitEvent.Set();
			}
			else ToTrace(System.Diagnostics.TraceLevel.Error, "MakeCallResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}

		/// <summary>
		/// Completes ClearCall by invokeId.
		/// </summary>
		private void ClearCallResponseXml(MUCConsumer state, XElement xmlSimpleCSTA, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "ClearCallResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlSimpleCSTA;
				outstandingMUCRequest.WaitEvent.Set();
			}
			else ToTrace(System.Diagnostics.TraceLevel.Error, "ClearCallResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}

		/// <summary>
		/// The name of the first child selects the call state, and other names are ignored. With no
		/// child at all, First throws and SimpleCSTAContextXml logs it.
		/// </summary>
		private void UnsolicitedEventSimpleCSTAXml(MUCConsumer state, XElement xmlSimpleCSTA, XElement xmlRoot)
		{
			XElement xmlUnsolicit = xmlSimpleCSTA.Elements().First();
			switch (xmlUnsolicit.Name.LocalName)
			{
				case "Originated":
					OnSimpleCSTAStateChanged(new MUCSimpleCSTAStateChangedEvent(this, MUCSimpleCallState.Originated));
					break;
				case "Established":
					OnSimpleCSTAStateChanged(new MUCSimpleCSTAStateChangedEvent(this, MUCSimpleCallState.Established));
					break;
				case "ConnectionCleared":
					OnSimpleCSTAStateChanged(new MUCSimpleCSTAStateChangedEvent(this, MUCSimpleCallState.ConnectionCleared));
					break;
				default:
					break;
			}
		}
	}
}
