/*
 * Runs a tray icon that drives a VPN client and a web-view form from its context menu. The
 * constructor stores a device id and app id in the settings, then builds the VPN client from the
 * saved server, user name and password. Display must come next, because CreateMenu fills the menu
 * item fields that the click handlers and the mouse-click refresh use. The form's events save or
 * clear the session and credentials in the shared settings. They also reinstall the VPN entry and
 * swap a host route to the VPN server.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Compresita.Forms;
using System.Net;

namespace Compresita
{
    /// <summary>
    /// ProcessIcon class
    /// </summary> 
    class ProcessIcon : IDisposable
    {        
        private Forms.WebView webviewform;
        /// <summary>
        /// These fields are set only by CreateMenu, so any handler that reads them needs Display to
        /// have run first.
        /// </summary>
        private ToolStripMenuItem viewItem, closeviewItem, exitItem, connectItem, disconnectItem;
        private Vpn.RasClient vpnclient;
        private NotifyIcon ni;
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);        

        /// <summary>
        /// Boolean returns real VPN connection state.
        /// </summary>
        private bool vpnConnected {
            get {
                if (vpnclient == null)
                {
                    return false;
                }

                // Convert.ToBoolean on the enum converts its underlying value, so any status whose
                // underlying value is nonzero counts as connected, not only Connected.
                return Convert.ToBoolean(vpnclient.Status);
            } 
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ProcessIcon()
        {
            ni = new NotifyIcon();
            //Create Device id
            Properties.Settings.Default.DeviceID = getDeviceID();
            // Saving right after assigning both ids keeps them in the stored settings even if the
            // program later ends without reaching Dispose.
            Properties.Settings.Default.AppID = Assembly.GetExecutingAssembly().GetType().GUID.ToString();
            Properties.Settings.Default.Save();
            // The client is built from whatever credentials were saved earlier, which may be null
            // after a session error or an ended session.
            vpnclient = new Vpn.RasClient(Application.ProductName, Properties.Settings.Default.VpnServer, Properties.Settings.Default.UserName, Properties.Settings.Default.Password);
        }        

        /// <summary>
        /// Creates the system notify icon and sets its attributes
        /// </summary>
        public void Display()
        {            
            ni.Icon = Properties.Resources.Compresita;
            ni.Text = "Compresita";
            ni.Visible = true;
            // CreateMenu runs here, and its item fields are used by ni_MouseClick, so the click
            // handler is attached only after the menu exists.
            ni.ContextMenuStrip = CreateMenu();            
            ni.MouseClick += (ni_MouseClick);
        }

        /// <summary>
        /// getDeviceID
        /// </summary>
        /// <returns></returns>
        private string getDeviceID()
        {
            string ret = string.Empty;
          
            // Only the first interface in the returned array is used, and its Id becomes the
            // device id.
            NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
            Logger.Logger.WriteString(Application.ExecutablePath + ".log", "Trying to get Device ID. Network interfaces count = " + nis.Length);

            // With no interfaces the id stays an empty string and is still saved by the
            // constructor.
            if(nis.Length > 0)
            {
                ret = nis[0].Id;
            }

            Logger.Logger.WriteString(Application.ExecutablePath + ".log", "Device ID = " + ret);

            return ret;
        }

        /// <summary>
        /// getConnectionType
        /// </summary>
        /// <returns></returns>
        private string getConnectionType()
        {
            // The value starts as OFFLINE. Only a LAN replaces it, and the other flags are
            // appended. For example, LAN plus proxy gives "LAN PROXY", while a modem with no LAN
            // gives "OFFLINE MODEM".
            string ret = "OFFLINE";
           
            Network.InternetConnection internet = new Network.InternetConnection();
            // The flags below are read only after Init has run on the new instance.
            internet.Init();

            if (internet.IsUsingLAN)
            {
                ret = "LAN";
            }

            if (internet.IsUsingModem)
            {
                ret += " MODEM";
            }

            if (internet.IsRasEnabled)
            {
                ret += " RAS";
            }

            if (internet.IsUsingProxy)
            {
                ret += " PROXY";
            }

            return ret;
        }        
        
        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // The client and the tray icon are released before the final save, so settings changed
            // by any handler are written on the way out.
            vpnclient.Dispose();
            ni.Dispose();            
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// ni_MouseClick
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ni_MouseClick(object sender, MouseEventArgs e)
        {            
            // Connect is offered only when a session id, user name and password are all non-empty
            // and the client is missing or Disconnected.
            connectItem.Visible = (!string.IsNullOrEmpty(Properties.Settings.Default.SessionID) &&
                !string.IsNullOrEmpty(Properties.Settings.Default.UserName) &&
                !string.IsNullOrEmpty(Properties.Settings.Default.Password) &&
            (vpnclient == null || vpnclient.Status == Vpn.VPNStatus.Disconnected));
            
            // Disconnect shows only for Connected. Any other status hides both VPN items.
            disconnectItem.Visible = (vpnclient != null && vpnclient.Status == Vpn.VPNStatus.Connected);
        }                

        /// <summary>
        /// CreateMenu
        /// </summary>
        /// <returns></returns>
        public ContextMenuStrip CreateMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();

            connectItem = new ToolStripMenuItem();
            connectItem.Text = "Connect VPN";
            connectItem.Click += new EventHandler(ConnectView_click);
            menu.Items.Add(connectItem);

            disconnectItem = new ToolStripMenuItem();
            disconnectItem.Text = "Disconnect VPN";
            disconnectItem.Click += new EventHandler(DisconnectView_click);
            menu.Items.Add(disconnectItem);            

            ToolStripSeparator separator = new ToolStripSeparator();
            menu.Items.Add(separator);

            viewItem = new ToolStripMenuItem();
            viewItem.Text = "Open";
            viewItem.Click += new EventHandler(viewItem_Click);
            viewItem.Image = Properties.Resources.icon_open;
            menu.Items.Add(viewItem);

            closeviewItem = new ToolStripMenuItem();
            closeviewItem.Text = "Close";
            closeviewItem.Click += new EventHandler(CloseView_click);
            // Close starts hidden, and Open and Close swap visibility in viewItem_Click and
            // CloseView_click, so only one shows at a time.
            closeviewItem.Visible = false;
            closeviewItem.Image = Properties.Resources.icon_close;
            menu.Items.Add(closeviewItem);

            separator = new ToolStripSeparator();
            menu.Items.Add(separator);            

            exitItem = new ToolStripMenuItem();
            exitItem.Text = "Exit";
            exitItem.Click += new EventHandler(Exit_Click);
            exitItem.Image = Properties.Resources.icon_exit;            
            menu.Items.Add(exitItem);

            return menu;
        }

        /// <summary>
        /// viewItem_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void viewItem_Click(object sender, EventArgs e)
        {           
            //menu item controls            
            closeviewItem.Visible = true;
            viewItem.Visible = false;           
            // The form is created and its four events are subscribed only once. Later Open clicks
            // reuse the same instance and its handlers.
            if (webviewform == null)
            {
                webviewform = new Forms.WebView();
                webviewform.VpnClient = vpnclient;
                webviewform.Visible = false;                
                webviewform.BeginSession += new EventHandler(webviewform_OnBeginSession);
                webviewform.EndSession += new EventHandler(webviewform_EndSession);
                webviewform.BeginInstall += new EventHandler(webviewform_BeginInstall);
                webviewform.ErrorSession += new EventHandler(webviewform_ErrorSession);                
            }
            
            //set connection type in settings.
            Properties.Settings.Default.ConnectionType = getConnectionType();

            // The page depends on state. With no session it loads Auth, a Connected client gets
            // Status, and anything else gets Settings with the session id.
            if (!webviewform.Visible)
            {
                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.SessionID))
                {
                    webviewform.Auth();
                }
                else
                {
                    if (vpnclient.Status == Vpn.VPNStatus.Connected)
                    {
                        webviewform.Status(Properties.Settings.Default.SessionID, Convert.ToBoolean(vpnclient.Status));
                    }
                    else
                    {
                        webviewform.Settings(Properties.Settings.Default.SessionID, Convert.ToBoolean(vpnclient.Status));
                    }
                }
                // ShowDialog blocks until the form closes, so the menu items were switched before
                // it is shown.
                webviewform.ShowDialog();
            }
        }

        /// <summary>
        /// webviewform_ErrorSession
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void webviewform_ErrorSession(object sender, EventArgs e)
        {
            Logger.Logger.WriteString("Session error.");
            // A session error clears the session and both credentials together and saves them.
            // This hides Connect until the user logs in again through Auth.
            Properties.Settings.Default.SessionID = null;
            Properties.Settings.Default.UserName = null;
            Properties.Settings.Default.Password = null;
            Properties.Settings.Default.Save();
            if (webviewform != null)
            {
                webviewform.Auth();
            }
        }
        
        /// <summary>
        /// CloseView_click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void CloseView_click(object sender, EventArgs e)
        {
            // The form may not exist yet if Close is reached before Open, so it is hidden only
            // when present.
            if (webviewform != null)
            {
                webviewform.Hide();
            }
            closeviewItem.Visible = false;
            viewItem.Visible = true;
        }
       
        /// <summary>
        /// ConnectView_click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ConnectView_click(object sender, EventArgs e)
        {            
            // The entry is rebuilt from the saved server and credentials. The menu then flips to
            // Disconnect without waiting for the client's status.
            vpnclient.InitEntry(Application.ProductName, Properties.Settings.Default.VpnServer, Properties.Settings.Default.UserName, Properties.Settings.Default.Password,true,true);
            connectItem.Visible = false;
            disconnectItem.Visible = true;
        }

        /// <summary>
        /// DisconnectView_click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void DisconnectView_click(object sender, EventArgs e)
        {            
            vpnclient.DoDisconnect();            
        }              

        /// <summary>
        /// AddRouteToVpnServer
        /// </summary>
        /// <param name="ip"></param>
        private void AddRouteToVpnServer(string ip)
        {
            IPAddress address;
            // Only a string that parses as an IP address reaches the shell command. Anything else
            // returns with no route change.
            if (!IPAddress.TryParse(ip, out address))
            {
                return;
            }
            ProcessStartInfo procStartInfo = new ProcessStartInfo();            
            procStartInfo.FileName = "cmd";
            procStartInfo.Arguments = "/c route ADD -p " + address + " MASK 255.255.255.255 127.0.0.1 METRIC 1";
            // The route process is started and not awaited, so its result is not checked.
            System.Diagnostics.Process.Start(procStartInfo);
        }

        /// <summary>
        /// DelRouteVpnServer
        /// </summary>
        /// <param name="ip"></param>
        private void DelRouteVpnServer(string ip)
        {
            IPAddress address;
            // This uses the same guard as AddRouteToVpnServer, so null or unparsable input leaves
            // routes untouched.
            if (!IPAddress.TryParse(ip, out address))
            {
                return;
            }
            ProcessStartInfo procStartInfo = new ProcessStartInfo();            
            procStartInfo.FileName = "cmd";
            // The arguments mirror the ADD command so that the same host route is deleted.
            procStartInfo.Arguments = "/c route DELETE -p " + address + " MASK 255.255.255.255 127.0.0.1 METRIC 1";
            System.Diagnostics.Process.Start(procStartInfo);
        }

        /// <summary>
        /// webviewform_BeginInstall
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void webviewform_BeginInstall(object sender, EventArgs e)
        {
            // Events whose arguments are not VpnEventArgs are ignored entirely.
            if (e is VpnEventArgs vpnArgs)
            {
                try
                {                    
                    // The route for the current remote IP is removed first, so that a changed
                    // server does not leave the old route in place.
                    if (!string.IsNullOrEmpty(vpnclient.RemoteIP) )
                    {
                        DelRouteVpnServer(vpnclient.RemoteIP);
                    }

                    // New credentials are saved and the entry is recreated only when server, login
                    // and password are all non-null. Otherwise the route is re-added for the
                    // existing IP.
                    if (vpnArgs.Server != null && vpnArgs.Login != null && vpnArgs.Password != null)
                    {
                        // The logged IP and login are read from the client before InitEntry runs,
                        // so they reflect the entry being replaced.
                        Logger.Logger.WriteString(Application.ExecutablePath + ".log", "Install vpn server IP= " + vpnclient.RemoteIP + " Login=" + vpnclient.Login);

                        Properties.Settings.Default.VpnServer = vpnArgs.Server;
                        Properties.Settings.Default.UserName = vpnArgs.Login;
                        Properties.Settings.Default.Password = vpnArgs.Password;
                        Properties.Settings.Default.Save();                        

                        bool isInit =
                            vpnclient.InitEntry(Application.ProductName, vpnArgs.Server, vpnArgs.Login, vpnArgs.Password,true,true);

                        if (isInit)
                        {
                            // The balloon shows for 3000 ms and only when InitEntry reports
                            // success.
                            ni.ShowBalloonTip(3000, "Vpn created", "Vpn connection has been created.", ToolTipIcon.Info);
                        }
                    }

                    AddRouteToVpnServer(vpnclient.RemoteIP);

                    // After installing, the form is moved to its Settings page with the current
                    // session id and connection flag.
                    webviewform.Settings(Properties.Settings.Default.SessionID, Convert.ToBoolean(vpnclient.Status));
                }
                catch (Exception exp)
                {
                    // Failures from route commands, settings or InitEntry are logged to the
                    // executable's log file and not rethrown.
                    Logger.Logger.WriteException(Application.ExecutablePath + ".log", exp);                    
                }
            }
        }
        
        /// <summary>
        /// webviewform_EndSession
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void webviewform_EndSession(object sender, EventArgs e)
        {            
            // Ending a session removes the VPN entry and clears the saved session and credentials
            // before the whole application exits.
            vpnclient.RemoveEntry();
            Properties.Settings.Default.SessionID = null;
            Properties.Settings.Default.UserName = null;
            Properties.Settings.Default.Password = null;
            Properties.Settings.Default.Save();
            Application.Exit();
        }

        /// <summary>
        /// Settings_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Settings_Click(object sender, EventArgs e)
        {
            // This reuses the form if it exists. The EndSession subscription below is added on
            // each call.
            webviewform = (webviewform!= null? webviewform: new Forms.WebView());
            webviewform.EndSession += new System.EventHandler(webviewform_EndSession);
            // vpnConnected gives false when there is no client, so the page opens without a null
            // check here.
            webviewform.Settings(Properties.Settings.Default.SessionID, vpnConnected);
            webviewform.Visible = false;
            webviewform.ShowDialog();
        }        

        /// <summary>
        /// webviewform_OnBeginSession
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void webviewform_OnBeginSession(object sender, EventArgs e)
        {
            //Save session
            if (e is AuthEventArgs authArgs)
            {
                // The new session id is saved before a page is chosen, so the Open menu and
                // connect checks see it immediately.
                Properties.Settings.Default.SessionID = authArgs.SessionID;
                Properties.Settings.Default.Save();

                // A Connected client goes to Purchase. Any other existing client goes to Settings.
                // Only a missing client falls through to Profile.
                if (vpnclient != null && vpnclient.Status == Vpn.VPNStatus.Connected)
                {
                    webviewform.Purchase(Properties.Settings.Default.SessionID, Convert.ToBoolean(vpnclient.Status));
                }
                else if (vpnclient != null)
                {
                    webviewform.Settings(Properties.Settings.Default.SessionID, Convert.ToBoolean(vpnclient.Status));
                }
                else
                {
                    webviewform.Profile(Properties.Settings.Default.SessionID, vpnConnected);
                }                
            }
        }

        /// <summary>
        /// Exit_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Exit_Click(object sender, EventArgs e)
        {            
            // Exit ends the message loop directly. Saving and releasing resources depend on
            // Dispose being called by the owner.
            Application.Exit();
        }
        
        /// <summary>
        /// Application_Idle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Application_Idle(object sender, EventArgs e)
        {
        }        
    }
}
