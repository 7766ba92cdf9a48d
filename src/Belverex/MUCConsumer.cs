using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using static MUC.Common.FileLogging;

namespace Belverex
{
	public partial class MUCConsumer
	{
		/// <summary>
		/// Number of bytes asked for in each socket read; it is also the starting capacity of the
		/// receive StringBuilder.
		/// </summary>
		private const int BufferSize = 16384;
		/// <summary>
		/// Given in seconds and used twice: as the watchdog timer's first delay and period, and as
		/// the silence threshold that the timer checks against.
		/// </summary>
		private const int WatchdogInterval = 150;
		/// <summary>
		/// Serialises WriteStream and WriteStreamSync so that the bytes of two outgoing messages
		/// are not interleaved on the stream.
		/// </summary>
		private readonly object _writeStreamSyncRoot = new object();
		/// <summary>
		/// Every message on the stream ends with this tag; the receive buffer is split after each
		/// occurrence of it.
		/// </summary>
		private const string MUCMessageEndTag = "</MUCMessage>";
		/// <summary>
		/// Default port only; Start overwrites it on the first call.
		/// </summary>
		private int _serviceTcp = 5310;

		/// <summary>
		/// Count of Start calls not yet matched by Stop. The connection is opened when it goes from
		/// 0 to 1 and closed when it returns to 0, and CloseStream arms a reconnect only while it
		/// is above 0.
		/// </summary>
		private int _referenceCount = 0;
		public override string ToString()
		{
			return String.Concat("MUCConsumer(", _serviceIp, ":", _serviceTcp, ")");
		}
		public string ServiceIp { get { return _serviceIp; } }
		public int ServiceTcp { get { return _serviceTcp; } }
		/// <summary>
		/// Guards _mucConnectionState. Callback, timer and caller threads all read or change the
		/// state.
		/// </summary>
		private readonly object _mucConnectionStateSyncRoot = new object();
		private string _serviceIp = null;
		private MUCConnectionState _mucConnectionState = MUCConnectionState.Closed;
		/// <summary>
		/// TranslateXml sets this for every parsed message, and the watchdog measures silence from
		/// it.
		/// </summary>
		private DateTime _lastReceived = DateTime.MinValue;
		/// <summary>
		/// One-shot reconnect timer; null means no retry is pending. CloseStream tests for null so
		/// that only one retry is armed at a time.
		/// </summary>
		private Timer _retryConnectionTimer = null;
		private bool _useRetryConnectionTimer = true;
		/// <summary>
		/// Delay before a reconnect. It starts as the Start argument and is replaced by the
		/// server's Reconnect value in AuthenticationInformation and SessionTerminateRequest
		/// messages.
		/// </summary>
		private int _retryConnectionInSec = 30;
		private int _userRetryConnectionInSec = 30;
		private TcpClient _clientSocket = null;
		private NetworkStream _clientStream = null;
		/// <summary>
		/// A new buffer, StringBuilder and Decoder are made for each connection in ConnectCallBack.
		/// The Decoder keeps the bytes of a UTF-8 character that is split across two reads until
		/// the next read completes it.
		/// </summary>
		private byte[] _netStreamBuffer = null;
		private StringBuilder _netStreamBufferReceiver = null;
		private Decoder _netStreamDecoder = null;
		private Timer _watchdogTimer = null;
		private string _mucServiceName;
		private string _mucServiceVersion;
		public System.Diagnostics.TraceLevel TraceLevel { get; set; }
		/// <summary>
		/// Writes a trace line only when TraceLevel is not Off and is at least as verbose as
		/// infoLevel. For example, with TraceLevel set to Info, Error, Warning and Info messages
		/// pass and Verbose messages are dropped.
		/// </summary>
		private void ToTrace(System.Diagnostics.TraceLevel infoLevel, string message)
		{
			if (TraceLevel == TraceLevel.Off) return;
			if (TraceLevel >= infoLevel)
			{ MUC.Common.FileLogging.Log.ProgramTraceLog(infoLevel, this.ToString(), message); }
		}

		/// <summary>
		/// Only the call that raises the count from 0 to 1 stores the address, port and retry
		/// settings and starts connecting. Later calls only add to the count, and their arguments
		/// are ignored.
		/// </summary>
		public void Start(string serviceIp, int serviceTcp = 5310, bool autoReconnect = true, int retryConnectionInSec = 30)
		{
			if (Interlocked.Increment(ref _referenceCount) == 1)
			{
				_serviceIp = serviceIp;
				_serviceTcp = serviceTcp;
				_retryConnectionInSec = retryConnectionInSec;
				_userRetryConnectionInSec = retryConnectionInSec;
				_useRetryConnectionTimer = autoReconnect;
				ToTrace(System.Diagnostics.TraceLevel.Info, "Fire up MUCConsumer");
				Connect();
			}
		}

		/// <summary>
		/// The check against 0 keeps extra Stop calls from pushing the count below zero. Only the
		/// call that brings it back to 0 runs Close.
		/// </summary>
		public void Stop()
		{
			if (_referenceCount > 0)
			{
				if (Interlocked.Decrement(ref _referenceCount) == 0)
				{
					ToTrace(System.Diagnostics.TraceLevel.Info, "Shutdown MUCConsumer");
					Close();
				}
			}
		}

		/// <summary>
		/// Raised synchronously on whichever thread changes the state: the caller of Start or Stop,
		/// a socket callback thread, or a timer thread.
		/// </summary>
		public event Action<MUCConnectionStateChangedEvent> ConnectionStateChanged;
		private void OnConnectionStateChanged(MUCConnectionStateChangedEvent state)
		{
			// The handler is copied to a local first, so an unsubscribe between the null test and
			// the call cannot cause a null reference.
			var handler = ConnectionStateChanged; if (handler != null) { handler(state); }
		}

		/// <summary>
		/// Payload of ConnectionStateChanged. Timestamp is taken when the object is built, which is
		/// just after the state was set.
		/// </summary>
		public class MUCConnectionStateChangedEvent
		{
			public readonly MUCConsumer Consumer;
			public readonly MUCConnectionState ConnectionState;
			public readonly DateTime Timestamp = DateTime.Now;
			public Object Tag;

			public MUCConnectionStateChangedEvent(MUCConsumer consumer, MUCConnectionState connectionState)
			{
				Consumer = consumer;
				ConnectionState = connectionState;
			}

			public override string ToString()
			{
				return ConnectionState + "@" + Timestamp;
			}
		}

		/// <summary>
		/// Public read-only view of the connection state, taken under the state lock.
		/// </summary>
		public MUCConnectionState ConnectionState
		{
			get
			{
				lock (_mucConnectionStateSyncRoot)
				{
					return _mucConnectionState;
				}
			}
		}

		/// <summary>
		/// Each get and each set takes the lock on its own, so a test followed by a set, as in
		/// Connect, is two separate steps and not one atomic change.
		/// </summary>
		private MUCConnectionState SetGetConnectionState
		{
			get
			{
				lock (_mucConnectionStateSyncRoot)
				{
					return _mucConnectionState;
				}
			}
			set
			{
				lock (_mucConnectionStateSyncRoot)
				{
					_mucConnectionState = value;
				}
			}
		}

		/// <summary>
		/// Starts connecting only from Closed; the Connecting state makes a second call return at
		/// once. The connect finishes in ConnectCallBack, with this object as the async state. If
		/// BeginConnect throws at once, CloseStream finds the state Connecting, moves it to Broken
		/// and arms a retry.
		/// </summary>
		private void Connect()
		{
			if (SetGetConnectionState != MUCConnectionState.Closed) return;
			ToTrace(System.Diagnostics.TraceLevel.Info, "Start connecting to " + _serviceIp + ":" + _serviceTcp);
			SetGetConnectionState = MUCConnectionState.Connecting;
			OnConnectionStateChanged(new MUCConnectionStateChangedEvent(this, SetGetConnectionState));
			try
			{
				_clientSocket = new TcpClient();
				_clientSocket.BeginConnect(_serviceIp, _serviceTcp, new AsyncCallback(ConnectCallBack), this);
			}
			catch (Exception e)
			{
				ToTrace(System.Diagnostics.TraceLevel.Error, "Connect - Exception " + e.Message + " [" + _serviceIp + ":" + _serviceTcp + "]");
				CloseStream(this);
			}
		}

