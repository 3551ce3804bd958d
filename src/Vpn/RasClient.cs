using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Compresita.Vpn
{
    /// <summary>
    /// State of the VPN connection
    /// </summary>
    public enum VPNStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    /// <summary>
    /// VPN connection through Windows' RAS: an entry in the user's phonebook, dialed with rasdial.
    /// </summary>
    public class RasClient : IDisposable
    {
        private string entryName, server;
        /// <summary>
        /// The per-user phonebook; dialing passes it with /phonebook, so rasdial uses the entries
        /// written here.
        /// </summary>
        private readonly string phonebook = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");

        /// <summary>
        /// Constructor
        /// </summary>
        public RasClient(string entryName, string server, string login, string password)
        {
            this.entryName = entryName;
            this.server = server;
            Login = login;
        }

        public string Login { get; private set; }

        /// <summary>
        /// Connected when a bare rasdial lists the entry.
        /// </summary>
        public VPNStatus Status
        {
            // Each read starts a rasdial process and blocks until it exits.
            get
            {
                string output;
                Rasdial("", out output);
                // An entry counts only when a whole trimmed line equals its name, so "Compresita2"
                // does not match "Compresita". The exit code is not checked.
                bool listed = output.Split('\r', '\n').Any(line => line.Trim() == entryName);
                return listed ? VPNStatus.Connected : VPNStatus.Disconnected;
            }
        }

        /// <summary>
        /// The VPN server's IPv4 address, empty where there is none.
        /// </summary>
        public string RemoteIP
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(server))
                    {
                        // Only IPv4 is taken, so a host with only IPv6 addresses gives empty.
                        IPAddress address = Dns.GetHostAddresses(server).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                        return address == null ? string.Empty : address.ToString();
                    }
                }
                catch (SocketException)
                {
                }
                // Also reached when resolving fails with a SocketException; other exceptions
                // propagate.
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes the entry into the phonebook (an entry of that name is replaced when asked) and dials it when asked.
        /// </summary>
        /// <returns>whether that succeeded</returns>
        public bool InitEntry(string entryName, string server, string login, string password, bool replace, bool connect)
        {
            // These replace the values given to the constructor, so Status, DoDisconnect and
            // RemoveEntry act on this entry from now on.
            this.entryName = entryName;
            this.server = server;
            Login = login;
            // The header must equal a whole line. Without replace, an entry that already exists is
            // kept even if its server differs.
            if (replace || !File.Exists(phonebook) || !File.ReadAllLines(phonebook).Contains("[" + entryName + "]"))
            {
                // WritePhonebook first drops any section of this name, so the file never holds
                // two. The final empty string ends the section with a blank line.
                WritePhonebook("[" + entryName + "]", "MEDIA=rastapi", "DEVICE=vpn", "PhoneNumber=" + server, "");
            }
            string output;
            // Without connect this is always true; with it, success means rasdial exited with 0.
            return !connect || Rasdial(Quote(entryName) + " " + Quote(login) + " " + Quote(password) + " /phonebook:" + Quote(phonebook), out output) == 0;
        }

        /// <summary>
        /// Hangs up the entry.
        /// </summary>
        public void DoDisconnect()
        {
            string output;
            // The exit code and output are ignored, so hanging up an entry that is not connected
            // reports nothing.
            Rasdial(Quote(entryName) + " /disconnect", out output);
        }

        /// <summary>
        /// Hangs up and removes the entry from the phonebook.
        /// </summary>
        public void RemoveEntry()
        {
            DoDisconnect();
            // With no lines given, only this entry's section is removed and the other entries are
            // kept.
            WritePhonebook();
        }

        /// <summary>
        /// Hangs up a connection left open.
        /// </summary>
        public void Dispose()
        {
            // Status runs rasdial itself, so disposing may start two processes.
            if (Status == VPNStatus.Connected)
            {
                DoDisconnect();
            }
        }

        /// <summary>
        /// Rewrites the phonebook without the entry's section, then with the given lines.
        /// </summary>
        private void WritePhonebook(params string[] entry)
        {
            List<string> lines = new List<string>();
            bool inEntry = false;
            if (File.Exists(phonebook))
            {
                foreach (string line in File.ReadAllLines(phonebook))
                {
                    // A line starting with "[" opens a section. Lines before the first header are
                    // kept, and only the section whose header equals this entry's is skipped, up
                    // to the next header.
                    if (line.StartsWith("["))
                    {
                        inEntry = line == "[" + entryName + "]";
                    }
                    if (!inEntry)
                    {
                        lines.Add(line);
                    }
                }
            }
            // New lines go last, so a replaced entry moves to the end of the file.
            lines.AddRange(entry);
            // Creates the Pbk folder when it is absent; does nothing when it exists.
            Directory.CreateDirectory(Path.GetDirectoryName(phonebook));
            File.WriteAllLines(phonebook, lines);
        }

        /// <summary>
        /// Wraps in double quotes so values with spaces stay one argument.
        /// </summary>
        private static string Quote(string text)
        {
            return "\"" + text + "\"";
        }

        private static int Rasdial(string arguments, out string output)
        {
            // Only standard output is captured; error text is not read.
            ProcessStartInfo info = new ProcessStartInfo("rasdial", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            using (Process process = Process.Start(info))
            {
                // Output is read before WaitForExit, because waiting first can deadlock once
                // rasdial fills the pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
