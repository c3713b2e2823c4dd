using System;

namespace Galsavio.Communication.Center.Core.Eventargs {
    /// <summary>
    /// Passed when a window shown by the UI visualizer closes: its data context and, for a modal
    /// window, its dialog result.
    /// </summary>
    public class UICompletedEventArgs : EventArgs {
        public object State { get; set; }
        public bool? Result { get; set; }
    }
}
