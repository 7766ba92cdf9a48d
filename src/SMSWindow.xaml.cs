/*
 * Window that turns an incoming text (SMSContent) into a prefilled SMS form. Once loaded, it
 * queues two idle-priority actions: one drops Topmost and its owner, the other shows and activates
 * the window. It then fills the SMSViewModel's recipients and body. When Lync is signed in, each
 * address found in the text is resolved to mobile endpoints, either directly or by an asynchronous
 * search whose results are merged into the view model later on the dispatcher. If the remaining
 * text is only numbers, it becomes the recipient list and the body is emptied.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using MUC.Common;
using NumberConverting = MUC.Common.NumberConverting;
using static MUC.Common.FileLogging;
using MUC.Implementation;
using MUC.ViewModel;

namespace MUC
{
    public partial class SMSWindow
    {
        #region Public Properties

        public TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// Logs only when the level is not Off and is at least the message's level. TraceLevel
        /// rises from Off to Verbose. This window never sets its level, so it stays at the default
        /// Off until a caller sets it.
        /// </summary>
        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if( TraceLevel == TraceLevel.Off )
                return;

            if( TraceLevel >= infoLevel )
                Log.ProgramTraceLog(infoLevel, this.ToString(), message);
        }

        public override string ToString()
        {
            return String.Format("SMSWindow");
        }

        #endregion

        private SMSViewModel _viewModel;

        public SMSWindow()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IconHelper.RemoveIcon(this);
        }

        private void SMSWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Both actions are queued at ApplicationIdle, so they run in this order after loading
            // settles, and only after UpdateViewModel below has already run.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                Topmost = false;
                Owner = null;
            }));
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                Show();
                Activate();
            }));
            UpdateViewModel();
        }

        /// <summary>
        /// Must be set before the window loads, because UpdateViewModel reads it then and rewrites
        /// it as recipients are extracted.
        /// </summary>
        public string SMSContent { get; set; }

        private void UpdateViewModel()
        {
            _viewModel = SMSView.DataContext as SMSViewModel;

            if( _viewModel != null )
            {
                var contactEndpointText = new StringBuilder();

                // Address-to-mobile lookup happens only while the Lync client is signed in;
                // otherwise the text goes straight to the numbers-only check below.
                if( ConnectionEndpoint.Lync.ConnectionState == Microsoft.Lync.Model.ClientState.SignedIn )
                {
                    var foundSipUris = NumberConverting.Converting.FindAllEmailAddress(SMSContent);
                    ToTrace(TraceLevel.Info, "UpdateViewModel - (ONENUMBER) Check all SIP URI and find Mobile numbers");

                    foreach( var sipUri in foundSipUris )
                    {
                        var contactEndpoints = ConnectionEndpoint.Lync.GetContactMobileEndpointsByUri(sipUri);
                        foreach( var contactEndpoint in contactEndpoints )
                            contactEndpointText.AppendFormat("{0},", contactEndpoint);

                        // With no direct match, a search runs. Its callback is marshalled to the
                        // dispatcher, so it runs after this method has already set SMSTo and
                        // SMSContent, and it merges into those values rather than into
                        // contactEndpointText.
                        if( contactEndpoints.Length == 0 )
                            ConnectionEndpoint.Lync.GetContactMobileEndpointsBySearch(sipUri,
                                                                                      searchEndpoints =>
                                                                                      Dispatcher.BeginInvoke(
                                                                                          DispatcherPriority.ApplicationIdle,
                                                                                          new Action(() =>
                                                                                          {
                                                                                              var endpointTexts = new StringBuilder();
                                                                                              foreach( var contactEndpoint in searchEndpoints )
                                                                                                  endpointTexts.AppendFormat("{0},", contactEndpoint);
                                                                                              // Appends to whatever is already there, then trims
                                                                                              // commas and spaces from both ends. For example,
                                                                                              // SMSTo "111" with results "222," gives "111,222,",
                                                                                              // stored as "111,222". An empty SMSTo gives ",222,"
                                                                                              // and stores "222".
                                                                                              _viewModel.SMSTo = (_viewModel.SMSTo + "," + endpointTexts).Trim(',', ' ');

                                                                                              _viewModel.SMSContent = _viewModel.SMSContent.Replace(sipUri, string.Empty);
                                                                                          })));
                    }

                    // RemaningText is applied only when a direct lookup produced at least one
                    // endpoint; search results strip their address from the view model's body
                    // instead.
                    if( contactEndpointText.Length > 0 )
                        SMSContent = NumberConverting.Converting.RemaningText(SMSContent);
                }

                // A numbers-only text becomes the recipient. It is appended without a trailing
                // comma, after any endpoints already collected.
                if( NumberConverting.Converting.IsDestinationOnlyNumbers(SMSContent) )
                {
                    contactEndpointText.AppendFormat("{0}", SMSContent);
                    SMSContent = string.Empty;
                }

                // For example, endpoints "a,b," become "a,b". With a numbers-only text "123"
                // added, the value is "a,b,123".
                _viewModel.SMSTo = contactEndpointText.ToString().TrimEnd(',').Trim();
                _viewModel.SMSContent = SMSContent;
            }
        }
    }
}
