/*
 * In-memory form of the license record kept in the encrypted setup file. ParseDataString fills the
 * fields from pipe-separated key=value text, and keys it does not know are ignored. Keys missing
 * from the text keep the field defaults, for example -1 clients and IsTrial true. Most setters are
 * internal and used by SerialEngine, which then writes the record back itself. The setter for
 * NumberOfRegisteredWifiClients is different: it rewrites the assembly-folder file immediately, so
 * every reset or increment is a full encrypt-and-write.
 */
using System;
using System.Globalization;
using Galsavio.Communication.Center.Utility;

namespace Galsavio.Communication.Center.SerialEngine
{
    /// <summary>
    /// Informations related to the license key
    /// </summary>
    [Serializable]
    public sealed class UserActivationInfo
    {
        private string _licenseKey = "";
        private LicenseType _licenseType;
        private string _machineID = "";
        private string _alternativMachineID = "";
        private string _activationKey = "";
        private DateTime _dateActivated;
        private bool _isFirstTime = true;
        private bool _isActivated;
        /// <summary>
        /// -1 is the value when no MaxWIFIClients key has been parsed. It is also what
        /// GetMaxWIFIClients returns for types it does not map.
        /// </summary>
        private int _maxWIFIClients = -1;
        private int _numberOfRegisteredWifiClients = 0;
        private bool _isTrial = true;
        private string _currentInstalledVersion;
        private string _licenseDescription;
        private string _licenseCreatedDate;
        private bool _isVolumeLicense = false;

        /// <summary>
        /// Being internal, instances can only be created inside this assembly, for example by
        /// SerialEngine after reading the file.
        /// </summary>
        internal UserActivationInfo()
        {
        }

        /// <summary>
        /// Refreshes the UserActivationInfo object with the new values
        /// </summary>
        public void Refresh()
        {
            // This reads from the assembly folder only. Fields whose keys are absent from the file
            // keep their current values and are not reset.
            ParseDataString(HandleFileReadWrite.ReadFile());
        }

