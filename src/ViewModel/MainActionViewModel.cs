/*
 * Keeps a bindable list of profiles and the selected profile in step with the connection service.
 * Once a normal session passes authentication, it requests the profiles asynchronously and posts
 * the result to the UI dispatcher, which rebuilds the list and then applies the active id. Service
 * push events go through the same two handlers. When the view sets SelectedProfile, the new id is
 * sent to the service. If that request fails or throws, the selection falls back to the last id
 * the service reported.
 */
using System;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using static Belverex.MUCConsumer;
using MUC.Framework;
using MUC.Implementation;
using static MUC.Common.FileLogging;

namespace MUC.ViewModel
{
    public class MainActionViewModel : ViewModelBase
    {
        /// <summary>
        /// Each entry pairs a profile key with a display name chosen by UI culture.
        /// Service_CurrentProfilesChanged clears and refills this same instance in place; only the
        /// setter replaces it.
        /// </summary>
        private ObservableCollection<Tuple<string, string>> _profileCollection = new ObservableCollection<Tuple<string, string>>();

        private string _selectedProfile;
        /// <summary>
        /// Holds the last profile id the service reported; it is written only in
        /// Service_CurrentProfileIdChanged. SetProfileIdCallback restores the selection to this id
        /// when a switch fails.
        /// </summary>
        private string _previousSelectedProfile;

        public TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// A message is logged only when its level is at or below the configured TraceLevel. With
        /// Verbose (the constructor default), Error, Warning and Info all pass; with Error, only
        /// Error passes.
        /// </summary>
        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if (TraceLevel == TraceLevel.Off)
                return;

            if (TraceLevel >= infoLevel)
                Log.ProgramTraceLog(infoLevel, this.ToString(), message);
        }

        public override string ToString()
        {
            return String.Format("MainActionViewModel");
        }

        public ObservableCollection<Tuple<string, string>> ProfileCollection
        {
            get
            {
                return _profileCollection;
            }
            set
            {
                _profileCollection = value;
            }
        }

        public string SelectedProfile
        {
            get { return _selectedProfile; }
            // An equal value is ignored, so a rebind does not call the service again.
            // Service_CurrentProfileIdChanged writes the field directly, so only values set
            // through this setter reach ChangeActiveProfile.
            set
            {
                if (_selectedProfile == value)
                    return;

                _selectedProfile = value;

                ChangeActiveProfile(_selectedProfile, _previousSelectedProfile);
            }
        }

        public MainActionViewModel()
        {
            TraceLevel = TraceLevel.Verbose;

            ConnectionEndpoint.Service.CurrentProfileIdChanged += new Action<string>(Service_CurrentProfileIdChanged);
            ConnectionEndpoint.Service.CurrentProfilesChanged += new Action<System.Collections.Generic.SortedDictionary<string, Tuple<string, string>>>(Service_CurrentProfilesChanged);
            ConnectionEndpoint.Service.SessionStateChanged += new Action<MUCSessionStateChangedEvent>(Service_SessionStateChanged);
        }

        /// <summary>
        /// Only a Normal-context session reaching AuthenticationPassed starts a profile fetch;
        /// every other state change is ignored.
        /// </summary>
        private void Service_SessionStateChanged(MUCSessionStateChangedEvent e)
        {
            if (e.SessionContext == MUCSessionContext.Normal && e.SessionState == MUCSessionState.AuthenticationPassed)
            {
                ToTrace(TraceLevel.Info, "GetProfiles");

                ConnectionEndpoint.Service.BeginGetProfiles(GetProfilesCallback, null);
            }
        }


