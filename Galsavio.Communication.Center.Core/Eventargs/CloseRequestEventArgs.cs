/*
 * Event data for a close request, carrying a nullable bool result fixed at construction.
 */
using System;

namespace Galsavio.Communication.Center.Core.Eventargs {
    public class CloseRequestEventArgs : EventArgs {
        public Nullable<bool> Result { get; private set; }

        public CloseRequestEventArgs(Nullable<bool> result) {
            Result = result;
        }
    }
}
