/*
 * Holds at most one live terminal connection, WIFI or USB, chosen by setting CommunicationType,
 * and re-raises its connection-count changes and the file handler's ProcessInfo events as its own
 * events. The constructor creates the static ServerFileHandler and hooks ProcessInfo. If the
 * license is blocked, it also switches off the before, between and after file-process flags.
 * Shutdown unhooks and ends the connection and can be called again safely, while Dispose releases
 * the file handler and the connection. The internal On* methods let other code raise each public
 * event, and InvokeDelegate runs a delegate on the GUI thread when one can be found.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using DataContractLibrary;
using Galsavio.Communication.Center.SerialEngine;
using Galsavio.Communication.Center.Utility;

namespace Communication
{
	public sealed class ConnectionHandler : IDisposable
	{
		private IConnection _connection;

		private ServerCommunicationType _communicationType;

		private Control GuiControl;

		private bool _triedToGetGuiControl;

		private string _licenseType;

		private ServerConfiguration _configuration;

		private UserActivationInfo _userActivationInfo;

		public event ServerEventHandler<object, int> ActiveConnectionsChanged;

		/// <summary>
		/// Static, so each new ConnectionHandler replaces it, and Shutdown and Dispose on any
		/// instance act on whichever handler is current.
		/// </summary>
		public static ServerFileHandler ServerFileHandler { get; set; }

		public void Shutdown()
		{
			// A second call skips the connection block, and removing a handler that isn't
			// subscribed does nothing, so repeated calls are harmless.
			if (_connection != null)
			{
				_connection.ActiveConnectionsChanged -= Connection_ActiveConnectionsChanged;
				_connection.ShutDown();
				_connection = null;
			}
			if (ServerFileHandler != null)
			{
				ServerFileHandler.ProcessInfo -= _fileHandler_ProcessInfo;
			}
		}

		public ConnectionHandler(string licenseType, ServerConfiguration configuration, UserActivationInfo activationInfo)
		{
			EventProxy.Instance.Initialize(this);
			_licenseType = licenseType;
			_configuration = configuration;
			ServerFileHandler = new ServerFileHandler(configuration);
			ServerFileHandler.ProcessInfo += _fileHandler_ProcessInfo;
			_userActivationInfo = activationInfo;
			// The flags are set on the ServerConfiguration object passed in, so the caller's
			// instance sees them switched off too.
			if (_userActivationInfo.LicenseType == LicenseType.Blocked)
			{
				Configuration.RunFileProcessAfter = false;
				Configuration.RunFileProcessBetween = false;
				Configuration.RunFileProcessBefore = false;
			}
		}

		public ServerConfiguration Configuration => _configuration;

		public ServerCommunicationType CommunicationType
		{
			get
			{
				return _communicationType;
			}
			set
			{
				// Setting the same type again keeps the current connection; a new type shuts the
				// old one down first, which also unhooks ProcessInfo from the file handler, and a
				// new connection hooks it again.
				if (_communicationType != value)
				{
					if (_connection != null)
					{
						Shutdown();
					}
					if (value != ServerCommunicationType.Shutdown)
					{
						// Removing before adding leaves exactly one subscription, whether or not
						// Shutdown just unhooked it.
						ServerFileHandler.ProcessInfo -= _fileHandler_ProcessInfo;
						ServerFileHandler.ProcessInfo += _fileHandler_ProcessInfo;
					}
					if (value == ServerCommunicationType.WIFI)
					{
						_connection = new WIFIClientHandler(new IPEndPoint(IPAddress.Parse(_configuration.ServerIP), _configuration.ServerPort), _configuration, ServerFileHandler, _licenseType);
						_connection.InitializeConnection();
						_connection.ActiveConnectionsChanged += Connection_ActiveConnectionsChanged;
					}
					else if (value == ServerCommunicationType.USB)
					{
						_connection = new USBConnection(_configuration, ServerFileHandler);
						_connection.InitializeConnection();
						_connection.ActiveConnectionsChanged += Connection_ActiveConnectionsChanged;
					}
				}
				// For ServerCommunicationType.Shutdown, the old connection is gone and no new one
				// is built, so _connection stays null.
				_communicationType = value;
			}
		}

		/// <summary>
		/// Re-raises the count with this handler as sender rather than the connection.
		/// </summary>
		private void Connection_ActiveConnectionsChanged(object sender, int EventArgs)
		{
			if (this.ActiveConnectionsChanged != null)
			{
				this.ActiveConnectionsChanged(this, EventArgs);
			}
		}

		public event ServerEventHandler<object, ConnectionEventArgs> TerminalConnected;

		public event ServerEventHandler<object, ConnectionEventArgs> TerminalConnecting;

		public event ServerEventHandler<object, ConnectionEventArgs> TerminalDisconnected;

		public event ServerEventHandler<object, ConnectionEventArgs> TerminalConnectionError;

		public event ServerEventHandler<object, string> ServerError;

		public event ServerEventHandler<object, TransferEventArgs> TransferStarted;

		public event ServerEventHandler<object, TransferEventArgs> TransferCompleted;

		public event ServerEventHandler<object, BytesTransferedEventArgs> BytesTransfered;

		public event ServerEventHandler<object, MessageEventArgs> ReplyReceived;

		public event ServerEventHandler<object, MessageEventArgs> ServerInfo;

		public event ServerEventHandler<object, ProcessEventArgs> ProcessInfo;

		/// <summary>
		/// Unlike the connection-count and process-info paths, these raisers pass the caller's
		/// sender through unchanged.
		/// </summary>
		internal void OnTerminalConnected(object sender, ConnectionEventArgs e)
		{
			if (this.TerminalConnected != null)
			{
				this.TerminalConnected(sender, e);
			}
		}

		internal void OnTerminalConnecting(object sender, ConnectionEventArgs e)
		{
			if (this.TerminalConnecting != null)
			{
				this.TerminalConnecting(sender, e);
			}
		}

		internal void OnTerminalDisconnected(object sender, ConnectionEventArgs e)
		{
			if (this.TerminalDisconnected != null)
			{
				this.TerminalDisconnected(sender, e);
			}
		}

		internal void OnTerminalConnectionError(object sender, ConnectionEventArgs e)
		{
			if (this.TerminalConnectionError != null)
			{
				this.TerminalConnectionError(sender, e);
			}
		}

		internal void OnServerError(object sender, string e)
		{
			if (this.ServerError != null)
			{
				this.ServerError(sender, e);
			}
		}

		internal void OnTransferStarted(object sender, TransferEventArgs e)
		{
			if (this.TransferStarted != null)
			{
				this.TransferStarted(sender, e);
			}
		}

		internal void OnTransferCompleted(object sender, TransferEventArgs e)
		{
			if (this.TransferCompleted != null)
			{
				this.TransferCompleted(sender, e);
			}
		}

		internal void OnBytesTransfered(object sender, BytesTransferedEventArgs e)
		{
			if (this.BytesTransfered != null)
			{
				this.BytesTransfered(sender, e);
			}
		}

		internal void OnReplyReceived(object sender, MessageEventArgs e)
		{
			if (this.ReplyReceived != null)
			{
				this.ReplyReceived(sender, e);
			}
		}

		internal void OnServerInfo(object sender, MessageEventArgs e)
		{
			if (this.ServerInfo != null)
			{
				this.ServerInfo(sender, e);
			}
		}

		/// <summary>
		/// The sender is replaced with this handler before ProcessInfo is raised.
		/// </summary>
		private void _fileHandler_ProcessInfo(object sender, ProcessEventArgs EventArgs)
		{
			OnProcessInfo(this, EventArgs);
		}

		internal void OnProcessInfo(object sender, ProcessEventArgs e)
		{
			if (this.ProcessInfo != null)
			{
				this.ProcessInfo(sender, e);
			}
		}

		internal void InvokeEventHandler(Delegate handler, object sender, EventArgs e)
		{
			InvokeDelegate(handler, sender, e);
		}

		internal void InvokeEventHandler(Delegate handler, object sender, string e)
		{
			InvokeDelegate(handler, sender, e);
		}

		/// <summary>
		/// The main window is looked up only once. If no window exists at the first call, later
		/// calls never retry and always run the delegate on the calling thread. On the GUI path,
		/// BeginInvoke queues the call and returns null at once. Otherwise DynamicInvoke returns
		/// the delegate's result, wrapping any exception in TargetInvocationException.
		/// </summary>
		internal object InvokeDelegate(Delegate del, params object[] args)
		{
			if (GuiControl == null && !_triedToGetGuiControl)
			{
				try
				{
					IntPtr mainWindowHandle = Process.GetCurrentProcess().MainWindowHandle;
					if (mainWindowHandle != IntPtr.Zero)
					{
						GuiControl = Control.FromHandle(mainWindowHandle);
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					// Set in finally so that a failed lookup is not repeated on every event.
					_triedToGetGuiControl = true;
				}
			}
			if (GuiControl != null && GuiControl.InvokeRequired)
			{
				GuiControl.BeginInvoke(del, args);
				return null;
			}
			return del.DynamicInvoke(args);
		}

		/// <summary>
		/// The static ServerFileHandler is shared by all instances, so after this a new
		/// ConnectionHandler must be constructed to get a usable one.
		/// </summary>
		public void Dispose()
		{
			if (ServerFileHandler != null)
			{
				ServerFileHandler.Dispose();
			}
			if (_connection != null)
			{
				_connection.Dispose();
				_connection = null;
			}
			// The control found from the main window handle belongs to the application, so only
			// the reference to it is dropped.
			if (GuiControl != null)
			{
				GuiControl = null;
			}
		}
	}
}