        /// <summary>
        /// This runs on whichever thread completes the async call. In the result, Item1 is the
        /// success flag, Item2 the profile dictionary and Item3 the active id. Exceptions from
        /// EndGetProfiles are only logged, and the list stays as it was.
        /// </summary>
        private void GetProfilesCallback(IAsyncResult ar)
        {
            try
            {
                var result = ConnectionEndpoint.Service.EndGetProfiles(ar);

                if (result.Item1)
                {
                    ToTrace(TraceLevel.Info, "GetProfilesCallback - Done");

                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
                        new Action(() => { ChangeProfiles(result.Item2, result.Item3); }));
                }
                else
                {
                    ToTrace(TraceLevel.Error, "GetProfilesCallback - Failed");
                }
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "GetProfilesCallback - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// The list is rebuilt before the active id is applied, so the selection refers to the
        /// refreshed entries.
        /// </summary>
        private void ChangeProfiles(System.Collections.Generic.SortedDictionary<string, Tuple<string, string>> profiles, string activeProfile)
        {
            Service_CurrentProfilesChanged(profiles);
            Service_CurrentProfileIdChanged(activeProfile);
        }

        private void Service_CurrentProfilesChanged(System.Collections.Generic.SortedDictionary<string, Tuple<string, string>> profiles)
        {
            // When a service event arrives off the UI thread, the method re-enters itself
            // synchronously through Dispatcher.Invoke. This matters because a WPF-bound
            // ObservableCollection must be changed on its dispatcher thread.
            if (Application.Current.Dispatcher.CheckAccess() == false)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => Service_CurrentProfilesChanged(profiles)));
                return;
            }

            ToTrace(TraceLevel.Warning, "Service_CurrentProfilesChanged: " + profiles.Count);

            this.ProfileCollection.Clear();

            foreach (var profile in profiles)
            {
                // Under the da-DK UI culture an entry shows Item1 of its value; every other
                // culture shows Item2. For example, key "p1" with value ("A","B") shows "A" under
                // da-DK and "B" under en-US.
                if (Thread.CurrentThread.CurrentUICulture.Name == "da-DK")
                {
                    this.ProfileCollection.Add(new Tuple<string, string>(profile.Key, profile.Value.Item1));
                }
                else
                {
                    this.ProfileCollection.Add(new Tuple<string, string>(profile.Key, profile.Value.Item2));
                }
            }
        }

        /// <summary>
        /// Both fields are set directly, bypassing the setter, so an id that came from the service
        /// is not sent back to it. PropertyChanged then refreshes the view.
        /// </summary>
        private void Service_CurrentProfileIdChanged(string profileId)
        {
            ToTrace(TraceLevel.Warning, "Service_CurrentProfileIdChanged: " + profileId);

            _previousSelectedProfile = profileId;
            _selectedProfile = profileId;

            OnPropertyChanged("SelectedProfile");
        }

        /// <summary>
        /// A null selection skips the service call. The request runs asynchronously, and its
        /// outcome is handled in SetProfileIdCallback.
        /// </summary>
        private void ChangeActiveProfile(string profile, string previousProfile)
        {
            if (profile == null)
                return;

            ToTrace(TraceLevel.Warning, "ChangeActiveProfile: " + profile);

            ConnectionEndpoint.Service.BeginSetProfileId(profile, SetProfileIdCallback, null);
        }

        /// <summary>
        /// On success nothing changes here; _previousSelectedProfile advances only when the service
        /// later reports the id. On a false result or an exception, the selection reverts to
        /// _previousSelectedProfile and PropertyChanged is raised, so the view shows the profile
        /// the service still holds.
        /// </summary>
        private void SetProfileIdCallback(IAsyncResult ar)
        {
            try
            {
                bool result = ConnectionEndpoint.Service.EndSetProfileId(ar);

                if (result)
                {
                    ToTrace(TraceLevel.Info, "SetProfileIdCallback - Done");
                }
                else
                {
                    ToTrace(TraceLevel.Error, "SetProfileIdCallback - Failed");

                    _selectedProfile = _previousSelectedProfile;

                    OnPropertyChanged("SelectedProfile");
                }
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "SetProfileIdCallback - Type:" + ex.GetType() + ", Exception:" + ex.Message);

                _selectedProfile = _previousSelectedProfile;

                OnPropertyChanged("SelectedProfile");
            }
        }
    }
}
