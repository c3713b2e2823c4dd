// Stand-in for the handheld's status bar control (battery, signal and clock on the terminal's screen).
using System.Windows.Forms;

namespace Galsavio.Communication.Center.Client.StatusBar
{
    public class StatusBar : Control
    {
    }
}
