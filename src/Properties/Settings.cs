/*
 * Holds the dialer's per-user settings. Each property reads and writes the ApplicationSettingsBase
 * indexer under its own name, and the attribute string becomes the value when nothing has been
 * stored yet. One synchronized instance is shared through Default, so every caller sees the same
 * values. Nothing here persists changes; that takes a Save call on that instance.
 */
namespace MUC.Properties
{
    using System.Configuration;

    /// <summary>
    /// The user settings of the dialer: the login, the MUC service address, the main window's place and the language.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that its property accesses are serialized, which lets
        /// several threads share this single object.
        /// </summary>
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return DefaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LoginName
        {
            // The indexer key must equal the property name exactly, or the indexer throws
            // SettingsPropertyNotFoundException instead of returning a value.
            get { return (string)this["LoginName"]; }
            set { this["LoginName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LoginWord
        {
            get { return (string)this["LoginWord"]; }
            set { this["LoginWord"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ServiceIp
        {
            get { return (string)this["ServiceIp"]; }
            set { this["ServiceIp"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("20")]
        public double MainWindowLocationTop
        {
            // The default string "20" is converted to the property's double type, so the cast
            // holds; a stored value that cannot be converted to double fails when the setting is
            // read.
            get { return (double)this["MainWindowLocationTop"]; }
            set { this["MainWindowLocationTop"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("50")]
        public double MainWindowLocationLeft
        {
            get { return (double)this["MainWindowLocationLeft"]; }
            set { this["MainWindowLocationLeft"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int FloatingMainWindow
        {
            // This is an int rather than a bool, so callers compare it against numbers; its
            // default is 0.
            get { return (int)this["FloatingMainWindow"]; }
            set { this["FloatingMainWindow"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CallUpgradeUserSettings
        {
            // Reads true until a caller assigns false, and it stays false only after that change
            // is saved.
            get { return (bool)this["CallUpgradeUserSettings"]; }
            set { this["CallUpgradeUserSettings"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CultureInfoValue
        {
            get { return (string)this["CultureInfoValue"]; }
            set { this["CultureInfoValue"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CultureInfoUI
        {
            get { return (string)this["CultureInfoUI"]; }
            set { this["CultureInfoUI"] = value; }
        }
    }
}
