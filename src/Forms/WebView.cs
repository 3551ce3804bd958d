using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Compresita.Forms
{
    /// <summary>
    /// The portal window: shows the portal's pages, which answer through window.external.
    /// </summary>
    [ComVisible(true)]
    public class WebView : Form
    {
        private WebBrowser browser;

        /// <summary>
        /// BeginSession carries AuthEventArgs and BeginInstall carries VpnEventArgs, both typed as
        /// EventArgs, so handlers must cast to read them.
        /// </summary>
        public event EventHandler BeginSession, EndSession, BeginInstall, ErrorSession;

        public Vpn.RasClient VpnClient { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public WebView()
        {
            Text = "Compresita";
            Width = 480;
            Height = 360;
            browser = new WebBrowser();
            browser.Dock = DockStyle.Fill;
            // window.external in the pages resolves to this form, so page script can call every
            // public method here; ComVisible on the class is what lets the WebBrowser hand the
            // form to script.
            browser.ObjectForScripting = this;
            Controls.Add(browser);
        }

        public void Auth()
        {
            Navigate("auth", null, false);
        }

        public void Status(string sessionID, bool vpnConnected)
        {
            Navigate("status", sessionID, vpnConnected);
        }

        public void Settings(string sessionID, bool vpnConnected)
        {
            Navigate("settings", sessionID, vpnConnected);
        }

        public void Purchase(string sessionID, bool vpnConnected)
        {
            Navigate("purchase", sessionID, vpnConnected);
        }

        public void Profile(string sessionID, bool vpnConnected)
        {
            Navigate("profile", sessionID, vpnConnected);
        }

        /// <summary>
        /// Called by the auth page with the session of the user signed in.
        /// </summary>
        /// <param name="sessionID"></param>
        public void SignIn(string sessionID)
        {
            BeginSession?.Invoke(this, new AuthEventArgs { SessionID = sessionID });
        }

        /// <summary>
        /// Called by the settings page with the VPN connection to install.
        /// </summary>
        public void Install(string server, string login, string password)
        {
            BeginInstall?.Invoke(this, new VpnEventArgs { Server = server, Login = login, Password = password });
        }

        /// <summary>
        /// Called by the pages when the user signs out.
        /// </summary>
        public void SignOut()
        {
            EndSession?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called by the pages when the portal rejects the session.
        /// </summary>
        public void RejectSession()
        {
            ErrorSession?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows the portal's page with what it is told of this program; the title shows the address.
        /// </summary>
        private void Navigate(string page, string sessionID, bool vpnConnected)
        {
            Properties.Settings settings = Properties.Settings.Default;
            Text = settings.PortalUrl + page + "?session=" + Uri.EscapeDataString(sessionID ?? "") +
                "&vpn=" + vpnConnected + "&device=" + Uri.EscapeDataString(settings.DeviceID ?? "") +
                "&app=" + Uri.EscapeDataString(settings.AppID ?? "") + "&connection=" + Uri.EscapeDataString(settings.ConnectionType ?? "");
            // Navigates to the title just set, so the title always matches the address being
            // loaded.
            browser.Navigate(Text);
        }
    }

    /// <summary>
    /// A sign-in: the session that the portal opened.
    /// </summary>
    public class AuthEventArgs : EventArgs
    {
        public string SessionID { get; set; }
    }

    /// <summary>
    /// A VPN connection that the portal hands over.
    /// </summary>
    public class VpnEventArgs : EventArgs
    {
        public string Server { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
