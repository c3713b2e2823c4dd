// Stand-in for OpenNETCF.Desktop.Communication (ActiveSync RAPI): the handheld docked over ActiveSync is a
// device this machine does not have. A folder on this machine stands for the handheld's file system; its path
// is the setting HANDHELD_DEVICE_FOLDER (an environment variable). While that folder exists the device counts
// as docked; creating it docks the device, removing it undocks it. Device registry keys are folders under
// its ".registry" folder (LocalMachine, CurrentUser), each value a file holding its text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace OpenNETCF.Desktop.Communication
{
    public class RAPIException : Exception
    {
        public RAPIException(string message) : base(message) { }
    }

    public enum SystemFolders { Personal, Windows, DeviceStartup, CurrentUserStartup }

    public class FileInformation
    {
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public int FileAttributes { get; set; }
    }

    public class BytesTransferedEventArgs : EventArgs
    {
        public BytesTransferedEventArgs(string remoteFile, long bytesTransfered, long fileSize)
        {
            RemoteFile = remoteFile;
            BytesTransfered = bytesTransfered;
            FileSize = fileSize;
        }

        public string RemoteFile { get; private set; }
        public long BytesTransfered { get; private set; }
        public long FileSize { get; private set; }
    }

    /// <summary>ActiveSync's view of the cradle: raises Answer and Active when the device docks, Disconnect when it leaves.</summary>
    public class ActiveSync
    {
        private readonly RAPI _rapi;
        private bool _stopped;

        internal ActiveSync(RAPI rapi)
        {
            _rapi = rapi;
            new Thread(Watch) { IsBackground = true }.Start();
        }

        public bool AutoConnect { get; set; }
        public event Action Answer;
        public event Action Active;
        public event Action Disconnect;

        public void ShowCommSettings()
        {
            throw new NotSupportedException("ActiveSync's connection settings dialog does not exist on this machine");
        }

        internal void Stop() { _stopped = true; }

        private void Watch()
        {
            bool docked = false;
            while (!_stopped)
            {
                bool present = _rapi.DevicePresent;
                if (present && !docked)
                {
                    docked = true;
                    Answer?.Invoke();
                    if (AutoConnect) _rapi.Connect(false);
                    Active?.Invoke();
                }
                else if (!present && docked)
                {
                    docked = false;
                    _rapi.Connected = false;
                    Disconnect?.Invoke();
                }
                Thread.Sleep(250);
            }
        }
    }

    public class RAPI : IDisposable
    {
        public enum RAPIFileTime { LastModifiedTime }

        public RAPI()
        {
            ActiveSync = new ActiveSync(this);
        }

        public ActiveSync ActiveSync { get; private set; }
        public bool Connected { get; internal set; }
        public event Action RAPIConnected;
        public event EventHandler<BytesTransferedEventArgs> BytesTransfered;

        /// <summary>The folder that stands for the handheld's file system (HANDHELD_DEVICE_FOLDER)</summary>
        internal static string DeviceFolder
        {
            get { return Environment.GetEnvironmentVariable("HANDHELD_DEVICE_FOLDER") ?? ""; }
        }

        public bool DevicePresent
        {
            get { return Directory.Exists(DeviceFolder); }
        }

        public void Connect(bool waitForConnect)
        {
            if (!DevicePresent) throw new RAPIException("No device is docked");
            if (Connected) return;
            Connected = true;
            RAPIConnected?.Invoke();
        }

        public void Disconnect() { Connected = false; }

        public void Dispose()
        {
            Connected = false;
            ActiveSync.Stop();
        }

        /// <summary>The local path of a device path ("\My Documents\a.txt"); device calls need a connection.</summary>
        private string Local(string devicePath)
        {
            if (!Connected) throw new RAPIException("The device is not connected");
            string relative = devicePath.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            return Path.Combine(DeviceFolder, relative);
        }

        public bool DeviceFileExists(string path)
        {
            string local = Local(path);
            return File.Exists(local) || Directory.Exists(local);
        }

        public void DeleteDeviceFile(string path)
        {
            string local = Local(path);
            if (!File.Exists(local)) throw new RAPIException("Could not delete " + path);
            File.Delete(local);
        }

        public void CreateDeviceDirectory(string path) { Directory.CreateDirectory(Local(path)); }

        public void RemoveDeviceDirectory(string path, bool recurse) { Directory.Delete(Local(path), recurse); }

        public long GetDeviceFileSize(string path) { return new FileInfo(Local(path)).Length; }

        public void SetDeviceFileTime(string path, RAPIFileTime whichTime, DateTime time) { File.SetLastWriteTime(Local(path), time); }

        public string GetDeviceSystemFolderPath(SystemFolders folder)
        {
            switch (folder)
            {
                case SystemFolders.Personal: return "\\My Documents";
                case SystemFolders.Windows: return "\\Windows";
                default: return "\\Windows\\StartUp";
            }
        }

        public List<FileInformation> EnumFiles(string pattern)
        {
            string local = Local(pattern);
            var files = new List<FileInformation>();
            if (!Directory.Exists(Path.GetDirectoryName(local))) return files;
            foreach (string entry in Directory.GetFileSystemEntries(Path.GetDirectoryName(local), Path.GetFileName(local)))
            {
                bool isFile = File.Exists(entry);
                files.Add(new FileInformation { FileName = Path.GetFileName(entry), FileSize = isFile ? new FileInfo(entry).Length : 0, FileAttributes = (int)File.GetAttributes(entry) });
            }
            return files;
        }

        /// <summary>The device runs the program: here the launch is written to the device's CreateProcess.log.</summary>
        public void CreateProcess(string fileName, string arguments = "")
        {
            if (!DeviceFileExists(fileName)) throw new RAPIException("Could not start " + fileName);
            File.AppendAllText(Local("CreateProcess.log"), fileName + " " + arguments + Environment.NewLine);
        }

        public void CopyFileToDevice(string localFile, string remoteFile, bool overwrite = false)
        {
            Copy(localFile, Local(remoteFile), remoteFile, overwrite);
        }

        public void CopyFileFromDevice(string localFile, string remoteFile, bool overwrite = false)
        {
            Copy(Local(remoteFile), localFile, remoteFile, overwrite);
        }

        private void Copy(string source, string target, string remoteFile, bool overwrite)
        {
            if (!File.Exists(source)) throw new RAPIException("Could not open " + source);
            if (File.Exists(target) && !overwrite) throw new RAPIException("The file " + target + " exists");
            using (FileStream input = File.OpenRead(source))
            using (FileStream output = File.Create(target))
            {
                byte[] buffer = new byte[4096];
                long done = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    BytesTransfered?.Invoke(this, new BytesTransferedEventArgs(remoteFile, done, input.Length));
                }
            }
        }
    }

    /// <summary>The device's registry: LocalMachine and CurrentUser under the device folder's ".registry" folder.</summary>
    public class CERegistry
    {
        public static CERegistryKey LocalMachine { get { return new CERegistryKey("LocalMachine"); } }
        public static CERegistryKey CurrentUser { get { return new CERegistryKey("CurrentUser"); } }
    }

    public class CERegistryKey
    {
        private readonly string _path;

        internal CERegistryKey(string path) { _path = path; }

        private static string Folder(string path)
        {
            return Path.Combine(RAPI.DeviceFolder, ".registry", path.Replace('\\', Path.DirectorySeparatorChar));
        }

        public CERegistryKey OpenSubKey(string name)
        {
            string path = _path + "\\" + name.Trim('\\');
            return Directory.Exists(Folder(path)) ? new CERegistryKey(path) : null;
        }

        public object GetValue(string name)
        {
            string file = Path.Combine(Folder(_path), name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
    }
}
