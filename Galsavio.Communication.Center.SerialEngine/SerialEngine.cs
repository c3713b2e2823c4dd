/*
 * Front end of the licensing logic. It derives machine IDs from SystemInfo through KeyGenerator,
 * produces activation and license keys, and writes or reads the encrypted setup file through
 * HandleFileReadWrite. The Update* methods all follow the same cycle: read the file from a folder,
 * parse it into a fresh UserActivationInfo, decrypt the incoming value with EncryptionDecryption,
 * change some fields, and write the whole record back. An instance keeps the last generated
 * machine ID, the last activation key and the last record read.
 */
using System;
using Galsavio.Communication.Center.Utility;

namespace Galsavio.Communication.Center.SerialEngine
{
    public sealed class SerialEngine
	{
        private SystemInfo _info;
        private string _machineID;
        private string _activationKey;
        private UserActivationInfo _userActivationInfo;
        /// <summary>
        /// Stays empty when the parameterless constructor is used, so GenerateMachineID then passes
        /// "" to SystemInfo.
        /// </summary>
        private string _softwareName = "";

        public SerialEngine(string softwareMame)
		{
            _softwareName = softwareMame;
			_info = new SystemInfo();
		}

        public SerialEngine()
        {
            _info = new SystemInfo();
        }

		/// <summary>
		/// If the primary system info lookup throws for any reason, the alternative lookup is used
		/// instead. The result is stored in _machineID as well as returned.
		/// </summary>
		public string GenerateMachineID()
		{
            string systemInfoString = "";
            
            try
            {
                systemInfoString = _info.GetSystemInfo(_softwareName);
            }
            catch
            {
                systemInfoString = _info.GetAlternativSystemInfo(_softwareName);
            }

            _machineID = KeyGenerator.RandomizeString(KeyGenerator.InverseByBase(systemInfoString, 10));
			return _machineID;
		}

        public string GenerateAlternativMachineID()
        {
            try
            {
                // Unlike GenerateMachineID, this passes the fixed name "DCS" rather than
                // _softwareName. Any failure is replaced with AccessViolationException.
                string systemInfoString = _info.GetAlternativSystemInfo("DCS");
                systemInfoString = KeyGenerator.RandomizeString(KeyGenerator.InverseByBase(systemInfoString, 10));
                return systemInfoString;
            }
            catch (Exception)
            {
                throw new AccessViolationException("Could not generate Alternativ MachineID");
            }
        }

		/// <summary>
		/// Each license type maps to a fixed code string that is passed to KeyGenerator together
		/// with machineID.
		/// </summary>
		public string GenerateActivationKey(string machineID, LicenseType licenseType)
		{
			// Types with no case here, such as Trial, leave _activationKey untouched. The method
			// then returns the key from an earlier call, or null on an instance that has never
			// produced one.
			switch (licenseType)
			{
				case LicenseType.Lite:
					_activationKey = KeyGenerator.GenerateActivationKey(machineID, "976");
					break;
				case LicenseType.Standard_5:
					_activationKey = KeyGenerator.GenerateActivationKey(machineID, "543");
					break;
				case LicenseType.Standard_10:
					_activationKey = KeyGenerator.GenerateActivationKey(machineID, "347");
					break;
				case LicenseType.Standard_25:
					_activationKey = KeyGenerator.GenerateActivationKey(machineID, "221");
					break;
                case LicenseType.Pro_25:
                    _activationKey = KeyGenerator.GenerateActivationKey(machineID, "939");
                    break;
                case LicenseType.Pro_50:
                    _activationKey = KeyGenerator.GenerateActivationKey(machineID, "746");
                    break;
                case LicenseType.Pro_100:
                    _activationKey = KeyGenerator.GenerateActivationKey(machineID, "895");
                    break;
                case LicenseType.Pro_250:
                    _activationKey = KeyGenerator.GenerateActivationKey(machineID, "472");
                    break;
                case LicenseType.Pro_500:
                    _activationKey = KeyGenerator.GenerateActivationKey(machineID, "881");
                    break;
                case LicenseType.Enterprise_Edition:
                    _activationKey = KeyGenerator.GenerateActivationKey(machineID, "453");
                    break;
                case LicenseType.Standard_Edition:
                    _activationKey = KeyGenerator.GenerateActivationKey(machineID, "567");
                    break;
                case LicenseType.Pro_Edition:
                    _activationKey = KeyGenerator.GenerateActivationKey(machineID, "935");
                    break;
			}

			return _activationKey;
		}

