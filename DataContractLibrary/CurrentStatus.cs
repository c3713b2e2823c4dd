/*
 * Keeps one process-wide status object holding the last update check text, the last client
 * connection time, and a window size and position, stored as XML in CurrentStatus.xml in the
 * folder of the executing assembly's first module. The Instance getter loads that file on first
 * use, or creates defaults and writes them if the file is missing or unreadable. Each property
 * setter that changes a value raises PropertyChanged and then, unless a load is running, rewrites
 * the whole file through Save. A static lock and a static loading flag are shared by loading and
 * saving so that deserialization's own setter calls do not trigger writes.
 */
namespace DataContractLibrary
{
    using Galsavio.Communication.Center.Utility;

    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Xml.Serialization;

    /// <summary>
    /// The root element name must match the one in any existing file; otherwise deserialization
    /// fails and the file is replaced with defaults.
    /// </summary>
    [XmlRoot("Galsavio.Communication.Center.CurrentStatus")]
    public sealed class CurrentStatus : INotifyPropertyChanged
    {
        /// <summary>
        /// Guards both the load in Instance and every Save, so file reads and writes in this
        /// process do not overlap.
        /// </summary>
        private static object _lockObject = new object();

        private static CurrentStatus _currentStatus;
        /// <summary>
        /// True only while XmlSerializer is assigning properties; NotifyPropertyChanged checks it
        /// to skip saving. Being static, it affects every instance at once.
        /// </summary>
        private static bool _isLoading = false;

        private string _lastUpdateCheck = "No update performed";
        private string _timeForLastClientConnection = "No client has connected";

        /// <summary>
        /// -1 for size and position means no value has been stored yet; a loaded file replaces
        /// these.
        /// </summary>
        private int _width = -1;
        private int _height = -1;

        private int _point_X = -1;
        private int _point_Y = -1;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to build the instance it
        /// fills.
        /// </summary>
        public CurrentStatus() { }

        public static CurrentStatus Instance
        {
            get
            {
                if (_currentStatus == null)
                {
                    if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "CurrentStatus.xml")))
                    {
                        lock (_lockObject)
                        {
                            try
                            {
                                using (FileStream fs = new FileStream(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "CurrentStatus.xml"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                using (StreamReader sr = new StreamReader(fs))
                                {
                                    XmlSerializer xs = new XmlSerializer(typeof(CurrentStatus));

                                    _isLoading = true;
                                    // The serializer sets each property through its setter, so
                                    // PropertyChanged fires during loading, but the flag stops
                                    // each of those calls from writing a half-loaded file.
                                    _currentStatus = (CurrentStatus)xs.Deserialize(sr);
                                    _isLoading = false;
                                }
                            }
                            catch (Exception e)
                            {
                                // Clears the flag so later changes save again, then overwrites the
                                // unreadable file with defaults. Save takes the same lock again,
                                // which Monitor allows for the thread that already holds it.
                                _isLoading = false;
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, e.Message, e));

                                _currentStatus = new CurrentStatus();
                                _currentStatus.Save();
                            }
                        }
                    }
                    else
                    {
                        // With no file, the defaults, such as "No update performed" and -1 sizes,
                        // are written at once so the next start finds a file.
                        _currentStatus = new CurrentStatus();
                        _currentStatus.Save();
                    }
                }

                return _currentStatus;
            }
        }

        [XmlElement(Order = 1, DataType = "string", ElementName = "LastUpdateCheck")]
        public string LastUpdateCheck
        {
            get
            {
                return _lastUpdateCheck;
            }
            set
            {
                // An equal value returns early, with no event and no disk write.
                if (value == _lastUpdateCheck)
                    return;
                _lastUpdateCheck = value;
                NotifyPropertyChanged("LastUpdateCheck");
            }
        }

        [XmlElement(Order = 2, DataType = "string", ElementName = "TimeForLastConnectedClient")]
        public string TimeForLastConnectedClient
        {
            get
            {
                return _timeForLastClientConnection;
            }
            set
            {
                if (value == _timeForLastClientConnection)
                    return;
                _timeForLastClientConnection = value;
                NotifyPropertyChanged("TimeForLastConnectedClient");
            }
        }

        [XmlElement(Order = 3, DataType = "int", ElementName = "Width")]
        public int Width
        {
            get
            {
                return _width;
            }
            set
            {
                if (value == _width)
                    return;
                _width = value;
                NotifyPropertyChanged("Width");
            }
        }

        [XmlElement(Order = 4, DataType = "int", ElementName = "Height")]
        public int Height
        {
            get
            {
                return _height;
            }
            set
            {
                if (value == _height)
                    return;
                _height = value;
                NotifyPropertyChanged("Height");
            }
        }

        [XmlElement(Order = 5, DataType = "int", ElementName = "Point_X")]
        public int Point_X
        {
            get
            {
                return _point_X;
            }
            set
            {
                if (value == _point_X)
                    return;
                _point_X = value;
                NotifyPropertyChanged("Point_X");
            }
        }

        [XmlElement(Order = 6, DataType = "int", ElementName = "Point_Y")]
        public int Point_Y
        {
            get
            {
                return _point_Y;
            }
            set
            {
                if (value == _point_Y)
                    return;
                _point_Y = value;
                NotifyPropertyChanged("Point_Y");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Each real change costs one full rewrite of the file, so setting Width and then Height
        /// writes it twice.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

            if (!_isLoading)
                Save();
        }

        /// <summary>
        /// FileMode.Create truncates any existing file before writing. Any exception is logged and
        /// swallowed, so callers are never told that a save failed and the in-memory values stay as
        /// set.
        /// </summary>
        public void Save()
        {
            try
            {
                lock (_lockObject)
                {
                    XmlSerializer xs = new XmlSerializer(typeof(CurrentStatus));

                    using (FileStream fs = new FileStream(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "CurrentStatus.xml"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        xs.Serialize(sw, this);
                        sw.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, e.Message, e));
            }
        }
    }
}
