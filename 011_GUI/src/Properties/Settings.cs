using System.Configuration;

namespace WelviRel.Properties
{
    /// <summary>
    /// The application's settings kept per user (the licence key the user activated).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        public string LicenseKey
        {
            get { return (string)this[nameof(LicenseKey)]; }
            set { this[nameof(LicenseKey)] = value; }
        }
    }
}