		/// <summary>
		/// Full shutdown, used by Stop and by a server terminate that carries Reconnect -1. Both
		/// timers are disposed first so that neither a retry nor the watchdog can restart the
		/// connection. The terminate message then goes out, the state becomes Closed, the stream
		/// and socket are closed, and every waiting request is released.
		/// </summary>
		private void Close()
		{
			try
			{
				if (_retryConnectionTimer != null)
				{
					_retryConnectionTimer.Dispose();
					_retryConnectionTimer = null;
				}
				if (_watchdogTimer != null)
				{
					_watchdogTimer.Dispose();
					_watchdogTimer = null;
				}
				ToTrace(System.Diagnostics.TraceLevel.Info, "Close connection to " + _serviceIp + ":" + _serviceTcp);
				// Runs before the stream is closed so the terminate message can still be written.
				// The synchronous write makes sure it has been handed to the stream before Close
				// goes on.
				SessionTerminateRequestXml("Shutdown", "Connection has been closed");
				// The event fires only when the state really changes, so calling Close on an
				// already closed consumer raises nothing.
				if (SetGetConnectionState != MUCConnectionState.Closed)
				{
					SetGetConnectionState = MUCConnectionState.Closed;
					OnConnectionStateChanged(new MUCConnectionStateChangedEvent(this, SetGetConnectionState));
				}
				if (_clientStream != null)
				{
					_clientStream.Close();
				}
				if (_clientSocket != null)
				{
					_clientSocket.Close();
				}
				// Each waiter wakes with Tag still null. Its Wait returns true, but the null Tag
				// sends it to its failure return, so it does not sit out its full timeout.
				foreach (var outstandingMUCRequest in _outstandingMUCRequests)
				{
					outstandingMUCRequest.Value.WaitEvent.Set();
				}
				_outstandingMUCRequests.Clear();
			}
			catch (ObjectDisposedException) { }
			catch (Exception e)
			{
				ToTrace(System.Diagnostics.TraceLevel.Error, "Close - Exception " + e.Message + " [" + _serviceIp + ":" + _serviceTcp + "]");
			}
		}

		/// <summary>
		/// Handles a lost connection. It returns at once when the state is Closed or Broken, so a
		/// read error, the watchdog and a failed connect together lead to one teardown. The state
		/// reaches Broken, and a retry is armed, only while _referenceCount is above 0 and no retry
		/// is pending. Otherwise it keeps its previous value.
		/// </summary>
		private void CloseStream(MUCConsumer state)
		{
			if (SetGetConnectionState == MUCConnectionState.Closed || SetGetConnectionState == MUCConnectionState.Broken) return;
			if (_watchdogTimer != null)
			{
				_watchdogTimer.Dispose();
				_watchdogTimer = null;
			}
			try
			{
				if (state._clientStream != null)
				{
					state._clientStream.Close();
				}
				if (state._clientSocket != null)
				{
					state._clientSocket.Close();
				}
			}
			catch (ObjectDisposedException) { }
			catch (Exception e)
			{
				ToTrace(System.Diagnostics.TraceLevel.Error, "Close - exception " + e.Message + " [" + _serviceIp + ":" + _serviceTcp + "]");
			}
			// Waiting requests are released with no reply, so their callers return failure values
			// at once.
			foreach (var outstandingMUCRequest in _outstandingMUCRequests)
			{
				outstandingMUCRequest.Value.WaitEvent.Set();
			}
			_outstandingMUCRequests.Clear();
			// Listeners to call state get ConnectionCleared whenever the link drops, even without
			// a server notice, because no call can go on over a closed socket.
			OnSimpleCSTAStateChanged(new MUCSimpleCSTAStateChangedEvent(this, MUCConsumer.MUCSimpleCallState.ConnectionCleared));
			// A reconnect is scheduled only while some caller still holds a Start and no retry
			// timer exists yet.
			if (state._retryConnectionTimer == null && state._referenceCount > 0)
			{
				if (SetGetConnectionState != MUCConnectionState.Broken)
				{
					SetGetConnectionState = MUCConnectionState.Broken;
					OnConnectionStateChanged(new MUCConnectionStateChangedEvent(state, SetGetConnectionState));
				}
				if (state._useRetryConnectionTimer)
				{
					ToTrace(System.Diagnostics.TraceLevel.Info, "Retry connection " + state._serviceIp + ":" + state._serviceTcp + " in " + _retryConnectionInSec + " sec");
					// A period of -1 ms means the timer fires once. For example, with the default
					// 30 the connection is retried once after 30 seconds, and if that try fails a
					// new timer is armed from CloseStream.
					state._retryConnectionTimer = new Timer(RetryConnection, state, TimeSpan.FromSeconds(_retryConnectionInSec), TimeSpan.FromMilliseconds(-1));
				}
				else { ToTrace(System.Diagnostics.TraceLevel.Info, "No retry connection " + state._serviceIp + ":" + state._serviceTcp); }
			}
		}

