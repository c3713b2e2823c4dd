/*
 * Keeps the list of client serial numbers allowed to connect, capped by the maximum client count
 * in the user's activation info, and persists it in an encrypted text file named DCS.dll beside
 * the executing assembly. Initialize must run first: it loads the activation info, takes the limit
 * and reads the file into a static list that every member shares. Each read checks three encrypted
 * header lines, then loads TerminalSN=serial=DATE=ddMMyyyy entries up to the first line of any
 * other form. Each write rewrites the whole file from the list. A missing or unreadable file shows
 * a message box and ends the process, while write failures propagate to the caller.
 */
#region using directive
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Galsavio.Communication.Center.Utility;
using Galsavio.Communication.Center.SerialEngine;
#endregion

namespace Galsavio.Communication.Center.License
{
    /// <summary>
    /// HAndles client serialnumbers
    /// </summary>
    public sealed class HandleClientSerialNumbers
    {
        #region Fields
        /// <summary>
        /// Path to client serialnumber file
        /// </summary>
        static string _serialPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "DCS.dll");
        /// <summary>
        /// List of serialnumbers
        /// </summary>
        static List<ClientLicenseObject> _terminalSerialNumbers = new List<ClientLicenseObject>();

        /// <summary>
        ///  Lock object used while writing the serialnumber file
        /// </summary>
        static object _lockObject = new object();
        /// <summary>
        /// Number of serialnumbers read from file
        /// </summary>
        static int _numberOfSerialNumbers = 0;
        /// <summary>
        /// Max number of WIFI and BT clients
        /// </summary>
        static int _maxWifiClients = 0;

        /// <summary>
        /// Found Max Clients?
        /// </summary>
        static bool _hasFoundMaxWIFIClients = false;

        /// <summary>
        /// Set only by Initialize and read by GetMaxWIFIClients and by WriteSerialNumberInfo when a
        /// new client is counted, so reaching either before Initialize throws
        /// NullReferenceException.
        /// </summary>
        static UserActivationInfo _userActivationInfo;

        /// <summary>
        /// Are we initialized?
        /// </summary>
        static bool _isInitialized = false;
        #endregion
        #region C-tor
        /// <summary>
        /// Private, so no instance can be created; all state and members are static.
        /// </summary>
        HandleClientSerialNumbers() { }
        #endregion

        #region Methods

        /// <summary>
        /// Tries to add a new SerialNumber to the License list.
        /// </summary>
        /// <param name="SN"></param>
        /// <returns></returns>
        public static bool AddSerialNumberIfNotExist(string SN)
        {
            // Read file - if needed
            if (!_hasFoundMaxWIFIClients)
            {
                GetMaxWIFIClients();
                ReadSerialNumberInfo(); 
            }
            // See if serialnumber needs to be added
            var temp = _terminalSerialNumbers.Find(x => x.SerialNumber == SN); 
            // A serial that is already in the list is accepted unchanged, and its LastConnection
            // is not updated.
            if (temp == null) //  No existing ClientLicenseObject found
            {
                // Add serialnumber if possible
                if (_numberOfSerialNumbers < _maxWifiClients)
                {
                    // New entries are stamped with today's date in ddMMyyyy form, the format that
                    // ForceCleanUp later parses.
                    _terminalSerialNumbers.Add(new ClientLicenseObject { SerialNumber = SN, LastConnection = System.DateTime.Now.ToString("ddMMyyyy") });
                    _numberOfSerialNumbers = _terminalSerialNumbers.Count;
                    // Passing true also calls IncrementNumberOfWifiClients on the activation info,
                    // which happens only when a new serial is stored.
                    WriteSerialNumberInfo(true);
                }
                else
                {
                    // Reached when the list already holds the limit, for example 5 entries against
                    // a limit of 5; with 4 entries the serial would have been added and the count
                    // would become 5.
                    return false;
                }
            }
            
            // True means the serial is now, or already was, in the list.
            return true;
        }
        /// <summary>
        /// Must be called before any other member. The order matters: the activation info is loaded
        /// before GetMaxWIFIClients reads it, and the limit is set before the list is read.
        /// </summary>
        public static void Initialize()
        {
            var serialEngine = new SerialEngine.SerialEngine("DCS");

            _userActivationInfo = serialEngine.ReadHiddenFile();
            GetMaxWIFIClients();
            ReadSerialNumberInfo();
        }
        /// <summary>
        /// Get the max number of WIFI clients
        /// </summary>
        private static void GetMaxWIFIClients()
        {
            // The limit is copied once and later changes are not picked up unless Initialize runs
            // again, because AddSerialNumberIfNotExist skips this call once the flag is set.
            _maxWifiClients = _userActivationInfo.MaxWIFIClients;
            _hasFoundMaxWIFIClients = true;
        }
        public static int NumberOfRegisteredClients
        {
            get
            {
                // Rereads the file on every access, so the count reflects what is on disk rather
                // than any unsaved list edits.
                ReadSerialNumberInfo();
                return _terminalSerialNumbers.Count;
            }
        }

