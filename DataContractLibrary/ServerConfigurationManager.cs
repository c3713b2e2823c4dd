/*
 * Loads, saves, copies and checks ServerConfiguration objects, storing them as XML through
 * XmlSerializer. CreateServerConfiguration reads DCS_Config.xml from the folder of the executing
 * assembly's first module, and falls back to a default configuration when the file is missing or
 * any step throws. The three-argument ValidateConfig is the shared gate, and its callers pick
 * different modes: CreateServerConfiguration corrects values without throwing, LoadConfiguration
 * corrects and throws, and CloneConfiguration only throws. The static _isServiceStartup flag is
 * written by CreateServerConfiguration and read by every later validation, where it turns off the
 * WIFI server IP check.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Galsavio.Communication.Center.Utility;
using System.Collections.Generic;
using System.Collections;

namespace DataContractLibrary
{
	/// <summary>
	/// Manages actions with the server configuration.
	/// </summary>
	public sealed class ServerConfigurationManager
	{
		#region Fields

		/// <summary>
		/// Process-wide flag, overwritten on each CreateServerConfiguration call and kept
		/// afterwards, so it also affects validation run by LoadConfiguration, CloneConfiguration
		/// and the public ValidateConfig overloads; while true, the WIFI server IP lookup is
		/// skipped.
		/// </summary>
		private static bool _isServiceStartup;

		#endregion

		#region Constructors

		/// <summary>
		/// Every member is static, so the private constructor keeps the class from being
		/// instantiated outside itself.
		/// </summary>
		private ServerConfigurationManager()
		{
		}

		#endregion

		#region Public Static Methods

		/// <summary>
		/// Creates a ServerConfiguration object.
		/// </summary>
		/// <returns>Returns a ServerConfiguration object.</returns>
		public static ServerConfiguration CreateServerConfiguration ()
		{
		   // Passing false leaves the server IP check on for this and for any later validation.
		   return CreateServerConfiguration (false);
		}

		/// <summary>
		/// Creates a ServerConfiguration object.
		/// </summary>
		/// <returns>Returns a ServerConfiguration object.</returns>
		public static ServerConfiguration CreateServerConfiguration(bool isServiceStartup)
		{
			// Set before ValidateConfig runs below so that the check sees the new value; it is not
			// reset when the method returns.
			ServerConfigurationManager._isServiceStartup = isServiceStartup;
			ServerConfiguration lConfig = null;

			try
			{
				DebugLogWriter.WriteLog("Locating DCS config", true);
				// The file is looked up beside the executing assembly's first module, and the same
				// path is built again for the reader below.
				if (File.Exists(Path.Combine(Path.GetDirectoryName(
					Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "DCS_Config.xml")))
				{
					DebugLogWriter.WriteLog("Locating DCS config - Complete", true);
					using (StreamReader file = new StreamReader(
						Path.Combine(Path.GetDirectoryName(
						Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "DCS_Config.xml")))
					{
						DebugLogWriter.WriteLog("Reading DCS config", true);
						XmlSerializer xs = new XmlSerializer(typeof(ServerConfiguration));
						// Malformed XML makes Deserialize throw, and the catch block below then
						// swaps in a default configuration.
						ServerConfiguration config = (ServerConfiguration)xs.Deserialize(file);

						DebugLogWriter.WriteLog("Reading DCS config - Validating", true);
						// Correcting mode without exceptions: invalid values are replaced and
						// recorded in ValidationErrors, directory failures set IsShutDown, and
						// startup continues.
						ValidateConfig(config, true, false);
						DebugLogWriter.WriteLog("Reading DCS config - Validated", true);
						lConfig = config;
					}
				}
				else
				{
					DebugLogWriter.WriteLog("Creating new server config", true);
					// Create a new Configuration
					lConfig = new ServerConfiguration();
					DebugLogWriter.WriteLog("Creating new server config - completed", true);
				}
			}
			catch (Exception ex)
			{
				// Any exception from reading, deserializing or validating is logged and replaced
				// by a default configuration, so callers of this method get a configuration object
				// instead of the exception.
				Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
				DebugLogWriter.WriteLog("Creating new server config - With Exception", true);
				lConfig = new ServerConfiguration();
				DebugLogWriter.WriteLog("Creating new server config - completed", true);
			}

			// Cleared on every path, including after ValidateConfig may have changed values.
			lConfig.IsDirty = false;
			return lConfig;
		}
		/// <summary>
		/// Loads the configuration from the specified path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>Returns the loaded server configuration object.</returns>
		public static ServerConfiguration LoadConfiguration(string path)
		{
			// Unlike CreateServerConfiguration, this method does not catch: a missing file or bad
			// XML propagates, and validation in throw mode raises ArgumentException at the first
			// invalid setting.
			using (StreamReader file = new StreamReader(path))
			{
				XmlSerializer xs = new XmlSerializer(typeof(ServerConfiguration));
				ServerConfiguration config = (ServerConfiguration)xs.Deserialize(file);

				ValidateConfig(config, true, true);

				return config;
			}
		}
		/// <summary>
		/// Stores the server configuration at the specified path.
		/// </summary>
		/// <param name="configToExport">The configuration to export.</param>
		/// <param name="path">The path.</param>
		public static void ExportSettings(ServerConfiguration configToExport, string path)
		{
			// The false argument overwrites any existing file; the configuration is written as is,
			// without validation.
			using (StreamWriter file = new StreamWriter(path, false))
			{
				XmlSerializer xs = new XmlSerializer(typeof(ServerConfiguration));

				xs.Serialize(file, configToExport);
			}
		}
		/// <summary>
		/// Creates a new server configuration object with the settings from the provided server configuration.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns>Return a new server configuration object.</returns>
		public static ServerConfiguration CloneConfiguration(ServerConfiguration source)
		{
			ServerConfiguration cfg = new ServerConfiguration();

			// The new object starts with constructor defaults, and the overload below overwrites
			// every public read/write property.
			CloneConfiguration(source, cfg);

			return cfg;
		}
		/// <summary>
		/// Clones the configuration from one configuration to another.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="destination">The destination.</param>
		public static void CloneConfiguration(ServerConfiguration source, ServerConfiguration destination)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			if (destination == null)
			{
				throw new ArgumentNullException("destination");
			}

			// The runtime types must match exactly, so an instance of a derived type cannot be
			// copied into a base ServerConfiguration.
			if (destination.GetType() != source.GetType())
			{
				throw new ArgumentException("Type mismatch");
			}
			//Validates the configuration before trying to clone it
			ValidateConfig(source, false, true);
			// The validation above throws at the first invalid value and does not correct the
			// source, although it may still fill an empty LogFilePath and create missing
			// directories on disk.
			PropertyInfo [] properties = source.GetType().GetProperties();

			foreach (PropertyInfo property in properties)
			{
				if (property.CanRead && property.CanWrite)
				{
					// Values are assigned, not duplicated, so reference-type properties such as
					// lists end up shared between source and destination.
					property.SetValue(destination, property.GetValue(source, null), null);
				}
			}
		}
		/// <summary>
		/// Validates the config.
		/// </summary>
		/// <param name="config">The configuration.</param>
		/// <returns>True if valid.</returns>
		public static bool ValidateConfig(ServerConfiguration config)
		{
			// With both flags false, the first failing check returns false and no replacement
			// value is written.
			return ServerConfigurationManager.ValidateConfig(config, false, false);
		}

		/// <summary>
		/// Validates the config.
		/// </summary>
		/// <param name="config">The config.</param>
		/// <param name="correctIfWrong">if set to <c>true</c> [correct if wrong].</param>
		/// <returns>True if valid.</returns>
		public static bool ValidateConfig(ServerConfiguration config, bool correctIfWrong)
		{
			return ServerConfigurationManager.ValidateConfig(config, correctIfWrong, false);
		}

		/// <summary>
		/// Validates the config.
		/// </summary>
		/// <param name="config">The config.</param>
		/// <param name="correctIfWrong">if set to <c>true</c> corrects the config and add a validation warning [correct if wrong].</param>
		/// <param name="throwExceptionIfNotValid">if set to <c>true</c> [throw exception if not valid].</param>
		/// <returns>True if valid.</returns>
		public static bool ValidateConfig(ServerConfiguration config, bool correctIfWrong, bool throwExceptionIfNotValid)
		{
			// Example: CommunicationType "Serial" with correctIfWrong true and
			// throwExceptionIfNotValid false adds an error entry, logs it, sets "USB", continues
			// with the remaining checks and finally returns false.
			if (config == null)
			{
				throw new ArgumentNullException("config");
			}

			if (correctIfWrong)
			{
				// The list is replaced only in correcting mode, and entries are only added in that
				// mode, so other modes neither clear nor touch it.
				config.ValidationErrors = new List<DictionaryEntry> ();
			}

			// Stays true only if every check passes; in correcting mode, false means at least one
			// value was changed or IsShutDown was set.
			bool isValidAndNotCorrected = true;

			// The comparison is case-sensitive, so "wifi" fails and is corrected to "USB".
			if ((config.CommunicationType != "WIFI") &&
				(config.CommunicationType != "USB"))
			{
				// Throwing takes priority over correcting in this and each later check.
				if (throwExceptionIfNotValid)
				{
					throw new ArgumentException("The communication type was invalid and has been changed to USB");
				}

				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Communication Type", "The communication type was invalid and has been changed to USB"));
				Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "The communication type was invalid and has been changed to USB", null));

				config.CommunicationType = "USB";
				isValidAndNotCorrected = false;
			}

			// Runs after the type check, so a value just corrected to "USB" skips the IP lookup.
			if ((config.CommunicationType == "WIFI") && !_isServiceStartup && !ServerConfigurationManager.ExistServerIP(config.ServerIP))
			{
				if (throwExceptionIfNotValid)
				{
					throw new ArgumentException("The specified server ip could not be found and has been changed to 127.0.0.1");
				}

				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("TCP / IP Settings", "The specified server ip could not be found and has been changed to 127.0.0.1"));
				Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "The specified server ip could not be found and has been changed to 127.0.0.1", null));

				config.ServerIP = "127.0.0.1";
				isValidAndNotCorrected = false;
			}

			// Only negative ports are rejected; zero and values above 65535 pass.
			if (config.ServerPort < 0)
			{
				if (throwExceptionIfNotValid)
				{
					throw new ArgumentException("The specified server port has been changed to 8221");
				}

				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("TCP / IP Settings", "The specified server port has been changed to 8221"));
				Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "The specified server port has been changed to 8221", null));

				config.ServerPort = 8221;
				isValidAndNotCorrected = false;
			}

			// Missing directories are created on disk as a side effect in every mode; in throw
			// mode TryCreateDirectoryIfNotExist raises the exception itself, which is why no throw
			// check appears here.
			if (!TryCreateDirectoryIfNotExist(config.ClientAutoUpdatePath, throwExceptionIfNotValid))
			{
				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Client AutoUpdate Path", "The Client AutoUpdate path does not exist or could not be created.\nPlease verify that you have access to the drive."));
				// Directory failures have no replacement value, so the configuration is flagged
				// for shutdown instead, and unlike the other checks nothing is written to the
				// Logger.
				config.IsShutDown = true;
				isValidAndNotCorrected = false;
			}

			if (!TryCreateDirectoryIfNotExist(config.ExportPath, throwExceptionIfNotValid))
			{
				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Export Path", "The Export Path does not exist or could not be created.\nPlease verify that you have access to the drive."));
				config.IsShutDown = true;
				isValidAndNotCorrected = false;
			}

			if (!TryCreateDirectoryIfNotExist(config.ImportPath, throwExceptionIfNotValid))
			{
				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Import Path", "The Import path does not exist or could not be created.\nPlease verify that you have access to the drive."));
				config.IsShutDown = true;
				isValidAndNotCorrected = false;
			}

			if (!TryCreateDirectoryIfNotExist(config.FirmwarePath, throwExceptionIfNotValid))
			{
				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Firmware Path", "The Firmware path does not exist or could not be created.\nPlease verify that you have access to the drive."));
				config.IsShutDown = true;
				isValidAndNotCorrected = false;
			}

			if (!TryCreateDirectoryIfNotExist(config.ClientLogFilesPath, throwExceptionIfNotValid))
			{
				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Client Log Files Path", "The client Log Files path does not exist or could not be created.\nPlease verify that you have access to the drive."));
				config.IsShutDown = true;
				isValidAndNotCorrected = false;
			}

			// The file is checked only while the matching feature is enabled; File.Exists returns
			// false for a null or empty path, and the correction turns the feature off.
			if (config.RunFileProcessBefore && !File.Exists(config.RunFileProcessBeforePath))
			{
				if (throwExceptionIfNotValid)
				{
					throw new ArgumentException("Run Process Before has been disabled due to the process file was not found");
				}

				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Run Process Settings", "Run Process Before has been disabled due to the process file was not found"));
				Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Run Process Before has been disabled due to the process file was not found", null));

				config.RunFileProcessBefore = false;
				isValidAndNotCorrected = false;
			}

			if (config.RunFileProcessAfter && !File.Exists(config.RunFileProcessAfterPath))
			{
				if (throwExceptionIfNotValid)
				{
					throw new ArgumentException("Run Process After has been disabled due to the process file was not found");
				}

				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Run Process Settings", "Run Process After has been disabled due to the process file was not found"));
				Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Run Process After has been disabled due to the process file was not found", null));

				config.RunFileProcessAfter = false;
				isValidAndNotCorrected = false;
			}

			if (config.RunFileProcessBetween && !File.Exists(config.RunFileProcessBetweenPath))
			{
				if (throwExceptionIfNotValid)
				{
					throw new ArgumentException("Run Process Between has been disabled due to the process file was not found");
				}

				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Run Process Settings", "Run Process Between has been disabled due to the process file was not found"));
				Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Run Process Between has been disabled due to the process file was not found", null));

				config.RunFileProcessBetween = false;
				isValidAndNotCorrected = false;
			}

			// Filled in whatever flags are given, and without changing the result or adding a
			// validation error.
			if (string.IsNullOrEmpty(config.LogFilePath))
			{
				config.LogFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "Galsavio Communication Center Logger.txt");
			}

			// Log
			try
			{
				// Enum.Parse is case-sensitive, so "error" fails here; a null value also throws
				// and is caught by the bare catch, while a numeric string is accepted by
				// Enum.Parse.
				Enum.Parse(typeof(LogLevel), config.LogLevel);
			}
			catch
			{
				if (throwExceptionIfNotValid)
				{
					throw new ArgumentException("Log Level has been changed to Error due to invalid Log Level specified");
				}

				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Log Settings", "Log Level has been changed to Error due to invalid Log Level specified"));
				Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Log Level has been changed to Error due to invalid Log Level specified", null));

				config.LogLevel = "Error";
				isValidAndNotCorrected = false;
			}

			try
			{
				Enum.Parse(typeof(LogFileSize), config.LogFileSize);
			}
			catch
			{
				if (throwExceptionIfNotValid)
				{
					throw new ArgumentException("Log File size has been changed to 2 MB due to invalid Log File size specified");
				}

				if (!correctIfWrong)
				{
					return false;
				}

				config.ValidationErrors.Add(new DictionaryEntry("Log Settings", "Log File size has been changed to 2 MB due to invalid Log File size specified"));
				Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Log File size has been changed to 2 MB due to invalid Log File size specified", null));

				// The value is stored as the member name string, in the same form the Enum.Parse
				// check above expects.
				config.LogFileSize = "MB_2";
				isValidAndNotCorrected = false;
			}

			return isValidAndNotCorrected;
		}

		/// <summary>
		/// Tries the create directory if not exist.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="throwExceptionIfNotValid">if set to <c>true</c> [throw exception if not valid].</param>
		/// <returns>True if the directory exists or was created.</returns>
		static bool TryCreateDirectoryIfNotExist(string path, bool throwExceptionIfNotValid)
		{
			// Returns true if the directory already exists or was created; Directory.Exists
			// returns false for null, and the CreateDirectory failure that follows is caught like
			// any other.
			try
			{
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
			}
			catch (Exception exception)
			{
				if (throwExceptionIfNotValid)
				{
					// The original exception is kept as the inner exception of the
					// ArgumentException.
					throw new ArgumentException("It was not possible to generate one of the configured directories.", exception);
				}
				else
				{
					return false;
				}
			}

			return true;
		}
		/// <summary>
		/// Indicates whether the provided server ip correspond with the host name
		/// </summary>
		/// <param name="providedIP">The provided IP.</param>
		/// <returns>True if the IP is one of the available addresses or the loopback address.</returns>
		private static bool ExistServerIP(string providedIP)
		{
			// Each available address is compared as an exact string, so formatting differences
			// make a match fail.
			foreach (string ip in ServerInformation.GetAvailableIPAddresses(true))
			{
				if (ip == providedIP)
				{
					return true;
				}
			}

			// The loopback address is accepted even when it is missing from the list above.
			return providedIP == "127.0.0.1";
		}
		#endregion
	}
}
