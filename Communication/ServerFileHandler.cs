/*
 * Keeps in-memory lists of the files in a configured import folder and export folder, and does the
 * file work of a transfer session around them. Two FileSystemWatcher instances keep the lists
 * current: any import event rebuilds the whole import list, while export events patch single
 * entries, each stored with a checksum. The class also picks free target names for received files,
 * merges or copies a received file into an existing one, substitutes placeholders in process
 * argument lines, and runs registered processes before, between and after communication with the
 * matching watcher paused. Two static locks guard the work; where both are taken, lockObject is
 * taken before exportLock.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using Galsavio.Communication.Center.Core;
using Galsavio.Communication.Center.Core.Process;
using Galsavio.Communication.Center.Utility;
using Galsavio.Communication.Center.Proxy;
using DataContractLibrary;
using System.Collections.Generic;
using System.ComponentModel;

namespace Communication
{
    /// <summary>
    /// Creating an instance builds both lists and starts both watchers, so the configured import
    /// folder must exist at that point. Dispose stops the watchers and detaches from the settings.
    /// </summary>
    public class ServerFileHandler : IDisposable
    {
        /// <summary>
        /// Static, so every instance shares it. It serializes name allocation, received-file
        /// merges, process runs and export watcher events. Monitor locks are re-entrant, so the
        /// three-argument FindAvailableFilename can call the two-argument overload while holding
        /// it.
        /// </summary>
        private static object lockObject = new object();
        /// <summary>
        /// Static guard for _exportFileList. Code holding lockObject may wait for this lock, as the
        /// export watcher handler and the process runs through RefreshExportFileList do. Code
        /// holding it must not then wait for lockObject.
        /// </summary>
        private static object exportLock = new object();

        /// <summary>
        /// Both watchers get no Path here. Their refresh methods set Path and enable events, and
        /// the process-run methods switch them off while external work touches the folders.
        /// </summary>
        private FileSystemWatcher _importSystemWatcher;
        private FileSystemWatcher _exportSystemWatcher;

        /// <summary>
        /// Import entries always carry checksum 0 and are guarded by locking the list itself.
        /// Export entries carry a real checksum and are guarded by exportLock.
        /// </summary>
        private List<ServerFileInfo> _importFileList;
        private List<ServerFileInfo> _exportFileList;

        /// <summary>
        /// Supplies the folder paths and the flags that control per-parameter subfolders, upload
        /// deletion and registered listeners. Changes to it are picked up through PropertyChanged.
        /// </summary>
        private ServerConfiguration _settings;

        internal ServerFileHandler(ServerConfiguration configuration)
        {
            _settings = configuration;
            _settings.PropertyChanged += new PropertyChangedEventHandler(_settings_PropertyChanged);
           
            // Import is set up first. RefreshImportFileList lets exceptions escape, so a missing
            // import folder makes the constructor throw. The export setup logs its failures
            // instead.
            InitializeImportFilesSystemWatcher();
            InitializeExportFilesSystemWatcher();
        }

        /// <summary>
        /// Only the three names checked below cause work, matched without regard to case. Every
        /// other property change is logged and ignored.
        /// </summary>
        void _settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "_settings_PropertyChanged", null));
            if (e.PropertyName.Equals("ImportPath", StringComparison.InvariantCultureIgnoreCase))
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "_settings_PropertyChanged - Import", null));
                RefreshImportFileList();
            }
            else if (e.PropertyName.Equals("ExportPath", StringComparison.InvariantCultureIgnoreCase))
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "_settings_PropertyChanged - Export", null));
                RefreshExportFileList();
            }
            else if (e.PropertyName.Equals("UseParameterForExportFiles", StringComparison.InvariantCultureIgnoreCase))
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "_settings_PropertyChanged - UseParamterForExportFiles", null));
                // RefreshExportFileList sets IncludeSubdirectories again from the same flag, so
                // the watcher ends up matching the new mode either way.
                _exportSystemWatcher.IncludeSubdirectories = _settings.UseParameterForExportFiles;
                RefreshExportFileList();
            }
        }

        /// <summary>
        /// Returns a free path inside directory\parameter and creates that subfolder if it is
        /// missing. The whole step runs under lockObject, so two callers get different names.
        /// </summary>
        internal string FindAvailableFilename(string directory, string parameter, string filename)
        {
            string availableName = null;
            lock (lockObject)
            {
                string baseDirectory = directory;
                // A parameter such as "..\x" would leave the base folder. The check below then
                // throws ArgumentException before any folder is created.
                directory = Path.Combine(directory, parameter);
                EnsureInsideDirectory(baseDirectory, directory);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Re-enters lockObject, which is allowed because the same thread already owns it.
                availableName = FindAvailableFilename(directory, filename);
            }
            return availableName;
        }

        /// <summary>
        /// Prefixes filename with a counter in brackets until no file exists at that path. For
        /// example, directory "C:\in\" and "a.txt" give "C:\in\[0]a.txt", or "C:\in\[1]a.txt" if
        /// the first already exists. The name is only chosen here; no file is created.
        /// </summary>
        internal string FindAvailableFilename(string directory, string filename)
        {
            // Removes trailing backslashes, so the path built below has exactly one separator
            // between the folder and the name.
            directory = directory.TrimEnd('\\');
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            lock (lockObject)
            {
                int index = 0;
                string temp = "[" + index + "]" + filename;
                string path = directory + "\\" + temp;
                // The containment check runs once, on the "[0]" candidate. Later candidates differ
                // from it only in the bracketed number.
                EnsureInsideDirectory(directory, path);
                while (File.Exists(path))
                {
                    index++;
                    temp = "[" + index + "]" + filename;
                    path = directory + "\\" + temp;
                }
                return path;
            }
        }

        /// <summary>
        /// Lists the export files offered for a parameter value. A file in the parameter's
        /// subfolder takes precedence over a root file of the same name. For example, subfolder
        /// {a.txt} and root {a.txt, b.txt} give the subfolder's a.txt plus the root's b.txt.
        /// </summary>
        internal List<ServerFileInfo> FindFiles(string parameterValue)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "FindFiles", null));
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "FindFiles - ParameterValue: " + parameterValue, null));
            List<ServerFileInfo> files = new List<ServerFileInfo>();
            // Subfolder files are considered only in parameter mode with a non-empty value.
            // Otherwise only root files are returned.
            if (!string.IsNullOrEmpty(parameterValue) && _settings.UseParameterForExportFiles)
            {
                // Throws ArgumentException to the caller when the value points outside ExportPath,
                // for example "..\other".
                EnsureInsideDirectory(_settings.ExportPath, Path.Combine(_settings.ExportPath, parameterValue));
                if (Directory.Exists(Path.Combine(_settings.ExportPath, parameterValue)))
                {
                    lock (exportLock)
                    {
                        // Matching compares the text of the parent folder with
                        // Path.Combine(ExportPath, value). A trailing separator or a relative form
                        // in ExportPath therefore prevents any match.
                        files.AddRange(_exportFileList.FindAll(x => { return Path.GetDirectoryName(x.FileInfo.FullName).Equals(Path.Combine(_settings.ExportPath, parameterValue), StringComparison.CurrentCultureIgnoreCase); }));
                    }
                }
                else
                {
                    // A missing subfolder is created empty, so later uploads for this value have a
                    // place to go. This call returns only root files.
                    Directory.CreateDirectory(Path.Combine(_settings.ExportPath, parameterValue));
                }
            }

            lock (exportLock)
            {
                // The name check runs against the list while files are added, so it only removes root
                // files that clash with subfolder files.
                files.AddRange(_exportFileList.FindAll(x => { return Path.GetDirectoryName(x.FileInfo.FullName).Equals(_settings.ExportPath, StringComparison.CurrentCultureIgnoreCase) && !files.Exists(x2 => { return x2.FileInfo.Name.Equals(x.FileInfo.Name, StringComparison.CurrentCultureIgnoreCase); }); }));
            }
            return files;
        }

        /// <summary>
        /// Looks up one export entry by file name. In parameter mode it tries
        /// ExportPath\parameter\fileName first, then falls back to ExportPath\fileName. It returns
        /// null if neither is in the list. The whole lookup holds exportLock.
        /// </summary>
        internal ServerFileInfo FindFile(string parameterValue, string fileName)
        {
            lock (exportLock)
            {
                ServerFileInfo fileInfo = null;
                if (!string.IsNullOrEmpty(parameterValue) && _settings.UseParameterForExportFiles)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "FindFile", null));
                    // The loop only logs the current list for diagnosis. Any exception it raises
                    // is swallowed so that the lookup still runs.
                    try
                    {
                        foreach (ServerFileInfo file in _exportFileList)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "FindFile - File: " + file.FileInfo.FullName, null));
                        }
                    }
                    catch { }
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "FindFile directory: " + Path.Combine(Path.Combine(_settings.ExportPath, parameterValue), fileName), null));
                    // Only the list entry is normalized with GetFullPath; the target is a plain
                    // Path.Combine. A match therefore needs ExportPath to be stored as a full
                    // path.
                    fileInfo = _exportFileList.Find(x => { return Path.GetFullPath(x.FileInfo.FullName).Equals(Path.Combine(Path.Combine(_settings.ExportPath, parameterValue), fileName), StringComparison.CurrentCultureIgnoreCase); });
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "FindFile directory equals check done", null));
                    if (fileInfo != null)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG,"FindFile - File successfully found.", null));
                        return fileInfo;
                    }
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "FindFile - Not found.", null));
                }
                fileInfo = _exportFileList.Find(x => { return Path.GetFullPath(x.FileInfo.FullName).Equals(Path.Combine(_settings.ExportPath, fileName), StringComparison.CurrentCultureIgnoreCase); });
                return fileInfo;
            }
        }



        /// <summary>
        /// Folds the received temporary file newFile into existingFile in directory, then deletes
        /// newFile and rebuilds the import list. XML with append set is merged, other XML is
        /// rewritten through a DataSet, and anything else is copied byte for byte, appended or
        /// replacing. IO and other exceptions are logged as warnings and not rethrown.
        /// </summary>
        internal void HandleNewFileReceived(AsyncWIFIClient client, string directory, string existingFile, string newFile, bool append)
        {
            lock (lockObject)
            {
                try
                {
                    // Identical names would make the step read and then delete the target itself.
                    // The method returns before the watcher is touched.
                    if (existingFile == newFile)
                    {
                        return;
                    }
                    // Both names must resolve inside directory; otherwise ArgumentException is
                    // thrown and then caught and logged by the handlers below.
                    EnsureInsideDirectory(directory, Path.Combine(directory, existingFile));
                    EnsureInsideDirectory(directory, Path.Combine(directory, newFile));
                    // Each import event rebuilds the whole list. Pausing the watcher stops the
                    // temp file, rewrite and delete below from each starting a rebuild; it is
                    // switched back on after newFile is deleted.
                    _importSystemWatcher.EnableRaisingEvents = false;
                    // The test is case-sensitive, so a name ending in ".XML" takes the byte-copy
                    // path.
                    if (newFile.EndsWith(".xml"))
                    {
                        // Appending to a file that does not exist yet falls to the DataSet branch,
                        // which creates existingFile from newFile alone.
                        if (File.Exists(Path.Combine(directory, existingFile)) && append)
                        {
                            StringBuilder existingBuilder = new StringBuilder();
                            string root = "";
                            // The incoming file is re-serialized into a fragment without its root
                            // element: the depth-0 element's name is stored in root and its tag is
                            // not emitted, so only its children and its closing tag are kept.
                            using (XmlReader reader = XmlReader.Create(Path.Combine(directory, newFile)))
                            {
                                while (reader.Read())
                                {
                                    if (reader.NodeType == XmlNodeType.Element)
                                    {
                                        // The root element is dropped whether or not an XML
                                        // declaration came first.
                                        if (reader.Depth == 0)
                                        {
                                            root = reader.Name;
                                        }
                                        else
                                        {
                                            string attributes = "";
                                            string elementName = reader.Name;
                                            bool isEmpty = reader.IsEmptyElement;

                                            if (reader.HasAttributes)
                                            {
                                                for (int i = 0; i < reader.AttributeCount; i++)
                                                {
                                                    reader.MoveToAttribute(i);
                                                    // reader.Value gives the unescaped attribute text.
                                                    // Escape turns &, <, >, quotes and apostrophes back
                                                    // into entities so that the rebuilt markup stays
                                                    // well formed.
                                                    attributes += " " + reader.Name + "=\"" + System.Security.SecurityElement.Escape(reader.Value) + "\"";
                                                }
                                            }

                                            if (isEmpty)
                                            {
                                                existingBuilder.Append("<" + elementName + attributes + "/>");
                                            }
                                            else
                                            {
                                                existingBuilder.Append("<" + elementName + attributes + ">");
                                            }
                                        }
                                    }
                                    else if (reader.NodeType == XmlNodeType.EndElement)
                                    {
                                        existingBuilder.Append("</" + reader.Name + ">");
                                    }
                                    else if (reader.NodeType == XmlNodeType.Text)
                                    {
                                        // Only elements, end tags, text and whitespace are copied;
                                        // comments, processing instructions and CDATA sections of
                                        // the new file are dropped.
                                        existingBuilder.Append(System.Security.SecurityElement.Escape(reader.Value));
                                    }
                                    else if (reader.NodeType == XmlNodeType.Whitespace)
                                    {
                                        existingBuilder.Append(reader.Value);
                                    }
                                }
                            }

                            // Re-serializes the existing file with the same rules, its root
                            // element included. The new file's fragment is spliced in at a closing
                            // tag.
                            StringBuilder tmpBuilder = new StringBuilder();
                            using (XmlReader reader = XmlReader.Create(Path.Combine(directory, existingFile)))
                            {
                                while (reader.Read())
                                {
                                    if (reader.NodeType == XmlNodeType.Element)
                                    {
                                        string attributes = "";
                                        string elementName = reader.Name;
                                        bool isEmpty = reader.IsEmptyElement;
                                        if (reader.HasAttributes)
                                        {
                                            for (int i = 0; i < reader.AttributeCount; i++)
                                            {
                                                reader.MoveToAttribute(i);
                                                attributes += " " + reader.Name + "=\"" + System.Security.SecurityElement.Escape(reader.Value) + "\"";
                                            }
                                        }

                                        if (isEmpty)
                                        {
                                            tmpBuilder.Append("<" + elementName + attributes + "/>");
                                        }
                                        else
                                        {
                                            tmpBuilder.Append("<" + elementName + attributes + ">");
                                        }

                                    }
                                    else if (reader.NodeType == XmlNodeType.EndElement)
                                    {
                                        // The fragment takes the place of each closing tag named
                                        // like the new file's root, and it carries that root's
                                        // closing tag itself. For example, existing "<r><a/></r>"
                                        // and new "<r><b>x</b></r>" give "<r><a/><b>x</b></r>". If
                                        // no closing tag has that name, nothing from the new file
                                        // is inserted.
                                        if (reader.Name != root)
                                        {
                                            tmpBuilder.Append("</" + reader.Name + ">");
                                        }
                                        else
                                        {
                                            tmpBuilder.Append(existingBuilder.ToString());
                                        }
                                    }
                                    else if (reader.NodeType == XmlNodeType.Text)
                                    {
                                        tmpBuilder.Append(System.Security.SecurityElement.Escape(reader.Value));
                                    }
                                    else if (reader.NodeType == XmlNodeType.Whitespace)
                                    {
                                        tmpBuilder.Append(reader.Value);
                                    }
                                }
                            }
                            // One pass over the text: each run of three newlines becomes one, so
                            // four newlines in a row become two.
                            tmpBuilder = tmpBuilder.Replace("\n\n\n", "\n");
                            // The merged text is written to a sibling file first. The original is
                            // deleted and replaced only after the write has finished.
                            string temp = existingFile + "_temp";
                            XmlWriterSettings writerSettings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 };
                            using (XmlWriter writer = XmlWriter.Create(Path.Combine(directory, temp), writerSettings))
                            {
                                writer.WriteRaw(tmpBuilder.ToString());
                            }

                            File.Delete(Path.Combine(directory, existingFile));
                            File.Move(Path.Combine(directory, temp), Path.Combine(directory, existingFile));
                        }
                        else
                        {
                            // Without append, the XML is loaded into a DataSet and written out
                            // over existingFile. The output is therefore the DataSet's
                            // serialization, not a copy of the received bytes.
                            using (XmlTextReader reader = new XmlTextReader(Path.Combine(directory, newFile)))
                            {
                                // With no resolver, the reader does not fetch external resources
                                // such as DTDs or entities named in the received file.
                                reader.XmlResolver = null;
                                System.Data.DataSet ds = new System.Data.DataSet();
                                ds.ReadXml(reader);
                                ds.WriteXml(Path.Combine(directory, existingFile));
                            }
                        }
                    }
                    else
                    {
                        // The whole received file is read into one buffer sized from its length
                        // and closed before the target is opened.
                        FileStream source = new FileStream(Path.Combine(directory, newFile), FileMode.Open, FileAccess.Read, FileShare.Read, 8192, FileOptions.Asynchronous);
                        byte[] buffer = new byte[(int)source.Length];
                        IAsyncResult readResult = source.BeginRead(buffer, 0, buffer.Length, null, null);
                        source.EndRead(readResult);
                        if (source != null)
                        {
                            source.Close();
                            source.Dispose();
                        }

                        FileStream target = null;
                        // Append mode adds the bytes at the end of existingFile and creates it if
                        // missing. Otherwise File.Create truncates or creates it.
                        if (append)
                        {
                            target = new FileStream(Path.Combine(directory, existingFile), FileMode.Append, FileAccess.Write, FileShare.Write, 8192, FileOptions.Asynchronous);
                        }
                        else
                        {
                            target = File.Create(Path.Combine(directory, existingFile), 8192, FileOptions.Asynchronous);
                        }

                        target.Write(buffer, 0, buffer.Length);
                        target.Close();
                        target.Dispose();
                    }
                    // Deleting the received file and re-enabling the watcher happen only when the
                    // steps above succeed. RefreshImportFileList then resets the watcher's Path
                    // and rebuilds the list.
                    File.Delete(Path.Combine(directory, newFile));
                    _importSystemWatcher.EnableRaisingEvents = true;
                    RefreshImportFileList();
                }
                catch (IOException e)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, e.Message, e));
                }
                catch (Exception e)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, e.Message, e));
                }
            }
        }
      
        /// <summary>
        /// Expands placeholders in a process argument line. For example, "-i $IMPORT_DIR -p
        /// $IMPORT_PARM" with ImportPath "C:\imp", parameter "42" and import parameter mode on
        /// gives "-i C:\imp -p 42". Null or empty input returns null.
        /// </summary>
        internal string FindParameters(string argumentLine, string importParameterValue, string exportParameterValue)
        {
            if (string.IsNullOrEmpty(argumentLine))
            {
                return null;
            }
            string toBeReplacedArgument = argumentLine;

            // When the matching parameter mode is off or the value is empty, the $IMPORT_PARM or
            // $EXPORT_PARM token stays in the text unchanged.
            if (!string.IsNullOrEmpty(importParameterValue) && _settings.UseParameterForImportFiles)
            {
                toBeReplacedArgument = toBeReplacedArgument.Replace("$IMPORT_PARM", importParameterValue);
            }
            if (!string.IsNullOrEmpty(exportParameterValue) && _settings.UseParameterForExportFiles)
            {
                toBeReplacedArgument = toBeReplacedArgument.Replace("$EXPORT_PARM", exportParameterValue);
            }
            // The folder tokens are replaced after the parameter tokens. A parameter value that
            // itself contains "$IMPORT_DIR" or "$EXPORT_DIR" is therefore expanded as well.
            toBeReplacedArgument = toBeReplacedArgument.Replace("$IMPORT_DIR", _settings.ImportPath);
            toBeReplacedArgument = toBeReplacedArgument.Replace("$EXPORT_DIR", _settings.ExportPath);
            return toBeReplacedArgument;
        }

        /// <summary>
        /// Read by RefreshExportFileList to choose which parameter subfolder is listed.
        /// HandleRunProcessBetweenImportAndExport sets it.
        /// </summary>
        public string ExportParameterValue { get; set; }
        public string ImportParameterValue { get; set; }


        /// <summary>
        /// Raised through OnProcessInfo with a short status text when a run-process stage starts.
        /// </summary>
        internal event ServerEventHandler<object, ProcessEventArgs> ProcessInfo;

        /// <summary>
        /// Used for the non-USB runs of all three stages. It must be assigned before those calls,
        /// or they throw NullReferenceException.
        /// </summary>
        public static Galsavio.Communication.Center.Core.Process.RunProcessObserver.IRunProcessObservable ObservableImplementation { get; set; }

        /// <summary>
        /// Runs the processes registered for the before-communication stage, under lockObject.
        /// Nothing happens when no listener is registered.
        /// </summary>
        internal void HandleRunProcessBefore(bool isUsb, string importParameterValue, string exportParameterValue)
        {
            lock (lockObject)
            {
                // The count check guards everything here, so with no listeners the watcher, the
                // event and the export list stay untouched.
                if (_settings.RegisteredRunProcessBeforeListeners.Count > 0)
                {
                    // Pausing the export watcher keeps files written by the external process from
                    // being patched into the list one by one. The full refresh below rescans them
                    // afterwards.
                    this._exportSystemWatcher.EnableRaisingEvents = false;
                    this.OnProcessInfo(this, new ProcessEventArgs("Running Process before communication"));

                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Running Process before communication", null));

                    if (isUsb)
                    {
                        ProxySingleton.Instance.HandleRunProcess(ProcessListenerType.RUN_PROCESS_BEFORE_COMM, _settings, importParameterValue, exportParameterValue);
                    }
                    else
                    {
                        ObservableImplementation.HandleRunProcess(ProcessListenerType.RUN_PROCESS_BEFORE_COMM, _settings, importParameterValue, exportParameterValue);
                    }
                    // RefreshExportFileList waits about one second under exportLock before
                    // scanning, so this call blocks for at least that long.
                    this._exportSystemWatcher.EnableRaisingEvents = true;
                    RefreshExportFileList();
                }
            }
        }

        /// <summary>
        /// Same pattern as HandleRunProcessBefore for the between stage. It also stores the two
        /// parameter values for later refreshes.
        /// </summary>
        internal void HandleRunProcessBetweenImportAndExport(bool isUsb, string importParameterValue, string exportParameterValue)
        {
            lock (lockObject)
            {
                if (_settings.RegisteredRunProcessBetweenListeners.Count > 0)
                {
                    this.OnProcessInfo(this, new ProcessEventArgs("Running Process between Import / Export"));
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Running Process between Import / Export", null));

                    this._exportSystemWatcher.EnableRaisingEvents = false;
                    if (isUsb)
                    {
                        ProxySingleton.Instance.HandleRunProcess(ProcessListenerType.RUN_PROCESS_BETWEEN_IMPORT_AND_EXPORT, _settings, importParameterValue, exportParameterValue);
                    }
                    else
                    {
                        ObservableImplementation.HandleRunProcess(ProcessListenerType.RUN_PROCESS_BETWEEN_IMPORT_AND_EXPORT, _settings, importParameterValue, exportParameterValue);
                    }
                    this._exportSystemWatcher.EnableRaisingEvents = true;
                    // The values are stored before the refresh, so the rescan below already lists
                    // the subfolder for this export parameter.
                    ExportParameterValue = exportParameterValue;
                    ImportParameterValue = importParameterValue;
                    RefreshExportFileList();
                }
            }
        }

        /// <summary>
        /// Runs the after-communication processes. This stage pauses the import watcher, not the
        /// export one, and rebuilds the import list afterwards.
        /// </summary>
        internal void HandleRunProcessAfter(bool isUsb, string importParameterValue, string exportParameterValue)
        {
            lock (lockObject)
            {
                if (_settings.RegisteredRunProcessAfterListeners.Count > 0)
                {
                    this.OnProcessInfo(this, new ProcessEventArgs("Running Process after communication"));
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Running Process after communication", null));

                    // Pausing the import watcher stops files the process writes there from
                    // triggering a rebuild for each event; RefreshImportFileList below rebuilds
                    // once and re-enables it.
                    this._importSystemWatcher.EnableRaisingEvents = false;

                    if (isUsb)
                    {
                        ProxySingleton.Instance.HandleRunProcess(ProcessListenerType.RUN_PROCESS_AFTER_COMM, _settings, importParameterValue, exportParameterValue);
                    }
                    else
                    {
                        ObservableImplementation.HandleRunProcess(ProcessListenerType.RUN_PROCESS_AFTER_COMM, _settings, importParameterValue, exportParameterValue);
                    }
                    this._importSystemWatcher.EnableRaisingEvents = true;
                    RefreshImportFileList();
                }
            }
        }

        /// <summary>
        /// Creates the export list and attaches one handler to all four watcher events. Watching
        /// starts only inside RefreshExportFileList, once the path has been set.
        /// </summary>
        private void InitializeExportFilesSystemWatcher()
        {
           
            lock (exportLock)
            {
                _exportFileList = new List<ServerFileInfo>();
            }

            _exportSystemWatcher = new FileSystemWatcher();
            _exportSystemWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
            _exportSystemWatcher.Deleted +=
                  new FileSystemEventHandler(OnExportFileSystemWatcherChanged);
            _exportSystemWatcher.Created +=
                new FileSystemEventHandler(OnExportFileSystemWatcherChanged);
            _exportSystemWatcher.Renamed +=
                new RenamedEventHandler(OnExportFileSystemWatcherChanged); 
            _exportSystemWatcher.Changed +=
                new FileSystemEventHandler(OnExportFileSystemWatcherChanged);
            // Any failure here, such as a missing export folder, is logged by
            // RefreshExportFileList. The watcher then stays disabled.
            RefreshExportFileList();
        }

       

        /// <summary>
        /// Updates _exportFileList for one watcher event under lockObject, then exportLock. File
        /// events change single entries, and each added or replaced entry gets a fresh checksum.
        /// </summary>
        private void OnExportFileSystemWatcherChanged(object sender, FileSystemEventArgs e)
        {
            lock (lockObject)
            {
                // An event for an existing folder, such as a new parameter subfolder, leads to a
                // full rescan rather than a single entry.
                if (Directory.Exists(e.FullPath))
                {
                    RefreshExportFileList();
                    return;
                }
                if (e.ChangeType == WatcherChangeTypes.Created)
                {
                    FileInfo info = new FileInfo(e.FullPath);
                    // A file that is gone again by the time the event is handled is skipped.
                    if (info.Exists)
                    {
                        lock (exportLock)
                        {
                            _exportFileList.Add(new ServerFileInfo(info, GenerateCRCChecksumOnExportFiles(info)));
                        }
                    }
                }
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                {
                    // The entry is looked up by full path ignoring case. If none matches, Remove
                    // is given null and simply returns false.
                    ServerFileInfo serverInfo = _exportFileList.Find(tmp => tmp.FileInfo.FullName.Equals(e.FullPath, StringComparison.CurrentCultureIgnoreCase));
                    lock (exportLock)
                    {
                        _exportFileList.Remove(serverInfo);
                    }
                }
                else if (e.ChangeType == WatcherChangeTypes.Renamed)
                {
                    // A rename removes the entry under the old path and adds one under the new
                    // path. The new entry's checksum is computed from the renamed file's contents.
                    string oldname = ((RenamedEventArgs)e).OldFullPath;
                    ServerFileInfo serverInfo = _exportFileList.Find(tmp => tmp.FileInfo.FullName.Equals(oldname, StringComparison.CurrentCultureIgnoreCase));
                    lock (exportLock)
                    {
                        _exportFileList.Remove(serverInfo);
                    }
                    FileInfo info = new FileInfo(e.FullPath);
                    lock (exportLock)
                    {
                        _exportFileList.Add(new ServerFileInfo(info, GenerateCRCChecksumOnExportFiles(info)));
                    }
                }
                else if (e.ChangeType == WatcherChangeTypes.Changed)
                {
                    // A change is applied only while the file still exists. The old entry is then
                    // replaced by one with a recomputed checksum.
                    if (File.Exists(e.FullPath))
                    {
                        string name = e.FullPath;
                        ServerFileInfo serverInfo = _exportFileList.Find(tmp => tmp.FileInfo.FullName.Equals(name, StringComparison.CurrentCultureIgnoreCase));
                        lock (exportLock)
                        {
                            _exportFileList.Remove(serverInfo);
                        }
                        FileInfo info = new FileInfo(e.FullPath);
                        lock (exportLock)
                        {
                            _exportFileList.Add(new ServerFileInfo(info, GenerateCRCChecksumOnExportFiles(info)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the export list from disk, then points the watcher at ExportPath and enables
        /// it. Each file read here gets a checksum. Any exception is logged, and the list may be
        /// left cleared or partly filled.
        /// </summary>
        private void RefreshExportFileList()
        {
            lock (exportLock)
            {
                // Every refresh waits one second while holding exportLock, so all other users of
                // the export list wait as well.
                System.Threading.Thread.Sleep(1000);
                try
                {
                    DirectoryInfo info = new DirectoryInfo(_settings.ExportPath);
                    _exportFileList.Clear();
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG,"RefreshExportFileList - Cleared list.", null));
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "RefreshExportFileList Exportpath: " + _settings.ExportPath, null));
                    // Three scan modes. Parameter mode with a value lists the root files plus that
                    // subfolder. Parameter mode without a value lists every file at any depth.
                    // Without parameter mode, only root files are listed.
                    if (_settings.UseParameterForExportFiles)
                    {
                        if (!string.IsNullOrEmpty(ExportParameterValue))
                        {
                            FileInfo[] installationFiles = info.GetFiles("*");
                            foreach (FileInfo file in installationFiles)
                            {
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "RefreshExportFileList - MainFolder - UseParameterForExportFiles - File: " + file.FullName, null));
                                _exportFileList.Add(new ServerFileInfo(file, GenerateCRCChecksumOnExportFiles(file)));
                            }

                            // A missing subfolder is not an error: only the root files are listed
                            // then.
                            DirectoryInfo subInfo = new DirectoryInfo(Path.Combine(_settings.ExportPath, ExportParameterValue));
                            if (subInfo.Exists)
                            {
                                FileInfo[] files = subInfo.GetFiles();
                                foreach (FileInfo file in files)
                                {
                                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "RefreshExportFileList - SubFolder - UseParameterForExportFiles - File: " + file.FullName, null));
                                    _exportFileList.Add(new ServerFileInfo(file, GenerateCRCChecksumOnExportFiles(file)));
                                }
                            }
                        }
                        else
                        {
                            // Example: with files root\a and root\p1\b and no value set, both a
                            // and p1\b are listed.
                            FileInfo[] files = info.GetFiles("*", SearchOption.AllDirectories);
                            foreach (FileInfo file in files)
                            {
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "RefreshExportFileList - UseParameterForExportFiles - File: " + file.FullName, null));
                                _exportFileList.Add(new ServerFileInfo(file, GenerateCRCChecksumOnExportFiles(file)));
                            }
                        }
                    }
                    else
                    {
                        FileInfo[] files = info.GetFiles();
                        foreach (FileInfo file in files)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "RefreshExportFileList - File: " + file.Name, null));
                            _exportFileList.Add(new ServerFileInfo(file, GenerateCRCChecksumOnExportFiles(file)));
                        }
                    }

                    // The watcher follows the current settings on each refresh, which is how a
                    // changed ExportPath or parameter mode takes effect.
                    _exportSystemWatcher.Path = _settings.ExportPath;
                    _exportSystemWatcher.IncludeSubdirectories = _settings.UseParameterForExportFiles;
                    _exportSystemWatcher.EnableRaisingEvents = true;
                }
                catch (Exception e)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "Error refresh export list", e));
                }
            }
        }

        /// <summary>
        /// Import counterpart of InitializeExportFilesSystemWatcher. Here every event, whether
        /// create, delete, rename or change, leads to a full rebuild.
        /// </summary>
        private void InitializeImportFilesSystemWatcher()
        {
            _importFileList = new List<ServerFileInfo>();
            _importSystemWatcher = new FileSystemWatcher();
            _importSystemWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
            _importSystemWatcher.Deleted +=
                  new FileSystemEventHandler(OnImportFileSystemWatcherChanged);
            _importSystemWatcher.Created +=
                new FileSystemEventHandler(OnImportFileSystemWatcherChanged);
            _importSystemWatcher.Renamed +=
                new RenamedEventHandler(OnImportFileSystemWatcherChanged); 
            _importSystemWatcher.Changed +=
                new FileSystemEventHandler(OnImportFileSystemWatcherChanged);
            // Exceptions from this first rebuild leave the constructor, for example when
            // ImportPath does not exist.
            RefreshImportFileList();
        }

        /// <summary>
        /// Any import event rebuilds the whole list, so no per-file bookkeeping is kept for this
        /// folder.
        /// </summary>
        private void OnImportFileSystemWatcherChanged(object sender, FileSystemEventArgs e)
        {
            RefreshImportFileList();
        }
            

        /// <summary>
        /// Rebuilds the import list without checksums, since the value 0 is stored for each file.
        /// The list is locked while it is rebuilt, as watcher events run on several threads;
        /// exceptions, such as a missing import folder, reach the caller.
        /// </summary>
        private void RefreshImportFileList()
        {
            DirectoryInfo info = new DirectoryInfo(_settings.ImportPath);
            // The list object is its own lock, separate from both static locks, and it is held
            // only while the entries are replaced.
            lock (_importFileList)
            {
                _importFileList.Clear();
                FileInfo[] files = info.GetFiles();
                foreach (FileInfo file in files)
                {
                    _importFileList.Add(new ServerFileInfo(file, 0));
                    
                }
            }

            // Setting Path after each rebuild lets a changed ImportPath take effect on the next
            // settings change or event.
            _importSystemWatcher.Path = _settings.ImportPath;
            _importSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Computes the file's checksum with CRCGenerator by reading it in 4096-byte blocks. Any
        /// failure is logged and returns 0, so 0 also stands for a file that could not be read.
        /// </summary>
        private long GenerateCRCChecksumOnExportFiles(FileInfo info)
        {
            // Every caller already holds exportLock; taking lockObject here would invert the
            // order of callers that hold lockObject and wait for exportLock.
            lock (exportLock)
            {
                try
                {
                    CRCGenerator crc = new CRCGenerator();
                    // FileShare.ReadWrite lets the file be read while another process still has it
                    // open for writing, as during watcher Changed events.
                    using (FileStream fs = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        byte[] bytes = new byte[4096];
                        int read;
                        while ((read = fs.Read(bytes, 0, bytes.Length)) > 0)
                        {
                            crc.Update(bytes, 0, read);
                        }
                        fs.Close();
                    }
                    return crc.Value;
                }
                catch (IOException e)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "Error generate crc check sum", e));
                    return 0;
                }
                catch (Exception e)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "Error generate crc check sum", e));
                    return 0;
                }
            }
        }


        /// <summary>
        /// Deletes an uploaded file when the settings allow it. A file directly in ExportPath
        /// follows DeleteGlobalUploadedFiles. A file in ExportPath\parameterValue follows
        /// DeleteUniqueUploadedFiles. A file anywhere else is deleted only if its name ends in
        /// ".dca", ignoring case.
        /// </summary>
        internal void HandleDeleteUploadedFile(string parameterValue, string filePathforCurrentUploadFile)
        {
            try
            {
                // A null or empty path means no upload happened, so there is nothing to delete.
                if (string.IsNullOrEmpty(filePathforCurrentUploadFile))
                    return; 
                
                bool deleteFile = false;
                // The folder comparison is textual, so ExportPath must be written the same way as
                // the parent folder of the uploaded path.
                if (Path.GetDirectoryName(filePathforCurrentUploadFile).Equals(_settings.ExportPath, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (_settings.DeleteGlobalUploadedFiles)
                    {
                        deleteFile = true;
                    }
                }
                else if (Path.GetDirectoryName(filePathforCurrentUploadFile).Equals(Path.Combine(_settings.ExportPath, parameterValue), StringComparison.CurrentCultureIgnoreCase))
                {
                    if (_settings.DeleteUniqueUploadedFiles)
                    {
                        deleteFile = true;
                    }
                }
                else if (Path.GetFileName(filePathforCurrentUploadFile).ToLower().EndsWith(".dca"))
                {
                    deleteFile = true;
                }

                // A file that is already gone is not treated as an error.
                if (deleteFile && File.Exists(filePathforCurrentUploadFile))
                {
                    File.Delete(filePathforCurrentUploadFile);
                }
            }
            catch (Exception)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, "WARNING: Could not delete uploaded file: " + Path.GetFileName(filePathforCurrentUploadFile), null));
                throw new ArgumentException("WARNING: Could not delete uploaded file: " + Path.GetFileName(filePathforCurrentUploadFile));
            }       
        }

        /// <summary>
        /// Throws ArgumentException unless path resolves to baseDirectory itself or to something
        /// beneath it. Empty inputs stand for the current directory.
        /// </summary>
        private static void EnsureInsideDirectory(string baseDirectory, string path)
        {
            // Trailing separators are removed so that "C:\exp\" and "C:\exp" compare equal.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Appending the separator before StartsWith keeps "C:\export2" from passing for base
            // "C:\export". For base "C:\exp", "C:\exp\..\other" resolves to "C:\other" and is
            // rejected.
            if (!fullPath.Equals(basePath, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Path is outside of the directory: " + path);
            }
        }

        /// <summary>
        /// Raises ProcessInfo only when at least one handler is attached.
        /// </summary>
        private void OnProcessInfo(object sender, ProcessEventArgs args)
        {
            if (ProcessInfo != null)
            {
                ProcessInfo(sender, args);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Detaches from the settings and disposes both watchers. Errors from disposing a watcher
        /// are swallowed so that the other one is still disposed.
        /// </summary>
        public void Dispose()
        {
            // A new delegate for the same instance and method compares equal to the attached one,
            // so this removal does detach the handler.
            _settings.PropertyChanged -= new PropertyChangedEventHandler(_settings_PropertyChanged);

            try
            {
                this._exportSystemWatcher.Dispose();
            }
            catch { }

            try
            {
                this._importSystemWatcher.Dispose();
            }
            catch { }
        }

        #endregion
    }
}
