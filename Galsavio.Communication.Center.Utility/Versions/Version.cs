/*
 * Represents a version as the text parts between a separator character and compares two versions
 * part by part as integers. Comparison keeps only the digits of each part, so letters and other
 * suffixes are ignored, and it refuses versions with different part counts. The explicit string
 * conversion and ToString rejoin the parts with the same separator, so the text survives a round
 * trip unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Galsavio.Communication.Center.Utility.Versions
{
    public class Version
    {
        public Version(string version): this(version, '.')
        {
        }

        public Version(string version, char partSeparator)
        {
            _partSeparator = partSeparator;
            // Empty parts are kept: "1..2" gives three parts, with an empty middle one.
            _parts = version.Split(_partSeparator);
        }

        public string GetPart(int partNo)
        {
            // An index outside the parts throws IndexOutOfRangeException from the array itself.
            return _parts[partNo];
        }

        public IEnumerable<string> GetParts()
        {
            // Lazy: parts are yielded one at a time as the caller enumerates.
            for (int i = 0, len = _parts.Length; i < len; i++)
            {
                yield return _parts[i];

            }
        }

        #region operators

        public static bool operator <(Version v1, Version v2)
        {
            return Version.Comparison(v1, v2) < 0;
        }

        public static bool operator >(Version v1, Version v2)
        {
            return Version.Comparison(v1, v2) > 0;
        }

        public static bool operator <=(Version v1, Version v2)
        {
            return Version.Comparison(v1, v2) <= 0;
        }

        public static bool operator >=(Version v1, Version v2)
        {
            return Version.Comparison(v1, v2) >= 0;
        }

        public static bool operator ==(Version v1, Version v2)
        {
            // Equality is numeric, so "1.02" == "1.2" is true, while versions with different part
            // counts throw instead of comparing unequal.
            return Version.Comparison(v1, v2) == 0;
        }

        public static bool operator !=(Version v1, Version v2)
        {
            return Version.Comparison(v1, v2) != 0;
        }

        #endregion

        #region type conversions

        public static explicit operator string(Version v)
        {
            StringBuilder result = new StringBuilder();

            int maxI = v._parts.Length - 1;
            char separator = v._partSeparator;


            // The separator is appended only between parts, never after the last.
            for (int i = 0; i <= maxI; i++)
            {
                result.Append(v._parts[i]);
                if (i != maxI)
                    result.Append(separator);
            }

            return result.ToString();
        }

        public static explicit operator Version(string v)
        {
            return new Version(v);
        }

        #endregion

        #region overloads
        public override string ToString()
        {
            return (string)this;
        }
        #endregion

        protected static int Comparison(Version v1, Version v2)
        {
            int maxI = v1._parts.Length;

            // Together the two checks require equal part counts; "1.2" against "1.2.0" throws
            // rather than treating the missing part as zero.
            if (maxI > v2._parts.Length)
                throw new IncompatibleVersionComparisonException("First version has more parts than second.");

            if (v2._parts.Length > maxI)
                throw new IncompatibleVersionComparisonException("Second version has more parts than second.");

            for (int i = 0; i < maxI; i++)
            {
                // Non-digits are stripped before parsing, so "10b" reads as 10; a part with no
                // digits becomes empty and throws FormatException, and digits beyond int range
                // throw OverflowException.
                int v1n = int.Parse(Regex.Replace(v1._parts[i], "[^0-9]", ""));
                int v2n = int.Parse(Regex.Replace(v2._parts[i], "[^0-9]", ""));

                // The first differing part decides: "1.10" against "1.9" returns 1 at the second
                // part.
                if(v1n > v2n)
                    return 1;
                else if(v1n < v2n)
                    return -1;
            }

            // Reached only when every part is numerically equal.
            return 0;
        }

        private string[] _parts;
        private char _partSeparator;
    }

    public class IncompatibleVersionComparisonException : Exception
    {
        public IncompatibleVersionComparisonException()
            : base()
        { }

        public IncompatibleVersionComparisonException(string message)
            : base(message)
        { }

        public IncompatibleVersionComparisonException(string message, Exception inner)
            : base(message, inner)
        { }

        public IncompatibleVersionComparisonException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
