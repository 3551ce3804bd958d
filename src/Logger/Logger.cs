using System;
using System.IO;
using System.Windows.Forms;

namespace Compresita.Logger
{
    /// <summary>
    /// Appends dated lines to a log file.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Appends text to the log beside the program.
        /// </summary>
        /// <param name="text"></param>
        public static void WriteString(string text)
        {
            // The log sits beside the executable, so "app.exe" writes to "app.exe.log"; that
            // folder must be writable or this throws.
            WriteString(Application.ExecutablePath + ".log", text);
        }

        /// <summary>
        /// Appends text to file.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="text"></param>
        public static void WriteString(string file, string text)
        {
            // Creates the file on first write. Times are local, to the second.
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }

        /// <summary>
        /// Appends an exception to file.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="exception"></param>
        public static void WriteException(string file, Exception exception)
        {
            // ToString includes the type, message, stack trace and inner exceptions.
            WriteString(file, exception.ToString());
        }
    }
}
