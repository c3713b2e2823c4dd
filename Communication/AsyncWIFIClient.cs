/*
 * Serves one network terminal over a pipe-delimited text protocol. RunConnection queues
 * HandleClientConnection on the thread pool. That method validates the client through one of
 * several handshakes and then starts an asynchronous read loop in OnReceive, which dispatches each
 * command and re-arms the read. Downloads to the client chain StartReadLocalFile, OnReadLocalFile
 * and OnSendFile; uploads chain StartReadDestinationFile and OnReadDestinationFile, which resumes
 * OnReceive after the last byte. These paths share one Buffer, the session fields set during
 * validation and parameter exchange, the sticky ErrorOccured flag and a static lock common to
 * every instance. Finish signals the end of a session, and Dispose closes resources and raises
 * TerminalDisconnected.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Web.Services;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;

using DCC_SerialEngine;
using Galsavio.Communication.Center.Core;
using Galsavio.Communication.Center.Utility;
using Galsavio.Communication.Center.License;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using DataContractLibrary;
using ICSharpCode.SharpZipLib.Core;

namespace Communication
{
    /// <summary>
    /// Reports connection, transfer and message progress through the events declared at the end of
    /// the class; Dispose releases the socket and both transfer streams.
    /// </summary>
    class AsyncWIFIClient : IServerEvents, IDisposable
    {
        private BaseSocket _socket;
        /// <summary>
        /// Captured from the remote end point in the constructor, so it stays usable in log text
        /// and events after Dispose has closed and cleared ClientSocket.
        /// </summary>
        internal IPAddress ClientIP;
        /// <summary>
        /// Captured together with ClientIP for the same reason, and reported in TerminalConnected
        /// and TerminalDisconnected.
        /// </summary>
        internal int Port;
        /// <summary>
        /// Server-side end of a transfer: the file being read in BeginSendFile, or the file being
        /// written in BeginReceiveFile and BeginReceiveClientLogFile. It is set to null once a
        /// transfer finishes.
        /// </summary>
        internal BufferedStream LocalStream;
        /// <summary>
        /// Buffered wrapper around the client's network stream, used only while a file is moving;
        /// command traffic goes through ClientSocket.GetStream directly.
        /// </summary>
        internal BufferedStream DestinationStream;
        /// <summary>
        /// Expected byte count of an incoming file, parsed from the PUT or PUT_CLIENT_LOG_FILE
        /// value; OnReadDestinationFile stops once _bytesTransfered reaches it. BeginSendFile also
        /// overwrites it with the length of an outgoing file.
        /// </summary>
        private long _filesize;
        /// <summary>
        /// Name the client announced for an incoming file; HandleNewFileReceived receives it
        /// alongside _givenFilename.
        /// </summary>
        private string _filename;
        /// <summary>
        /// Name actually used on disk for an incoming file: whatever FindAvailableFilename returns,
        /// or the generated name for a client log file.
        /// </summary>
        private string _givenFilename;
        private ServerConfiguration _settings;
        private ServerFileHandler _fileHandler;
        /// <summary>
        /// Running byte count of the current transfer, reset to zero at the start of each send or
        /// receive and reported through BytesTransfered.
        /// </summary>
        private long _bytesTransfered;
        /// <summary>
        /// True only after a PARM command carried a non-blank value for the configured import
        /// parameter; until then uploads go directly under ImportPath.
        /// </summary>
        private bool _hasReceivedImportPamaters;
        private string _importParameterValue;
        /// <summary>
        /// True only after a PARM command carried a non-blank export value; the file lookups filter
        /// by _exportParameterValue only while this and UseParameterForExportFiles are both set.
        /// </summary>
        private bool _hasReceivedExportPamaters;
        private string _exportParameterValue;
        /// <summary>
        /// Set by both the V2 and V3 handshakes. It decides whether the server pushes the file list
        /// right after validation (only when false) and whether EMPTY acknowledgements are sent for
        /// NO_FILES_TO_RECEIVE, NO_PUT and NO_CLIENT_LOG_FILE_PUT.
        /// </summary>
        private bool _isVersion2Client;
        /// <summary>
        /// Set together with _isVersion2Client by the V3 handshake only.
        /// </summary>
        private bool _isVersion3Client;
        /// <summary>
        /// Raised through OnFinish when a session ends by QUIT, by a test connection or by a
        /// rejected validation.
        /// </summary>
        internal event EventHandler Finish;
        /// <summary>
        /// Serial reported during validation; it feeds the serial registry, the update folder
        /// lookup, activation keys and client log file names.
        /// </summary>
        private string _terminalSerialNumber;
        private string _applicationName;
        /// <summary>
        /// Sticky error flag: the first failure is logged and later catch blocks that test it stay
        /// silent. Dispose reads it to add an error message before TerminalDisconnected.
        /// </summary>
        private bool _errorOccured;
        private bool _isDisposed;
        /// <summary>
        /// Refreshed whenever a command is read and on each file chunk sent or received, but not
        /// when a command is written.
        /// </summary>
        internal DateTime LastClientReplyTime;

        /// <summary>
        /// Full path of the file sent by START_GET or of a .dca update file; OnReadLocalFile hands
        /// it to HandleDeleteUploadedFile when the send ends and then clears it.
        /// </summary>
        private string _filePathforCurrentUploadFile;
        /// <summary>
        /// Decided by the caller before construction. When false, each validating handshake is
        /// answered with a maximum-reached error and the client is not accepted; TEST_CONNECTION is
        /// still answered.
        /// </summary>
        private bool _isAllowedToCommunicate;
        /// <summary>
        /// Becomes true once a FileList request carries EMPTY_FILES_OK and is never reset; until
        /// then SendFileListToPDA leaves out zero-length files.
        /// </summary>
        private bool _canReceiveEmptyFiles;
        /// <summary>
        /// Set only by HandleFirmwareUpdate when an update is available; GET_FIRMWARE_FILE_LIST
        /// answers NO_FIRMWARE while it is false, so a FIRMWARE check has to come first.
        /// </summary>
        private bool _isFirmwareUpdateSupported;
        /// <summary>
        /// Selects the log-file branches in OnReadDestinationFile: which delete setting shapes the
        /// completion reply, and whether HandleNewFileReceived runs.
        /// </summary>
        private bool _isReceivingClientLogFile;
        /// <summary>
        /// Static, so one monitor is shared by every client instance: list building and each
        /// transfer step of all connections run one at a time. Monitor locks are re-entrant, which
        /// lets BeginSendFile call StartReadLocalFile while already holding it.
        /// </summary>
        private static object lockObject = new Object();

        /// <summary>
        /// Expects a socket that is already connected, because the remote end point is cast to
        /// IPEndPoint at once. WIFIHelper.Settings is static, so each new instance overwrites the
        /// value every client sees. The EventProxy registration made here is undone at the end of
        /// Dispose.
        /// </summary>
        internal AsyncWIFIClient(ServerConfiguration settings, ServerFileHandler fileHandler, BaseSocket sock, bool isAllowedToCommunicate)
        {
            _settings = settings;
            WIFIHelper.Settings = _settings;
            _isAllowedToCommunicate = isAllowedToCommunicate;
            _fileHandler = fileHandler;
            _fileHandler.ExportParameterValue = _exportParameterValue;
            _fileHandler.ImportParameterValue = _importParameterValue;
            EventProxy.Instance.RegisterClient<AsyncWIFIClient>(this);
            ClientIP = ((IPEndPoint)sock.RemoteEndPoint).Address;
            Port = ((IPEndPoint)sock.RemoteEndPoint).Port;
            ClientSocket = sock;
            // Starts the idle clock at construction, so a new client counts as just heard from.
            LastClientReplyTime = DateTime.Now;
        }
        
        internal bool ErrorOccured
        {
            get { return _errorOccured; }
            set { _errorOccured = value; }
        }

        /// <summary>
        /// Set while a run-process hook executes inside OnReceive; the finally block there clears
        /// it after every command.
        /// </summary>
        internal bool IsRunningProcess { get; private set; }

        internal BaseSocket ClientSocket
        {
            get { return _socket; }
            set { _socket = value; }
        }

        /// <summary>
        /// Returns at once; the handshake and everything after it run on a thread-pool thread.
        /// </summary>
        internal void RunConnection()
        {
            ThreadPool.QueueUserWorkItem(HandleClientConnection);
        }

        /// <summary>
        /// Runs the blocking handshake and then hands over to the asynchronous loop. The first line
        /// read selects the variant: V3 carries serial and application name, V2 carries the serial,
        /// the legacy form leads to a second read for the serial, and TEST_CONNECTION is only
        /// answered. Rejected or unknown clients raise Finish and return. Accepted ones raise
        /// TerminalConnected and start reading into Buffer with OnReceive. Exceptions reach the
        /// catches at the bottom, which log once and set ErrorOccured.
        /// </summary>
        internal void HandleClientConnection(object state)
        {
            try
            {
                // Connection chatter is logged unless communication errors are ignored; in that
                // case it still appears when the configured level is debug, in any letter case.
                if (!_settings.IgnoreCommunicationErrors || _settings.LogLevel.ToLower() == "debug")
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Incomming client request from terminal: " + ClientIP, null));
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Reading client validation", null));
                }

                // One read is expected to hold the whole handshake line. If the read fails, the
                // failure arrives as an ArgumentException and is handled by the final catch.
                string clientidcommand = ReadCommandLine();
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, clientidcommand, null));

                bool acceptedClient = false;

                try
                {

                    // Matches on the two leading tokens only, because the V3 line carries further
                    // fields after them.
                    if (WIFIHelper.SplitString(clientidcommand, 2) == "DCC_CMD|CLIENT_VALIDATING_V3|")
                    {
                        if (!_isAllowedToCommunicate)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "Maximum simultaneous reached. Unable to connect client", null));
                            ServerError(this, "Maximum simultaneous reached. Unable to connect client");
                            // The client is told why before the session is dropped; acceptedClient
                            // stays false, so Finish is raised further down.
                            WriteCommandLine("DCS_ERROR|MAX_SIMULTANEOUS_REACHED||END");
                            acceptedClient = false;
                        }
                        else
                        {
                            _isVersion2Client = true;
                            _isVersion3Client = true;
                            // Field 2 is the serial and field 3 the application name; a line with
                            // fewer fields throws IndexOutOfRangeException, which the catch below
                            // handles.
                            string serial = clientidcommand.Split('|')[2];
                            string appName = clientidcommand.Split('|')[3];
                            acceptedClient = CheckClientSerialNumberVersion3(serial, appName);                          
                        }                     
                    }
                    else if (WIFIHelper.SplitString(clientidcommand, 2) == "DCC_CMD|CLIENT_VALIDATING_V2|")
                    {
                        if (!_isAllowedToCommunicate)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "Maximum simultaneous reached. Unable to connect client", null));
                            ServerError(this, "Maximum simultaneous reached. Unable to connect client");
                            WriteCommandLine("DCS_ERROR|MAX_SIMULTANEOUS_REACHED||END");
                            acceptedClient = false;
                        }
                        else
                        {
                            _isVersion2Client = true;
                            string serial = clientidcommand.Split('|')[2];
                            acceptedClient = CheckClientSerialNumberVersion2(serial);                            
                        }                        
                    }
                    else if (clientidcommand == "DCC_CMD|CLIENT_VALIDATING||END")
                    {
                        if (!_isAllowedToCommunicate)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "Maximum users reached. Unable to connect client", null));
                            ServerError(this, "Maximum users reached. Unable to connect client");
                            WriteCommandLine("DCS_ERROR|MAX_CLIENT_REACHED||END");
                            acceptedClient = false;
                        }
                        else
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Reading client validation", null));
                            // Acknowledges first, because CheckClientSerialNumber then reads the
                            // serial as a separate line.
                            WriteCommandLine("DCS_REPLY|CLIENT_VALIDATING_OK||END");
                            acceptedClient = CheckClientSerialNumber();
                        }                        
                    }
                    else if (clientidcommand == "DCC_CMD|TEST_CONNECTION||END")
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Received TEST_CONNECTION string from client", null));
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Sending TEST_CONNECTION OK", null));

                        // A test connection is answered and finished without taking a serial slot,
                        // raising TerminalConnected or starting the read loop.
                        TerminalConnecting(this, new ConnectionEventArgs(false, "Service: Client testing connection", DateTime.Now));
                        WriteCommandLine("DCS_REPLY|TEST_CONNECTION_OK||END");
                        TerminalConnecting(this, new ConnectionEventArgs(false, "Service: - replies on test connection", DateTime.Now));

                        // its a test connection
                        OnFinish();
                        return;
                    }
                    else
                    {
                        // An unknown first line gets an error reply; acceptedClient stays false,
                        // so the session finishes below.
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "DCS_ERROR|INVALID_CLIENT_VALIDATION||END", null));
                        WriteCommandLine("DCS_ERROR|INVALID_CLIENT_VALIDATION||END");
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // With IgnoreCommunicationErrors set, a short V2 or V3 line counts as a
                    // rejection and finishes quietly. Otherwise the rethrow reaches the general
                    // catch at the end, which logs it and sets ErrorOccured.
                    if (!_settings.IgnoreCommunicationErrors)
                    {
                        throw;
                    }
                }


                if (acceptedClient)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Terminal: " + ClientIP.ToString() + " Connected...", null));
                    TerminalConnected(
                        this,
                        new ConnectionEventArgs(
                            ClientIP.ToString(),
                            Port,
                            true,
                            "Client connected",
                            DateTime.Now
                        )
                    );
                }
                else
                {
                    if (!_settings.IgnoreCommunicationErrors || _settings.LogLevel.ToLower() == "debug")
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Client disconnected" + ClientIP.ToString(), null));
                    }

                    OnFinish();
                    return;
                }
                // Only clients that did not use the V2 or V3 handshake get this step: the
                // before-process hook runs without parameters and the list is pushed at once. The
                // other clients drive both through RUN_PROCESS_BEFORE and FileList commands.
                if (!_isVersion2Client)
                {
                    _fileHandler.HandleRunProcessBefore(false, null, null);
                    SendFileListToPDA();
                }

                try
                {
                    // From here on the connection is event-driven; OnReceive handles the next
                    // command and re-arms this read itself.
                    Stream inputStream = ClientSocket.GetStream();
                    inputStream.BeginRead(Buffer, 0, Buffer.Length, OnReceive, this);
                }
                catch (System.IO.IOException exception)
                {
                    if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
            }
            catch (ArgumentOutOfRangeException exception)
            {
                if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                }
                ErrorOccured = true;
            }
            catch (Exception exception)
            {
                if (!ErrorOccured)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                }
                ErrorOccured = true;
            }
        }

        /// <summary>
        /// Accepts V3 clients. A client whose application name equals the literal tested here is
        /// accepted without passing through HandleClientSerialNumbers. Every other serial must be
        /// added to that registry; a false result is answered with MAX_CLIENT_REACHED and the
        /// method returns false.
        /// </summary>
        private Boolean CheckClientSerialNumberVersion3(string serial, string appName)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Reading client serialnumber", null));
            _terminalSerialNumber = serial;
            _applicationName = appName;
            if (appName == "BreeceMobile")
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Sending client validation OK", null));
                WriteCommandLine("DCS_REPLY|SN_OK||END");
                TerminalConnecting(this, new ConnectionEventArgs(false, "Connection request from client - SN: " + _terminalSerialNumber, DateTime.Now));
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Connection request from client - SN: " + _terminalSerialNumber, null));
                return true;
            }
            if (HandleClientSerialNumbers.AddSerialNumberIfNotExist(_terminalSerialNumber))
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Sending client validation OK", null));
                WriteCommandLine("DCS_REPLY|SN_OK||END");
                TerminalConnecting(this, new ConnectionEventArgs(false, "Connection request from client - SN: " + _terminalSerialNumber, DateTime.Now));
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Connection request from client - SN: " + _terminalSerialNumber, null));
                return true;
            }
            else
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "Maximum users reached. Unable to connect client", null));
                ServerError(this, "Maximum users reached. Unable to connect client");
                WriteCommandLine("DCS_ERROR|MAX_CLIENT_REACHED||END");
            }
            return false;
        }

        /// <summary>
        /// Same registry check as the V3 path but with no application-name exception; the serial
        /// comes from the handshake line itself.
        /// </summary>
        private Boolean CheckClientSerialNumberVersion2(string serial)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Reading client serialnumber", null));
            _terminalSerialNumber = serial;
            if (HandleClientSerialNumbers.AddSerialNumberIfNotExist(_terminalSerialNumber))
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Sending client validation OK", null));
                WriteCommandLine("DCS_REPLY|SN_OK||END");
                TerminalConnecting(this, new ConnectionEventArgs(false, "Connection request from client - SN: " + _terminalSerialNumber, DateTime.Now));
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Connection request from client - SN: " + _terminalSerialNumber, null));
                return true;
            }
            else
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "Maximum users reached. Unable to connect client", null));
                ServerError(this, "Maximum users reached. Unable to connect client");
                WriteCommandLine("DCS_ERROR|MAX_CLIENT_REACHED||END");
            }
            return false;
        }

        /// <summary>
        /// Legacy path: reads a second line whose leading tokens must be the SN command, with the
        /// serial in field 2. Anything else is answered with INVALID_CLIENT_SERIAL_VALIDATION.
        /// ReadCommandLine sits outside the try, so a read failure goes up to
        /// HandleClientConnection.
        /// </summary>
        private Boolean CheckClientSerialNumber()
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Reading client serialnumber", null));
            string clientserialcommand = ReadCommandLine();
            try
            {
                if (WIFIHelper.SplitString(clientserialcommand, 2) == "DCC_CMD|SN|")
                {
                    _terminalSerialNumber = clientserialcommand.Split('|')[2];
                    if (HandleClientSerialNumbers.AddSerialNumberIfNotExist(_terminalSerialNumber))
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Sending client validation OK", null));
                        WriteCommandLine("DCS_REPLY|SN_OK||END");
                        TerminalConnecting(this, new ConnectionEventArgs(false, "Connection request from client - SN: " + _terminalSerialNumber, DateTime.Now));
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Connection request from client - SN: " + _terminalSerialNumber, null));
                        return true;
                    }
                    else
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "Maximum users reached. Unable to connect client", null));
                        ServerError(this, "Maximum users reached. Unable to connect client");
                        WriteCommandLine("DCS_ERROR|MAX_CLIENT_REACHED||END");
                    }
                }
                else
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "DCS_ERROR|INVALID_CLIENT_SERIAL_VALIDATION||END", null));
                    WriteCommandLine("DCS_ERROR|INVALID_CLIENT_SERIAL_VALIDATION||END");
                }
            }
            catch (ArgumentOutOfRangeException exception)
            {
                if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                }
                ErrorOccured = true;
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "DCS_ERROR|INVALID_CLIENT_SERIAL_VALIDATION||END", null));
            }
            return false;
        }

        /// <summary>
        /// Callback of the command read loop. Each call decodes one read, answers the command and,
        /// unless a case returns, re-arms the read at the end, so at most one command read is
        /// pending. PUT and PUT_CLIENT_LOG_FILE return because the receive chain owns the stream
        /// until OnReadDestinationFile restarts this loop, and QUIT returns to end the session. A
        /// zero-byte read or an exception leaves no read pending, so the loop stops.
        /// </summary>
        private void OnReceive(IAsyncResult asyncResult)
        {
            // Refreshed on entry, before the read result is known.
            LastClientReplyTime = DateTime.Now;
            while (!asyncResult.IsCompleted)
            {
                Thread.Sleep(100);
            }
            string command = "";
            try
            {
                int bytesReceived = ClientSocket.GetStream().EndRead(asyncResult);
                // Decoded with code page 1252 here, while ReadCommandLine and the writers use
                // ASCII.
                command = Encoding.GetEncoding(1252).GetString(Buffer, 0, bytesReceived);           
                if (bytesReceived > 0)
                {                    
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, command, null));
                    // Text without a field separator is only logged; returning here also skips the
                    // read that is re-armed at the end of the try block.
                    if ((!command.Contains("|")))
                    {
                        return;
                    }
                    
                    // Commands have at most four fields, as in KIND|NAME|VALUE|END, so a value
                    // cannot itself contain '|'. Five or more fields throw and are handled by the
                    // catch below, which leaves no read pending.
                    if (command.Split('|').Length > 4)
                    {
                        throw new ArgumentException("The response received from client was wrong");
                    }
                    
                    // protocol holds the leading tokens used for dispatch and protocolValues the
                    // third field. For a PUT whose third field is a.txt,2048, that case splits the
                    // value again on the comma.
                    string protocol = WIFIHelper.SplitString(command, 2);
                    string protocolValues = command.Split('|')[2];
                    switch (protocol)
                    {
                        // Tells the client whether any before-process listener is registered; the
                        // YES or NO reply depends only on the listener count.
                        case "RUN_PROCESS_BEFORE|CHECK|":
                            if (_settings.RegisteredRunProcessBeforeListeners.Count > 0)
                            {
                                BeginSendCommand("RUN_PROCESS_BEFORE|YES||END");
                            }
                            else
                            {
                                BeginSendCommand("RUN_PROCESS_BEFORE|NO||END");
                            }
                            break;
                        // An empty second token selects the run request itself, as opposed to the
                        // CHECK query above. The hook receives the import and export values
                        // received so far, so they apply only if PARM came first.
                        case "RUN_PROCESS_BEFORE||":
                            IsRunningProcess = true;
                            _fileHandler.HandleRunProcessBefore(false, _importParameterValue, _exportParameterValue);
                            IsRunningProcess = true;
                            BeginSendCommand("RUN_PROCESS_BEFORE|DONE||END");
                            break;
                        case "RUN_PROCESS_BETWEEN|CHECK|":
                            if (_settings.RegisteredRunProcessBetweenListeners.Count > 0)
                            {
                                BeginSendCommand("RUN_PROCESS_BETWEEN|YES||END");
                            }
                            else
                            {
                                BeginSendCommand("RUN_PROCESS_BETWEEN|NO||END");
                            }
                            break;
                        case "RUN_PROCESS_BETWEEN||":
                            IsRunningProcess = true;
                            // start in between process !
                            _fileHandler.HandleRunProcessBetweenImportAndExport(false, _importParameterValue, _exportParameterValue);
                            IsRunningProcess = true;
                            BeginSendCommand("RUN_PROCESS_BETWEEN|DONE||END");
                            break;
                        // Signals an empty file by sending EMPTY instead of streaming bytes, while
                        // still raising TransferStarted and TransferCompleted with the file's
                        // length. If FindFile returns null, the FileInfo access throws and the
                        // catch below handles it.
                        case "DCC_CMD|RECEIVE_EMPTY_FILE|":
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Receive Empty File", null));
                            // The export parameter filters the lookup only when the setting is on
                            // and the client sent a non-blank value; otherwise null is passed. GET
                            // and START_GET choose their parameter the same way.
                            string emptyfileParameter = _settings.UseParameterForExportFiles && _hasReceivedExportPamaters ? _exportParameterValue : null;
                            ServerFileInfo fileToEmptySend = _fileHandler.FindFile(emptyfileParameter, protocolValues);
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Receive Empty File - File: " + fileToEmptySend.FileInfo.Name, null));
                            TransferStarted(this, new TransferEventArgs(fileToEmptySend.FileInfo.Name, false, fileToEmptySend.FileInfo.Length, ClientIP.ToString(), "Sending file to Client: "));
                            BeginSendCommand("EMPTY|||END");
                            TransferCompleted(this, new TransferEventArgs(fileToEmptySend.FileInfo.Name, false, fileToEmptySend.FileInfo.Length, ClientIP.ToString(), "File Transfer completed"));
                            break;
                        // The value is semicolon-separated: client version and template version,
                        // optionally followed by a template name. A single item is only
                        // acknowledged.
                        case "DCC_CMD|CLIENT_VERSIONS|":
                            string[] clientversions = protocolValues.Split(';');
                            if (clientversions.Length == 2)
                            {
                                ServerInfo(this, new MessageEventArgs("Client version is: " + clientversions[0] + " - Template Version: " + clientversions[1], ClientIP.ToString()));
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Client version is: " + clientversions[0] + " - Template Version: " + clientversions[1], null));
                            }
                            else if (clientversions.Length > 2)
                            {
                                ServerInfo(this, new MessageEventArgs("Client version is: " + clientversions[0] + " - Template Version: " + clientversions[1] + " - Template Name: " + clientversions[2], ClientIP.ToString()));
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Client version is: " + clientversions[0] + " - Template Version: " + clientversions[1] + " - Template Name: " + clientversions[2], null));
                            }
                            BeginSendCommand(WIFICommands.DCS_CMD_CLIENT_VERSION_STRING_OK);
                            break;
                        // HandleReceivedParameters updates the parameter state first, so the info
                        // messages below report the new values.
                        case "DCC_CMD|PARM|":
                            HandleReceivedParameters(protocolValues);
                            if (_hasReceivedExportPamaters && _settings.UseParameterForExportFiles)
                            {
                                ServerInfo(this, new MessageEventArgs("Export parameter received from client. Value = " + _exportParameterValue, ClientIP.ToString()));
                            }
                            if (_hasReceivedImportPamaters && _settings.UseParameterForImportFiles)
                            {
                                ServerInfo(this, new MessageEventArgs("Import parameter received from client. Value = " + _importParameterValue, ClientIP.ToString()));
                            }
                            // A value ending in SUPPORTS_CLIENT_VERSION selects the second
                            // acknowledgement constant; any other value gets the first.
                            if (protocolValues.EndsWith("SUPPORTS_CLIENT_VERSION"))
                            {
                                BeginSendCommand(WIFICommands.DCS_CMD_PARM_STRING_OK_V2);
                            }
                            else
                            {
                                BeginSendCommand(WIFICommands.DCS_CMD_PARM_STRING_OK);
                            }                              
                            break;
                        // EMPTY_FILES_OK switches empty-file support on for the rest of the
                        // session before the list is built.
                        case "DCC_CMD|FileList|":
                            if(protocolValues == "EMPTY_FILES_OK")
                            {
                                _canReceiveEmptyFiles = true;
                            }
                            SendFileListToPDA();
                            break;
                        // Only checks that the requested file can be found and replies
                        // accordingly; the bytes are sent on a following START_GET.
                        case "DCC_CMD|GET|":
                            string fileParameter = _settings.UseParameterForExportFiles && _hasReceivedExportPamaters ? _exportParameterValue : null;
                            ServerFileInfo fileToSend = _fileHandler.FindFile(fileParameter, protocolValues);
                            if (fileToSend == null)
                            {
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "File: " + protocolValues + " Not found", null));
                                ServerInfo(this, new MessageEventArgs("File: " + protocolValues + " Not found", ClientIP.ToString()));
                                this.BeginSendCommand("DCS_ERROR|FILE_NOT_EXIST||END");
                            }
                            else
                            {
                                BeginSendCommand("DCS_REPLY|GET_FILE_OK||END");
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Get file ok", null));
                            }
                            break;
                        // Expects the file to exist, as a preceding GET checks; a null from
                        // FindFile makes the FileInfo access throw into the catch below. Recording
                        // the full path lets OnReadLocalFile hand it to HandleDeleteUploadedFile
                        // when the send completes.
                        case "DCC_CMD|START_GET|":
                            string startFileParameter = _settings.UseParameterForExportFiles && _hasReceivedExportPamaters ? _exportParameterValue : null;
                            ServerFileInfo fileToUpload = _fileHandler.FindFile(startFileParameter, protocolValues);
                            TransferStarted(this, new TransferEventArgs(fileToUpload.FileInfo.Name, false, fileToUpload.FileInfo.Length, ClientIP.ToString(), "Sending file to Client: "));
                            _filePathforCurrentUploadFile = fileToUpload.FileInfo.FullName;
                            BeginSendFile(fileToUpload.FileInfo.FullName);
                            break;
                        // The value is comma-separated as application, version and file name;
                        // fewer than three items throws IndexOutOfRangeException into the catch.
                        // Only files inside the newest update folder for this application and
                        // serial are offered, and IsInsideFolder rejects names such as
                        // ..\other.txt that resolve outside it.
                        case "DCC_CMD|UPDATE_SOFTWARE_GET|":
                            string appName = protocolValues.Split(',')[0];
                            string version = protocolValues.Split(',')[1];
                            string file = protocolValues.Split(',')[2];

                            // If this returns null, Path.Combine throws ArgumentNullException and
                            // the catch below handles it.
                            string newestVersion = AutoUpdateHelper.GetNewestTerminalUpdatePath(_settings.ClientAutoUpdatePath, appName, _terminalSerialNumber);
                            string updateFilePath = Path.Combine(newestVersion, file);

                            if (!IsInsideFolder(newestVersion, updateFilePath) || !System.IO.File.Exists(updateFilePath))
                            {
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "File: " + file + " Not found", null));
                                ServerInfo(this, new MessageEventArgs("File: " + file + " Not found", ClientIP.ToString()));
                                BeginSendCommand("DCS_ERROR|FILE_NOT_EXIST||END");
                                break;
                            }
                            BeginSendCommand("DCS_REPLY|GET_FILE_OK||END");
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Get file ok", null));
                            break;
                        // Same lookup as UPDATE_SOFTWARE_GET, but a name outside the folder throws
                        // instead of being answered, and a missing file makes updateFile.Length
                        // throw FileNotFoundException; both end in the catch below.
                        case "DCC_CMD|UPDATE_SOFTWARE_START_GET|":
                            string startAppName = protocolValues.Split(',')[0];
                            string startVersion = protocolValues.Split(',')[1];
                            string startFile = protocolValues.Split(',')[2];

                            string startNewestVersion = AutoUpdateHelper.GetNewestTerminalUpdatePath(_settings.ClientAutoUpdatePath, startAppName, _terminalSerialNumber);
                            string startUpdateFilePath = Path.Combine(startNewestVersion, startFile);
                            if (!IsInsideFolder(startNewestVersion, startUpdateFilePath))
                            {
                                throw new FileNotFoundException("File: " + startFile + " Not found");
                            }
                            System.IO.FileInfo updateFile = new System.IO.FileInfo(startUpdateFilePath);
                            // Only .dca update files are recorded for HandleDeleteUploadedFile;
                            // other update files leave _filePathforCurrentUploadFile unchanged.
                            if (startFile.EndsWith(".dca"))
                            {
                                _filePathforCurrentUploadFile = updateFile.FullName;
                            }
                            TransferStarted(this, new TransferEventArgs(updateFile.Name, false, updateFile.Length, ClientIP.ToString(), "Sending update file to client: "));
                            BeginSendFile(updateFile.FullName);
                            break;
                        // Only V2 and V3 clients receive EMPTY as an acknowledgement; NO_PUT and
                        // NO_CLIENT_LOG_FILE_PUT follow the same rule.
                        case "DCC_CMD|NO_FILES_TO_RECEIVE|":
                            if (_isVersion2Client)
                            {
                                BeginSendCommand("EMPTY|||END");
                            }
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Client has all Server files, no files to send to client", null));
                            ServerInfo(this, new MessageEventArgs("Client has all Server files, no files to send to client", ClientIP.ToString()));
                            break;
                        case "DCC_CMD|NO_PUT|":
                            if (_isVersion2Client)
                            {
                                BeginSendCommand("EMPTY|||END");
                            }
                            ServerInfo(this, new MessageEventArgs("Client has no files to send to Server", ClientIP.ToString()));
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Client has no files to send to Server", null));
                            break;
                        // The value is name,size with the size parsed invariantly, so
                        // report.csv,10000 gives _filesize 10000, and a non-numeric size throws
                        // FormatException into the catch. The acknowledgement goes out before the
                        // receive chain starts. Returning keeps any command read from competing
                        // with the file bytes; OnReadDestinationFile re-arms OnReceive once the
                        // file is complete.
                        case "DCC_CMD|PUT|":
                            _filename = protocolValues.Split(',')[0];
                            _filesize = Convert.ToInt64(protocolValues.Split(',')[1], System.Globalization.CultureInfo.InvariantCulture);
                            BeginSendCommand("DCS_REPLY|PUT_FILE_OK||END");
                            TransferStarted(this, new TransferEventArgs(_filename, true, _filesize, ClientIP.ToString(), "Receiving file from Client: "));
                            BeginReceiveFile();
                            return;
                        // The third item, the software type, is optional; without it softwareType
                        // stays empty, so HandleTerminalUpdate neither treats the request as .dca
                        // nor fetches activation keys.
                        case "DCC_CMD|UPDATE_SOFTWARE|":
                            string[] values = protocolValues.Split(',');
                            string appNameValue = values[0];
                            string versionValue = values[1];

                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "AppName: " + appNameValue, null));
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Version: " + versionValue, null));

                            string softwareType = "";
                            if (values.Length >= 3)
                            {
                                softwareType = values[2];
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "SoftwareType: " + softwareType, null));
                            }

                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Checking client software version - Current client version is " + versionValue, null));
                            ServerInfo(this, new MessageEventArgs("Checking client software version - Current client version is " + versionValue, ClientIP.ToString()));
                            HandleTerminalUpdate(appNameValue, versionValue, softwareType);                             
                            break;
                        // The thread culture is switched before formatting; the custom pattern
                        // fixes the field order as day, month, year, then a 24-hour time. The time
                        // travels in field 2 of the reply.
                        case "DCC_CMD|UPDATE_TIME|":
                            System.Globalization.CultureInfo newCulture = new System.Globalization.CultureInfo("da-DK", false);
                            System.Threading.Thread.CurrentThread.CurrentCulture = newCulture;

                            BeginSendCommand("DCS_REPLY|TIME|" + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + "|END");

                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Sending server system time " + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), null));
                            ServerInfo(this, new MessageEventArgs("Sending server system time " + DateTime.Now, ClientIP.ToString()));
                            break;
                        // ReceiveClientLogFiles alone decides between the YES and NO reply.
                        case "DCC_CMD|SEND_LOG_FILE_REQUEST|":
                            if (_settings.ReceiveClientLogFiles)
                            {
                                BeginSendCommand("DCS_REPLY|SEND_LOG_FILE_YES||END");
                            }
                            else 
                            {
                                BeginSendCommand("DCS_REPLY|SEND_LOG_FILE_NO||END");
                            }
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "DCC_CMD|SEND_LOG_FILE_REQUEST|", null));
                            break;
                        case "DCC_CMD|NO_CLIENT_LOG_FILE_PUT|":
                            if (_isVersion2Client)
                            {
                                BeginSendCommand("EMPTY|||END");
                            }
                            ServerInfo(this, new MessageEventArgs("Client has no log file to send to Server", ClientIP.ToString()));
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Client has no log file to send to Server", null));
                            break;
                        // Same framing as PUT, but the file goes to the client log folder under a
                        // generated name and is never passed to HandleNewFileReceived.
                        case "DCC_CMD|PUT_CLIENT_LOG_FILE|":
                            _filename = protocolValues.Split(',')[0];
                            _filesize = Convert.ToInt64(protocolValues.Split(',')[1], System.Globalization.CultureInfo.InvariantCulture);
                            BeginSendCommand("DCS_REPLY|PUT_CLIENT_LOG_FILE_OK||END");
                            TransferStarted(this, new TransferEventArgs(_filename, true, _filesize, ClientIP.ToString(), "Receiving Log File from Client: "));
                            BeginReceiveClientLogFile();
                            return;
                        // The value is vendor;model;firmware version. HandleFirmwareUpdate
                        // rethrows its failures, so an error there reaches the catch below and
                        // stops the read loop, whereas HandleTerminalUpdate swallows its own.
                        case "DCC_CMD|FIRMWARE|":
                            string deviceVendorParameter = protocolValues.Split(';')[0];
                            string deviceModelParameter = protocolValues.Split(';')[1];
                            string deviceFirmwareParameter = protocolValues.Split(';')[2];
                            
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Checking for new device firmware - " + deviceVendorParameter + " " + deviceModelParameter + " " + deviceFirmwareParameter, null));
                            ServerInfo(this, new MessageEventArgs("Checking for new device firmware - " + deviceVendorParameter + " " + deviceModelParameter + " " + deviceFirmwareParameter, ClientIP.ToString()));
                            HandleFirmwareUpdate(deviceVendorParameter, deviceModelParameter, deviceFirmwareParameter);
                            break;
                        // Needs a successful FIRMWARE check earlier in this session, the only
                        // place _isFirmwareUpdateSupported is set.
                        case "DCC_CMD|GET_FIRMWARE_FILE_LIST|":
                            if (!_isFirmwareUpdateSupported)
                            {
                                BeginSendCommand("NO_FIRMWARE|NO||END");
                            }
                            else
                            {
                                string deviceVendor = protocolValues.Split(';')[0];
                                string deviceModel = protocolValues.Split(';')[1];

                                string firmwarePath = FirmwareUpdateHelper.GetNewestFirmwareUpdatePath(_settings.FirmwarePath, deviceVendor, deviceModel);

                                SendFirmwareFileListToPDA(firmwarePath);
                            }
                            break;
                        // The value is vendor;model;file name. The file must resolve inside the
                        // newest firmware folder and exist; otherwise FILE_NOT_EXIST is returned.
                        case "DCC_CMD|GET_FIRMWARE_UPDATE|":
                                string deviceVendorGet = protocolValues.Split(';')[0];
                                string deviceModelGet = protocolValues.Split(';')[1];
                                string fileNameGet = protocolValues.Split(';')[2];

                                string newestVersionGet = FirmwareUpdateHelper.GetNewestFirmwareUpdatePath(_settings.FirmwarePath, deviceVendorGet, deviceModelGet);
                                string firmwareFilePathGet = Path.Combine(newestVersionGet, fileNameGet);

                                if (!IsInsideFolder(newestVersionGet, firmwareFilePathGet) || !System.IO.File.Exists(firmwareFilePathGet))
                                {
                                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "File: " + fileNameGet + " Not found", null));
                                    ServerInfo(this, new MessageEventArgs("File: " + fileNameGet + " Not found", ClientIP.ToString()));
                                    BeginSendCommand("DCS_ERROR|FILE_NOT_EXIST||END");
                                }
                                else
                                {
                                    BeginSendCommand("DCS_REPLY|GET_FILE_OK||END");
                                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Get file ok", null));
                                }                               
                            break;
                        // Streams the firmware file after the same containment check; unlike
                        // START_GET, it does not set _filePathforCurrentUploadFile.
                        case "DCC_CMD|START_GET_FIRMWARE_UPDATE|":
                            string deviceVendorStartGet = protocolValues.Split(';')[0];
                            string deviceModelStartGet = protocolValues.Split(';')[1];
                            string fileNameStartGet = protocolValues.Split(';')[2];

                            string newestVersionStartGet = FirmwareUpdateHelper.GetNewestFirmwareUpdatePath(_settings.FirmwarePath, deviceVendorStartGet, deviceModelStartGet);
                            string firmwareFilePathStartGet = Path.Combine(newestVersionStartGet, fileNameStartGet);
                            if (!IsInsideFolder(newestVersionStartGet, firmwareFilePathStartGet))
                            {
                                throw new FileNotFoundException("File: " + fileNameStartGet + " Not found");
                            }
                            System.IO.FileInfo firmwareFile = new System.IO.FileInfo(firmwareFilePathStartGet);

                            TransferStarted(this, new TransferEventArgs(firmwareFile.Name, false, firmwareFile.Length, ClientIP.ToString(), "Sending firmware file to client: "));
                            BeginSendFile(firmwareFile.FullName);
                            break;                            
                        // Runs the after-process hook synchronously with the session's parameters,
                        // raises Finish and returns without re-arming the read, which ends the
                        // command loop.
                        case "DCC_CMD|QUIT|":                                
                            ServerInfo(this, new MessageEventArgs("Client finished communicating with server", ClientIP.ToString()));
                            IsRunningProcess = true;
                            _fileHandler.HandleRunProcessAfter(false, _importParameterValue, _exportParameterValue);
                            IsRunningProcess = false;
                            OnFinish();
                            return;
                        // Unknown commands are answered and the loop continues.
                        default:
                            BeginSendCommand("DCS_REPLY|INVALID_COMMAND||END");
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Unknown command received from client: " + command, null));
                            break;
                    }
                    // Every case that leaves the switch reaches this, including START_GET and the
                    // update and firmware sends whose chunks are still being written.
                    ClientSocket.GetStream().BeginRead(Buffer, 0, Buffer.Length, OnReceive, this);
                }
            }
            catch (Exception exception)
            {
                if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                }
                ErrorOccured = true;
            }
            finally
            {
                // Clears the flag that the process cases leave set, whichever path the command
                // took.
                if (IsRunningProcess)
                {
                    IsRunningProcess = false;
                }
            }
        }

        /// <summary>
        /// Parses a semicolon list of NAME=value items. An item starting with IN_ plus
        /// ExportParameterToUse sets the export value, and one starting with OUT_ plus
        /// ImportParameterToUse sets the import value; prefixes match case-insensitively. A value
        /// is kept once it is non-blank, while a blank one leaves its flag false so a later item
        /// can still replace it. With ExportParameterToUse A, IN_A=7 gives export 7 with its flag
        /// set. Only the text between the first and second '=' is stored, untrimmed, and an item
        /// lacking '=' throws IndexOutOfRangeException.
        /// </summary>
        internal void HandleReceivedParameters(string parameterText)
        {
            string[] parameters = parameterText.Split(';');
            if (parameters != null && parameters.Length > 0)
            {
                foreach (var item in parameters)
                {
                    if (item.StartsWith("IN_" + _settings.ExportParameterToUse, StringComparison.OrdinalIgnoreCase) && !_hasReceivedExportPamaters)
                    {
                        _hasReceivedExportPamaters = item.Split('=')[1].Trim().Length > 0;
                        _exportParameterValue = item.Split('=')[1];
                    }
                    else if (item.StartsWith("OUT_" + _settings.ImportParameterToUse, StringComparison.OrdinalIgnoreCase) && !_hasReceivedImportPamaters)
                    {
                        _hasReceivedImportPamaters = item.Split('=')[1].Trim().Length > 0;
                        _importParameterValue = item.Split('=')[1];
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a software update is announced. The newest update folder for the
        /// application and serial is looked up once and later listed. For both .dca types,
        /// activation keys are fetched, written to a file, passed with that folder to
        /// CopyActivationKeyFileToUpdateFolder and the local file deleted, all before the folder is
        /// listed, so anything that call places there is included. Failures are logged once and
        /// swallowed, so OnReceive keeps reading.
        /// </summary>
        internal void HandleTerminalUpdate(string appName, string version, string softwareType)
        {
            try
            {
                string path = AutoUpdateHelper.GetNewestTerminalUpdatePath(_settings.ClientAutoUpdatePath, appName, _terminalSerialNumber);
                if (path != null)
                {
                    DirectoryInfo newestServerVersion = new DirectoryInfo(path);
                    ServerInfo(this, new MessageEventArgs("Newest software version on server is " + newestServerVersion.Name, ClientIP.ToString()));
                }
                // Only the small .dca type counts in the availability check, compared
                // case-insensitively; the full .dca type still gets activation keys below.
                bool isDCA = string.Compare(softwareType, ClientSoftwareType.DcaUpdateSmallVersion.ToString(), true) == 0;
                if (AutoUpdateHelper.IsTerminalUpdateAvailable(_settings.ClientAutoUpdatePath, appName, version, _terminalSerialNumber, isDCA))
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Sending update files to client", null));
                    ServerInfo(this, new MessageEventArgs("Sending update files to client", ClientIP.ToString()));
                    // The availability reply is sent before the activation-key work, and the
                    // UPDATE_LIST reply follows, so the client gets the two messages in that
                    // order.
                    BeginSendCommand("DCS_REPLY|SOFTWAREUPDATE_AVAILABLE||END");
                    if (softwareType.ToLower() == ClientSoftwareType.DcaUpdateSmallVersion.ToString().ToLower() || softwareType.ToLower() == ClientSoftwareType.DcaUpdateFullVersion.ToString().ToLower())
                    {
                        Galsavio.Communication.Center.Core.GalsavioLicenseServer.SerializableKeyValuePairOfStringString[] activationKeys = DCAFileHandler.RequestDCIActivationKeys(_terminalSerialNumber, _settings);
                        string activationKeyFileName = DCAFileHandler.CreateActivationKeyFile(activationKeys, _terminalSerialNumber);
                        DCAFileHandler.CopyActivationKeyFileToUpdateFolder(activationKeyFileName, path);
                        DCAFileHandler.DeleteActivationKeyFile(activationKeyFileName);
                    }
                    SendUpdateFileListToPDA(path);
                }
                else
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "No update available, Client already updated", null));
                    ServerInfo(this, new MessageEventArgs("No update available, Client already updated", ClientIP.ToString()));
                    BeginSendCommand("DCS_REPLY|NO_UPDATE_AVAILABLE||END");
                }
            }
            catch (Exception e)
            {
                if (!ErrorOccured)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, e.Message, e));
                }
                ErrorOccured = true;
            }
        }

        /// <summary>
        /// Answers FIRMWARE_NOT_SUPPORTED for unsupported devices; otherwise compares the newest
        /// firmware folder with the reported version, and a null folder counts as no update. Only
        /// the available branch sets _isFirmwareUpdateSupported. The catch rethrows after setting
        /// the error flag, so OnReceive's catch stays silent because ErrorOccured is already true.
        /// </summary>
        internal void HandleFirmwareUpdate(string deviceVendor, string deviceModel, string deviceFirmwareVersion)
        {
            try
            {
                if (!FirmwareUpdateHelper.IsDeviceSupported(deviceVendor, deviceModel))
                {
                    ServerInfo(this, new MessageEventArgs("This device does not support firmware update", ClientIP.ToString()));
                    BeginSendCommand("DCS_REPLY|FIRMWARE_NOT_SUPPORTED||END");
                    return;
                }
                string firmwarePath = FirmwareUpdateHelper.GetNewestFirmwareUpdatePath(_settings.FirmwarePath, deviceVendor, deviceModel);
                if (firmwarePath != null)
                {
                    DirectoryInfo newestServerVersion = new DirectoryInfo(firmwarePath);
                    ServerInfo(this, new MessageEventArgs("Newest firmware version on server is " + newestServerVersion.Name, ClientIP.ToString()));
                }

                if (firmwarePath != null && FirmwareUpdateHelper.IsFirmwareUpdateAvailable(firmwarePath, deviceFirmwareVersion))
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Sending firmware files to client", null));
                    ServerInfo(this, new MessageEventArgs("Sending firmware files to client", ClientIP.ToString()));
                    _isFirmwareUpdateSupported = true;
                    BeginSendCommand("DCS_REPLY|FIRMWARE_UPDATE_AVAILABLE||END");
                }
                else
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "No firmware update available, Client already updated", null));
                    ServerInfo(this, new MessageEventArgs("No firmware update available, Client already updated", ClientIP.ToString()));
                    BeginSendCommand("DCS_REPLY|NO_FIRMWARE_UPDATE_AVAILABLE||END");
                }
            }
            catch (Exception e)
            {
                if (!_errorOccured)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, e.Message, e));
                }
                _errorOccured = true;
                throw e;
            }
        }

        /// <summary>
        /// Builds one LIST reply with an entry per candidate file as name,length,CRC,UTC last-write
        /// time, each entry ended by ';'. Two files give
        /// DCS_REPLY|LIST|a.txt,120,&lt;crc&gt;,&lt;time&gt;;b.txt,0,&lt;crc&gt;,&lt;time&gt;;|END
        /// when empty files are allowed, and an empty candidate set gives NO_FILES instead. It is
        /// sent with the blocking WriteCommandLine while the shared static lock is held, and ASCII
        /// encoding turns non-ASCII characters in names into '?'.
        /// </summary>
        internal void SendFileListToPDA()
        {
            lock (lockObject)
            {
                try
                {
                    string parameterValue = null;

                    if (_settings.UseParameterForExportFiles && _hasReceivedExportPamaters)
                    {
                        parameterValue = _exportParameterValue;
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "SendFileListToPDA parameterValue: " + parameterValue, null));
                    }

                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "SendFileListToPDA - FindFiles", null));
                    List<ServerFileInfo> PossibleFilesToSend = _fileHandler.FindFiles(parameterValue);

                    if (!_canReceiveEmptyFiles)
                    {
                        // Zero-length files are dropped unless the client announced
                        // EMPTY_FILES_OK, so such a client never sees them listed.
                        PossibleFilesToSend = PossibleFilesToSend.FindAll(x => x.FileInfo.Length > 0);
                    }

                    if (PossibleFilesToSend.Count == 0)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "SendFileListToPDA - PossibleFilesToSend.Count == 0", null));
                        ServerInfo(this, new MessageEventArgs("Client has all Server files, no files to send to client", ClientIP.ToString()));
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Client has all Server files, no files to send to client", null));
                        WriteCommandLine("DCS_REPLY|NO_FILES||END");
                        return;
                    }

                    string listFileCommand = "DCS_REPLY|LIST|";
                    foreach (ServerFileInfo fileInfo in PossibleFilesToSend)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "SendFileListToPDA - File to send: " + fileInfo.FileInfo.Name, null));
                        // The timestamp uses the same day-first pattern as the time reply.
                        listFileCommand += fileInfo.FileInfo.Name + "," + fileInfo.FileInfo.Length + "," + fileInfo.CrcChecksum + "," + fileInfo.FileInfo.LastWriteTimeUtc.ToString("dd-MM-yyyy HH:mm:ss") + ";";
                    }
                    listFileCommand += "|END";
                    WriteCommandLine(listFileCommand);
                }
                catch (Exception e)
                {
                    if (!ErrorOccured)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, e.Message, e));
                    }
                    ErrorOccured = true;
                }
            }
        }

        /// <summary>
        /// Lists every file in the update folder with a literal 0 in the checksum position. A
        /// missing folder, including a null path, for which Directory.Exists returns false, is
        /// logged as a warning and thrown; the catch then logs it as an error if it is the first
        /// failure, and no reply is sent.
        /// </summary>
        internal void SendUpdateFileListToPDA(string updatePath)
        {
            lock (lockObject)
            {
                try
                {
                    if (Directory.Exists(updatePath))
                    {
                        string listFileCommand = "DCS_REPLY|UPDATE_LIST|";
                        DirectoryInfo di = new DirectoryInfo(updatePath);
                        foreach (FileInfo file in di.GetFiles())
                        {
                            listFileCommand += file.Name + "," + file.Length + ",0," + file.LastWriteTimeUtc.ToString("dd-MM-yyyy HH:mm:ss") + ";";
                        }
                        listFileCommand += "|END";
                        WriteCommandLine(listFileCommand);
                    }
                    else
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "", new DirectoryNotFoundException("The directory for update does not exist")));
                        throw new DirectoryNotFoundException("The directory for update does not exist");
                    }
                }
                catch (Exception e)
                {
                    if (!ErrorOccured)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, e.Message, e));
                    }
                    ErrorOccured = true;
                }
            }
        }

        /// <summary>
        /// Same layout as the update list but under FIRMWARE_LIST, again with 0 as checksum and no
        /// reply when the folder is missing.
        /// </summary>
        internal void SendFirmwareFileListToPDA(string firmwarePath)
        {
            lock (lockObject)
            {
                try
                {
                    if (Directory.Exists(firmwarePath))
                    {
                        string listFileCommand = "DCS_REPLY|FIRMWARE_LIST|";
                        DirectoryInfo di = new DirectoryInfo(firmwarePath);
                        foreach (FileInfo file in di.GetFiles())
                        {
                            listFileCommand += file.Name + "," + file.Length + ",0," + file.LastWriteTimeUtc.ToString("dd-MM-yyyy HH:mm:ss") + ";";
                        }
                        listFileCommand += "|END";
                        WriteCommandLine(listFileCommand);
                    }
                    else
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, "", new DirectoryNotFoundException("The firmware directory does not exist")));
                        throw new DirectoryNotFoundException("The firmware directory does not exist");
                    }
                }
                catch (Exception e)
                {
                    if (!ErrorOccured)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, e.Message, e));
                    }
                    ErrorOccured = true;
                }
            }
        }

        /// <summary>
        /// Blocking read used only during the handshake. Whatever a single Read call returns, up to
        /// 4096 bytes, is taken as the whole command, with no search for END; the bytes are decoded
        /// as ASCII. An IOException is logged unless errors are ignored and replaced by an
        /// ArgumentException, so callers never see the original exception type.
        /// </summary>
        internal string ReadCommandLine()
        {
            try
            {
                byte[] receiving = new byte[4096];
                using (Stream inputStream = ClientSocket.GetStream())
                {
                    int bytesReceived = inputStream.Read(receiving, 0, receiving.Length);
                    string commandLine = System.Text.Encoding.ASCII.GetString(receiving, 0, bytesReceived);
                    if (!_settings.IgnoreCommunicationErrors || _settings.LogLevel.ToLower() == "debug")
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Command received from client: " + commandLine, null));
                    }
                    LastClientReplyTime = DateTime.Now;
                    return commandLine;
                }
            }
            catch (System.IO.IOException exception)
            {
                if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                }
                throw new ArgumentException("Unable to read command line from client");
            }
        }

        /// <summary>
        /// Blocking write of one command as ASCII, with non-ASCII characters sent as '?'. An
        /// IOException sets ErrorOccured instead of propagating, and the caller carries on as after
        /// a successful write.
        /// </summary>
        internal void WriteCommandLine(string command)
        {
            try
            {
                using (Stream outputStream = ClientSocket.GetStream())
                {
                    byte[] sendString = Encoding.ASCII.GetBytes(command);
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Command sent to client: " + command, null));
                    outputStream.Write(sendString, 0, sendString.Length);
                }
            }
            catch (System.IO.IOException exception)
            {
                if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                }
                ErrorOccured = true;
            }
        }

        /// <summary>
        /// Starts an asynchronous write and polls every 100 ms until it reports completion, so for
        /// the caller it acts as a blocking send and replies leave in the order the code issues
        /// them. Failures from BeginWrite or from EndWrite in the callback set ErrorOccured rather
        /// than propagating.
        /// </summary>
        internal void BeginSendCommand(string command)
        {
            try
            {
                Stream outputStream = ClientSocket.GetStream();
                byte[] sendString = Encoding.ASCII.GetBytes(command);
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Command sent to client: " + command, null));
                IAsyncResult result = outputStream.BeginWrite(sendString, 0, sendString.Length,
                    (writeResult) =>
                    {
                        try
                        {
                            outputStream.EndWrite(writeResult);
                        }
                        catch (System.IO.IOException exception)
                        {
                            if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                            {
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                            }
                            ErrorOccured = true;
                        }
                    }, ClientSocket);
                while (!result.IsCompleted)
                {
                    Thread.Sleep(100);
                }
            }
            catch (System.IO.IOException exception)
            {
                if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                }
                ErrorOccured = true;
            }
        }

        /// <summary>
        /// Starts the chunk chain for sending a file: reset the counter, open the file for reading,
        /// wrap the network stream and request the first chunk through StartReadLocalFile. A
        /// missing file leaves _filesize unchanged and makes the FileStream constructor throw; that
        /// is logged once and sets ErrorOccured, and the client gets no reply.
        /// </summary>
        internal void BeginSendFile(string path)
        {
            lock (lockObject)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Sending file to Client: ", null));
                _bytesTransfered = 0;
                if (File.Exists(path))
                {
                    _filesize = new FileInfo(path).Length;
                }
                try
                {
                    LocalStream = new BufferedStream(new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read));
                    DestinationStream = new BufferedStream(ClientSocket.GetStream());
                    StartReadLocalFile();
                }
                catch (Exception exception)
                {
                    if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
            }
        }

        /// <summary>
        /// Issues the first chunk read into Buffer; OnReadLocalFile carries on from there.
        /// </summary>
        internal void StartReadLocalFile()
        {
            lock (lockObject)
            {
                try
                {
                    LocalStream.BeginRead(Buffer, 0, Buffer.Length, OnReadLocalFile, this);
                }
                catch (Exception exception)
                {
                    if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
            }
        }

        /// <summary>
        /// Each chunk read from the file is counted, reported and written to the client, and
        /// OnSendFile then requests the next one. At end of file both streams are closed first,
        /// since closing the buffered network wrapper flushes bytes it still holds. A 10000-byte
        /// file goes out as 4096, 4096 and 1808 bytes, after which a zero-byte read ends the chain.
        /// </summary>
        internal void OnReadLocalFile(IAsyncResult asyncResult)
        {
            lock (lockObject)
            {
                try
                {
                    while (!asyncResult.IsCompleted)
                    {
                        Thread.Sleep(150);
                    }
                    int bytesread = LocalStream.EndRead(asyncResult);
                    if (bytesread > 0)
                    {
                        _bytesTransfered += bytesread;
                        // Progress is reported against the file's own length, not _filesize.
                        BytesTransfered(this, new BytesTransferedEventArgs("", _bytesTransfered, LocalStream.Length));
                        DestinationStream.BeginWrite(Buffer, 0, bytesread, OnSendFile, this);
                    }
                    else
                    {
                        // The length is captured here because LocalStream is closed and cleared
                        // below, and TransferCompleted still needs it.
                        long tempLength = LocalStream.Length;
                        if (DestinationStream != null)
                        {
                            DestinationStream.Close();
                            DestinationStream = null;
                        }
                        if (LocalStream != null)
                        {
                            LocalStream.Close();
                            LocalStream = null;
                        }
                        Thread.Sleep(100);
                        try
                        {
                            // Runs at the end of every send with the export parameter and the
                            // recorded path; a failure is only reported through ServerInfo, so the
                            // transfer still completes. The path is cleared only after the call
                            // succeeds.
                            _fileHandler.HandleDeleteUploadedFile(_exportParameterValue, _filePathforCurrentUploadFile);
                            _filePathforCurrentUploadFile = null;
                        }
                        catch (Exception exc)
                        {
                            ServerInfo(this, new MessageEventArgs(exc.Message, ClientIP.ToString()));
                        }
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "File Transfer completed", null));
                        TransferCompleted(this, new TransferEventArgs("", false, tempLength, ClientIP.ToString(), "File Transfer completed"));
                    }
                }
                catch (Exception exception)
                {
                    if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
            }
        }

        /// <summary>
        /// Completes the chunk write and requests the next read, alternating with OnReadLocalFile
        /// so only one file operation is pending at a time.
        /// </summary>
        internal void OnSendFile(IAsyncResult asyncResult)
        {
            lock (lockObject)
            {
                try
                {
                    while (!asyncResult.IsCompleted)
                    {
                        Thread.Sleep(100);
                    }
                    LastClientReplyTime = DateTime.Now;
                    DestinationStream.EndWrite(asyncResult);

                    LocalStream.BeginRead(Buffer, 0, Buffer.Length, OnReadLocalFile, this);
                }
                catch (Exception exception)
                {
                    if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
            }
        }

        /// <summary>
        /// Prepares to receive a client log file under ClientLogFilesPath, named from ClientLog_,
        /// the serial, a ddMMyyyyHHmmss timestamp and .Log. The client's announced name is not used
        /// for the path. The containment check rejects a serial that would lead the combined path
        /// out of the folder, and FileMode.Create replaces any file of the same name.
        /// </summary>
        internal void BeginReceiveClientLogFile()
        {
            lock (lockObject)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Receiving file from Client: ", null));
                _bytesTransfered = 0;
                _isReceivingClientLogFile = true;
                try
                {
                    _givenFilename = "ClientLog_" + _terminalSerialNumber + "_" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".Log";
                    if (!IsInsideFolder(_settings.ClientLogFilesPath, Path.Combine(_settings.ClientLogFilesPath, _givenFilename)))
                    {
                        throw new ArgumentException("The client log file name leaves the client log folder: " + _givenFilename);
                    }
                    LocalStream = new BufferedStream(new FileStream(Path.Combine(_settings.ClientLogFilesPath, _givenFilename), System.IO.FileMode.Create, System.IO.FileAccess.Write));
                    DestinationStream = new BufferedStream(ClientSocket.GetStream());
                    StartReadDestinationFile();
                }
                catch (System.IO.IOException exception)
                {

                    if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
                catch (Exception exception)
                {

                    if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
            }
        }

        /// <summary>
        /// Opens the target for an uploaded file and starts the read chain. With an import
        /// parameter received and the setting on, the file goes into a subfolder of ImportPath
        /// named by that value; otherwise it goes directly into ImportPath. FindAvailableFilename
        /// supplies _givenFilename, and FileMode.Create truncates any file already at that path.
        /// </summary>
        internal void BeginReceiveFile()
        {
            lock (lockObject)
            {
                _isReceivingClientLogFile = false;
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Receiving file from Client: ", null));
                _bytesTransfered = 0;
                try
                {
                    if (_hasReceivedImportPamaters && _settings.UseParameterForImportFiles)
                    {
                        _givenFilename = _fileHandler.FindAvailableFilename(_settings.ImportPath, _importParameterValue, _filename);
                        LocalStream = new BufferedStream(new FileStream(Path.Combine(Path.Combine(_settings.ImportPath, _importParameterValue), _givenFilename), System.IO.FileMode.Create, System.IO.FileAccess.Write));
                    }
                    else
                    {
                        _givenFilename = _fileHandler.FindAvailableFilename(_settings.ImportPath, _filename);
                        LocalStream = new BufferedStream(new FileStream(Path.Combine(_settings.ImportPath, _givenFilename), System.IO.FileMode.Create, System.IO.FileAccess.Write));
                    }
                    DestinationStream = new BufferedStream(ClientSocket.GetStream());
                    StartReadDestinationFile();
                }
                catch (System.IO.IOException exception)
                {

                    if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
                catch (Exception exception)
                {

                    if (!ErrorOccured && !_settings.IgnoreCommunicationErrors)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
            }
        }

        /// <summary>
        /// The first read is capped at the announced size, so a 100-byte file requests only 100
        /// bytes. Only IOException is caught here; others, such as the ArgumentOutOfRangeException
        /// a negative size produces, propagate to BeginReceiveFile or BeginReceiveClientLogFile.
        /// </summary>
        internal void StartReadDestinationFile()
        {
            lock (lockObject)
            {
                try
                {
                    // An empty file has no bytes to wait for: the zero-byte read completes at once.
                    DestinationStream.BeginRead(Buffer, 0, (int)Math.Min(Buffer.Length, _filesize), OnReadDestinationFile, this);
                }
                catch (System.IO.IOException exception)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    ErrorOccured = true;

                }
            }
        }

        /// <summary>
        /// Appends each received chunk and keeps reading until _bytesTransfered reaches _filesize.
        /// For _filesize 10000, reads of 4096, 4096 and 1808 bring the count to 10000, at which
        /// point the streams are closed, TransferCompleted is raised, the completion reply is sent
        /// and OnReceive is re-armed. A zero-byte read while bytes are still owed neither writes
        /// nor re-arms, so the transfer stops without completing.
        /// </summary>
        internal void OnReadDestinationFile(IAsyncResult asyncResult)
        {
            lock (lockObject)
            {
                try
                {
                    while (!asyncResult.IsCompleted)
                    {
                        Thread.Sleep(150);
                    }
                    LastClientReplyTime = DateTime.Now;
                    int bytesread = DestinationStream.EndRead(asyncResult);
                    _bytesTransfered += bytesread;
                    // A zero-length upload passes this test once, so it completes with an empty
                    // file.
                    if (bytesread > 0 || _filesize == 0)
                    {
                        BytesTransfered(this, new BytesTransferedEventArgs("", _bytesTransfered, _filesize));
                        LocalStream.Write(Buffer, 0, bytesread);
                        if (_bytesTransfered < _filesize)
                        {
                            DestinationStream.BeginRead(Buffer, 0, Buffer.Length, OnReadDestinationFile, this);
                        }
                        else
                        {
                            // Closing the file before reporting completion flushes the buffered
                            // writes, so HandleNewFileReceived below sees the whole file.
                            if (LocalStream != null)
                            {
                                LocalStream.Close();
                                LocalStream = null;
                            }
                            if (DestinationStream != null)
                            {
                                DestinationStream.Close();
                                DestinationStream = null;
                            }
                            TransferCompleted(this, new TransferEventArgs("", true, _filesize, ClientIP.ToString(), "File Transfer completed"));
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "File Transfer completed", null));

                            // DELETE in field 2 asks the client to delete its copy; regular
                            // uploads follow DeleteAfterTransfer and log files follow
                            // DeleteClientLogFilesAfterTransfer.
                            if (!_isReceivingClientLogFile && _settings.DeleteAfterTransfer)
                            {
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Sending delete command to client", null));
                                WriteCommandLine("DCS_REPLY|PUT_FILE_COMPLETE|DELETE|END");
                            }
                            else
                            {
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "Sending file received command to client", null));
                                if (_isReceivingClientLogFile && _settings.DeleteClientLogFilesAfterTransfer)
                                {
                                    WriteCommandLine("DCS_REPLY|PUT_FILE_COMPLETE|DELETE|END");
                                }
                                else
                                {
                                    WriteCommandLine("DCS_REPLY|PUT_FILE_COMPLETE||END");
                                }
                            }

                            // Only regular uploads are handed on, with the folder they were
                            // written to; the last argument is the inverse of OverwriteFiles.
                            if (!_isReceivingClientLogFile && _hasReceivedImportPamaters && _settings.UseParameterForImportFiles)
                            {
                                _fileHandler.HandleNewFileReceived(this, Path.Combine(_settings.ImportPath, _importParameterValue), _filename, _givenFilename, !_settings.OverwriteFiles);
                            }
                            else if (!_isReceivingClientLogFile)
                            {
                                _fileHandler.HandleNewFileReceived(this, _settings.ImportPath, _filename, _givenFilename, !_settings.OverwriteFiles);
                            }
                            // Resumes the command loop now that the file bytes have all been read.
                            ClientSocket.GetStream().BeginRead(Buffer, 0, Buffer.Length, OnReceive, this);
                        }
                    }
                }
                catch (System.IO.IOException exception)
                {
                    if (!ErrorOccured)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
                catch (NullReferenceException exception)
                {
                    if (!ErrorOccured)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
                catch (Exception exception)
                {
                    if (!ErrorOccured)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, exception.Message, exception));
                    }
                    ErrorOccured = true;
                }
            }
        }

        /// <summary>
        /// Runs once, guarded by _isDisposed. It closes the socket only while it is still
        /// connected, closes any transfer streams left open by an interrupted transfer, and raises
        /// TerminalDisconnected in both outcomes, preceded by a ServerInfo error message when
        /// ErrorOccured is set. It then unregisters from EventProxy. ClientIP and Port are fields,
        /// so they remain available after the socket is cleared.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                if (ClientSocket != null && ClientSocket.Connected)
                {
                    ClientSocket.Close();
                    ClientSocket = null;
                }
                if (LocalStream != null)
                {
                    LocalStream.Close();
                    LocalStream = null;
                }
                if (DestinationStream != null)
                {
                    DestinationStream.Close();
                    DestinationStream = null;
                }
                GC.SuppressFinalize(this);
                _isDisposed = true;

                if (ErrorOccured)
                {
                    ServerInfo(this, new MessageEventArgs("Error while communicating with Client - Disconnecting client\n       Please refer to log for more information", ClientIP.ToString()));
                    TerminalDisconnected(
                        this,
                        new ConnectionEventArgs(
                            ClientIP.ToString(),
                            Port,
                            false,
                            "Client disconnected",
                            DateTime.Now
                        )
                    );
                }
                else
                {
                    TerminalDisconnected(
                        this,
                        new ConnectionEventArgs(
                            ClientIP.ToString(),
                            Port,
                            false,
                            "Client disconnected",
                            DateTime.Now
                        )
                    );
                }
                EventProxy.Instance.UnregisterClient<AsyncWIFIClient>(this);
            }
        }

        /// <summary>
        /// Finish is the only event raised with a null check, so a session can end even with no
        /// subscriber.
        /// </summary>
        private void OnFinish()
        {
            if (Finish != null)
            {
                Finish(this, EventArgs.Empty);
            }
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            string folderPath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(folderPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Apart from Finish, the events raised in this class are invoked without a null check, so
        /// each needs a handler attached before the code path that raises it runs.
        /// </summary>
        public event ServerEventHandler<object, ConnectionEventArgs> TerminalConnected;

        public event ServerEventHandler<object, ConnectionEventArgs> TerminalConnecting;

        public event ServerEventHandler<object, ConnectionEventArgs> TerminalDisconnected;
        
        public event ServerEventHandler<object, ConnectionEventArgs> TerminalConnectionError;
      
        public event ServerEventHandler<object, string> ServerError;

        public event ServerEventHandler<object, TransferEventArgs> TransferStarted;

        public event ServerEventHandler<System.Object, TransferEventArgs> TransferCompleted;

        public event ServerEventHandler<object, BytesTransferedEventArgs> BytesTransfered;

        public event ServerEventHandler<object, MessageEventArgs> ServerInfo;

        public event ServerEventHandler<object, ProcessEventArgs> ProcessInfo;

        /// <summary>
        /// One 4096-byte buffer shared by the command read loop and both file transfer chains.
        /// </summary>
        internal byte[] Buffer = new byte[4096];
    }
}
