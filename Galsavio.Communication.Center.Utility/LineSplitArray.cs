/*
 * Turns a string array, through an implicit conversion, into text that lists each item on its own
 * line after a leading line break.
 */
using System.Collections.Generic;
using System.Text;

namespace Galsavio.Communication.Center.Utility
{
    public class LineSplitArray
    {
        public IEnumerable<string> Strings { get; set; }

        private LineSplitArray(IEnumerable<string> strings)
        {
            this.Strings = strings;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            foreach (var item in Strings)
            {
                // Each item becomes " - item" plus CR LF; {"a","b"} yields a line break, then the
                // lines " - a" and " - b".
                sb.AppendFormat(" - {0}\r\n", item);
            }
            return sb.ToString();
        }

        public static implicit operator LineSplitArray(string[] array)
        {
            return new LineSplitArray(array);
        }

    }
}
