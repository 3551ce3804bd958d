using System;
using System.Windows.Forms;

namespace Compresita
{
    /// <summary>
    /// Program class
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The tray icon runs with no main form until Exit.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (ProcessIcon pi = new ProcessIcon())
            {
                pi.Display();
                // Idle is raised each time the message loop empties its queue.
                Application.Idle += new EventHandler(pi.Application_Idle);
                // Runs with no form and returns only after Application.Exit; the icon is then
                // disposed by the using block.
                Application.Run();
            }
        }
    }
}