		/// <summary>
		/// Creates the watchdog at most once per connection. Its first check comes after
		/// WatchdogInterval seconds, and it repeats at the same interval.
		/// </summary>
		private void StartWatchdogTimer()
		{
			if (_watchdogTimer == null)
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "Start Watchdog Timer in " + TimeSpan.FromSeconds(WatchdogInterval));
				_watchdogTimer = new Timer(WatchdogTimer, this, TimeSpan.FromSeconds(WatchdogInterval), TimeSpan.FromSeconds(WatchdogInterval));
			}
		}
		/// <summary>
		/// Measures the time since the last parsed message. For example, if a message came 100 s
		/// before the check, 100 &lt; 150 and nothing happens; at 160 s the timer disposes itself
		/// and drops the link. Because the period equals the threshold, a link that falls silent
		/// just after a check is caught only at the next check but one, up to almost 300 s later.
		/// </summary>
		private void WatchdogTimer(Object stateInfo)
		{
			MUCConsumer state = (MUCConsumer)stateInfo;
			TimeSpan d = DateTime.Now - state._lastReceived;
			if (d.TotalSeconds >= WatchdogInterval)
			{
				ToTrace(System.Diagnostics.TraceLevel.Error, "No data received for " + d.TotalSeconds + ", restart connection to " + _serviceIp + ":" + _serviceTcp);
				if (state._watchdogTimer != null)
				{
					state._watchdogTimer.Dispose();
					state._watchdogTimer = null;
				}
				state.CloseStream(state);
			}
		}
		/// <summary>
		/// Timer callback for a reconnect. It disposes and clears the one-shot timer before
		/// reconnecting, so that CloseStream, which tests for null, can arm a fresh timer if this
		/// attempt fails.
		/// </summary>
		private void RetryConnection(Object stateInfo)
		{
			MUCConsumer state = (MUCConsumer)stateInfo;
			if (state._retryConnectionTimer != null)
			{
				state._retryConnectionTimer.Dispose();
				state._retryConnectionTimer = null;
			}
			RetryConnect(state);
		}
		/// <summary>
		/// Acts only when the state is still Broken. If Close ran in the meantime and set Closed,
		/// the retry does nothing. Each attempt uses a new TcpClient, because the old one was
		/// closed in CloseStream.
		/// </summary>
		private void RetryConnect(MUCConsumer state)
		{
			if (SetGetConnectionState == MUCConnectionState.Broken)
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "Retrying connection to " + state._serviceIp + ":" + state._serviceTcp);
				SetGetConnectionState = MUCConnectionState.Connecting;
				OnConnectionStateChanged(new MUCConnectionStateChangedEvent(state, SetGetConnectionState));
				try
				{
					state._clientSocket = new TcpClient();
					state._clientSocket.BeginConnect(state._serviceIp, state._serviceTcp, new AsyncCallback(ConnectCallBack), state);
				}
				catch (Exception e)
				{
					ToTrace(System.Diagnostics.TraceLevel.Error, "RetryConnection - Exception " + e.Message + " [" + state._serviceIp + ":" + state._serviceTcp + "]");
					CloseStream(this);
				}
			}
		}

		/// <summary>
		/// Completion for both Connect and RetryConnect. A null Client means the socket was closed
		/// in the meantime, and the method returns. A failed connect surfaces as a SocketException
		/// from EndConnect and goes to CloseStream, which arms the next retry. On success the state
		/// becomes Open before the first read is issued, and the watchdog is started.
		/// </summary>
		private void ConnectCallBack(IAsyncResult ar)
		{
			MUCConsumer state = (MUCConsumer)ar.AsyncState;
			if (state._clientSocket.Client == null) return;
			try
			{
				state._clientSocket.EndConnect(ar);
				state._clientStream = state._clientSocket.GetStream();
				// Fresh receive objects per connection mean a partial message or partial UTF-8
				// sequence left from an earlier connection is not joined to new data.
				state._netStreamBuffer = new byte[BufferSize];
				state._netStreamBufferReceiver = new StringBuilder(BufferSize);
				state._netStreamDecoder = Encoding.UTF8.GetDecoder();
				SetGetConnectionState = MUCConnectionState.Open;
				OnConnectionStateChanged(new MUCConnectionStateChangedEvent(state, SetGetConnectionState));
				state._clientStream.BeginRead(state._netStreamBuffer, 0, BufferSize, new AsyncCallback(ReadStreamCallBack), state);
				ToTrace(System.Diagnostics.TraceLevel.Info, "Connected to " + state._serviceIp + ":" + state._serviceTcp);
				StartWatchdogTimer();
			}
			catch (ObjectDisposedException) { }
			catch (SocketException e)
			{
				ToTrace(System.Diagnostics.TraceLevel.Error, "ConnectCallBack - Exception " + e.Message + " [" + state._serviceIp + ":" + state._serviceTcp + "]");
				CloseStream(state);
			}
		}

		/// <summary>
		/// Used only for trace output. It replaces the text of every LoginWord element with five
		/// asterisks, so "&lt;LoginWord&gt;abc&lt;/LoginWord&gt;" is logged as
		/// "&lt;LoginWord&gt;*****&lt;/LoginWord&gt;". A null message stays null.
		/// </summary>
		private static string MaskLoginWord(string message)
		{
			if (message == null) return null;
			return Regex.Replace(message, "<LoginWord>[^<]*</LoginWord>", "<LoginWord>*****</LoginWord>");
		}

		/// <summary>
		/// Blocking write under the write lock; Close uses it for its terminate message. With no
		/// stream it returns without writing, and write errors are logged and not thrown.
		/// </summary>
		private void WriteStreamSync(string message)
		{
			lock (_writeStreamSyncRoot)
			{
				if (_clientStream == null) return;
				ToTrace(System.Diagnostics.TraceLevel.Verbose, "Sending message [" + MaskLoginWord(message) + "] to " + _serviceIp + ":" + _serviceTcp);
				try
				{
					byte[] data = Encoding.UTF8.GetBytes(message);
					_clientStream.Write(data, 0, data.Length);
				}
				catch (Exception e)
				{
					ToTrace(System.Diagnostics.TraceLevel.Error, "WriteStreamSync - Exception " + e.Message + " [" + _serviceIp + ":" + _serviceTcp + "]");
				}
			}
		}

		/// <summary>
		/// Starts an asynchronous write. The lock covers only starting the write and not its
		/// completion. Any exception, including one raised when no stream exists yet, is only
		/// logged, so a waiting request then ends through its timeout.
		/// </summary>
		private void WriteStream(MUCConsumer state, string message)
		{
			lock (_writeStreamSyncRoot)
			{
				ToTrace(System.Diagnostics.TraceLevel.Verbose, "Sending message [" + MaskLoginWord(message) + "] to " + _serviceIp + ":" + _serviceTcp);
				try
				{
					byte[] data = Encoding.UTF8.GetBytes(message);
					state._clientStream.BeginWrite(data, 0, data.Length, new AsyncCallback(WriteStreamCallBack), state);
				}
				catch (Exception e)
				{
					ToTrace(System.Diagnostics.TraceLevel.Error, "WriteStream - Exception " + e.Message + " [" + state._serviceIp + ":" + state._serviceTcp + "]");
				}
			}
		}

		/// <summary>
		/// Finishes a write started by WriteStream. ObjectDisposedException from a stream that was
		/// closed meanwhile is ignored.
		/// </summary>
		private void WriteStreamCallBack(IAsyncResult ar)
		{
			MUCConsumer state = (MUCConsumer)ar.AsyncState;
			try
			{
				state._clientStream.EndWrite(ar);
			}
			catch (ObjectDisposedException) { }
			catch (Exception e)
			{
				ToTrace(System.Diagnostics.TraceLevel.Error, "WriteStreamCallBack - Exception " + e.Message + " [" + state._serviceIp + ":" + state._serviceTcp + "]");
			}
		}

		/// <summary>
		/// Each completion decodes the new bytes, takes out every complete message, and only then
		/// issues the next read, so at most one read is pending. Message handlers and the events
		/// they raise run on this thread before more data is read. A handler that calls a blocking
		/// request method returns only after that method's timeout, because the reply cannot be
		/// read until the handler finishes.
		/// </summary>
		private void ReadStreamCallBack(IAsyncResult ar)
		{
			MUCConsumer state = (MUCConsumer)ar.AsyncState;
			try
			{
				int bytesRead = state._clientStream.EndRead(ar);
				// A read of 0 bytes means the remote side closed the connection, so it is treated
				// like a read error.
				if (bytesRead > 0)
				{
					// GetMaxCharCount gives an upper bound for the array size. GetChars returns
					// the number of characters actually produced, which can be lower, for example
					// when the last bytes are an incomplete multibyte character that the Decoder
					// keeps for the next read.
					char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytesRead)];
					state._netStreamBufferReceiver.Append(chars, 0, state._netStreamDecoder.GetChars(state._netStreamBuffer, 0, bytesRead, chars, 0));
					FindAllMessages(state, state._netStreamBufferReceiver);
					state._clientStream.BeginRead(state._netStreamBuffer, 0, BufferSize, new AsyncCallback(ReadStreamCallBack), state);
				}
				else
				{
					ToTrace(System.Diagnostics.TraceLevel.Warning, "ReadStreamCallBack - Remote has shutdown " + state._serviceIp + ":" + state._serviceTcp);
					CloseStream(state);
				}
			}
			catch (ObjectDisposedException) { }
			catch (System.IO.IOException)
			{
				ToTrace(System.Diagnostics.TraceLevel.Warning, "ReadStreamCallBack - Remote has shutdown " + state._serviceIp + ":" + state._serviceTcp);
				CloseStream(state);
			}
			catch (Exception e)
			{
				ToTrace(System.Diagnostics.TraceLevel.Error, "ReadStreamCallBack - Exception " + e.Message + " [" + state._serviceIp + ":" + state._serviceTcp + "]");
			}
		}

		/// <summary>
		/// Repeats until no end tag is left. Each pass copies the text up to and including the
		/// first end tag, removes it from the builder, and parses it. An incomplete tail such as
		/// "&lt;MUCMessage" stays in the builder for the next read. A message that fails to parse
		/// or dispatch is logged and dropped, and the loop goes on with the rest.
		/// </summary>
		private void FindAllMessages(MUCConsumer state, StringBuilder netStreamBufferReceiver)
		{
			int hasMessage;
			do
			{
				hasMessage = HasMessage(netStreamBufferReceiver);
				if (hasMessage > -1)
				{
					char[] mucMessage = new char[hasMessage + 1];
					netStreamBufferReceiver.CopyTo(0, mucMessage, 0, hasMessage + 1);
					netStreamBufferReceiver.Remove(0, hasMessage + 1);
					try
					{
						TranslateXml(state, XElement.Parse(new string(mucMessage, 0, mucMessage.Length)));
					}
					catch (Exception e)
					{
						ToTrace(TraceLevel.Error, "FindAllMessages - Type:" + e.GetType() + ", Exception:" + e.Message);
					}
				}
			} while (hasMessage > -1);
		}
		/// <summary>
		/// Returns the index of the last character of the first end tag, or -1 if there is none.
		/// For example, if the 13-character tag starts at index 40, it returns 40 + 13 - 1 = 52,
		/// and the message is 53 characters long. Each call builds a string from the whole buffer.
		/// </summary>
		private int HasMessage(StringBuilder sb)
		{
			int posSeparator = sb.ToString().IndexOf(MUCMessageEndTag);
			if (posSeparator > -1) return posSeparator + MUCMessageEndTag.Length - 1;
			return -1;
		}

		/// <summary>
		/// Sets _lastReceived before checking validity, so any message that parses, even one
		/// rejected here, keeps the watchdog quiet. A valid message needs at least one child
		/// element and version and context attributes. Enum.Parse is case-sensitive and throws on
		/// names outside DataContext, and FindAllMessages logs that. So the default branch is
		/// reached only for a numeric context outside the defined values.
		/// </summary>
		private void TranslateXml(MUCConsumer state, XElement xmlRoot)
		{
			_lastReceived = DateTime.Now;
			if (xmlRoot.HasElements == false || xmlRoot.Attribute("version") == null || xmlRoot.Attribute("context") == null)
			{
				ToTrace(System.Diagnostics.TraceLevel.Error, "TranslateXml - Xml is not a valid MUC Message from [" + state._serviceIp + ":" + state._serviceTcp + "]");
				return;
			}
			ToTrace(System.Diagnostics.TraceLevel.Verbose, "TranslateXml - Context:" + xmlRoot.Attribute("context").Value + ", Element:" + xmlRoot.Elements().First().Name.LocalName + " from [" + state._serviceIp + ":" + state._serviceTcp + "]");
			var context = (DataContext)Enum.Parse(typeof(DataContext), xmlRoot.Attribute("context").Value);
			switch (context)
			{
				case DataContext.session:
					SessionContextXml(this, xmlRoot);
					break;
				case DataContext.administration:
					AdministratorContextXml(this, xmlRoot);
					break;
				case DataContext.simplecsta:
					SimpleCSTAContextXml(this, xmlRoot);
					break;
				case DataContext.sms:
					SMSContextXml(this, xmlRoot);
					break;
				case DataContext.appgateway:
					AppGatewayContextXml(this, xmlRoot);
					break;
				default:
					ToTrace(System.Diagnostics.TraceLevel.Error, "TranslateXml not handled command: [" + xmlRoot.Name.LocalName + "] from [" + state._serviceIp + ":" + state._serviceTcp + "]");
					break;
			}
		}

		/// <summary>
		/// Static, so ids are unique across all consumers in the process and not just within one
		/// connection.
		/// </summary>
		private static int _makeInvokeId = 0;
		/// <summary>
		/// Increments atomically and, once the counter has reached Int32.MaxValue, resets it to 0.
		/// For example, from 2147483646 the call returns 2147483647 and the next call returns 1, so
		/// ids run from 1 to Int32.MaxValue.
		/// </summary>
		public static int MakeInvokeId()
		{
			int invokeId = Interlocked.Increment(ref _makeInvokeId);
			Interlocked.CompareExchange(ref _makeInvokeId, 0, Int32.MaxValue);
			return invokeId;
		}
		/// <summary>
		/// Root element of every outgoing message. The context is written by its enum name and the
		/// stamp as local time. Replies to server requests pass in the server's invokeId so the
		/// server can match them.
		/// </summary>
		private XElement MakeBaseMUCXml(DataContext context, int invokeId)
		{
			return new XElement("MUCMessage",
				new XAttribute("version", 1),
				new XAttribute("context", context),
				new XAttribute("stamp", DateTime.Now),
				new XAttribute("invokeId", invokeId));
		}

		public MUCSessionState SessionState { get; private set; }
		public MUCSessionContext SessionContext { get; private set; }
		public string ApplicationName { get; private set; }
		public string LoginName { get; private set; }
		public string LoginWord { get; private set; }
		public string HelpUrl { get; private set; }
		public string Click2DialHotKey { get; private set; }
		public string Click2SMSHotKey { get; private set; }
		public event Action<MUCSessionStateChangedEvent> SessionStateChanged;
		/// <summary>
		/// Stores the new state before raising the event, so handlers, and the ValidateSession
		/// checks they may run, already see it.
		/// </summary>
		private void OnSessionStateChanged(MUCSessionStateChangedEvent state)
		{
			SessionState = state.SessionState;
			var handler = SessionStateChanged; if (handler != null) { handler(state); }
		}

		public class MUCSessionStateChangedEvent
		{
			public readonly MUCConsumer Consumer;
			public readonly MUCSessionState SessionState;
			public readonly MUCSessionContext SessionContext;
			public readonly DateTime Timestamp = DateTime.Now;
			public Object Tag;

			public MUCSessionStateChangedEvent(MUCConsumer consumer, MUCSessionState sessionState, MUCSessionContext sessionContext)
			{
				Consumer = consumer;
				SessionState = sessionState;
				SessionContext = sessionContext;
			}

			public override string ToString()
			{
				return SessionState + "@" + Timestamp;
			}
		}

		/// <summary>
		/// Dispatches on the name of the first child element. Unknown names are ignored, and
		/// exceptions from missing elements or failed casts are logged here.
		/// </summary>
		private void SessionContextXml(MUCConsumer state, XElement xmlRoot)
		{
			try
			{
				XElement xmlSession = xmlRoot.Elements().First();
				switch (xmlSession.Name.LocalName)
				{
					case "AuthenticationInformation":
						AuthenticationInformationXml(state, xmlSession, xmlRoot);
						break;
					case "AuthenticationResponse":
						AuthenticationResponseXml(state, xmlSession, xmlRoot);
						break;
					case "SessionTerminateRequest":
						SessionTerminateRequestXml(state, xmlSession, xmlRoot);
						break;
					case "KeepAliveRequest":
						KeepAliveRequestXml(state, xmlSession, xmlRoot);
						break;
				}
			}
			catch (Exception e)
			{
				ToTrace(TraceLevel.Error, "SessionContextXml - Type:" + e.GetType() + ", Exception:" + e.Message);
			}
		}
		/// <summary>
		/// The server's greeting. Its Reconnect value becomes the retry delay in seconds. If
		/// Reconnect, ApplicationName or ApplicationVersion is missing, an exception ends the
		/// method before the event and is logged by SessionContextXml.
		/// </summary>
		private void AuthenticationInformationXml(MUCConsumer state, XElement xmlSession, XElement xmlRoot)
		{
			_retryConnectionInSec = (int)xmlSession.Element("Reconnect");
			_userRetryConnectionInSec = _retryConnectionInSec;
			_mucServiceName = xmlSession.Element("ApplicationName").Value;
			_mucServiceVersion = xmlSession.Element("ApplicationVersion").Value;
			MUCSessionStateChangedEvent nextState = new MUCSessionStateChangedEvent(state, MUCSessionState.AuthenticationInformation, MUCSessionContext.None);
			OnSessionStateChanged(nextState);
		}
		/// <summary>
		/// Requires an Open connection and throws InvalidOperationException otherwise. It stores
		/// the credentials, writes the request asynchronously and raises AuthenticationSent at
		/// once, without waiting. The outcome arrives later in AuthenticationResponseXml as a
		/// second SessionStateChanged. A null applicationName is sent as "Belverex.MUCClient", and
		/// the version sent is that of this assembly.
		/// </summary>
		public void BeginAuthentication(MUCSessionContext sessionContext, string applicationName, string loginName, string loginWord, int keepAlive = 45)
		{
			if (ConnectionState != MUCConnectionState.Open) { throw new InvalidOperationException("Connection is not open"); }
			SessionContext = sessionContext;
			ApplicationName = applicationName;
			LoginName = loginName;
			LoginWord = loginWord;
			// Describes the local process, machine, user, domain and OS to the server; "-x64 OS"
			// is appended on a 64-bit operating system.
			XElement xmlEI = new XElement("EndpointInfo",
					new XElement("PID", Process.GetCurrentProcess().Id),
					new XElement("ComputerName", System.Environment.MachineName),
					new XElement("UserName", System.Environment.UserName),
					new XElement("DomainName", System.Environment.UserDomainName),
					new XElement("OSVersion", Environment.OSVersion.VersionString + (System.Environment.Is64BitOperatingSystem ? "-x64 OS" : string.Empty)));
			XElement xmlSession = new XElement("AuthenticationRequest",
				new XElement("KeepAlive", keepAlive),
				new XElement("Context", sessionContext),
				new XElement("ApplicationName", applicationName ?? "Belverex.MUCClient"),
				new XElement("ApplicationVersion", Assembly.GetExecutingAssembly().GetName().Version),
				new XElement("LoginName", loginName),
				new XElement("LoginWord", loginWord),
				xmlEI);
			XElement xmlRoot = MakeBaseMUCXml(DataContext.session, MakeInvokeId());
			xmlRoot.Add(xmlSession);
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			MUCSessionStateChangedEvent nextState = new MUCSessionStateChangedEvent(this, MUCSessionState.AuthenticationSent, sessionContext);
			OnSessionStateChanged(nextState);
		}

		/// <summary>
		/// The Result text is parsed as a MUCSessionState name, so the server's text must match a
		/// member such as AuthenticationPassed or AuthenticationFailed. That state becomes
		/// SessionState, and AuthenticationPassed unlocks ValidateSession. Context and Result are
		/// required. The string casts leave the optional elements null when they are missing.
		/// </summary>
		private void AuthenticationResponseXml(MUCConsumer state, XElement xmlSession, XElement xmlRoot)
		{
			MUCSessionContext sessionContext = (MUCSessionContext)Enum.Parse(typeof(MUCSessionContext), xmlSession.Element("Context").Value);
			MUCSessionState sessionState = (MUCSessionState)Enum.Parse(typeof(MUCSessionState), xmlSession.Element("Result").Value);
			SessionContext = sessionContext;
			HelpUrl = (string)xmlSession.Element("HelpUrl");
			Click2DialHotKey = (string)xmlSession.Element("Click2DialHotKey");
			Click2SMSHotKey = (string)xmlSession.Element("Click2SMSHotKey");
			MobileNumber = (string)xmlSession.Element("MobileNumber");
			BoundNumber = (string)xmlSession.Element("BoundNumber");
			MUCSessionStateChangedEvent nextState = new MUCSessionStateChangedEvent(state, sessionState, sessionContext);
			OnSessionStateChanged(nextState);
		}

		/// <summary>
		/// Client-side terminate notice with Reconnect -1. It is written synchronously because
		/// Close calls it just before closing the stream.
		/// </summary>
		private void SessionTerminateRequestXml(string reason, string reasonText)
		{
			XElement xmlRoot = MakeBaseMUCXml(DataContext.session, MakeInvokeId());
			xmlRoot.Add(new XElement("SessionTerminateRequest",
				new XElement("Reconnect", -1),
				new XElement("Reason", reason),
				new XElement("ReasonText", reasonText)));
			WriteStreamSync(xmlRoot.ToString(SaveOptions.DisableFormatting));
		}
		/// <summary>
		/// Server-side terminate. The reply repeats the server's invokeId, Reconnect and Reason.
		/// Reconnect -1 leads to a full Close: timers disposed, state Closed, no retry. Any other
		/// value becomes the retry delay and goes through CloseStream, so Reconnect 60 reconnects
		/// after 60 s when autoReconnect is on. SessionTerminated is raised after either path.
		/// </summary>
		private void SessionTerminateRequestXml(MUCConsumer state, XElement xmlSession, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			XElement xml = MakeBaseMUCXml(DataContext.session, invokeId);
			xml.Add(new XElement("SessionTerminateResponse",
				new XElement("Reconnect", (string)xmlSession.Element("Reconnect")),
				new XElement("Reason", (string)xmlSession.Element("Reason"))));
			WriteStream(this, xml.ToString(SaveOptions.DisableFormatting));
			_retryConnectionInSec = (int)xmlSession.Element("Reconnect");
			if (_retryConnectionInSec == -1)
			{
				ToTrace(System.Diagnostics.TraceLevel.Warning, "SessionTerminateRequest and with _NO_RECONNECT_ option from [" + this._serviceIp + ":" + this._serviceTcp + "]");
				Close();
			}
			else
			{
				ToTrace(System.Diagnostics.TraceLevel.Warning, "SessionTerminateRequest from [" + this._serviceIp + ":" + this._serviceTcp + "]");
				CloseStream(state);
			}
			MUCSessionStateChangedEvent nextState = new MUCSessionStateChangedEvent(state, MUCSessionState.SessionTerminated, SessionContext);
			OnSessionStateChanged(nextState);
		}
		/// <summary>
		/// Answers with the same invokeId, copying every Echo child back unchanged, or sends an
		/// empty response when there is none. The request has already reset _lastReceived in
		/// TranslateXml, so keep-alive traffic alone keeps the watchdog from firing.
		/// </summary>
		private void KeepAliveRequestXml(MUCConsumer state, XElement xmlSession, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			XElement xml = MakeBaseMUCXml(DataContext.session, invokeId);
			if (xmlSession.Element("Echo") == null) { xml.Add(new XElement("KeepAliveResponse")); }
			else { xml.Add(new XElement("KeepAliveResponse", xmlSession.Elements("Echo"))); }
			WriteStream(this, xml.ToString(SaveOptions.DisableFormatting));
		}

		/// <summary>
		/// Precondition for user requests: Open and AuthenticationPassed. The exception is thrown
		/// in the caller for the synchronous methods. In the Begin variants it faults the task and
		/// End rethrows it.
		/// </summary>
		private void ValidateSession()
		{
			if (this.ConnectionState != MUCConnectionState.Open || this.SessionState != MUCSessionState.AuthenticationPassed) { throw new InvalidOperationException("Connection or Session state is not connected"); }
		}
		/// <summary>
		/// Same as ValidateSession, and the session context must also be Administrator.
		/// </summary>
		private void XAdminValidateSession()
		{
			if (this.ConnectionState != MUCConnectionState.Open || this.SessionContext != MUCSessionContext.Administrator || this.SessionState != MUCSessionState.AuthenticationPassed) { throw new InvalidOperationException("Connection or Session state is not connected"); }
		}
		/// <summary>
		/// One pending request. WaitEvent is set either by its response handler, after Tag holds
		/// the reply element, or by Close or CloseStream with Tag left null.
		/// </summary>
		private class OutstandingMUCRequest
		{
			public OutstandingMUCRequest(int invokeId)
			{
				InvokeId = invokeId;
				WaitEvent = new ManualResetEventSlim(false);
			}
			public int InvokeId { get; set; }
			public ManualResetEventSlim WaitEvent { get; set; }
			public Object Tag { get; set; }
		}
		/// <summary>
		/// Keyed by invokeId. Response handlers remove the entry with TryRemove, so a reply is
		/// delivered once. A caller that times out removes its own entry, and a reply that arrives
		/// later is logged as not found.
		/// </summary>
		private readonly ConcurrentDictionary<int, OutstandingMUCRequest> _outstandingMUCRequests = new ConcurrentDictionary<int, OutstandingMUCRequest>();
		/// <summary>
		/// Each flag adds one empty child element of the same name to the request. All is 0x3f =
		/// 1+2+4+8+16+32, the six flags together.
		/// </summary>
		[Flags]
		public enum ContinuousUpdateRequestFlags
		{
			None = 0x00,
			UserStatus = 0x01,
			ClientStatus = 0x02,
			MPGWStatus = 0x04,
			LyncStatus = 0x08,
			ActiveDirectoryStatus = 0x10,
			TraceLog = 0x20,
			All = 0x3f,
		}
		/// <summary>
		/// The names are written as the context attribute and parsed back from it, so they are part
		/// of the wire format, lower case included.
		/// </summary>
		private enum DataContext { session = 0, administration, simplecsta, sms, appgateway }
		public enum MUCConnectionState { Closed = 0, Open, Connecting, Broken }
		public enum MUCSessionContext { None = 0, Normal, Administrator }
		/// <summary>
		/// The names must match the Result text that AuthenticationResponseXml parses.
		/// </summary>
		public enum MUCSessionState { AuthenticationInformation = 0, AuthenticationSent, AuthenticationFailed, AuthenticationPassed, SessionTerminated }
		public ContinuousUpdateRequestFlags XAdminCurrentContinuousUpdateRequest { get; private set; }
		/// <summary>
		/// Sends the flags as child elements, for example UserStatus|TraceLog (0x21) gives
		/// UserStatus and TraceLog elements, then waits up to 20 s. It returns the response's
		/// Result, or false on timeout or a dropped link. The entry is registered before writing so
		/// that a fast reply finds it, and AddOrUpdate replaces any old entry with the same id.
		/// </summary>
		public bool XAdminContinuousUpdate(ContinuousUpdateRequestFlags flags)
		{
			XAdminValidateSession();
			XElement xmlRequest = new XElement("ContinuousUpdateRequest");
			if (flags.HasFlag(ContinuousUpdateRequestFlags.UserStatus)) { xmlRequest.Add(new XElement("UserStatus")); }
			if (flags.HasFlag(ContinuousUpdateRequestFlags.ClientStatus)) { xmlRequest.Add(new XElement("ClientStatus")); }
			if (flags.HasFlag(ContinuousUpdateRequestFlags.MPGWStatus)) { xmlRequest.Add(new XElement("MPGWStatus")); }
			if (flags.HasFlag(ContinuousUpdateRequestFlags.LyncStatus)) { xmlRequest.Add(new XElement("LyncStatus")); }
			if (flags.HasFlag(ContinuousUpdateRequestFlags.ActiveDirectoryStatus)) { xmlRequest.Add(new XElement("ActiveDirectoryStatus")); }
			if (flags.HasFlag(ContinuousUpdateRequestFlags.TraceLog)) { xmlRequest.Add(new XElement("TraceLog")); }
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.administration, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			// Wait returns true with a null Tag when Close or CloseStream released the request;
			// that case, like a timeout, falls through to false.
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(20)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return (bool)xmlResult.Element("Result");
			}
			// Removes the entry after a timeout so it does not stay in the dictionary; after a
			// release by Close or CloseStream it is already gone.
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return false;
		}
		/// <summary>
		/// Runs the blocking method on a thread-pool task and passes state as its AsyncState, so
		/// the task itself is the IAsyncResult. The callback is given the task once it finishes,
		/// whether it succeeded or faulted.
		/// </summary>
		public IAsyncResult XBeginAdminContinuousUpdate(ContinuousUpdateRequestFlags flags, AsyncCallback callBack, object state)
		{
			Task<bool> task = Task<bool>.Factory.StartNew((_) => { return XAdminContinuousUpdate(flags); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		/// <summary>
		/// Rethrows the first inner exception of a faulted task instead of the AggregateException,
		/// so callers see the same exception type as the synchronous method throws.
		/// </summary>
		public bool XEndAdminContinuousUpdate(IAsyncResult ar)
		{
			try
			{
				Task<bool> task = (Task<bool>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Only UserStatus, ClientStatus and MPGWStatus are sent; the other flags are ignored for a
		/// snapshot. Same wait and return pattern as XAdminContinuousUpdate.
		/// </summary>
		public bool XAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags flags)
		{
			XAdminValidateSession();
			XElement xmlRequest = new XElement("SnapshotContinuousUpdateRequest");
			if (flags.HasFlag(ContinuousUpdateRequestFlags.UserStatus)) { xmlRequest.Add(new XElement("UserStatus")); }
			if (flags.HasFlag(ContinuousUpdateRequestFlags.ClientStatus)) { xmlRequest.Add(new XElement("ClientStatus")); }
			if (flags.HasFlag(ContinuousUpdateRequestFlags.MPGWStatus)) { xmlRequest.Add(new XElement("MPGWStatus")); }
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.administration, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(20)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return (bool)xmlResult.Element("Result");
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return false;
		}
		public IAsyncResult XBeginAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags flags, AsyncCallback callBack, object state)
		{
			Task<bool> task = Task<bool>.Factory.StartNew((_) => { return XAdminSnapshotContinuousUpdate(flags); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public bool XEndAdminSnapshotContinuousUpdate(IAsyncResult ar)
		{
			try
			{
				Task<bool> task = (Task<bool>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Unsolicited administrator pushes are raised through these events on the read thread, one
		/// event per push type.
		/// </summary>
		public event Action<TraceLevel, string, string> XAdminUnsolicitedTraceLogEvent;
		void OnUnsolicitedTraceLogEvent(TraceLevel level, string source, string message)
		{
			var handler = XAdminUnsolicitedTraceLogEvent; if (handler != null) { handler(level, source, message); }
		}
		public event Action<string> XAdminUnsolicitedActiveDirectoryStatusEvent;
		void OnUnsolicitedActiveDirectoryStatusEvent(string message)
		{
			var handler = XAdminUnsolicitedActiveDirectoryStatusEvent; if (handler != null) { handler(message); }
		}
		public event Action<string, string> XAdminUnsolicitedLyncStatusEvent;
		void OnUnsolicitedLyncStatusEvent(string sip, string message)
		{
			var handler = XAdminUnsolicitedLyncStatusEvent; if (handler != null) { handler(sip, message); }
		}
		public enum MPGWConnectionState { Closed = 0, Authenticating, Open, Broken };
		public event Action<MPGWConnectionState> XAdminUnsolicitedMPGWStatusEvent;
		void OnUnsolicitedMPGWStatusEvent(MPGWConnectionState state)
		{
			var handler = XAdminUnsolicitedMPGWStatusEvent; if (handler != null) { handler(state); }
		}
		/// <summary>
		/// Holds the user list from one UserStatus push, in the order of the User elements.
		/// </summary>
		public class MPGWUserStatus
		{
			public MPGWUserStatus(UserInformation[] users)
			{
				Users = users;
			}
			public UserInformation[] Users { get; set; }
			[System.Diagnostics.DebuggerDisplay("Number={Number},UcProduct={UcProduct},Profile={ProfileId},Lync={LyncUserSIPUri}")]
			public class UserInformation
			{
				public string UcProduct { get; set; }
				public string Number { get; set; }
				public DateTime Created { get; set; }
				public enum MemberState { Unknown = 0, Idle, Detached, Busy };
				public MemberState State { get; set; }
				public DateTime NumberStateChanged { get; set; }
				public string ProfileId { get; set; }
				public string ProfileName { get; set; }
				public string ProfileEnglishName { get; set; }
				public DateTime ProfileChanged { get; set; }
				public string CliOverrideNumberInOut { get; set; }
				public string CliOverrideNumber { get; set; }
				public string BoundNumber { get; set; }
				public string BoundCliOverrideNumberInOut { get; set; }
				public string BoundCliOverrideNumber { get; set; }
				public string LyncUserSipUri { get; set; }
				public bool LyncMobilePresencePublish { get; set; }
				public DateTime LyncMobilePresencePublishChanged { get; set; }
			}
		}
		public event Action<MUCConsumer.MPGWUserStatus> XAdminUnsolicitedUserStatusEvent;
		void OnUnsolicitedUserStatusEvent(MUCConsumer.MPGWUserStatus userStatus)
		{
			var handler = XAdminUnsolicitedUserStatusEvent; if (handler != null) { handler(userStatus); }
		}

		/// <summary>
		/// Holds the client list from one ClientStatus push, in the order of the Client elements.
		/// </summary>
		public class MUCClientStatus
		{
			public MUCClientStatus(ClientInformation[] clients)
			{
				Clients = clients;
			}
			public ClientInformation[] Clients { get; set; }
			public class ClientInformation
			{
				public string Number { get; set; }
				public DateTime Created { get; set; }
				public string RemoteEndpoint { get; set; }
				public MUCSessionContext SessionContext { get; set; }
				public string ApplicationName { get; set; }
				public string ApplicationVersion { get; set; }
				public string LoginName { get; set; }
				public System.Xml.Linq.XElement EndpointInfo { get; set; }
			}
		}
		public event Action<MUCClientStatus> XAdminUnsolicitedClientStatusEvent;
		void OnUnsolicitedClientStatusEvent(MUCClientStatus clientStatus)
		{
			var handler = XAdminUnsolicitedClientStatusEvent; if (handler != null) { handler(clientStatus); }
		}

		/// <summary>
		/// Dispatches on the first child of UnsolicitedEventStatus; unknown names are ignored. The
		/// TraceLog level must be a System.Diagnostics.TraceLevel name and the MPGW state an
		/// MPGWConnectionState name. A missing required attribute throws, and the whole push is
		/// dropped and logged by AdministratorContextXml.
		/// </summary>
		private void UnsolicitedEventStatusXml(MUCConsumer state, XElement xmlAdmin, XElement xmlRoot)
		{
			XElement xml = xmlAdmin.Elements().First();
			switch (xml.Name.LocalName)
			{
				case "TraceLog":
					OnUnsolicitedTraceLogEvent((TraceLevel)Enum.Parse(typeof(TraceLevel), xml.Attribute("level").Value), xml.Attribute("source").Value, xml.Value);
					break;
				case "ActiveDirectoryStatus":
					OnUnsolicitedActiveDirectoryStatusEvent(xml.Value);
					break;
				case "LyncStatus":
					OnUnsolicitedLyncStatusEvent(xml.Attribute("sip").Value, xml.Value);
					break;
				case "MPGWStatus":
					OnUnsolicitedMPGWStatusEvent((MPGWConnectionState)Enum.Parse(typeof(MPGWConnectionState), xml.Attribute("state").Value));
					break;
				case "UserStatus":
					// The uid and created attributes and the Mobile state and stamp are required.
					// Profile, Lync and the first Mobile and Bound entries under CLIOverride are
					// optional, and missing ones become null, DateTime.MinValue or false. Times
					// use the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss, with the invariant
					// culture.
					var users = from u in xml.Elements("User")
								let Mobile = u.Element("Mobile")
								let Profile = u.Element("Profile")
								let cli = (from e in u.Elements("CLIOverride").Elements("Mobile") select e).FirstOrDefault()
								let cliBound = (from e in u.Elements("CLIOverride").Elements("Bound") select e).FirstOrDefault()
								let l = u.Element("Lync")
								select new MPGWUserStatus.UserInformation
								{
									UcProduct = (string)u.Attribute("ucProduct"),
									Number = (string)u.Attribute("uid"),
									Created = DateTime.ParseExact((string)u.Attribute("created"), "s", System.Globalization.CultureInfo.InvariantCulture),
									State = (MPGWUserStatus.UserInformation.MemberState)Enum.Parse(typeof(MPGWUserStatus.UserInformation.MemberState), (string)Mobile.Attribute("state")),
									NumberStateChanged = DateTime.ParseExact((string)Mobile.Attribute("stamp"), "s", System.Globalization.CultureInfo.InvariantCulture),
									ProfileId = Profile == null ? null : (string)Profile.Attribute("id"),
									ProfileName = Profile == null ? null : (string)Profile.Attribute("name"),
									ProfileEnglishName = Profile == null ? null : (string)Profile.Attribute("englishName"),
									ProfileChanged = Profile == null ? DateTime.MinValue : DateTime.ParseExact((string)Profile.Attribute("stamp"), "s", System.Globalization.CultureInfo.InvariantCulture),
									CliOverrideNumberInOut = cli == null ? null : (string)cli.Attribute("option"),
									CliOverrideNumber = cli == null ? null : (string)cli.Attribute("value"),
									BoundCliOverrideNumberInOut = cliBound == null ? null : (string)cliBound.Attribute("option"),
									BoundCliOverrideNumber = cliBound == null ? null : (string)cliBound.Attribute("value"),
									BoundNumber = cliBound == null ? null : (string)cliBound.Attribute("number"),
									LyncUserSipUri = l == null ? null : (string)l.Attribute("sip"),
									LyncMobilePresencePublish = l == null ? false : (bool)l.Attribute("mobilePresence"),
									LyncMobilePresencePublishChanged = l == null ? DateTime.MinValue : DateTime.ParseExact((string)l.Attribute("stamp"), "s", System.Globalization.CultureInfo.InvariantCulture)
								};
					// ToArray runs the lazy query here, so any parse error is raised inside this
					// handler before the event.
					MPGWUserStatus userStatus = new MPGWUserStatus(users.ToArray());
					OnUnsolicitedUserStatusEvent(userStatus);
					break;
				case "ClientStatus":
					// Context must name a MUCSessionContext member. The EndpointInfo element is
					// handed on as it is and may be null.
					var clients = (from c in xml.Elements("Client") select new { c, endpointInfo = c.Element("EndpointInfo") })
						.Select(c => new MUCClientStatus.ClientInformation
						{
							Number = (string)c.c.Attribute("uid"),
							Created = DateTime.ParseExact((string)c.c.Attribute("created"), "s", System.Globalization.CultureInfo.InvariantCulture),
							RemoteEndpoint = (string)c.c.Attribute("remoteEndpoint"),
							SessionContext = (MUCSessionContext)Enum.Parse(typeof(MUCSessionContext), (string)c.c.Element("Context")),
							ApplicationName = (string)c.c.Element("ApplicationName"),
							ApplicationVersion = (string)c.c.Element("ApplicationVersion"),
							LoginName = (string)c.c.Element("LoginName"),
							EndpointInfo = c.endpointInfo
						});
					var clientStatus = new MUCClientStatus(clients.ToArray());
					OnUnsolicitedClientStatusEvent(clientStatus);
					break;
			}
		}

		/// <summary>
		/// Matches a reply to its request by invokeId. Tag is stored before Set so the woken caller
		/// sees the reply. TryRemove guarantees a single delivery; a reply with no entry, for
		/// example after a timeout, is only logged.
		/// </summary>
		private void SnapshotContinuousUpdateResponseXml(MUCConsumer state, XElement xmlAdmin, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "SnapshotContinuousUpdateResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlAdmin;
				outstandingMUCRequest.WaitEvent.Set();
			} else ToTrace(System.Diagnostics.TraceLevel.Error, "SnapshotContinuousUpdateResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}
		/// <summary>
		/// Completes XAdminContinuousUpdate; the caller reads Result from the element stored in
		/// Tag.
		/// </summary>
		private void ContinuousUpdateResponseXml(MUCConsumer state, XElement xmlAdmin, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "ContinuousUpdateResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlAdmin;
				outstandingMUCRequest.WaitEvent.Set();
			} else ToTrace(System.Diagnostics.TraceLevel.Error, "ContinuousUpdateResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}

		/// <summary>
		/// Completes all three test-configuration requests, which share the
		/// TestConfigurationResponse element and differ only by invokeId.
		/// </summary>
		private void TestConfigurationResponseXml(MUCConsumer state, XElement xmlAdmin, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "TestConfigurationResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlAdmin;
				outstandingMUCRequest.WaitEvent.Set();
			} else ToTrace(System.Diagnostics.TraceLevel.Error, "TestConfigurationResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}
		/// <summary>
		/// Completes both the get and the set configuration requests; the caller tells them apart
		/// by invokeId alone.
		/// </summary>
		private void ConfigurationResponseXml(MUCConsumer state, XElement xmlAdmin, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "ConfigurationResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlAdmin;
				outstandingMUCRequest.WaitEvent.Set();
			} else ToTrace(System.Diagnostics.TraceLevel.Error, "ConfigurationResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}

		/// <summary>
		/// Completes XAdminLogAndConfiguration, whose caller may be waiting up to 30 minutes.
		/// </summary>
		private void LogAndConfigurationResponseXml(MUCConsumer state, XElement xmlAdmin, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "LogAndConfigurationResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlAdmin;
				outstandingMUCRequest.WaitEvent.Set();
			} else ToTrace(System.Diagnostics.TraceLevel.Error, "LogAndConfigurationResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}

		/// <summary>
		/// Asks the server to test a member-state change for one number; the state is written by
		/// its MemberState name. It returns (Result, ResultText), or (false, a timeout text) after
		/// 20 s or a dropped link.
		/// </summary>
		public System.Tuple<bool, string> XAdminTestConfigurationUserMobileState(string number, MPGWUserStatus.UserInformation.MemberState memberState)
		{
			XAdminValidateSession();
			XElement xmlRequest = new XElement("TestConfigurationRequest");
			xmlRequest.Add(new XElement("User", new XAttribute("uid", number), new XElement("Mobile", new XAttribute("state", memberState))));
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.administration, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(20)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return new System.Tuple<bool, string>((bool)xmlResult.Element("Result"), (string)xmlResult.Element("ResultText"));
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return new System.Tuple<bool, string>(false, "User Mobile State changed timed out");
		}
		public IAsyncResult XBeginAdminTestConfigurationUserMobileState(string number, MPGWUserStatus.UserInformation.MemberState memberState, AsyncCallback callBack, object state)
		{
			Task<System.Tuple<bool, string>> task = Task<System.Tuple<bool, string>>.Factory.StartNew((_) => { return XAdminTestConfigurationUserMobileState(number, memberState); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public System.Tuple<bool, string> XEndAdminTestConfigurationUserMobileState(IAsyncResult ar)
		{
			try
			{
				Task<System.Tuple<bool, string>> task = (Task<System.Tuple<bool, string>>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Null or empty OU entries are skipped, and with no OU list only the value attribute is
		/// sent. The wait is 45 s instead of 20.
		/// </summary>
		public System.Tuple<bool, string> XAdminTestConfigurationActiveDirectoryLookup(string value, string[] ou)
		{
			XAdminValidateSession();
			XElement xmlRequest = new XElement("ActiveDirectoryLookup", new XAttribute("value", value));
			if (ou != null && ou.Length > 0)
			{
				xmlRequest.Add((from o in ou where !string.IsNullOrEmpty(o) select new XElement("OU", o)));
			}
			XElement xmlRequestRoot = new XElement("TestConfigurationRequest");
			xmlRequestRoot.Add(xmlRequest);
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.administration, invokeId);
			xmlRoot.Add(xmlRequestRoot);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(45)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return new System.Tuple<bool, string>((bool)xmlResult.Element("Result"), (string)xmlResult.Element("ResultText"));
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return new System.Tuple<bool, string>(false, "ActiveDirectoryLookup timed out");
		}
		public IAsyncResult XBeginAdminTestConfigurationActiveDirectoryLookup(string value, string[] ou, AsyncCallback callBack, object state)
		{
			Task<System.Tuple<bool, string>> task = Task<System.Tuple<bool, string>>.Factory.StartNew((_) => { return XAdminTestConfigurationActiveDirectoryLookup(value, ou); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public System.Tuple<bool, string> XEndAdminTestConfigurationActiveDirectoryLookup(IAsyncResult ar)
		{
			try
			{
				Task<System.Tuple<bool, string>> task = (Task<System.Tuple<bool, string>>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Sends an empty Certificate check under Lync and returns (Result, ResultText), or a
		/// timeout text after 20 s.
		/// </summary>
		public System.Tuple<bool, string> XAdminTestConfigurationLyncCertificateCheck()
		{
			XAdminValidateSession();
			XElement xmlRequest = new XElement("TestConfigurationRequest");
			xmlRequest.Add(new XElement("Lync", new XElement("Certificate")));
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.administration, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(20)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return new System.Tuple<bool, string>((bool)xmlResult.Element("Result"), (string)xmlResult.Element("ResultText"));
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return new System.Tuple<bool, string>(false, "Lync Certificate Check timed out");
		}
		/// <summary>
		/// Only the Lync check is started; the value argument takes no part in the request.
		/// </summary>
		public IAsyncResult XBeginAdminTestConfigurationLyncCertificateCheck(string value, AsyncCallback callBack, object state)
		{
			Task<System.Tuple<bool, string>> task = Task<System.Tuple<bool, string>>.Factory.StartNew((_) => { return XAdminTestConfigurationLyncCertificateCheck(); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public System.Tuple<bool, string> XEndAdminTestConfigurationLyncCertificateCheck(IAsyncResult ar)
		{
			try
			{
				Task<System.Tuple<bool, string>> task = (Task<System.Tuple<bool, string>>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Returns the whole response element so the caller can read the configuration from it. On
		/// failure it returns an empty ConfigurationResponse with direction get, so the second item
		/// is never null.
		/// </summary>
		public System.Tuple<bool, System.Xml.Linq.XElement> XAdminGetConfiguration()
		{
			XAdminValidateSession();
			XElement xmlRequest = new XElement("ConfigurationRequest", new XAttribute("direction", "get"));
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.administration, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(20)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return new System.Tuple<bool, XElement>((bool)xmlResult.Element("Result"), xmlResult);
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return new System.Tuple<bool, XElement>(false, new XElement("ConfigurationResponse", new XAttribute("direction", "get")));
		}
		public IAsyncResult XBeginAdminGetConfiguration(AsyncCallback callBack, object state)
		{
			Task<System.Tuple<bool, XElement>> task = Task<System.Tuple<bool, XElement>>.Factory.StartNew((_) => { return XAdminGetConfiguration(); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public System.Tuple<bool, XElement> XEndAdminGetConfiguration(IAsyncResult ar)
		{
			try
			{
				Task<System.Tuple<bool, XElement>> task = (Task<System.Tuple<bool, XElement>>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}
		/// <summary>
		/// Every element in config becomes a child of the request. The wait is 45 s, and the result
		/// is (Result, ResultText).
		/// </summary>
		public System.Tuple<bool, string> XAdminSetConfiguration(XElement[] config)
		{
			XAdminValidateSession();
			XElement xmlRequest = new XElement("ConfigurationRequest", new XAttribute("direction", "set"));
			xmlRequest.Add(config);
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.administration, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(45)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return new System.Tuple<bool, string>((bool)xmlResult.Element("Result"), (string)xmlResult.Element("ResultText"));
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return new System.Tuple<bool, string>(false, "SetConfiguration timed out");
		}
		public IAsyncResult XBeginAdminSetConfiguration(XElement[] config, AsyncCallback callBack, object state)
		{
			Task<System.Tuple<bool, string>> task = Task<System.Tuple<bool, string>>.Factory.StartNew((_) => { return XAdminSetConfiguration(config); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public System.Tuple<bool, string> XEndAdminSetConfiguration(IAsyncResult ar)
		{
			try
			{
				Task<System.Tuple<bool, string>> task = (Task<System.Tuple<bool, string>>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Asks the server to deliver logs and configuration to path and blocks for up to 30
		/// minutes. The Begin variant runs that wait on a task instead of the caller's thread.
		/// </summary>
		public System.Tuple<bool, string> XAdminLogAndConfiguration(String path)
		{
			XAdminValidateSession();
			XElement xmlRequest = new XElement("LogAndConfigurationRequest");
			xmlRequest.Add(new XElement("DropPath", path));
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.administration, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromMinutes(30)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return new System.Tuple<bool, string>((bool)xmlResult.Element("Result"), (string)xmlResult.Element("ResultText"));
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return new System.Tuple<bool, string>(false, "Log And Configuration timed out");
		}
		public IAsyncResult XBeginAdminLogAndConfiguration(String path, AsyncCallback callBack, object state)
		{
			Task<System.Tuple<bool, string>> task = Task<System.Tuple<bool, string>>.Factory.StartNew((_) => { return XAdminLogAndConfiguration(path); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public System.Tuple<bool, string> XEndAdminLogAndConfiguration(IAsyncResult ar)
		{
			try
			{
				Task<System.Tuple<bool, string>> task = (Task<System.Tuple<bool, string>>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Dispatches administrator replies and pushes by the first child's name; unknown names are
		/// ignored and exceptions are logged.
		/// </summary>
		private void AdministratorContextXml(MUCConsumer state, XElement xmlRoot)
		{
			try
			{
				XElement xmlAdmin = xmlRoot.Elements().First();
				switch (xmlAdmin.Name.LocalName)
				{
					case "ContinuousUpdateResponse":
						ContinuousUpdateResponseXml(state, xmlAdmin, xmlRoot);
						break;
					case "SnapshotContinuousUpdateResponse":
						SnapshotContinuousUpdateResponseXml(state, xmlAdmin, xmlRoot);
						break;
					case "UnsolicitedEventStatus":
						UnsolicitedEventStatusXml(state, xmlAdmin, xmlRoot);
						break;
					case "TestConfigurationResponse":
						TestConfigurationResponseXml(state, xmlAdmin, xmlRoot);
						break;
					case "ConfigurationResponse":
						ConfigurationResponseXml(state, xmlAdmin, xmlRoot);
						break;
					case "LogAndConfigurationResponse":
						LogAndConfigurationResponseXml(state, xmlAdmin, xmlRoot);
						break;
				}
			}
			catch (Exception e)
			{
				ToTrace(TraceLevel.Error, "AdministratorContextXml - Type:" + e.GetType() + ", Exception:" + e.Message);
			}
		}

		/// <summary>
		/// From is sent only when it is not empty. Returns the response's Result, or false on
		/// timeout or a dropped link. Call progress arrives separately through
		/// SimpleCSTAStateChanged.
		/// </summary>
		public bool MakeCall(string from, string to)
		{
			ValidateSession();
			XElement xmlMakeCall = new XElement("MakeCallRequest", new XElement("To", to));
			if (!string.IsNullOrEmpty(from)) { xmlMakeCall.Add(new XElement("From", from)); }
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.simplecsta, invokeId);
			xmlRoot.Add(xmlMakeCall);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(20)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return (bool)xmlResult.Element("Result");
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return false;
		}
		/// <summary>
		/// Same as MakeCall with no From element.
		/// </summary>
		public bool MakeCall(string to)
		{
			return MakeCall(null, to);
		}
		public IAsyncResult BeginMakeCall(string from, string to, AsyncCallback callBack, object state)
		{
			Task<bool> task = Task<bool>.Factory.StartNew((_) => { return MakeCall(from, to); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		/// <summary>
		/// Same as BeginMakeCall with no From element.
		/// </summary>
		public IAsyncResult BeginMakeCall(string to, AsyncCallback callBack, object state)
		{
			return BeginMakeCall(null, to, callBack, state);
		}
		public bool EndMakeCall(IAsyncResult ar)
		{
			try
			{
				Task<bool> task = (Task<bool>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Sends an empty ClearCallRequest and returns the response's Result, or false after 20 s
		/// or a dropped link.
		/// </summary>
		public bool ClearCall()
		{
			ValidateSession();
			XElement xmlClearCall = new XElement("ClearCallRequest");
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.simplecsta, invokeId);
			xmlRoot.Add(xmlClearCall);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(20)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return (bool)xmlResult.Element("Result");
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return false;
		}
		public IAsyncResult BeginClearCall(AsyncCallback callBack, object state)
		{
			Task<bool> task = Task<bool>.Factory.StartNew((_) => { return ClearCall(); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public bool EndClearCall(IAsyncResult ar)
		{
			try
			{
				Task<bool> task = (Task<bool>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}
	}
}
