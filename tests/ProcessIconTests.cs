/*
 * Drives the tray program through its context menu and private members reached by reflection, each
 * test starting from its own temporary HOME, a deleted phonebook and reset settings. A ProcessIcon
 * is built and displayed per test, then disposed before the temporary folder is removed. The
 * portal window is exercised by a timer callback that runs while the window is open, and dial
 * state is checked by reading rasdial's listing of active entries. Checks on files written in the
 * background poll until they pass or time runs out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Compresita.Forms;
using Compresita.Properties;
using Xunit;

namespace Compresita.Tests
{
    /// <summary>
    /// The tray's jobs through its menu; the portal's pages are played by calling the window's callbacks,
    /// and rasdial and cmd are the stand-ins in stubs/, which keep their state in HOME.
    /// </summary>
    public class ProcessIconTests : IDisposable
    {
        /// <summary>
        /// Built the same way as the path RasClient writes, so tests can seed and read the
        /// phonebook directly.
        /// </summary>
        private static readonly string phonebook = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        /// <summary>
        /// xUnit creates one class instance per test, so every test gets its own folder.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly ProcessIcon icon;

        public ProcessIconTests()
        {
            Directory.CreateDirectory(home);
            // Child processes started after this, such as rasdial, inherit this HOME.
            Environment.SetEnvironmentVariable("HOME", home);
            File.Delete(phonebook);
            // Returns every setting to its default, so a session, server or password from one test
            // does not carry into the next.
            Settings.Default.Reset();
            icon = new ProcessIcon();
            icon.Display();
        }

        public void Dispose()
        {
            // Disposed before the folder is deleted, so nothing it started still writes there.
            icon.Dispose();
            Directory.Delete(home, true);
        }

        [Fact]
        public void StartSetsDeviceAndOffersOpenAndExit()
        {
            Assert.NotEmpty(Settings.Default.AppID);
            Assert.Contains("Device ID = " + Settings.Default.DeviceID, File.ReadAllText(Application.ExecutablePath + ".log"));
            ClickIcon();
            Assert.Equal(new[] { "Open", "Exit" }, Menu().Where(item => item.Available).Select(item => item.Text));
        }

        [Fact]
        public void ConnectDialsTheEntryAndDisconnectHangsUp()
        {
            // SaveSession ends with an icon click, so the menu is rebuilt from the saved session.
            SaveSession("localhost");
            Click("Connect VPN");
            // The newlines on both sides make this match only a whole listed line reading
            // Compresita.
            Assert.Contains("\nCompresita\n", Rasdial());
            ClickIcon();
            Assert.False(Item("Connect VPN").Available);
            Click("Disconnect VPN");
            Assert.DoesNotContain("Compresita", Rasdial());
            ClickIcon();
            Assert.False(Item("Disconnect VPN").Available);
            Assert.True(Item("Connect VPN").Available);
        }

        [Fact]
        public void OpenWithNoSessionShowsAuthAndCloseHidesIt()
        {
            Open(view =>
            {
                // With no session the query is built from an empty session and false, e.g.
                // auth?session=&vpn=False&device=.
                Assert.StartsWith(Settings.Default.PortalUrl + "auth?session=&vpn=False&device=", view.Text);
                Assert.False(Item("Open").Available);
                Assert.NotEmpty(Settings.Default.ConnectionType);
            });
            // After Close the window is hidden, not released: the field still holds it and Visible
            // is false.
            Assert.False(Field<WebView>("webviewform").Visible);
            Assert.True(Item("Open").Available);
        }

        [Fact]
        public void SignInSavesTheSessionAndFollowsTheVpnState()
        {
            Open(view => view.SignIn("s1"));
            Assert.Equal("s1", Settings.Default.SessionID);
            // After sign-in but with no VPN dialed, the next Open goes to the settings page with
            // vpn=False.
            Open(view => Assert.Contains("/settings?session=s1&vpn=False", view.Text));
            SaveSession("localhost");
            Click("Connect VPN");
            Open(view =>
            {
                Assert.Contains("/status?session=s1&vpn=True", view.Text);
                view.SignIn("s2");
                // Signing in while the window is shown navigates it again at once, here to
                // purchase with the new session.
                Assert.Contains("/purchase?session=s2&vpn=True", view.Text);
            });
        }

        [Fact]
        public void InstallSavesTheServerAndReplacesItsRoute()
        {
            string routes = Path.Combine(home, ".routes");
            Open(view =>
            {
                view.Install("127.0.0.2", "ann", "pw1");
                // The first install's route must land before the second install, or the final
                // check could not tell them apart.
                WaitFor(() => File.Exists(routes) && File.ReadAllText(routes) == "127.0.0.2\n");
                view.Install("127.0.0.3", "bob", "pw2");
                Assert.Contains("/settings?", view.Text);
            });
            WaitFor(() => File.ReadAllText(routes) == "127.0.0.3\n");
            Assert.Equal(new[] { "127.0.0.3", "bob", "pw2" }, new[] { Settings.Default.VpnServer, Settings.Default.UserName, Settings.Default.Password });
            // WritePhonebook ends the section with an empty line; this "\n" match holds where the
            // newline is "\n".
            Assert.EndsWith("[Compresita]\nMEDIA=rastapi\nDEVICE=vpn\nPhoneNumber=127.0.0.3\n\n", File.ReadAllText(phonebook));
        }

        [Fact]
        public void SignOutRemovesOnlyTheEntryAndClearsTheSession()
        {
            File.WriteAllText(phonebook, "[Other]\nPhoneNumber=other\n");
            SaveSession("localhost");
            Open(view =>
            {
                view.Install("localhost", "ann", "pw");
                view.SignOut();
            });
            // Only the Compresita section is dropped; the seeded [Other] section is kept as it
            // was.
            Assert.Equal("[Other]\nPhoneNumber=other\n", File.ReadAllText(phonebook));
            Assert.Null(Settings.Default.SessionID);
            Assert.DoesNotContain("Compresita", Rasdial());
        }

        [Fact]
        public void RejectedSessionClearsItAndShowsAuth()
        {
            SaveSession("localhost");
            Open(view =>
            {
                view.RejectSession();
                Assert.Contains("/auth?session=&", view.Text);
            });
            Assert.Null(Settings.Default.Password);
            Assert.EndsWith("Session error." + Environment.NewLine, File.ReadAllText(Application.ExecutablePath + ".log"));
        }

        private void SaveSession(string server)
        {
            Settings.Default.SessionID = "s1";
            Settings.Default.UserName = "ann";
            Settings.Default.Password = "pw";
            Settings.Default.VpnServer = server;
            ClickIcon();
        }

        /// <summary>
        /// Opens the portal window from the menu, runs whileShown while it is shown, then closes it from the menu.
        /// </summary>
        private void Open(Action<WebView> whileShown)
        {
            // Exceptions from whileShown are stored here and checked by Assert.Null once the Open
            // click returns.
            Exception failure = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // Stopped first, so the callback runs only once.
                timer.Stop();
                try
                {
                    whileShown(Field<WebView>("webviewform"));
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                // Closes only if the callback left the window shown; Click would fail on an item
                // that is not offered.
                if (Field<WebView>("webviewform").Visible)
                {
                    Click("Close");
                }
            };
            timer.Start();
            Click("Open");
            Assert.Null(failure);
        }

        private T Field<T>(string name)
        {
            // GetField returns null for an unknown name, so a misspelt field fails here.
            return (T)typeof(ProcessIcon).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(icon);
        }

        private ToolStripItem[] Menu()
        {
            // Only menu items are kept; separators and other strip items are left out.
            return Field<NotifyIcon>("ni").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().ToArray();
        }

        private ToolStripItem Item(string text)
        {
            return Menu().Single(item => item.Text == text);
        }

        private void Click(string text)
        {
            // Fails with a named message instead of clicking an item the menu does not offer.
            Assert.True(Item(text).Available, text + " is not offered");
            Item(text).PerformClick();
        }

        private void ClickIcon()
        {
            typeof(ProcessIcon).GetMethod("ni_MouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icon, new object[] { null, null });
        }

        private static string Rasdial()
        {
            // With no arguments rasdial lists the active connections, the same listing
            // RasClient.Status reads.
            ProcessStartInfo info = new ProcessStartInfo("rasdial") { UseShellExecute = false, RedirectStandardOutput = true };
            return Process.Start(info).StandardOutput.ReadToEnd();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 50 ms apart, so about 5 seconds; the assert then checks the
            // condition once more.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
    }
}
