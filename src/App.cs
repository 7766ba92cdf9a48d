/*
 * Runs the WPF application as a single instance. At startup the first process fills the static
 * assembly title and version, hooks the exit handler, starts the log, upgrades stored user
 * settings once and applies the configured cultures. A later launch with the same key ends at
 * once, and its command-line arguments are forwarded to the running instance, which logs them and
 * raises a static event. On exit the log is stopped and the single-instance registration is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;

using MUC.Properties;
using static MUC.Common.FileLogging;
using Microsoft.Shell;

namespace MUC
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        internal static void ToTrace(TraceLevel infoLevel, string message)
        {
            Log.ProgramTraceLog(infoLevel, "App", message);
        }

        public App()
        {
            Startup += new StartupEventHandler(App_Startup);
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            // The constructor only sets the static Title and Version, so the instance is
            // discarded; this must run before anything reads those properties.
            new Common.AssemblySettings();
            // The key identifies the instance: a later launch using the same key gets false here.
            if(SingleInstance<App>.InitializeAsFirstInstance("MUCClient"))
            {
                // Exit is hooked only in the first instance, so only a process that registered
                // runs the single-instance cleanup.
                Exit += new ExitEventHandler(App_Exit);

                Log.Start();
                Log.ProgramTraceLog(TraceLevel.Warning, "App", "Belverex Dialer v" + System.Windows.Forms.Application.ProductVersion + 
                    " startup PID:" + Process.GetCurrentProcess().Id + 
                    "/On:" + Environment.MachineName + "-" + Environment.OSVersion.VersionString +
                    (Environment.Is64BitOperatingSystem ? "-x64 OS" : string.Empty)
                    );

                UpgradeUserSettings();
                ChangeCultureInfo();
            }
            else
            {
                // The process ends immediately with a fixed exit code, before logging, settings or
                // cultures are touched.
                System.Environment.Exit(666);
            }

        }

        void App_Exit(object sender, ExitEventArgs e)
        {
            Log.ProgramTraceLog(TraceLevel.Warning, "App", "Belverex Dialer v" + System.Windows.Forms.Application.ProductVersion +
                " ended PID:" + Process.GetCurrentProcess().Id +
                "/On:" + Environment.MachineName + "-" + Environment.OSVersion.VersionString +
                (Environment.Is64BitOperatingSystem ? "-x64 OS" : string.Empty)
                );
            Log.Stop();
            // Cleanup single-instance code
            SingleInstance<App>.Cleanup();
        }
        public static event Action<string, IList<string>> SignalExternalCommandLine;

        #region ISingleInstanceApp Members
        /// <summary>
        /// Runs in the first instance when another launch forwards its arguments. Each argument is
        /// followed by a space, so ["-a", "b"] becomes "-a b ". It always returns true, even if no
        /// handler is subscribed.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var arg in args)
            {
                sb.AppendFormat("{0} ", arg);
            }
            ToTrace(TraceLevel.Info, "Pares Command Line Args to running program: " + sb);

            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot leave a null delegate.
            var handler = SignalExternalCommandLine;
            if (handler != null)
            {
                handler(sb.ToString(), args);
            }

            return true;
        }
        #endregion
        public void UpgradeUserSettings()
        {
            // Any failure during upgrade or save is swallowed, so startup continues with the
            // current settings.
            try
            {
                if (Settings.Default.CallUpgradeUserSettings)
                {
                    ToTrace(TraceLevel.Info, "Upgrade UserSettings from previous versions");
                    // Upgrade to administer new version correctly. Makes it possible to share locally
                    // stored Setting with all nested applications
                    Settings.Default.Upgrade();
                    // Clearing and saving the flag makes the upgrade run once rather than on every
                    // start.
                    Settings.Default.CallUpgradeUserSettings = false;
                    Settings.Default.Save();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// An empty or whitespace setting leaves that culture unchanged. The formatting culture is
        /// set before the UI culture, so an invalid UI name can throw after formatting has already
        /// changed; the catch restores both for that reason.
        /// </summary>
        public static void ChangeCultureInfo()
        {
            // Before change
            System.Globalization.CultureInfo OriginalCultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
            System.Globalization.CultureInfo OriginalCurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                if (!string.IsNullOrWhiteSpace(Settings.Default.CultureInfoValue))
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(Settings.Default.CultureInfoValue);
                }
                if (!string.IsNullOrWhiteSpace(Settings.Default.CultureInfoUI))
                {
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Settings.Default.CultureInfoUI);
                }
            }
            catch (System.Exception cie)
            {
                ToTrace(TraceLevel.Error, "ChangeCultureInfo exception: " + cie.Message);
                // In case of an incorrect setting, then restore to prev
                System.Threading.Thread.CurrentThread.CurrentUICulture = OriginalCultureInfo;
                System.Threading.Thread.CurrentThread.CurrentCulture = OriginalCurrentCulture;
            }
            // This logs the cultures in effect, whether they were changed, left alone or restored.
            ToTrace(TraceLevel.Info, "ChangeCultureInfo is UI:" + System.Threading.Thread.CurrentThread.CurrentUICulture +
                "/Formating:" + System.Threading.Thread.CurrentThread.CurrentCulture);
        }

    }
}
