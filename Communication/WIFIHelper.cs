using System;
using DataContractLibrary;
using Galsavio.Communication.Center.Utility;

namespace Communication
{
    /// <summary>
    /// Temporary class - If software should allow config data to be transferred via WIFI then the software must be updated
    /// </summary>
    internal sealed class WIFIHelper
    {
        private WIFIHelper() { }

        internal static ServerConfiguration Settings { get; set; }

        /// <summary>
        /// Returns the first numberOfFieldsToReturn '|'-separated fields, each followed by '|'.
        /// Example: "a|b|c" with 2 gives "a|b|"; zero gives "". Asking for more fields than exist
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        internal static string SplitString(string data, int numberOfFieldsToReturn)
        {
            try
            {
                string returnString = "";
                for (int i = 0; i < numberOfFieldsToReturn; i++)
                {
                    // The string is split again on every pass, so the cost grows with the field
                    // count.
                    returnString += data.Split(new char[] { '|' })[i] + "|";

                }
                return returnString;
            }
            catch (IndexOutOfRangeException exp)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Unexpected format of string. Error code. 21441", exp));
                throw new ArgumentOutOfRangeException("Unexpected format of string. Error code. 21441");
            }
        }
    }
}
