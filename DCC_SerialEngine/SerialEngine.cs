using System;
using System.Text;

namespace DCC_SerialEngine
{
    /// <summary>
    /// Makes the activation key of a handheld client program from the terminal's serial number,
    /// the way the suite makes its licence keys.
    /// </summary>
    public sealed class SerialEngine
    {
        // Three-digit identifier of each ClientSoftwareType, in the order of the enum.
        private static readonly string[] _identifiers = { "572", "368", "914", "247", "683", "135", "796", "429", "851", "316" };

        /// <summary>
        /// Returns the key for the serial and edition, encrypted as EncryptionDecryption writes it.
        /// </summary>
        public string GenerateActivationKey(string serialNumber, ClientSoftwareType softwareType)
        {
            string identifier = _identifiers[(int)softwareType];
            int[] enCode = new int[3];
            for (int i = 0; i < 3; i++)
                enCode[i] = identifier[i] - '0';

            string plainText = RandomizeString(serialNumber);
            foreach (int moveBase in enCode)
                plainText = InverseByBase(plainText, moveBase);

            StringBuilder sb = new StringBuilder();
            foreach (char ch in plainText)
                sb.Append(ChangeChar(ch, enCode));
            string key = sb.ToString().Substring(0, Math.Min(25, sb.Length)).Replace("@", "Q");
            return EncryptionDecryption.Encrypt(key);
        }

        private static string RandomizeString(string plainText)
        {
            for (int i = 0; i < plainText.Length; i++)
            {
                int tempI = i * Convert.ToUInt16(plainText[i]) % plainText.Length;
                char temp = plainText[i];
                plainText = plainText.Remove(i, 1).Insert(tempI, temp.ToString());
            }
            return plainText;
        }

        private static string InverseByBase(string plainText, int moveBase)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < plainText.Length; i += moveBase)
            {
                char[] part = plainText.Substring(i, Math.Min(moveBase, plainText.Length - i)).ToCharArray();
                Array.Reverse(part);
                sb.Append(part);
            }
            return sb.ToString();
        }

        private static char ChangeChar(char ch, int[] enCode)
        {
            ch = Char.ToUpper(ch);
            if (ch >= 'A' && ch <= 'H')
                return (char)(ch + 2 * enCode[0]);
            if (ch >= 'I' && ch <= 'P')
                return (char)(ch - enCode[2]);
            if (ch >= 'Q' && ch <= 'Z')
                return (char)(ch - enCode[1]);
            if (ch >= '0' && ch <= '4')
                return (char)(ch + 5);
            if (ch >= '5' && ch <= '9')
                return (char)(ch - 5);
            return '0';
        }
    }
}
