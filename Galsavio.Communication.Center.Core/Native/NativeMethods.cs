using System;
using System.Runtime.InteropServices;

namespace Galsavio.Communication.Center.Core.Native {
    /// <summary>
    /// Holds native methods which can be used by other classes.
    /// </summary>
    public sealed class NativeMethods {
        /// <summary>
        /// Returns false when Windows refuses to bring the window to the foreground.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public extern static bool SetForegroundWindow(IntPtr hwnd);
        
        /// <summary>
        /// Empty constructor
        /// </summary>
        private NativeMethods() { }
    }
}
