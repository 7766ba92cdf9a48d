/*
 * Code-behind for the settings window. Once the window's native handle exists, it removes the
 * window icon. When the window is opened with no CommandParameter, it selects the
 * application-options tab on load. ToTrace writes messages to the shared file log, tagged with the
 * window's name.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace MUC
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow
    {
        /// <summary>
        /// Never set here, so it keeps the enum default, Off, and ToTrace logs nothing unless a
        /// caller raises it.
        /// </summary>
        public TraceLevel TraceLevel { get; set; }

        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if (TraceLevel == TraceLevel.Off)
            {
                return;
            }
            // If the current TraceLevel is equal or higher, trace
            if (TraceLevel >= infoLevel)
            {
                MUC.Common.FileLogging.Log.ProgramTraceLog(infoLevel, ToString(), message);
            }
        }

        public override string ToString()
        {
            return string.Format("SettingsWindow");
        }

        public object CommandParameter { get; set; }

        public SettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// OnSourceInitialized is the first point at which the window has a Win32 handle.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            Common.IconHelper.RemoveIcon(this);
        }

        private void SettingsWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Only a null parameter forces the application-options tab; otherwise this handler
            // leaves the tab selection unchanged.
            if (CommandParameter == null)
            {
                SettingsView.TabSettings.SelectedItem = SettingsView.TabApplicationOptions;
            }
        }
    }
}