        /// <summary>
        /// Parses the string with data
        /// </summary>
        /// <param name="data"></param>
        internal void ParseDataString(string data)
        {
            try
            {
                // A trailing or doubled '|' produces empty segments, which are skipped below.
                string[] debugObjectString = data.Split('|');
                string key = "";
                string value = "";
                foreach (string s in debugObjectString)
                {
                    if (s == "")
                        continue;

                    // A segment without '=' throws IndexOutOfRangeException. Only the text between
                    // the first and second '=' is kept as the value.
                    key = s.Split('=')[0];
                    value = s.Split('=')[1];

                    switch (key)
                    {
                        case "Day Activated":
                            _dateActivated = ParseDatetime(value);
                            break;
                        case "MachineID":
                            _machineID = value;
                            break;
                        case "AlternativMachineID":
                            _alternativMachineID = value;
                            break;
                        case "LicenseKey":
                            _licenseKey = value;
                            break;
                        case "LicenseType":
                            _licenseType = (LicenseType)Enum.Parse(typeof(LicenseType), value);
                            break;
                        case "ActivationKey":
                            _activationKey = value;
                            break;
                        case "IsFirstTime":
                            // Only the exact text "True" gives true. Any other text, including
                            // "true", gives false.
                            _isFirstTime = (value == "True" ? true : false);
                            break;
                        case "MaxWIFIClients":
                            _maxWIFIClients = Convert.ToInt32(value);
                            break;
                        case "IsActivated":
                            _isActivated = (value == "True") ? true : false;
                            break;
                        case "IsTrial":
                            _isTrial = (value == "True") ? true : false;
                            break;
                        case "CurrentInstalledVersion":
                            _currentInstalledVersion = value;
                            break;
                        case "LicenseDescription":
                            _licenseDescription = value;
                            break;
                        case "NumberOfRegisteredWifiClients":
                            _numberOfRegisteredWifiClients = Convert.ToInt32(value);
                            break;
                        case "LicenseCreatedDate":
                            _licenseCreatedDate = value;
                            break;
                        case "IsVolumeLicense":
                            // Unlike the flags above, Boolean.Parse ignores case but throws
                            // FormatException on any other text.
                            _isVolumeLicense = Boolean.Parse(value);
                            break;

                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Number of client is set to zero
        /// </summary>
        public void ResetNumberOfRegisteredWifiClients()
        {
            // Goes through the property setter, so the file in the assembly folder is rewritten.
            NumberOfRegisteredWifiClients = 0;
        }

        /// <summary>
        /// Number of active clients are incremented
        /// </summary>
        public void IncrementNumberOfWifiClients()
        {
            // The ++ reads the property and then calls its private setter, which writes the whole
            // record to disk.
            NumberOfRegisteredWifiClients++;
        }

        public string LicenseKey
        {
            get { return _licenseKey; }
            internal set { _licenseKey = value; }
        }

        public LicenseType LicenseType
        {
            get { return _licenseType; }
            internal set { _licenseType = value; }
        }

        public string LicenseTypeString
        {
            get
            {
                if (LicenseType == LicenseType.Pro_100 || LicenseType == LicenseType.Pro_25 || LicenseType == LicenseType.Pro_50 || LicenseType == LicenseType.Pro_500 || LicenseType == LicenseType.Pro_250)
                    return "PRO";
                else if (LicenseType == LicenseType.Lite)
                    return "LITE";
                else if (LicenseType == LicenseType.Standard_10 || LicenseType == LicenseType.Standard_25 || LicenseType == LicenseType.Standard_5)
                    return "STD";
                else if (LicenseType == LicenseType.Standard_Edition)
                    return "STANDARDEDITION";
                else if (LicenseType == LicenseType.Pro_Edition)
                    return "PROEDITION";
                else if (LicenseType == LicenseType.Enterprise_Edition)
                    return "ENTERPRISE";
                else
                {
                    // Unknown types, including Trial, always give "TRIAL". The warning is logged
                    // only when the record is not marked as trial.
                    if (IsTrial)
                        return "TRIAL";
                    Logger.Instance.LogMessage(new Utility.LogEventArgs(Utility.LogLevel.WARNING, "Could not find license type description", null));
                    return "TRIAL";
                }
            }
        }

        /// <summary>
        /// Gets the MachineID
        /// </summary>
        public string MachineID
        {
            get { return _machineID; }
        }

        public string AlternativMachineID
        {
            get { return _alternativMachineID; }
        }

        /// <summary>
        /// Gets the ActivationKey
        /// </summary>
        public string ActivationKey
        {
            get
            {
                // The stored text "Trial" is reported as null. Because UpdateFile writes through
                // this getter, such a record is written back with an empty ActivationKey value.
                if (this._activationKey == "Trial")
                    return null;

                return this._activationKey;
            }
            internal set { _activationKey = value; }
        }

        /// <summary>
        /// Gets the Date Activated
        /// </summary>
        public DateTime DateActivated
        {
            get { return _dateActivated; }
        }

        /// <summary>
        /// Gets a boolean indicating wether the Monitor is activated
        /// </summary>
        public bool IsActivated
        {
            get { return this._isActivated; }
        }

        /// <summary>
        /// Gets a boolean indicating wether the machine is new
        /// </summary>
        public bool IsFirstTime
        {
            get { return _isFirstTime; }
        }

        public bool IsTrial
        {
            get { return _isTrial; }
            internal set { _isTrial = value; }
        }

        public int MaxWIFIClients
        {
            get { return _maxWIFIClients; }
            internal set { _maxWIFIClients = value; }
        }

        public int NumberOfRegisteredWifiClients
        {
            get { return _numberOfRegisteredWifiClients; }
            private set
            {
                _numberOfRegisteredWifiClients = value;
                // Persists to the assembly folder even if this object was loaded from another
                // path.
                HandleFileReadWrite.UpdateFile(null, this);
            }
        }

        public string CurrentInstalledVersion
        {
            get { return _currentInstalledVersion; }
            internal set { _currentInstalledVersion = value; }
        }

        public string LicenseDescription
        {
            get { return _licenseDescription; }
            set { _licenseDescription = value; }
        }

        public string LicenseCreatedDate
        {
            get { return _licenseCreatedDate; }
            set { _licenseCreatedDate = value; }
        }

        public bool IsVolumeLicense
        {
            get { return _isVolumeLicense; }
            internal set { _isVolumeLicense = value; }
        }

        /// <summary>
        /// Parses the given datetime
        /// </summary>
        /// <param name="datetimeToParse"></param>
        /// <returns></returns>
        private DateTime ParseDatetime(string datetimeToParse)
        {
            try
            {
                // First tries the ':'-separated form with the invariant culture. If that fails,
                // the two '.'-separated forms below are tried, which match times written under a
                // culture whose time separator is '.'.
                DateTime date = DateTime.ParseExact(datetimeToParse, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                return date;
            }
            catch (Exception)
            {
                string[] formats = new string[] { "dd-MM-yyyy HH.mm.ss", "dd.MM.yyyy HH.mm.ss" };
                DateTime date;
                if (DateTime.TryParseExact(datetimeToParse, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    return date;
                }
                else
                {
                    // Inside a catch block, a bare throw rethrows the original ParseExact
                    // exception when neither fallback format matches.
                    throw;
                }
            }
        }
    }
}
