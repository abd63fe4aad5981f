/*
 * Holds an icon both as a System.Drawing Icon and as a WPF ImageSource.
 */
using System.Drawing;
using System.Windows.Media;

namespace NorsaVex.OPCServer.OPCServerGUI
{
    public class Icons
    {
        public Icon Icon { get; set; }
        public ImageSource IconImage { get; set; }
    }
}
