/*
 * Event data carrying only a message string, fixed at construction.
 */
using System;

namespace Communication
{
    public class ProcessEventArgs : EventArgs
    {
        private string _message;       

        public ProcessEventArgs(string message)
        {
            _message = message;
        }

        public string Message
        {
            get { return _message; }
        }
    }
}
