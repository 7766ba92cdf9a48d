/*
 * Keeps one connection to the Lync or Skype for Business client running in this Windows session.
 * It exposes calls, contact endpoint lookups, the user's availability and the client's main-window
 * position. Start and Stop gate the connection through a reference count: the first Start captures
 * the caller's SynchronizationContext and calls Connect, and the Stop that reaches zero calls
 * Close. Connect gets the LyncClient, subscribes to its state, disconnect and self-contact events,
 * and starts a 150 ms window-watch timer. Connect failures, disconnects and Invalid, Uninitialized
 * or ShuttingDown states go through RetryingConnection, which releases the client, raises
 * ConnectionStateChange and arms a one-shot timer whose callback runs Connect again on the
 * captured context. The client and state fields are shared between the caller's thread, SDK event
 * handlers and timer callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Lync.Model.Extensibility;
using static MUC.Common.FileLogging;
using Microsoft.Win32;

namespace MSLync
{     
    /// <summary>
    /// The SynchronizationContext current at the first Start is captured once and later reconnects
    /// are sent through it, so the thread that calls Start decides where timer-driven Connect calls
    /// run.
    /// </summary>
    public class LyncBroker
    {
        /// <summary>
        /// Process.GetProcessesByName takes the name without the .exe extension; the same name is
        /// used for the startup check and for the window watch.
        /// </summary>
        public const string LyncProcessName = "lync";


        /// <summary>
        /// Window-title prefixes matched with StartsWith in LyncLocationCallback to choose the
        /// client's main window among lync processes; a process whose title starts with none of
        /// them is skipped.
        /// </summary>
        private const string LyncProcessTitle = "Lync";
        private const string LyncProcessTitle2 = "Skype for Business";
        /// <summary>
        /// Needed as a separate entry because titles beginning with "Microsoft Lync" do not start
        /// with "Lync".
        /// </summary>
        private const string LyncProcessTitle3 = "Microsoft Lync";
        
        
        /// <summary>
        /// Current state of the <see cref="LyncBroker"/> connection.
        /// </summary>
        private ClientState _connectionState = ClientState.Invalid;

        /// <summary>
        /// Handle MS LYNC 2010 automation.
        /// </summary>
        private LyncClient _lyncClient;

        /// <summary>
        /// Decide how many seconds to wait before retry connection.
        /// </summary>
        private int _retryConnectionInSec = 5;

        /// <summary>
        /// Retry connection timer.
        /// </summary>
        private Timer _retryConnectionTimer;

        /// <summary>
        /// To Dispatcher.
        /// </summary>
        private SynchronizationContext _uiContext;

        #region Reference count
        /// <summary>
        /// Reference counter.
        /// Increased at every <see cref="Start"/> and decreased at every <see cref="Stop"/>.
        /// </summary>
        private int _referenceCount;

        /// <summary>
        /// Flag which shows again as the first.
        /// Decides weather to connect to <see cref="LyncClient"/> or not,
        /// and disconnect from it at later phase.
        /// </summary>
        private bool _firstTime;
        #endregion

        /// <summary>
        /// Serves as the source tag of every trace line through ToTrace, e.g. "Lync(Invalid,)"
        /// while no client is held, or the state and client Uri once connected.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Lync({0},{1})", _connectionState, _lyncClient == null ? string.Empty : _lyncClient.Uri);
        }

        /// <summary>
        /// Current state of the <see cref="LyncClient"/> connection.
        /// </summary>
        public ClientState ConnectionState
        {
            // Changed only by Connect, Close, RetryingConnection and the two client event
            // handlers.
            get { return _connectionState; }
        }

        #region Constructor functionality

        /// <summary>
        /// Increase reference counter.
        /// If reference counter is 1 then connect <see cref="LyncClient"/>.
        /// </summary>
        public void Start()
        {
            //Increase reference count
            Interlocked.Increment(ref _referenceCount);

            //If reference count is 2 then reset it to 1
            Interlocked.CompareExchange(ref _referenceCount, 1, 2);

            //If reference count is 1 then
            if (_referenceCount == 1)
            {
                //Check if first time use
                if (!_firstTime)
                {
                    //Set first time flag
                    _firstTime = true;
                    // Reached only when the count is 1 and the first-time flag is clear. Because
                    // Start turns a count of 2 back into 1, repeated Start calls keep the count at
                    // 1, so a single Stop takes it to 0 and closes the connection.
                    ToTrace(TraceLevel.Info, "Fire up LyncBroker");
                    // Captured before Connect so RetryConnection, which runs on a timer thread,
                    // can send reconnects back to this context; it is null on a thread without
                    // one, and reconnects then run on the timer thread.
                    _uiContext = SynchronizationContext.Current;
                    //Connect to LyncClient
                    Connect();

                }
            }
        }

        /// <summary>
        /// Decrease reference counter and disable <see cref="LyncClient"/> connection
        /// in case of last reference.
        /// </summary>
        public void Stop()
        {
            //If reference count is greater than 0
            if (_referenceCount > 0)
            {
                //Decrease reference count
                Interlocked.Decrement(ref _referenceCount);

                //If reference count is 0 then
                if (_referenceCount == 0)
                {
                    //Reset first time flag
                    _firstTime = false;

                    // Clearing the flag lets a later Start connect again; since the count is now
                    // 0, RetryingConnection also refuses to arm new retry timers.
                    ToTrace(TraceLevel.Info, "Shutdown LyncBroker");

                    //Destroy LyncClient connection
                    Close();
                }
            }
        }
        #endregion

        #region Connect & Close & RetryingConnection functionality
        /// <summary>
        /// Connect to <see cref="LyncClient"/> only when <see cref="ConnectionState"/>
        /// is Invalid.
        /// </summary>
        private void Connect()
        {
            //If current state is Invalid (first time) then
            if (_connectionState == ClientState.Invalid)
            {
                // Every failure below, including the thrown missing-process exception, ends in the
                // catch, which logs and schedules a retry instead of letting the exception reach
                // the caller.
                try
                {
                    if (!LyncProcessFound())
                    {
                        // A missing process waits longer: the retry timer armed from the catch
                        // uses 25 seconds instead of 5, and the next Connect that finds the
                        // process sets it back to 5.
                        _retryConnectionInSec = 25;
                        throw new Exception("Lync lync.exe process not found");
                    }

                    //Reset retry time
                    _retryConnectionInSec = 5;
                    
                    //Get MS LYNC Client connection
                    _lyncClient = LyncClient.GetClient();
                    
                    //Get current state of LyncClient
                    _connectionState = _lyncClient.State;

                    //If LyncClient state is uninitialized or shutdown then retry connection (MS LYNC is not running)
                    if (_connectionState == ClientState.Uninitialized || _connectionState == ClientState.ShuttingDown)
                    {
                        //Start retry connection timer
                        RetryingConnection();
                    }
                    else
                    {
                        // From here the client is usable: its events are wired, the window watch
                        // starts and subscribers hear the move from Invalid to the client's
                        // current state.
                        ToTrace(TraceLevel.Warning, "Start connection to MS Lync - " + this);

                        //Handle state change event
                        _lyncClient.StateChanged += LyncClient_StateChanged;
                        //Handle client disconnected event
                        _lyncClient.ClientDisconnected += LyncClient_ClientDisconnected;
                        //Handle self contact information
                        _lyncClient.Self.Contact.ContactInformationChanged += SelfContact_ContactInformationChanged;
                        
                        // Creates the 150 ms window poll only if none exists; RetryingConnection
                        // and Close stop it.
                        StartLyncLocationTimer();

                        if (ConnectionStateChange != null)
                        {
                            // Sender is null for every ConnectionStateChange raised by this class,
                            // so handlers have to rely on the event arguments.
                            ConnectionStateChange(null, new ConnectionEventArgs(_connectionState, ClientState.Invalid));
                        }

                        // Both values start equal, so AvailabilityChanged fires only on a later
                        // change reported by the self contact.
                        LyncAvailability = LyncAvailabilityOld = (int)_lyncClient.Self.Contact.GetContactInformation(ContactInformationType.Availability);
                    }
                }
                catch (Exception ex)
                {
                    // RetryingConnection does nothing here if a retry timer is already pending or
                    // no Start is outstanding.
                    ToTrace(TraceLevel.Error, "Connect to MS Lync - Exception " + ex.Message);

                    //Cannot connect to MS LYNC (Start retry connection timer)
                    RetryingConnection();

                }
            }
            else
            {
                // Happens when Connect runs while the state is not Invalid; only Close,
                // RetryingConnection and the disconnect and state handlers set it back to Invalid.
                ToTrace(TraceLevel.Warning, "No new MS Lync connection created. ConnectionState is: " + _connectionState);
            }
        }

        /// <summary>
        /// True only if a lync process runs in the same Windows session as this program, so a
        /// client of another logged-on user does not count; a failure while listing processes
        /// counts as not found.
        /// </summary>
        private bool LyncProcessFound()
        {
            Process[] p;
            try
            {
                int ownSessionId = Process.GetCurrentProcess().SessionId;
                p = Process.GetProcessesByName(LyncProcessName);
                //should be minimum 1*lync.exe (2*is for lync startup only)
                return p.Any(x => x.SessionId == ownSessionId);
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "LyncProcessFound - Type:" + ex.GetType() + ", Exception" + ex.Message);
                return false; 
            }
        }
        /// <summary>
        /// Close connection to <see cref="LyncClient"/> and reset <see cref="ConnectionState"/>
        /// to Invalid for further connection.
        /// </summary>
        private void Close()
        {
            // Window polling and any pending retry timer are stopped before the client is
            // released.
            StopLyncLocationTimer();

            if (_retryConnectionTimer != null)
            {
                _retryConnectionTimer.Dispose();
                _retryConnectionTimer = null;
            }


            //If LyncClient connection is not null
            if (_lyncClient != null)
            {
                //Save it for event
                var oldState = _connectionState;

                // The catch repeats the reset and the notification, so state and subscribers end
                // the same whether or not unsubscribing throws.
                try
                {

                    ToTrace(TraceLevel.Info, "Stop connection to MS Lync - " + this);

                    //Un-handle events
                    if (_lyncClient.Self != null && _lyncClient.Self.Contact != null )
                        _lyncClient.Self.Contact.ContactInformationChanged -= SelfContact_ContactInformationChanged;
                    // Handlers are removed so a released client no longer calls back into this
                    // broker.
                    _lyncClient.ClientDisconnected -= LyncClient_ClientDisconnected;
                    _lyncClient.StateChanged -= LyncClient_StateChanged;


                    //Invalidate client connection state
                    _connectionState = ClientState.Invalid;

                    _lyncClient = null;

                    //notify event handler for connection state change
                    if (ConnectionStateChange != null)
                    {
                        // Reports the move from the state held before Close to Invalid.
                        ConnectionStateChange(null, new ConnectionEventArgs(_connectionState, oldState));
                    }

                }
                catch (Exception ex)
                {
                    ToTrace(TraceLevel.Error, "Close - Exception " + ex.Message);

                    _connectionState = ClientState.Invalid;
                    _lyncClient = null;

                    if (ConnectionStateChange != null)
                    {
                        ConnectionStateChange(null, new ConnectionEventArgs(_connectionState, oldState));
                    }
                }

            }
        }

        /// <summary>
        /// Handle <see cref="LyncClient"/> retry connection timer
        /// after connection failed.
        /// </summary>
        private void RetryingConnection()
        {
            // The window watch stops even when no new retry is armed, because the client it
            // belongs to is being treated as gone.
            StopLyncLocationTimer();

            //If timer is not alloctaed and reference count is greater than 0
            if (_retryConnectionTimer == null && _referenceCount > 0)
            {
                // Reached only when no retry timer is pending and at least one Start is
                // outstanding, so overlapping failures arm a single timer and nothing is retried
                // after the last Stop.
                ToTrace(TraceLevel.Error, "Retry connection to MS Lync in " + _retryConnectionInSec + " sec");

                //Clean MS Lync connection
                try
                {
                    // Releases the client the same way Close does; any exception from the client
                    // here is swallowed so the retry is still armed.
                    if (_lyncClient != null)
                    {
                        //Un-handle events
                        if (_lyncClient.Self != null && _lyncClient.Self.Contact != null )
                            _lyncClient.Self.Contact.ContactInformationChanged -= SelfContact_ContactInformationChanged;

                        _lyncClient.ClientDisconnected -= LyncClient_ClientDisconnected;
                        _lyncClient.StateChanged -= LyncClient_StateChanged;
                        _connectionState = ClientState.Invalid;    // not connected
                        _lyncClient = null;
                    }
                }
                catch
                {
                }

                // Zeroed while disconnected; Connect reads the value afresh from the self contact
                // after the next successful connect.
                LyncAvailabilityOld = LyncAvailability = 0;

                //notify event handler for connection state change to offline
                _connectionState = ClientState.Invalid;

                // Subscribers get an Invalid-to-Invalid notification here even if the client was
                // connected a moment ago. The timer armed next fires once (period -1) after
                // _retryConnectionInSec seconds, e.g. 5 s becomes a due time of 5000 ms.
                if (ConnectionStateChange != null)
                {
                    ConnectionStateChange(null, new ConnectionEventArgs(_connectionState, ClientState.Invalid));
                }

                //Allocate new connection retry timer
                _retryConnectionTimer = new Timer(RetryConnection, this, (int)new TimeSpan(0, 0, _retryConnectionInSec).TotalMilliseconds, -1);
            }
        }

        /// <summary>
        /// Make new connection to <see cref="LyncBroker"/> and dispose retry connection timer.
        /// </summary>
        /// <param name="stateInfo"></param>
        private void RetryConnection(object stateInfo)
        {
            // Runs on a thread-pool thread when the one-shot timer fires; the state object is this
            // same broker.
            var lyncBroker = (LyncBroker)stateInfo;

            //Dispose timer
            if (lyncBroker._retryConnectionTimer != null)
            {
                // Disposed and cleared before Connect so a failing Connect can arm a fresh timer,
                // which RetryingConnection refuses while this field is set.
                lyncBroker._retryConnectionTimer.Dispose();
                lyncBroker._retryConnectionTimer = null;
            }
            
            // Send blocks the timer thread until Connect has run on the context captured at the
            // first Start; without a context Connect runs directly on the timer thread.
            if (_uiContext != null)
            {
                //Dispatch to UI
                _uiContext.Send(x =>
                {
                    //Make new connection to LyncClient
                    Connect();

                }, null);
            }
            else
            {
                //Make new connection to LyncClient
                Connect();

            }
        }

        /// <summary>
        /// Subscribers first get the drop from the last known state to Invalid, then
        /// RetryingConnection releases the client and sends a second, Invalid-to-Invalid
        /// notification before arming the retry.
        /// </summary>
        private void LyncClient_ClientDisconnected(object sender, EventArgs e)
        {
            ToTrace(TraceLevel.Error, "LyncClient_ClientDisconnected" );

            //Save it for event
            var oldState = _connectionState;

            //Disable our lync bar
            this._connectionState = ClientState.Invalid;

            //notify event subscriber for connection state change
            if (ConnectionStateChange != null)
            {
                ConnectionStateChange(null, new ConnectionEventArgs(_connectionState, oldState));
            }

            RetryingConnection();

        }
        #endregion

        #region ConnectionStateChange event and Lync states
        /// <summary>
        /// Notify subscriber with connection state change.
        /// </summary>
        public event EventHandler<ConnectionEventArgs> ConnectionStateChange;

        /// <summary>
        /// Each SDK state change is stored and forwarded; Invalid, Uninitialized and ShuttingDown
        /// also release the client and arm a reconnect whose delay is the current
        /// _retryConnectionInSec.
        /// </summary>
        private void LyncClient_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            //Save it locally for reconnection later
            _connectionState = e.NewState;
            ToTrace(TraceLevel.Warning, "LyncClient_StateChanged changed from " + e.OldState + " to " + e.NewState + " (StatusCode:" + e.StatusCode + ")");

            if (ConnectionStateChange != null)
            {
                // Passes the SDK's old state, new state and status code through unchanged.
                ConnectionStateChange(null, new ConnectionEventArgs(e));
            }
            
            //Conditions for reconnection
            if (_connectionState == ClientState.Invalid ||
                _connectionState == ClientState.Uninitialized ||
                _connectionState == ClientState.ShuttingDown)
            {
                //retry every 5 seconds
                RetryingConnection();
            }
        }
        #endregion

        #region API

        /// <summary>
        /// Get Microsoft <see cref="LyncClient"/> capabilities.
        /// </summary>
        public LyncClientCapabilityTypes Capabilities
        {
            get 
            {
                // Returns Invalid instead of throwing while no client is held, e.g. before the
                // first connect or between retries.
                if (_lyncClient == null)
                {
                    return LyncClientCapabilityTypes.Invalid;
                }
                return _lyncClient.Capabilities;
            }
        }

        /// <summary>
        /// Get Microsoft <see cref="LyncClient"/> ContactManager.
        /// </summary>
        public ContactManager ContactManager 
        {
            get 
            {
                // Null while no client is held.
                if (_lyncClient == null)
                {
                    return null;
                }
                return _lyncClient.ContactManager;
            }
        }

        /// <summary>
        /// Get Microsoft <see cref="Automation"/>.
        /// </summary>
        public Automation Automation
        {
            // Asks the SDK on every read, independent of the held client and of ConnectionState.
            get { return LyncClient.GetAutomation(); }
        }

        /// <summary>
        /// Get Microsoft <see cref="LyncClient"/> self resource.
        /// </summary>
        public Self Self
        {
            get 
            {
                if (_lyncClient == null)
                {
                    return null;
                }
                return _lyncClient.Self;
            }
        }
        #endregion

        #region availability

        /// <summary>
        /// Get Lync Availability data.
        /// </summary>
        public int LyncAvailability { get; private set; }

        /// <summary>
        /// Get Lync Availability old data.
        /// </summary>
        public int LyncAvailabilityOld { get; private set; }

        /// <summary>
        /// Notify subscriber for Availability changed.
        /// </summary>
        public event Action<int, int> AvailabilityChanged;

        /// <summary>
        /// Handle contact information changed event.
        /// </summary>
        /// <param name="sender">Contact</param>
        /// <param name="e">ContactInformationChanged</param>
        private void SelfContact_ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
        {
            try
            {
                // Subscribed only on the self contact, but the sender is still type-checked before
                // the cast.
                if (sender is Contact)
                {
                    var c = (Contact)sender;
                    //Only change in Availability Icon
                    if (e.ChangedContactInformation.Contains(ContactInformationType.Availability))
                    {
                        // Read only when Availability is among the changed information types;
                        // other contact changes are ignored.
                        int newAvailability = (int)c.GetContactInformation(ContactInformationType.Availability);
                        // The current value moves to Old before the new one is stored, so
                        // subscribers receive (new, old), e.g. (3500, 6500) for a change from 6500
                        // to 3500.
                        LyncAvailabilityOld = LyncAvailability;
                        LyncAvailability = newAvailability;
                        if (AvailabilityChanged != null)
	                    {
                            AvailabilityChanged(LyncAvailability, LyncAvailabilityOld);
	                    }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while reading the contact are logged and not rethrown into the SDK's
                // event source.
                ToTrace(TraceLevel.Error, "SelfContact_ContactInformationChanged Exception " + ex.Message);
            }
        }

        /// <summary>
        /// Return a string based on the Availability int value.
        /// </summary>
        /// <param name="availability">int</param>
        /// <returns>string</returns>
        public static string AvailabilityHelperText(int availability)
        {
            // Thresholds are tested from the top down, so each branch covers the range up to the
            // next higher one, e.g. 6500 gives "Busy" and 17999 gives "Away". Values from 3000 to
            // 4999 give "Available", and values below 3000 come back as their number, e.g. 0 as
            // "0".
            if (availability >= 18000)
            {
                return "Appear Offline";
            }
            else if (availability >= 15000)
            {
                return "Away";
            }
            else if (availability >= 12000)
            {
                return "Be Right Back";
            }
            else if (availability >= 9000)
            {
                return "Do Not Disturb";
            }
            else if (availability >= 6000)
            {
                return "Busy";
            }
            else if (availability >= 5000)
            {
                return "Idle/Inactive";
            }
            else if (availability < 3000)
            {
                return availability.ToString();
            }
            else
            {
                return "Available";
            }
            
        }
        #endregion

        /// <summary>
        /// Defaults to TraceLevel.Off, the enum's zero value, so nothing is logged until a level is
        /// set.
        /// </summary>
        private TraceLevel _currentTraceLevel;
        public TraceLevel TraceLevel
        {
            get { return _currentTraceLevel; }
            set { _currentTraceLevel = value; }
        }

        /// <summary>
        /// Writes a message when its level is at or below the configured one in the order Off,
        /// Error, Warning, Info, Verbose: with Warning configured, Error and Warning lines are
        /// written and Info lines are dropped.
        /// </summary>
        protected virtual void ToTrace(TraceLevel infoLevel, string message)
        {
            if (_currentTraceLevel == TraceLevel.Off)
                return;
            if (_currentTraceLevel >= infoLevel)
                MUC.Common.FileLogging.Log.ProgramTraceLog(infoLevel, ToString(), message);
        }

        public IList<Microsoft.Lync.Model.Conversation.Conversation> Conversations
        {
            get
            {
                // Null while no client is held.
                if (_lyncClient == null)
                {
                    return null;
                }
                return _lyncClient.ConversationManager.Conversations;
            }
        }

        /// <summary>
        /// Starts an outgoing audio call and returns true once the connect has been started, not
        /// when the call is answered; the connect's outcome is only logged from its callback.
        /// Failure paths end the new conversation, if one was created, and return false.
        /// </summary>
        public bool MakeCall(string destination)
        {
            //create conversation and participate with this contact
            bool bReturnValue = false;
            Conversation newconversation = null;
            try
            {
                // With no client held this throws, and the catch returns false with no
                // conversation to end.
                newconversation = _lyncClient.ConversationManager.AddConversation();

                if (newconversation.CanInvoke(ConversationAction.AddParticipant))
                {
                    

                    // A destination without a sip: or tel: prefix, compared case-insensitively, is
                    // taken as a phone number, e.g. "12345" becomes "tel:12345"; sip:-prefixed
                    // destinations are left as they are.
                    if (!destination.StartsWith("sip:",StringComparison.InvariantCultureIgnoreCase) && !destination.StartsWith("tel:",StringComparison.InvariantCultureIgnoreCase))
                        destination = "tel:" + destination;
                    var contact = _lyncClient.ContactManager.GetContactByUri(destination);
                    var endpoint = contact.CreateContactEndpoint(destination);
                    ToTrace(TraceLevel.Warning, "MakeCall - AddParticipant, destination:" + destination + " - Endpoint:" + endpoint.DisplayName + "(" + endpoint.Type + "/" + endpoint.Uri + ")");
                    newconversation.AddParticipant(endpoint);

                    //establish audio video
                    var avModality = newconversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                    // Audio is connected only if the conversation has an AV modality that
                    // currently allows Connect; otherwise the conversation is ended.
                    if (avModality != null && avModality.CanInvoke(ModalityAction.Connect))
                    {
                        ToTrace(TraceLevel.Warning, "MakeCall - New Outgoing AudioVideo Conversation connecting:" + newconversation.GetHashCode());

                        // BeginConnect returns at once; the callback completes the operation with
                        // EndConnect and logs success or failure, and its exceptions do not reach
                        // MakeCall's caller.
                        avModality.BeginConnect(connectResult =>
                            {
                                try
                                {
                                    //Complete connect operation
                                    avModality.EndConnect(connectResult);

                                    ToTrace(TraceLevel.Warning, "MakeCall/EndConnect - New Outgoing AudioVideo Conversation started:" + newconversation.GetHashCode());
                                }
                                catch (Exception ex)
                                {
                                    ToTrace(TraceLevel.Error, "MakeCall/EndConnect - Failed with exception:" + ex.Message);
                                }
                            }, avModality);

                        // Stays true even if EndConnect later reports a failure.
                        bReturnValue = true;
                    }
                    else
                    {
                        ToTrace(TraceLevel.Error, "MakeCall - Failed. No AVModality for conversation or BeginConnect cannot be invoked:" + newconversation.GetHashCode());
                        newconversation.End();
                    }

                }
                else
                {
                    ToTrace(TraceLevel.Error, "MakeCall - Failed. CanInvoke AddParticipant is false:" + newconversation.GetHashCode());
                    newconversation.End();
                }
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "MakeCall - Failed with exception:" + ex.Message);
                // Ending the conversation is best effort; a second exception is ignored so
                // MakeCall still returns false.
                try
                {
                    if (newconversation != null)
                        newconversation.End();
                }
                catch { }
                
            }
            return bReturnValue;
        }

        /// <summary>
        /// Searches the global address list by e-mail and SIP address for at most 5 contacts and
        /// passes the callback the endpoint URIs of the first contact that has any endpoint other
        /// than Invalid or Lync, with "tel:" removed. The callback gets an empty array when nothing
        /// matches, when EndSearch throws, or when the search cannot be started.
        /// </summary>
        public void GetContactEndpointsBySearch(string uri, Action<string[]> callBack)
        {
            try
            {
                _lyncClient.ContactManager.BeginSearch(
                    uri,
                    SearchProviders.GlobalAddressList,
                    SearchFields.EmailAddresses | SearchFields.SipAddress,
                    SearchOptions.Default,
                    5,
                    (ar) =>
                    {
                        // Starts empty so the callback still gets an array if no contact matches
                        // or EndSearch throws.
                        string[] result = new string[0];
                        try
                        {
                            var searchresults = _lyncClient.ContactManager.EndSearch(ar);
                            if (searchresults.Contacts.Count > 0)
                            {
                                foreach (Contact contact in searchresults.Contacts)
                                {
                                    // The cast expects a List<object>; any other type throws into
                                    // the catch, and since a non-empty result ends the loop, the
                                    // callback then gets an empty array.
                                    var lstContactInfo = (List<object>)contact.GetContactInformation(ContactInformationType.ContactEndpoints);
                                    var lstUris = lstContactInfo.OfType<ContactEndpoint>();
                                    // Replace removes every "tel:" in the URI, e.g. "tel:12345"
                                    // becomes "12345"; URIs without that text pass through
                                    // unchanged.
                                    result = lstUris.Where(c => c.Type != ContactEndpointType.Invalid && c.Type != ContactEndpointType.Lync).Select(c => c.Uri.Replace("tel:", string.Empty)).ToArray();
                                    // Stops at the first contact with a matching endpoint; later
                                    // contacts are not examined.
                                    if (result.Length > 0)
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ToTrace(TraceLevel.Error, "GetContactEndpointsBySearch - EndSearch - Type:" + ex.GetType() + ", Exception" + ex.Message);
                        }
                        if (callBack != null) callBack(result);
                    },
                    this);
            }
            catch (SearchException sex)
            {
                // A SearchException from BeginSearch is handled like any other start failure: it
                // is logged and the callback gets an empty array.
                ToTrace(TraceLevel.Error, "GetContactEndpointsBySearch - Type:" + sex.GetType() + ", Exception" + sex.Message);
                if (callBack != null) callBack(new string[0]);
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "GetContactEndpointsBySearch - BeginSearch - Type:" + ex.GetType() + ", Exception" + ex.Message);
                if (callBack != null) callBack(new string[0]);
            }
        }

        /// <summary>
        /// Synchronous form of the search variant: looks the contact up by the exact URI and
        /// returns its non-Invalid, non-Lync endpoint URIs without "tel:", or an empty array on any
        /// exception, including when no client is held.
        /// </summary>
        public string[] GetContactEndpointsByUri(string uri)
        {
            string[] contactList;
            try
            {
                Contact contact = _lyncClient.ContactManager.GetContactByUri(uri);


                var lstContactInfo = (List<object>)contact.GetContactInformation(ContactInformationType.ContactEndpoints);
                var lstUris = lstContactInfo.OfType<ContactEndpoint>();
                contactList = lstUris.Where(c => c.Type != ContactEndpointType.Invalid && c.Type != ContactEndpointType.Lync).Select(c => c.Uri.Replace("tel:",string.Empty)).ToArray();
        
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "GetContactEndpointsByUri - Type:" + ex.GetType() + ", Exception" + ex.Message);
                return new string[0];
            }

            return contactList;
        }

        /// <summary>
        /// Same search as GetContactEndpointsBySearch, but only MobilePhone endpoints are kept, so
        /// a contact without one yields nothing and the loop moves on to the next result.
        /// </summary>
        public void GetContactMobileEndpointsBySearch(string uri, Action<string[]> callBack)
        {
            try
            {
                _lyncClient.ContactManager.BeginSearch(
                    uri,
                    SearchProviders.GlobalAddressList,
                    SearchFields.EmailAddresses | SearchFields.SipAddress,
                    SearchOptions.Default,
                    5,
                    (ar) =>
                    {
                        string[] result = new string[0];
                        try
                        {
                            var searchresults = _lyncClient.ContactManager.EndSearch(ar);
                            if (searchresults.Contacts.Count > 0)
                            {
                                foreach (Contact contact in searchresults.Contacts)
                                {
                                    var lstContactInfo = (List<object>)contact.GetContactInformation(ContactInformationType.ContactEndpoints);
                                    var lstUris = lstContactInfo.OfType<ContactEndpoint>();
                                    // The MobilePhone test already excludes Invalid and Lync, so
                                    // exactly the mobile endpoints remain.
                                    result = lstUris.Where(c => c.Type != ContactEndpointType.Invalid && c.Type != ContactEndpointType.Lync && c.Type == ContactEndpointType.MobilePhone).Select(c => c.Uri.Replace("tel:", string.Empty)).ToArray();
                                    if (result.Length > 0)
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ToTrace(TraceLevel.Error, "GetContactMobileEndpointsBySearch - EndSearch - Type:" + ex.GetType() + ", Exception" + ex.Message);
                        }
                        if (callBack != null) callBack(result);
                    },
                    this);
            }
            catch (SearchException sex)
            {
                ToTrace(TraceLevel.Error, "GetContactMobileEndpointsBySearch - Type:" + sex.GetType() + ", Exception" + sex.Message);
                if (callBack != null) callBack(new string[0]);
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "GetContactMobileEndpointsBySearch - BeginSearch - Type:" + ex.GetType() + ", Exception" + ex.Message);
                if (callBack != null) callBack(new string[0]);
            }
        }

        /// <summary>
        /// Synchronous lookup by exact URI that returns only MobilePhone endpoint URIs without
        /// "tel:", or an empty array on any exception.
        /// </summary>
        public string[] GetContactMobileEndpointsByUri(string uri)
        {
            string[] contactList;
            try
            {
                Contact contact = _lyncClient.ContactManager.GetContactByUri(uri);

                var lstContactInfo = (List<object>)contact.GetContactInformation(ContactInformationType.ContactEndpoints);
                var lstUris = lstContactInfo.OfType<ContactEndpoint>();
                contactList = lstUris.Where(c => c.Type != ContactEndpointType.Invalid && c.Type != ContactEndpointType.Lync && c.Type == ContactEndpointType.MobilePhone).Select(c => c.Uri.Replace("tel:", string.Empty)).ToArray();

            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "GetContactEndpointsByUri - Type:" + ex.GetType() + ", Exception" + ex.Message);
                return new string[0];
            }

            return contactList;
        }

        #region Lync Location Watch
        /// <summary>
        /// Poll period of the window watch, used as both the first due time and the repeat
        /// interval.
        /// </summary>
        readonly TimeSpan _lyncLocationChangerInterval = TimeSpan.FromMilliseconds(150);

        private void StartLyncLocationTimer()
        {
            // A call while a timer exists leaves that timer running unchanged.
            if (_lyncLocationChangerTimer == null)
                _lyncLocationChangerTimer = new Timer(LyncLocationCallback, this, _lyncLocationChangerInterval, _lyncLocationChangerInterval);
        }

        private void StopLyncLocationTimer()
        {
            if (_lyncLocationChangerTimer != null)
            {
                // The field is cleared so StartLyncLocationTimer can create a new timer after the
                // next successful Connect.
                _lyncLocationChangerTimer.Dispose();
                _lyncLocationChangerTimer = null;
            }
        }

        private Timer _lyncLocationChangerTimer;

        /// <summary>
        /// Public field written from the timer thread whenever a placement change is detected; it
        /// keeps the last handle after the window disappears.
        /// </summary>
        public IntPtr CurrentLyncWindowHandle = IntPtr.Zero;

        /// <summary>
        /// Reads the placement and status of the Lync main window and
        /// passes them to OnLyncLocationChanged, which raises the
        /// LyncLocationChanged event when they changed.
        /// </summary>
        private void LyncLocationCallback(object stateInfo)
        {
            // Runs on a thread-pool thread every 150 ms; any exception is logged and the next tick
            // tries again.
            try
            {
                int ownSessionId = Process.GetCurrentProcess().SessionId;
                var p = Process.GetProcessesByName(LyncProcessName);
                // Takes the first lync process in this session whose main window title starts with
                // one of the three known titles; processes with any other title are skipped.
                var lync = p.FirstOrDefault(x =>
                    x.SessionId == ownSessionId
                    &&
                    (
                    x.MainWindowTitle.StartsWith(LyncProcessTitle) ||
                    x.MainWindowTitle.StartsWith(LyncProcessTitle2) ||
                    x.MainWindowTitle.StartsWith(LyncProcessTitle3)  //new window "Microsoft Lync Phone Edition"
                    ));
                
                if (lync == null)
                {
                    foreach (var process in p) process.Dispose();
                    // With no matching window the stored status becomes 0, so the next window
                    // found with a non-zero status counts as changed and raises
                    // LyncLocationChanged even if its position is the same.
                    _currentWindowStatus = 0;
                    return; //no change
                }

                
                // The handle is read before the Process objects are disposed, since it comes from
                // the process object.
                var hWnd = lync.MainWindowHandle;
                foreach (var process in p) process.Dispose();
                var wndplacement = Win32GetWindow.GetPlacement(hWnd);
                var wndinfo = Win32GetWindow.GetWindowInfo(hWnd);

                // Built from NormalPosition's left, top, width and height; only the width is
                // adjusted below.
                Rect r = new Rect(wndplacement.NormalPosition.Left, wndplacement.NormalPosition.Top,
                    wndplacement.NormalPosition.Width, wndplacement.NormalPosition.Height);

                // For example, a width of 400 with border values of 1 and 4 becomes 405; the
                // height is kept as read.
                r.Width = r.Width + SystemParameters.BorderWidth + SystemParameters.ResizeFrameVerticalBorderWidth; //add border size, so WindowHandle is more exact
                OnLyncLocationChanged(hWnd, wndinfo.dwWindowStatus , r, wndplacement.ShowCmd);

            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "LyncLocationCallback - Type:" + ex.GetType() + ", Exception" + ex.Message);
            }
        }
        
        public Rect CurrentLyncRect
        {
            get { return _currentLyncRect; }
        }

        public Win32GetWindow.ShowWindowCommands CurrentLyncShowCmd
        {
            get { return _currentLyncShowCmd; }
        }

        public Rect PreviousLyncRect
        {
            get { return _previousLyncRect; }
        }

        public Win32GetWindow.ShowWindowCommands PreviousLyncShowCmd
        {
            get { return _previousLyncShowCmd; }
        }


        /// <summary>
        /// Both start as Rect.Empty, so the first detected change reports Rect.Empty as the
        /// previous rectangle.
        /// </summary>
        Rect _previousLyncRect = Rect.Empty;
        Rect _currentLyncRect = Rect.Empty;
        Win32GetWindow.ShowWindowCommands _previousLyncShowCmd;
        Win32GetWindow.ShowWindowCommands _currentLyncShowCmd;
        /// <summary>
        /// Starts at UInt32.MaxValue and is reset to 0 when the window disappears;
        /// OnLyncLocationChanged compares each new reading against it.
        /// </summary>
        uint _currentWindowStatus = UInt32.MaxValue;

        public event Action<string, IntPtr, Rect, Win32GetWindow.ShowWindowCommands> LyncLocationChanged;

        /// <summary>
        /// Raises LyncLocationChanged only when status, show command or rectangle differ from the
        /// stored reading, so identical 150 ms ticks are dropped. The event runs on the timer
        /// thread, not through the captured context, and always names its source "lync".
        /// </summary>
        private void OnLyncLocationChanged(IntPtr windowHandle, uint windowStatus, Rect r, Win32GetWindow.ShowWindowCommands showCmd)
        {
            if (!_currentWindowStatus.Equals(windowStatus) ||
                !_currentLyncShowCmd.Equals(showCmd) ||
                !_currentLyncRect.Equals(r))
            {
                // Current values move to Previous before being replaced, so the Previous
                // properties hold the reading before this change; the window status keeps no
                // previous value.
                _previousLyncShowCmd = _currentLyncShowCmd;
                _previousLyncRect = _currentLyncRect;

                _currentLyncRect = r;
                _currentLyncShowCmd = showCmd;
                _currentWindowStatus = windowStatus;
                CurrentLyncWindowHandle = windowHandle;

                // Copied to a local so the null check and the call use the same delegate even if a
                // subscriber detaches in between.
                Action<string, IntPtr, Rect, Win32GetWindow.ShowWindowCommands> del = LyncLocationChanged;
                if (del != null)
                {
                    del("lync",windowHandle, r,showCmd);
                }
            }

        }

        #endregion

        /// <summary>
        /// Carries old and new client states for ConnectionStateChange, either copied from the
        /// SDK's state-change event or built by the broker for its own transitions.
        /// </summary>
        public class ConnectionEventArgs : EventArgs
        {
            public ConnectionEventArgs(ClientStateChangedEventArgs e)
            {
                NewState = e.NewState;
                OldState = e.OldState;
                StatusCode = e.StatusCode;
            }

            public ConnectionEventArgs(ClientState newState, ClientState oldState)
            {
                NewState = newState;
                OldState = oldState;
                // -1 marks transitions produced by the broker itself; transitions from the SDK
                // carry the SDK's own status code.
                StatusCode = -1;
            }

            public ClientState NewState { get; private set; }

            public ClientState OldState { get; private set; }

            public int StatusCode { get; private set; }

            public override string ToString()
            {
                return string.Format("ConnectionEventArgs]NewState:{0},OldState:{1},StatusCode:{2}", NewState, OldState, StatusCode);
            }
        }
    }
}
