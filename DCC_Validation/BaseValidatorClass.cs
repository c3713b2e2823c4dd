/*
 * Checks whether an encrypted activation code grants activation for a requested client software
 * type. Both public methods decrypt their input with DecryptActivationKey.
 * ValidateClientActivation then splits the text on '|' and rebuilds the expected key through
 * CalculateOwnKey and SerialEngine.
 */
using System;
using DCC_SerialEngine;

namespace DCC_Validation
{
    /// <summary>
    /// Validates client activation codes against the serial number of the client.
    /// </summary>
    public class BaseValidatorClass
    {
        /// <summary>
        /// Parses the decrypted text as a ClientSoftwareType name, ignoring case; decryption and
        /// parse failures reach the caller.
        /// </summary>
        public static ClientSoftwareType GetSoftwareType(string s)
        {
            try
            {
                string decrypted = DecryptActivationKey.Decrypt(s);
                return (ClientSoftwareType)
                       Enum.Parse(typeof(ClientSoftwareType), decrypted, true);
            }
            catch (Exception)
            {
                throw;
            }

        }
        public static bool ValidateClientActivation(string encrypted, ClientSoftwareType softwareType)
        {
            string activationCode = DecryptActivationKey.Decrypt(encrypted);
            
            // Field 0 feeds the key, 1 holds the expected key, 2 the flag, 3 the type and 4 a
            // prefix for DCCLojistikPDACoklu only; outside that branch a missing field or unknown
            // type throws instead of returning false.
            string[] s = activationCode.Split('|');
            ClientSoftwareType currentSoftwareType = 
                (ClientSoftwareType) Enum.Parse(typeof(ClientSoftwareType), s[3], true);
            if (softwareType.Equals(currentSoftwareType)) //the client was activated for this serialnumber only
            {
                if (softwareType == ClientSoftwareType.DCCLojistikPDACoklu)
                {
                    try
                    {
                        // With field 0 "S" and field 4 "P" the key is computed from "PS"; any
                        // exception here returns false.
                        if (CalculateOwnKey(s[4] + s[0], softwareType) == s[1])
                            return (s[2] == "true");
                    }
                    catch 
                    {

                        return false; 
                    }
                }
                else if (CalculateOwnKey(s[0], currentSoftwareType) == s[1])
                {                    
                    // Only the exact lowercase text "true" counts as activated.
                    return (s[2] == "true");
                }
            }
            return false;
        }
        //Used to return an activation key to check if activation is done for the serialnumber
        static string CalculateOwnKey(string serialNumber, ClientSoftwareType type)
        {
            if (String.IsNullOrEmpty(serialNumber))
            {
                throw new ArgumentException("Serial number cannot be blank or null");
            }

            SerialEngine se = new SerialEngine();
            
            // The generated key comes back encrypted, so it is decrypted to compare with the plain
            // field 1.
            string hashKey = se.GenerateActivationKey(serialNumber, type);

            return DecryptActivationKey.Decrypt(hashKey);
        }

        #region Constructor
        /// <summary>
        /// Should not be instantiated
        /// </summary>
        public BaseValidatorClass()
        {

        }
        #endregion
    }
}