        public string[] MakeLicenseKeys(int amount)
        {
            return KeyGenerator.MakeLicenseKeys(amount);
        }

        /// <summary>
        /// Here path is a full file path. data should already be in the pipe-separated key=value
        /// format, because one more field is appended with a leading '|'.
        /// </summary>
        public void GenerateHiddenFile(string path, string data)
        {
            data += "|AlternativMachineID=" + GenerateAlternativMachineID();
            // If the alternative machine ID cannot be generated, the exception is thrown before
            // anything is written.
            HandleFileReadWrite.WriteFile(path, data);
        }

        public void GenerateRegistrationFile(string path, string data)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Generating registration file...", null));
            // The data is written encrypted but otherwise unchanged, with no AlternativMachineID
            // added.
            HandleFileReadWrite.WriteFile(path, data);
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Generating registration file done..", null));
        }

        public UserActivationInfo ReadHiddenFile()
        {
            try
            {
                // This always reads from the assembly folder. Each call replaces the cached
                // _userActivationInfo with a new object.
                string data = HandleFileReadWrite.ReadFile();
                _userActivationInfo = new UserActivationInfo();
                _userActivationInfo.ParseDataString(data);
                return _userActivationInfo;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void UpdateIsFirstTimeBool(UserActivationInfo info)
        {
            try
            {
                // UpdateFile always writes IsFirstTime=false, so this rewrites the assembly-folder
                // file with that flag cleared and every other field taken from info.
                HandleFileReadWrite.UpdateFile(null, info);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Here path is a folder. value is encrypted text whose decrypted lines must begin with the
        /// expected marker line.
        /// </summary>
        public void UpdateCurrentInstalledVersion(string path, string value)
        {
            try
            {
                UserActivationInfo info = new UserActivationInfo();
                string data = HandleFileReadWrite.ReadFile(path);
                info.ParseDataString(data);

                string encryptedvalue = EncryptionDecryption.Decrypt(value);
                string[] values = encryptedvalue.Split('\n');

                // A value with any other first line is ignored silently, and the file is left
                // unchanged.
                if (!values[0].Equals("Galsavio.Communication.Center.Update"))
                    return;

                // The version is the part of the second line after its first ':' and before any
                // second one. For example, "X:2.1.0" gives "2.1.0". A second line without ':'
                // throws IndexOutOfRangeException.
                info.CurrentInstalledVersion = values[1].Split(':')[1];

                HandleFileReadWrite.UpdateFile(path, info);
            }
            catch (Exception)
            {
                throw; 
            }
        }

        public int GetMaxWIFIClients(string tmp)
        {
            // Enum.Parse is case-sensitive here and throws ArgumentException for unknown names.
            LicenseType type = (LicenseType)Enum.Parse(typeof(LicenseType), tmp);
            switch (type)
            {
                case LicenseType.Lite:
                    return 0;

                case LicenseType.Trial:
                    return 1;

                case LicenseType.Standard_5:
                    return 5;

                case LicenseType.Standard_10:
                    return 10;

                case LicenseType.Standard_25:
                    return 25;

                case LicenseType.Pro_25:
                    return 25;

                case LicenseType.Pro_50:
                    return 50;

                case LicenseType.Pro_100:
                    return 100;

                case LicenseType.Pro_250:
                    return 250;

                case LicenseType.Pro_500:
                    return 500;
            }
            // Types not listed, such as the three edition types, give -1. Callers set their limit
            // from the decoded value instead.
            return -1;
        }

        /// <summary>
        /// Expects decrypted comma-separated fields in this order: license key, activation key,
        /// type name, description, created. Field 5 is the volume flag for ordinary types. Field 6
        /// is the client limit for edition types.
        /// </summary>
        public void UpdateLicenseInformation(string path, string value)
        {
            UserActivationInfo info = new UserActivationInfo();
            string data = HandleFileReadWrite.ReadFile(path);
            info.ParseDataString(data);

            string maskedvalue = EncryptionDecryption.Decrypt(value);
            string[] values = maskedvalue.Split(',');
            info.LicenseKey = values[0];
            info.ActivationKey = values[1];
            info.LicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), values[2]);
            info.LicenseDescription = values[3];
            info.LicenseCreatedDate = values[4];

            // For edition types the stored IsVolumeLicense is kept, because field 5 is not read on
            // that branch.
            if (info.LicenseType != LicenseType.Enterprise_Edition && info.LicenseType != LicenseType.Standard_Edition && info.LicenseType != LicenseType.Pro_Edition)
            {
                info.MaxWIFIClients = GetMaxWIFIClients(values[2]);
                info.IsVolumeLicense = Boolean.Parse(values[5]);
            }
            else
            {
                info.MaxWIFIClients = Convert.ToInt32(values[6]);
            }

            // Once a non-trial type is applied, the trial flag is cleared. It is never set back to
            // true here.
            if (info.IsTrial && info.LicenseType != LicenseType.Trial)
                info.IsTrial = false;

            HandleFileReadWrite.UpdateFile(path, info);
        }

        /// <summary>
        /// Decrypts a server response, checks it has at least six comma-separated fields, and
        /// returns it re-encrypted in a different layout. Dashes are removed from both keys, the
        /// description is dropped, and a flag is added.
        /// </summary>
        public string ConvertToValidLicenseInformation(string value)
        {
            value = EncryptionDecryption.Decrypt(value);
            
            if(value.Split(',').Length < 6)
                throw new ArgumentException("The response received from server was invalid\n\nPlease Contact Galsavio Technologies A/S for further information");

            string maxWIFIClients = "0";
            string licenseKey = value.Split(',')[0];
            string activationKey = value.Split(',')[1];
            string licensetype = value.Split(',')[2];
            string description = value.Split(',')[3];
            string created = value.Split(',')[4];
            string isVolume = value.Split(',')[5];

            bool starter = false;
            // The type is parsed before the optional field is read, so an unknown type name throws
            // even when only six fields are present.
            LicenseType type = (LicenseType)Enum.Parse(typeof(LicenseType), licensetype);

            // Field 6 means different things: a boolean for ordinary types and a client count for
            // edition types. Without it, the flag stays false and the count stays "0".
            if (value.Split(',').Length > 6)
            {
                if (type != LicenseType.Enterprise_Edition && type != LicenseType.Standard_Edition && type != LicenseType.Pro_Edition)
                {
                    starter = Boolean.Parse(value.Split(',')[6]);
                }
                else
                {
                    maxWIFIClients = value.Split(',')[6];
                }
            }
            System.Text.StringBuilder isMasked = new System.Text.StringBuilder();
            // Example: "AB-CD,12-34,Pro_50,desc,c,False" becomes "ABCD,1234,Pro_50,c,False,False".
            // For Pro_Edition with a seventh field "40", the result ends ",False,False,40".
            isMasked.Append(licenseKey.Replace("-", "")).Append(",");
            isMasked.Append(activationKey.Replace("-", "")).Append(",");
            isMasked.Append(licensetype).Append(",");
            isMasked.Append(created).Append(",");
            isMasked.Append(isVolume).Append(",");
            isMasked.Append(starter);
            // Only edition types get the client count as a seventh field.
            switch (type)
            {
                case LicenseType.Enterprise_Edition:
                case LicenseType.Pro_Edition:
                case LicenseType.Standard_Edition:
                    isMasked.Append(",");
                    isMasked.Append(maxWIFIClients);
                    break;
            }
            return EncryptionDecryption.Encrypt(isMasked.ToString());
        }

        /// <summary>
        /// Here path is a folder. The decrypted value must be a plain integer string, otherwise
        /// Convert.ToInt32 throws FormatException before anything is written.
        /// </summary>
        public void UpdateLicenseClientInformation(string path, string value)
        {
            try
            {
                UserActivationInfo info = new UserActivationInfo();
                string data = HandleFileReadWrite.ReadFile(path);
                info.ParseDataString(data);

                string maskedvalue = EncryptionDecryption.Decrypt(value);
                info.MaxWIFIClients = Convert.ToInt32(maskedvalue);
                HandleFileReadWrite.UpdateFile(path, info);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
