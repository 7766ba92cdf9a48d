/*
 * Backs a settings view: the floating-window flag, the UI language, the hotkeys, and the mobile
 * and bound CLI override values. After a normal session passes authentication, or when
 * RefreshSettingsCommand runs, it fetches the CLI override data from the service. Each of the
 * mobile and bound option/value/number triples is mapped to an option and a number option for the
 * view. The first triple seen is kept as the baseline for later comparison. SaveCommand persists
 * the window flag and restarts the application if the language changed. Otherwise, for the two
 * OneNumber product types, it sends only the overrides that differ from the baseline, on
 * background tasks, and reports through SaveSettingsSucceeded or SaveSettingsFailed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using static MUC.Common.FileLogging;
using MUC.Common.NumberConverting;
using MUC.Framework;
using MUC.Implementation;
using MUC.Properties;
using static Belverex.MUCConsumer;
using System.Threading.Tasks;

namespace MUC.ViewModel
{
    public class SettingsViewModel : ViewModelBase
    {
        private string _mobileCliOverrideNumber = String.Empty;
        private string _boundCliOverrideNumber = String.Empty;
        private int _floatingMainWindow;

        /// <summary>
        /// _languageId is the language picked in the view, and _currentLanguageId is the one the
        /// process started with. SaveSettings restarts the application only when the two differ.
        /// </summary>
        private int _languageId;
        /// <summary>
        /// Number options, as Service_CLIOverrideNumberChanged sets them: 0 means the service's own
        /// number, or that the override is off; 1 means an empty value; 2 means a custom number
        /// held in the matching Number property.
        /// </summary>
        private int _mobileCliOverrideNumberOption;
        private int _mobileCliOverrideOption;
        private int _boundCliOverrideNumberOption;
        private int _boundCliOverrideOption;

        private int _currentLanguageId;

        private string _settingsFailedHeadline;
        private bool _settingsFailed;

        public TraceLevel TraceLevel { get; set; }

        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if (TraceLevel == TraceLevel.Off)
                return;

            if (TraceLevel >= infoLevel)
                Log.ProgramTraceLog(infoLevel, this.ToString(), message);
        }

        public override string ToString()
        {
            return String.Format("SettingsViewModel");
        }

        public int FloatingMainWindow
        {
            get { return _floatingMainWindow; }
            set
            {
                _floatingMainWindow = value;
                OnPropertyChanged("FloatingMainWindow");
            }
        }

        // Default English
        public int LanguageId
        {
            get { return _languageId; }
            // Only 1030 is kept, which SaveSettings maps to da-DK. Any other LCID, for example
            // 1033, is stored as 0, and SaveSettings writes en-US for it.
            set
            {
                switch (value)
                {
                    case 1030:
                        _languageId = value;
                        break;
                    default:
                        _languageId = 0;
                        break;
                }
                OnPropertyChanged("LanguageId");
            }
        }

        public int CurrentLanguageId
        {
            get { return _currentLanguageId; }
            // This uses the same normalization as LanguageId but raises no change notification.
            // The constructor sets it once from the running UI culture.
            set
            {
                switch (value)
                {
                    case 1030:
                        _currentLanguageId = value;
                        break;
                    default:
                        _currentLanguageId = 0;
                        break;
                }
            }
        }

        public string SettingsFailedHeadline
        {
            get { return _settingsFailedHeadline; }
            set
            {
                _settingsFailedHeadline = value;
                OnPropertyChanged("SettingsFailedHeadline");
            }
        }

        public bool SettingsFailed
        {
            get { return _settingsFailed; }
            // The setter notifies SettingsFailedVisibility, the derived property that follows,
            // rather than SettingsFailed itself.
            set
            {
                _settingsFailed = value;
                OnPropertyChanged("SettingsFailedVisibility");
            }
        }

        public Visibility SettingsFailedVisibility
        {
            get
            {
                return SettingsFailed == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Both hotkeys are copied once from the service in the constructor; later service changes
        /// are not picked up here.
        /// </summary>
        public string Click2DialHotKey { get; set; }
        public string Click2SMSHotKey { get; set; }

        public int MobileCliOverrideNumberOption
        {
            get { return _mobileCliOverrideNumberOption; }
            set
            {
                _mobileCliOverrideNumberOption = value;
                OnPropertyChanged("MobileCliOverrideNumberOption");
            }
        }

        public string MobileCliOverrideNumber
        {
            get { return _mobileCliOverrideNumber; }
            set
            {
                _mobileCliOverrideNumber = value;
                OnPropertyChanged("MobileCliOverrideNumber");
            }
        }

        public int MobileCliOverrideOption
        {
            get { return _mobileCliOverrideOption; }
            set
            {
                _mobileCliOverrideOption = value;
                OnPropertyChanged("MobileCliOverrideOption");
            }
        }

        public int BoundCliOverrideNumberOption
        {
            get { return _boundCliOverrideNumberOption; }
            set
            {
                _boundCliOverrideNumberOption = value;
                OnPropertyChanged("BoundCliOverrideNumberOption");
            }
        }

        public string BoundCliOverrideNumber
        {
            get { return _boundCliOverrideNumber; }
            set
            {
                _boundCliOverrideNumber = value;
                OnPropertyChanged("BoundCliOverrideNumber");
            }
        }

        public int BoundCliOverrideOption
        {
            get { return _boundCliOverrideOption; }
            set
            {
                _boundCliOverrideOption = value;
                OnPropertyChanged("BoundCliOverrideOption");
            }
        }

        /// <summary>
        /// The failed event carries the product type whose step failed, plus a text. SaveSettings
        /// raises both events from task continuations, so handlers may run off the UI thread.
        /// </summary>
        public event Action<UcProductType, String> SaveSettingsFailed;
        public event Action<String> SaveSettingsSucceeded;

        protected virtual void OnSaveSettingsFailed(UcProductType productType, String text)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot leave a null delegate to invoke.
            var handler = SaveSettingsFailed;
            if (handler != null) handler(productType, text);
        }

        protected virtual void OnSaveSettingsSucceeded(String text)
        {
            var handler = SaveSettingsSucceeded;
            if (handler != null) handler(text);
        }

        /// <summary>
        /// CanSave starts true. RefreshSettingsCommand is enabled only while the service session
        /// has passed authentication. Both language ids come from the same UI culture, so they
        /// start equal, and a save with no language change never restarts.
        /// </summary>
        public SettingsViewModel()
        {
            TraceLevel = TraceLevel.Verbose;

            DisposeCommand = new RelayCommand(Dispose);
            RefreshSettingsCommand = new RelayCommand(RefreshSettings, () => CanRefreshSettings);
            CanSave = true;
            SaveCommand = new RelayCommand(SaveSettings, () => CanSave);

            ConnectionEndpoint.Service.CliOverrideNumberChanged += new Action<string, string, string, string, string, string>(Service_CLIOverrideNumberChanged);
            ConnectionEndpoint.Service.SessionStateChanged += new Action<MUCSessionStateChangedEvent>(Service_SessionStateChanged);

            this.Click2DialHotKey = ConnectionEndpoint.Service.Click2DialHotKey;
            this.Click2SMSHotKey = ConnectionEndpoint.Service.Click2SMSHotKey;
            this.FloatingMainWindow = Properties.Settings.Default.FloatingMainWindow;

            this.CurrentLanguageId = Thread.CurrentThread.CurrentUICulture.LCID;
            this.LanguageId = Thread.CurrentThread.CurrentUICulture.LCID;
        }

        public RelayCommand DisposeCommand { get; set; }

        /// <summary>
        /// A freshly created delegate removes the earlier subscription because delegate equality
        /// compares target and method.
        /// </summary>
        private void Dispose(object obj)
        {
            ConnectionEndpoint.Service.CliOverrideNumberChanged -= new Action<string, string, string, string, string, string>(Service_CLIOverrideNumberChanged);
            ConnectionEndpoint.Service.SessionStateChanged -= new Action<MUCSessionStateChangedEvent>(Service_SessionStateChanged);
        }

        /// <summary>
        /// The argument is ignored. The result arrives in GetCliOverrideCallback on the thread that
        /// completes the call.
        /// </summary>
        private void RefreshSettings(object obj)
        {
            ToTrace(TraceLevel.Info, "RefreshSettings");

            ConnectionEndpoint.Service.BeginGetCliOverride(GetCliOverrideCallback, null);
        }

        /// <summary>
        /// This refreshes automatically once a Normal-context session reaches AuthenticationPassed;
        /// other states are ignored.
        /// </summary>
        private void Service_SessionStateChanged(MUCSessionStateChangedEvent e)
        {
            if (e.SessionContext == MUCSessionContext.Normal && e.SessionState == MUCSessionState.AuthenticationPassed)
            {
                RefreshSettings(null);
            }
        }

        /// <summary>
        /// Item1 is the success flag. Item2 and Item3 hold the mobile and bound data, and each may
        /// be null. Every attribute is cast to a string, and a null becomes empty, so the handler
        /// always receives six non-null strings. The parsed data goes through the same handler that
        /// service push events use.
        /// </summary>
        private void GetCliOverrideCallback(IAsyncResult ar)
        {
            try
            {
                var result = ConnectionEndpoint.Service.EndGetCliOverride(ar);

                if (result.Item1)
                {
                    ToTrace(TraceLevel.Info, "GetCLIOverrideCallback - Done");

                    String mobileOption  = String.Empty;
                    String mobileValue   = String.Empty;
                    String mobileNumber  = String.Empty;

                    if(result.Item2 != null)
                    {
                        mobileOption = (String)result.Item2.Attribute("option") ?? String.Empty;
                        mobileValue = (String)result.Item2.Attribute("value") ?? String.Empty;
                        mobileNumber = (String)result.Item2.Attribute("number") ?? String.Empty;
                    }

                    String boundOption = String.Empty;
                    String boundValue = String.Empty;
                    String boundNumber = String.Empty;

                    if (result.Item3 != null)
                    {
                        boundOption = (String)result.Item3.Attribute("option") ?? String.Empty;
                        boundValue = (String)result.Item3.Attribute("value") ?? String.Empty;
                        boundNumber = (String)result.Item3.Attribute("number") ?? String.Empty;
                    }

                    Service_CLIOverrideNumberChanged(mobileOption, mobileValue, mobileNumber, boundOption, boundValue, boundNumber);
                }
                else
                {
                    ToTrace(TraceLevel.Error, "GetCLIOverrideCallback - Failed");
                }
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "GetCLIOverrideCallback - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
        }

        public RelayCommand SaveCommand { get; set; }

        public bool CanSave { get; set; }

        public RelayCommand RefreshSettingsCommand { get; set; }

        /// <summary>
        /// This is evaluated each time the command queries CanExecute, so it follows the live
        /// session state.
        /// </summary>
        public bool CanRefreshSettings
        {
            get { return ConnectionEndpoint.Service.SessionState == MUCSessionState.AuthenticationPassed; }
        }

        /// <summary>
        /// Holds the baseline (option, value, number) triples, captured the first time settings
        /// arrive; later pushes do not replace them. SaveSettings compares edits against the
        /// baseline and replaces it after a successful set, keeping the original number as Item3.
        /// </summary>
        private Tuple<String, String, String> _originalMobileSettings;

        private Tuple<String, String, String> _originalBoundCliSettings;
        private void Service_CLIOverrideNumberChanged(String mobileOption, String mobileValue, String mobileNumber, 
                                                      String boundOption, String boundValue, String boundNumber)
        {
            try
            {
                Int32 mobileOptionValue;
                                                        
                // An empty or unparsable option becomes 1. For example, "" gives 1, "0" gives 0
                // and "2" gives 2.
                this.MobileCliOverrideOption = Int32.TryParse(mobileOption, out mobileOptionValue) ? mobileOptionValue : 1;

                if (_originalMobileSettings == null)
                {
                    _originalMobileSettings = new Tuple<string, string, string>(mobileOption, mobileValue, mobileNumber);
                }

                // Examples with option 1: value "" gives NumberOption 1 and Number ""; value
                // "4512" with number "4512" gives 0 and Number ""; value "999" with number "4512"
                // gives 2 and Number "999". Option 0 always gives NumberOption 0 and an empty
                // Number.
                if (this.MobileCliOverrideOption == 0)
                {
                    this.MobileCliOverrideNumberOption = 0;
                    this.MobileCliOverrideNumber = String.Empty;
                }
                else
                {
                    if (String.IsNullOrWhiteSpace(mobileValue))
                    {
                        this.MobileCliOverrideNumberOption = 1;
                    }
                    else if (mobileValue == mobileNumber)
                    {
                        this.MobileCliOverrideNumberOption = 0;
                    }
                    else
                    {
                        this.MobileCliOverrideNumberOption = 2;
                    }
                    this.MobileCliOverrideNumber = mobileValue == mobileNumber ? String.Empty : mobileValue;
                }
                                
                Int32 boundOptionValue;

                // The bound triple is mapped by the same rules as the mobile one, against its own
                // baseline.
                this.BoundCliOverrideOption = Int32.TryParse(boundOption, out boundOptionValue) ? boundOptionValue : 1;

                if (_originalBoundCliSettings == null)
                {
                    _originalBoundCliSettings = new Tuple<string, string, string>(boundOption, boundValue, boundNumber);
                }

                if (this.BoundCliOverrideOption == 0)
                {
                    this.BoundCliOverrideNumberOption = 0;
                    this.BoundCliOverrideNumber = String.Empty;
                }
                else
                {
                    if (String.IsNullOrWhiteSpace(boundValue))
                    {
                        this.BoundCliOverrideNumberOption = 1;
                    }
                    else if (boundValue == boundNumber)
                    {
                        this.BoundCliOverrideNumberOption = 0;
                    }
                    else
                    {
                        this.BoundCliOverrideNumberOption = 2;
                    }
                    this.BoundCliOverrideNumber = boundValue == boundNumber ? String.Empty : boundValue;
                }


            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "Service_CLIOverrideNumberChanged - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
        }

        private void SaveSettings(object obj)
        {
            try
            {
                // The window flag is saved before the language check, so it persists even when a
                // restart follows.
                Settings.Default.FloatingMainWindow = this.FloatingMainWindow;
                Settings.Default.Save();

                // When the language changed, the new culture is saved and the Exit handler is
                // hooked. The handler starts a new process from the same assembly once shutdown
                // completes. The return then skips the CLI part, so CLI edits made together with a
                // language change are not sent.
                if (this.LanguageId != this.CurrentLanguageId)
                {
                    if (this.LanguageId == 1030)
                    {
                        Settings.Default.CultureInfoUI = "da-DK";
                    }
                    else
                    {
                        Settings.Default.CultureInfoUI = "en-US";
                    }
                    Settings.Default.Save();

                    Application.Current.Exit += delegate
                    {
                        Process.Start(System.Windows.Application.ResourceAssembly.Location);
                    };
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                
                String mobileOption;
                String mobileValue;

                // Converting back: NumberOption 0 sends the service's MobileNumber, 1 sends an
                // empty value, and 2 sends the typed number after NormalizationRulesOut. Any other
                // value falls through to MobileNumber.
                mobileOption = this.MobileCliOverrideOption.ToString();
                mobileValue = ConnectionEndpoint.Service.MobileNumber;
                switch (this.MobileCliOverrideNumberOption)
                {
                    case 1:
                        mobileValue = String.Empty;
                        break;
                    case 2:
                        mobileValue = Converting.NormalizationRulesOut(this.MobileCliOverrideNumber);
                        break;
                }

                String boundOption;
                String boundValue;

                // The bound value is built the same way, starting from the service's BoundNumber.
                boundOption = this.BoundCliOverrideOption.ToString();
                boundValue = ConnectionEndpoint.Service.BoundNumber;
                switch (this.BoundCliOverrideNumberOption)
                {
                    case 1:
                        boundValue = String.Empty;
                        break;
                    case 2:
                        boundValue = Converting.NormalizationRulesOut(this.BoundCliOverrideNumber);
                        break;
                }
                                
                // Only the two OneNumber product types send CLI changes. Every other product
                // reports success straight away, without contacting the service.
                if (ConnectionEndpoint.Service.UcProduct == UcProductType.OneNumber || ConnectionEndpoint.Service.UcProduct == UcProductType.OneNumberMobileOptionalANumber)
                {
                    // This relies on a prior settings load; with no baseline yet, the access
                    // throws and the outer catch reports failure. A side is sent only when its
                    // option or value differs from the baseline. For example, baseline
                    // ("1","4512") against computed ("1","4512") sends nothing for that side.
                    String origMobileOption = _originalMobileSettings.Item1;
                    String origMobileValue = _originalMobileSettings.Item2;

                    Func<bool> setMobileCli = null;
                    if (mobileOption != origMobileOption || mobileValue != origMobileValue)
                    {
                        // The set call is synchronous and runs inside a task. On success the
                        // baseline advances, so saving again without edits sends nothing. An
                        // exception is logged and yields false.
                        setMobileCli = () =>
                        {
                            bool result = false;
                            try
                            {
                                result = ConnectionEndpoint.Service.SetMobileCliOverride(mobileOption, mobileValue);
                                if (result) _originalMobileSettings = new Tuple<string, string, string>(mobileOption, mobileValue, _originalMobileSettings.Item3);
                            }
                            catch (Exception exMobile)
                            {
                                ToTrace(TraceLevel.Error, "SaveSettings - Type:" + exMobile.GetType() + ", Exception:" + exMobile.Message);
                            }

                            return result;
                        };
                    }

                    // One Number supports bound CLI
                    String origBoundOption = _originalBoundCliSettings.Item1;
                    String origBoundValue = _originalBoundCliSettings.Item2;

                    Func<bool> setBoundCli = null;
                    // A bound change is prepared only for OneNumber. For
                    // OneNumberMobileOptionalANumber, setBoundCli stays null and bound edits are
                    // not sent.
                    if (boundOption != origBoundOption || boundValue != origBoundValue)
                    {
                        if (ConnectionEndpoint.Service.UcProduct == UcProductType.OneNumber)
                        {
                            setBoundCli = () =>
                            {
                                bool result = false;
                                try
                                {
                                    result = ConnectionEndpoint.Service.SetBoundCliOverride(boundOption, boundValue);
                                    if (result) _originalBoundCliSettings = new Tuple<string, string, string>(boundOption, boundValue, _originalBoundCliSettings.Item3);
                                }
                                catch (Exception exBound)
                                {
                                    ToTrace(TraceLevel.Error, "SaveSettings - Type:" + exBound.GetType() + ", Exception:" + exBound.Message);
                                }

                                return result;
                            };
                        }
                    }

                    // With both sides changed, mobile runs first, and the bound task starts only
                    // after mobile succeeds; the continuation then waits for the bound result. A
                    // mobile failure reports OneNumberMobileOptionalANumber and skips bound; a
                    // bound failure reports OneNumber.
                    if (setMobileCli != null && setBoundCli != null)
                    {
                        Task<bool> mobileCliTask = new Task<bool>(setMobileCli);
                        Task<bool> boundCliTask = new Task<bool>(setBoundCli);

                        mobileCliTask.ContinueWith(t =>
                            {
                                if (t.Result == true)
                                {
                                    boundCliTask.Start();
                                    if (boundCliTask.Result == true)
                                    {
                                        OnSaveSettingsSucceeded(String.Empty);
                                    }
                                    else
                                    {
                                        OnSaveSettingsFailed(
                                            UcProductType.OneNumber, String.Empty);
                                    }
                                }
                                else
                                {
                                    OnSaveSettingsFailed(UcProductType.OneNumberMobileOptionalANumber, String.Empty);
                                }

                            });
                        
                        mobileCliTask.Start();
                    }
                    else
                    {
                        // With one side changed, a single task runs and its result maps to the
                        // matching event. With no change at all, success is reported synchronously
                        // on the calling thread.
                        if (setMobileCli != null)
                        {
                            Task<bool> mobileCliTask = new Task<bool>(setMobileCli);
                            mobileCliTask.ContinueWith(t =>
                                {
                                    if (t.Result == true)
                                    {
                                        OnSaveSettingsSucceeded(String.Empty);
                                    }
                                    else
                                    {
                                        OnSaveSettingsFailed(UcProductType.OneNumberMobileOptionalANumber, String.Empty);
                                    }
                                });
                            mobileCliTask.Start();
                        }
                        else if (setBoundCli != null)
                        {
                            Task<bool> boundCliTask = new Task<bool>(setBoundCli);
                            boundCliTask.ContinueWith(t =>
                                {
                                    if (t.Result == true)
                                    {
                                        OnSaveSettingsSucceeded(String.Empty);
                                    }
                                    else
                                    {
                                        OnSaveSettingsFailed(UcProductType.OneNumber, String.Empty);
                                    }

                                });
                            boundCliTask.Start();
                        }
                        else
                        {
                            OnSaveSettingsSucceeded(String.Empty);
                        }
                    }
                }
                else
                {
                    OnSaveSettingsSucceeded(String.Empty);
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown outside the tasks, such as a missing baseline or a settings
                // save error, are logged and reported as a failure for the current product type.
                ToTrace(TraceLevel.Error, "SaveSettings - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                OnSaveSettingsFailed(ConnectionEndpoint.Service.UcProduct, String.Empty);
            }
        }

        /// <summary>
        /// This Begin/End callback expects AsyncState to be a Tuple of bound option and custom
        /// bound number. After a mobile success on OneNumber with a non-empty BoundNumber, it sets
        /// the bound override synchronously, with BoundCliOverrideNumberOption choosing the value:
        /// 0 gives the service BoundNumber, 1 gives empty and 2 gives the tuple's number. A bound
        /// failure reports OneNumber together with that value. A mobile failure reports
        /// OneNumberMobileOptionalANumber, and an exception reports UcProductType.Null.
        /// </summary>
        private void SetMobileCliOverrideCallback(IAsyncResult ar)
        {
            try
            {
                bool result = ConnectionEndpoint.Service.EndSetMobileCliOverride(ar);

                if (result)
                {
                    ToTrace(TraceLevel.Info, "SetMobileCLIOverride - Done");

                    if (ConnectionEndpoint.Service.UcProduct == UcProductType.OneNumber)
                    {
                        if (!String.IsNullOrEmpty(ConnectionEndpoint.Service.BoundNumber)) // Bound number exists
                        {
                            // We got a OneNumber product so also set bound cli
                            var tuple = (Tuple<String, String>) ar.AsyncState;

                            String boundOption = tuple.Item1;
                            String boundValue = ConnectionEndpoint.Service.BoundNumber;
                            switch (this.BoundCliOverrideNumberOption)
                            {
                                case 1:
                                    boundValue = String.Empty;
                                    break;
                                case 2:
                                    boundValue = tuple.Item2;
                                    break;
                            }

                            bool setBound = ConnectionEndpoint.Service.SetBoundCliOverride(boundOption, boundValue);

                            if (setBound)
                            {
                                ToTrace(TraceLevel.Info, "SetBoundCLIOverride - Done");
                                OnSaveSettingsSucceeded(String.Empty);
                            }
                            else
                            {
                                ToTrace(TraceLevel.Error, "SetBoundCLIOverride - Failed");
                                OnSaveSettingsFailed(UcProductType.OneNumber, boundValue);
                            }
                        }
                        else // One number but no bound number
                        {
                            OnSaveSettingsSucceeded(String.Empty);
                        }
                    }
                    else
                    {
                        OnSaveSettingsSucceeded(String.Empty);
                    }                    
                }
                else
                {
                    ToTrace(TraceLevel.Error, "SetMobileCLIOverride - Failed");
                    OnSaveSettingsFailed(UcProductType.OneNumberMobileOptionalANumber, String.Empty);
                }
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "SetMobileCLIOverride - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                OnSaveSettingsFailed(UcProductType.Null, String.Empty);
            }
        }
    }
}
