/*
 * Loads the images embedded in the assembly by their exact manifest names, which are passed bare,
 * with no namespace prefix added. Each property opens a fresh resource stream and builds a new
 * Icon or Image on every read, so every access returns a separate object.
 */
using System.Drawing;
using System.IO;

namespace Compresita.Properties
{
    /// <summary>
    /// The images that ship embedded in the program.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The tray icon.
        /// </summary>
        internal static Icon Compresita
        {
            get { return new Icon(Open("Compresita.ico")); }
        }

        internal static Image icon_open
        {
            get { return Image.FromStream(Open("icon_open.png")); }
        }

        internal static Image icon_close
        {
            get { return Image.FromStream(Open("icon_close.png")); }
        }

        internal static Image icon_exit
        {
            get { return Image.FromStream(Open("icon_exit.png")); }
        }

        private static Stream Open(string name)
        {
            // Looks up the manifest resource by name in the assembly that holds this class.
            return typeof(Resources).Assembly.GetManifestResourceStream(name);
        }
    }
}
