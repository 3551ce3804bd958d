using System.ComponentModel;
using System.Configuration;

namespace Compresita.Properties
{
    /// <summary>
    /// User settings, kept across starts by Save().
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance, wrapped by Synchronized so that access from several threads is
        /// locked.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The settings of this user.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Mono writes a setting still at its default as empty: the portal's address is set before a save.
        /// </summary>
        protected override void OnSettingsSaving(object sender, CancelEventArgs e)
        {
            // Assigning the value to itself stores it explicitly, so it is written even while
            // still at its default. This happens before the base call, so SettingsSaving handlers
            // already see it.
            PortalUrl = PortalUrl;
            base.OnSettingsSaving(sender, e);
        }

        [UserScopedSetting]
        public string DeviceID
        {
            // There is no default value, so this is null until set; the same holds for the string
            // settings below other than PortalUrl.
            get { return (string)this["DeviceID"]; }
            set { this["DeviceID"] = value; }
        }

        [UserScopedSetting]
        public string AppID
        {
            get { return (string)this["AppID"]; }
            set { this["AppID"] = value; }
        }

        [UserScopedSetting]
        public string VpnServer
        {
            get { return (string)this["VpnServer"]; }
            set { this["VpnServer"] = value; }
        }

        [UserScopedSetting]
        public string UserName
        {
            get { return (string)this["UserName"]; }
            set { this["UserName"] = value; }
        }

        [UserScopedSetting]
        public string Password
        {
            get { return (string)this["Password"]; }
            set { this["Password"] = value; }
        }

        [UserScopedSetting]
        public string SessionID
        {
            get { return (string)this["SessionID"]; }
            set { this["SessionID"] = value; }
        }

        [UserScopedSetting]
        public string ConnectionType
        {
            get { return (string)this["ConnectionType"]; }
            set { this["ConnectionType"] = value; }
        }

        /// <summary>
        /// The portal's base address; the portal window adds the page's name.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("http://localhost:8080/")]
        public string PortalUrl
        {
            get { return (string)this["PortalUrl"]; }
            set { this["PortalUrl"] = value; }
        }
    }
}
