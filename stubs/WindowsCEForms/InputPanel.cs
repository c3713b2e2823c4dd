// Stand-in for Windows CE's software input panel (the handheld's on-screen keyboard), which this machine
// does not have: it keeps whether the panel is shown.
using System.ComponentModel;

namespace Microsoft.WindowsCE.Forms
{
    public class InputPanel : Component
    {
        public bool Enabled { get; set; }
    }
}
