/*
 * Builds license and activation keys out of reversible string steps: a deterministic position
 * shuffle (RandomizeString), reversal of fixed-size chunks (InverseByBase), and a per-character
 * letter/digit substitution (ChangeChar). GenerateActivationKey runs an input through these steps
 * with chunk sizes and offsets taken from a three-digit identifier, then cuts the result to 25
 * characters. MakeLicenseKeys builds random 25-letter strings with a cryptographic generator and
 * runs them through the same steps using fixed values. Nothing is kept between calls, and for a
 * given input and identifier every step except NextSecure returns the same output each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Galsavio.Communication.Center.SerialEngine
{
    /// <summary>
    /// This class is to manage keygen source
    /// </summary>
    internal static class KeyGenerator
    {
        /// <summary>
        /// Invert string by given base.
        /// </summary>
        /// <param name="plainText">String will be inverted.</param>
        /// <param name="MoveBase">base number</param>
        /// <returns></returns>
        internal static string InverseByBase(string plainText, int MoveBase)
        {
            StringBuilder sb = new StringBuilder();
            int m;
            // MoveBase must be positive, since i only moves forward by MoveBase. For example,
            // "abcdefg" with base 3 reverses "abc", "def" and then the short tail "g", giving
            // "cbafedg".
            for (int i = 0; i < plainText.Length; i += MoveBase)
            {
                // When the next chunk would reach or pass the end, m is cut to the characters that
                // remain, so Substring never goes past the string.
                if (i + MoveBase > plainText.Length - 1)
                    m = plainText.Length - i;
                else
                    m = MoveBase;

                sb.Append(InverseString(plainText.Substring(i, m)));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Inverts given string
        /// </summary>
        /// <param name="plainText">string will be inverted</param>
        /// <returns></returns>
        internal static string InverseString(string plainText)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = plainText.Length - 1; i >= 0; i--)
            {
                sb.Append(plainText[i]);
            }
            return sb.ToString();
        }
        /// <summary>
        /// if character isnt a letter or digit, it convert to its ASCII value.
        /// </summary>
        /// <param name="plainText">String will be converted</param>
        /// <returns></returns>
        internal static string ConvertToLetterDigit(string plainText)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in plainText)
            {
                // Characters such as '-' are replaced by their decimal code ("45"), so the result
                // can be longer than the input.
                if (!Char.IsLetterOrDigit(ch))
                    sb.Append(Convert.ToInt16(ch).ToString());
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }
        internal static string RandomizeString(string plainText)
        {
            int tempI;
            char temp;
            for (int i = 0; i < plainText.Length; i++)
            {
                // The target index depends on the position and the character code, so the same
                // input always gives the same order. Because the string is changed while the loop
                // runs, later passes read characters that earlier passes moved.
                tempI = i * Convert.ToUInt16(plainText[i]);//Getting Random Number from Multiply
                tempI %= plainText.Length;                      //MOD Operation
                temp = plainText[i];
                // Removing before inserting keeps the length unchanged, so tempI (at most
                // Length-1) is always a valid insert index. For example, "abc" becomes "acb" at
                // i=1 and goes back to "abc" at i=2.
                plainText = plainText.Remove(i, 1);   //Remove Character
                plainText = plainText.Insert(tempI, temp.ToString()); //Insert Character
            }
            return plainText;
        }

        internal static string GenerateActivationKey(string plainText, string Identifier)
        {
            if (Identifier.Length != 3)
                throw new ArgumentException("Identifier must be 3 character length");
            int[] EnCode = new int[3];
            // Each identifier character has to be a decimal digit, or Convert throws. The digits
            // become the three chunk sizes and the offsets used by ChangeChar.
            EnCode[0] = Convert.ToInt32(Identifier[0].ToString(), 10);
            EnCode[1] = Convert.ToInt32(Identifier[1].ToString(), 10);
            EnCode[2] = Convert.ToInt32(Identifier[2].ToString(), 10);
            //Random Bir String Belirlenecek
            plainText = RandomizeString(plainText);
            //Belirlenen Sayýya Kadar String Ters Çevrilecek
            plainText = InverseByBase(plainText, EnCode[0]);

            plainText = InverseByBase(plainText, EnCode[1]);

            plainText = InverseByBase(plainText, EnCode[2]);

            StringBuilder sb = new StringBuilder();

            foreach (char ch in plainText)
            {
                sb.Append(ChangeChar(ch, EnCode));
            }
            // plainText needs at least 25 characters, or Substring throws.
            return ReplaceSpecialChars(sb.ToString().Substring(0, 25));
        }
        /// <summary>
        /// replaces special characters with available characters
        /// </summary>
        /// <param name="s">Target string</param>
        /// <returns></returns>
        private static string ReplaceSpecialChars(string s)
        {
            // With EnCode[2] = 9, ChangeChar maps 'I' to '@', which is the only non-letter it can
            // produce from a letter, so it is turned back into a letter here.
            s = s.Replace("@", "Q");
            return s;
        }
        /// <summary>
        /// Changes character by using EnCode values
        /// </summary>
        /// <param name="ch">Character will be changed</param>
        /// <param name="EnCode">base characters</param>
        /// <returns></returns>
        internal static char ChangeChar(char ch, int[] EnCode)
        {
            ch = Char.ToUpper(ch);
            // Input is uppercased first. A-H moves up by 2*EnCode[0] (up to 18, 'H'+18 = 'Z'), and
            // the two higher letter ranges move down by EnCode[2] or EnCode[1]. Digits 0-4 and 5-9
            // swap halves, and anything else becomes '0'.
            if (ch >= 'A' && ch <= 'H')
            {
                return Convert.ToChar(Convert.ToInt16(ch) + (2 * EnCode[0]));
            }
            if (ch >= 'I' && ch <= 'P')
            {
                return Convert.ToChar(Convert.ToInt16(ch) - EnCode[2]);
            }
            if (ch >= 'Q' && ch <= 'Z')
            {
                return Convert.ToChar(Convert.ToInt16(ch) - EnCode[1]);
            }
            if (ch >= '0' && ch <= '4')
            {
                return Convert.ToChar(Convert.ToInt16(ch) + 5);
            }
            if (ch >= '5' && ch <= '9')
            {
                return Convert.ToChar(Convert.ToInt16(ch) - 5);
            }
            return '0';
        }
        /// <summary>
        /// Make license presentation
        /// </summary>
        /// <param name="amount">Amount of licensence presentation</param>
        /// <returns></returns>
        internal static string[] MakeLicenseKeys(int amount)
        {
            string[] strs = new string[amount];
            string temp = "";
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < amount; i++)
                {
                    temp = "";
                    while (temp.Length < 12)
                        temp += Convert.ToChar(NextSecure(rng, 97, 122));
                    while (temp.Length < 25)
                        temp += Convert.ToChar(NextSecure(rng, 65, 90));
                    temp = RandomizeString(temp);
                    StringBuilder sb = new StringBuilder();
                    foreach (char ch in temp)
                    {
                        // With {9,4,3}, A-H becomes S-Z, I-P becomes F-M and Q-Y becomes M-U, so
                        // every key is made of uppercase letters only and needs no
                        // ReplaceSpecialChars.
                        sb.Append(ChangeChar(ch, new int[] { 9, 4, 3 }));
                    }
                    temp = sb.ToString();
                    temp = InverseByBase(temp, 7);
                    temp = InverseByBase(temp, 5);
                    temp = InverseByBase(temp, 3);

                    strs[i] = temp;
                }
            }
            return strs;
        }
        /// <summary>
        /// Returns a random number in [minValue, maxValue) from a cryptographic source
        /// </summary>
        private static int NextSecure(RandomNumberGenerator rng, int minValue, int maxValue)
        {
            uint range = (uint)(maxValue - minValue);
            // limit is the largest multiple of range that fits in a uint. Values at or above it
            // are redrawn so that every remainder is equally likely. For range 25, limit is
            // 4294967275, which gives 171798691 values for each remainder. maxValue must be
            // greater than minValue.
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            byte[] buffer = new byte[4];
            uint value;
            do
            {
                rng.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(minValue + (value % range));
        }


    }
}