        public static List<ClientLicenseObject> UsedLicenses
        {
            // Returns the shared static list itself after reloading it, so changes a caller makes
            // to it are seen by every member until the next read replaces its contents.
            get { ReadSerialNumberInfo(); return _terminalSerialNumbers; }
        }
        public static void RefreshRegisteredGalsavioClients()
        {
            ReadSerialNumberInfo();
        }
        /// <summary>
        /// Read serial number info
        /// </summary>
        private static void ReadSerialNumberInfo()
        {
            try
            {
                // A missing file is fatal: the user is told and the process exits with code 0.
                if (File.Exists(_serialPath))
                {
                    // Opened read-only with FileShare.Read, so other readers can open the file at
                    // the same time.
                    using (var fs = new FileStream(_serialPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (var sr2 = new StreamReader(fs))
                        {
                            string temp = "";
                            // Each line is decrypted with EncryptDecrypt. An empty file gives a
                            // null line, which makes Decrypt throw and leads to the catch below.
                            temp = EncryptDecrypt.Decrypt(sr2.ReadLine());
                            // The three header lines must match the exact texts that
                            // WriteSerialNumberInfo writes; any mismatch is treated as corruption.
                            if (temp != "DCS_SERIALNUMBER_FILE")
                            {
                                throw new InvalidOperationException("Corrupted File....");
                            }

                            temp = EncryptDecrypt.Decrypt(sr2.ReadLine());
                            if (temp != "Licensed @ Jon Sample")
                            {
                                throw new InvalidOperationException("Corrupted File....");
                            }

                            temp = EncryptDecrypt.Decrypt(sr2.ReadLine());
                            if (temp != "Copyright Galsavio Technologies A/S")
                            {
                                throw new InvalidOperationException("Corrupted File....");
                            }
                            // The list is cleared only after the headers pass and is then refilled
                            // from disk, so any unsaved in-memory changes are lost.
                            _terminalSerialNumbers.Clear();
                            while ((temp = sr2.ReadLine()) != null)
                            {
                                string current = EncryptDecrypt.Decrypt(temp);
                                // Reading stops at the first line whose key is not TerminalSN. The
                                // padding lines written after the entries begin with 0, so reading
                                // ends there.
                                if (current.Split('=')[0] != "TerminalSN")
                                {
                                    break;
                                }
                                // A full entry splits into four parts, for example
                                // TerminalSN=ABC123=DATE=<date> gives the serial at index 1 and
                                // the date at index 3. Any other part count, such as from a serial
                                // containing '=', keeps index 1 and stamps today's date instead.
                                if (current.Split('=').Length == 4)
                                {
                                    _terminalSerialNumbers.Add(new ClientLicenseObject { SerialNumber = current.Split('=')[1], LastConnection = current.Split('=')[3] });
                                }
                                else
                                {
                                    _terminalSerialNumbers.Add(new ClientLicenseObject { SerialNumber = current.Split('=')[1], LastConnection = System.DateTime.Now.ToString("ddMMyyyy") });
                                }
                            }
                            // Keeps the counter used by AddSerialNumberIfNotExist in step with the
                            // loaded list.
                            _numberOfSerialNumbers = _terminalSerialNumbers.Count;
                        }


                    }
                }
                else
                {
                    MessageBox.Show("DCS.dll not found.\nPlease contact Galsavio Technologies A/S for further information\n\n Application Exits", "Galsavio Communication Center");
                   System.Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading, including Base64, decryption or header errors, is
                // logged and then ends the process instead of being rethrown.
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                MessageBox.Show("Error occured in DCS.DLL - Error code 1928. Application Exits", "Galsavio Communication Center", MessageBoxButtons.OK, MessageBoxIcon.Error);
                System.Environment.Exit(0);
            }
        }
        /// <summary>
        /// Rewrites the whole file from the in-memory list. incrementNumberOfWIFIClients is true
        /// only when AddSerialNumberIfNotExist stores a new serial.
        /// </summary>
        private static void WriteSerialNumberInfo(bool incrementNumberOfWIFIClients)
        {
            // Writers are serialized on _lockObject, so two calls cannot interleave their lines in
            // the file.
            lock (_lockObject)
            {
                try
                {
                    // Passing false overwrites the file, so after each call it holds exactly the
                    // current list.
                    using (var sw2 = new StreamWriter(_serialPath, false))
                    {

                        sw2.WriteLine(EncryptDecrypt.Encrypt("DCS_SERIALNUMBER_FILE"));
                        sw2.WriteLine(EncryptDecrypt.Encrypt("Licensed @ Jon Sample"));
                        sw2.WriteLine(EncryptDecrypt.Encrypt("Copyright Galsavio Technologies A/S"));

                        foreach (var item in _terminalSerialNumbers)
                        {
                            // Written as TerminalSN=serial=DATE=date so that the reader finds four
                            // parts.
                            sw2.WriteLine(EncryptDecrypt.Encrypt("TerminalSN=" + item.SerialNumber + "=DATE=" + item.LastConnection));

                        }
                        // The counter is incremented after the entries are written but before the
                        // padding lines, inside the same lock.
                        if (incrementNumberOfWIFIClients)
                            _userActivationInfo.IncrementNumberOfWifiClients();
                        // Create fake values
                        for (int i = 19; i < 500; i++)
                        {
                            string value = "";
                            for (int p = 0; p < 30; p++)
                            {
                                // Each padding line is 0 followed by i repeated 30 times: i = 19
                                // gives 0 plus 60 digits, and i = 100 gives 0 plus 90 digits. In
                                // all, 481 such lines follow the entries.
                                value += i.ToString();

                            }
                            sw2.WriteLine(EncryptDecrypt.Encrypt("0" + value));
                        }
                    }
                }
                catch (Exception)
                {
                    // We throw the exception - because something is wrong and the file cant be written
                    throw;
                }

            }

        }

        /// <summary>
        /// Clears list of serialnumbers
        /// </summary>
        public static void ClearLicenseList()
        {
            // Clear list
            _terminalSerialNumbers.Clear();
            // Writes an empty list without incrementing the counter, then rereads the file so the
            // list and the count match it.
            WriteSerialNumberInfo(false);
            RefreshRegisteredGalsavioClients();
        }

        /// <summary>
        /// Works on the list already in memory without rereading the file. Both serials must be at
        /// least 6 characters after trimming, the current one must exist and the new one must not.
        /// The entry keeps its LastConnection, and the file is rewritten without incrementing the
        /// activation counter.
        /// </summary>
        public static void ReplaceExistingSerialNumber(string current, string newSerialnumber)
        {

            // First check existing serialnumber
            if (string.IsNullOrEmpty(current) || current.Trim().Length < 6)
                throw new InvalidOperationException("It is not a valid existing serialnumber.");

            // First check new serialnumber
            if (string.IsNullOrEmpty(newSerialnumber) || newSerialnumber.Trim().Length < 6)
                throw new InvalidOperationException("It is not possible to replace current serial with new serialnumber.\nInvalid new serialnumber.");

            // See if exists current
            if (!_terminalSerialNumbers.Exists(x => x.SerialNumber.Equals(current)))
                throw new ArgumentException("The existing serialnumber could not be found in the licenses");

            // See if exists
            if (_terminalSerialNumbers.Exists(x => x.SerialNumber.Equals(newSerialnumber)))
                throw new ArgumentException("The new serialnumber already exist in the licenses.");

            // Replace it
            _terminalSerialNumbers.Find(x => x.SerialNumber == current).SerialNumber = newSerialnumber;

            WriteSerialNumberInfo(false);

        }

        /// <summary>
        /// Called by management to cleanup
        /// </summary>
        public static void ForceCleanUp()
        {
            var list = new List<ClientLicenseObject>();

            // An entry is purged when its date, parsed as midnight, falls before now minus 30
            // days. At 10:00 on a given day, an entry dated 30 days earlier is midnight before the
            // 10:00 cutoff and is removed, while one dated 29 days earlier is kept.
            TimeSpan ts = new TimeSpan(30, 0, 0, 0);
            DateTime t1 = DateTime.Now;
            // ParseExact throws FormatException for any LastConnection that is not in ddMMyyyy
            // form, which aborts the cleanup before anything is removed.
            list = _terminalSerialNumbers.FindAll(x => DateTime.ParseExact(x.LastConnection, "ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture) < t1.Subtract(ts));
            if (list.Count != 0)
            {
                _terminalSerialNumbers.RemoveAll(x => DateTime.ParseExact(x.LastConnection, "ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture) < t1.Subtract(ts));
                // The file is written and reread only when something was removed.
                WriteSerialNumberInfo(false);
                RefreshRegisteredGalsavioClients();
            }

            list.Clear();
            list = null;
        }
        #endregion
    }
}
