/*
 * Runs the external processes registered for a job at three stages (before, between and after) by
 * matching each registered entry to an attached listener with the same name. For each one it
 * builds an argument string, calls the listener's stage hook, then polls shared flags until the
 * listener reports back through OnRunProcessCompleted or OnRunProcessError, or the timeout passes.
 * Listeners join and leave through the attach and detach methods, keyed by name. If a registered
 * listener is not attached, the code makes one attempt to start a service of that name through
 * ServiceUtility and waits up to five seconds for it to attach. The completion flag, error flag
 * and error message are shared by every listener and reset before each one. Any failure throws,
 * which stops the rest of the stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ServiceModel;
using System.Threading;
using System.Net.Mail;
using System.Xml.Serialization;
using System.Timers;
using DataContractLibrary;
using Galsavio.Communication.Center.Core;
using Galsavio.Communication.Center.Core.Process;
using Galsavio.Communication.Center.Core.Process.RunProcessObserver;
using Galsavio.Communication.Center.Utility;


namespace BelmeVik
{
     /// <summary>
     /// A single shared instance. Listener callbacks set the flags, and the polling loop reads them
     /// while sleeping on the thread that called HandleRunProcess.
     /// </summary>
     internal sealed class ProcessManager : IRunProcessObservable
         {
             #region member vars

             /// <summary>
             /// Indent put in front of every message this class sends through Service.CallClients.
             /// </summary>
             private const string Space = "       ";

             /// <summary>
             /// Created eagerly. Because the constructor is private, Instance is the only way to
             /// reach it.
             /// </summary>
             private static readonly ProcessManager _instance = new ProcessManager();
             /// <summary>
             /// Taken only by attach and detach. The Handle methods read the dictionary without it.
             /// </summary>
             private static readonly object lockObject = new object();
             /// <summary>
             /// Keyed by ListenerName, so attaching a second listener with the same name replaces
             /// the first.
             /// </summary>
             private readonly Dictionary<string, IRunProcessListener> _attachedProcessListeners;
             /// <summary>
             /// Set by OnRunProcessCompleted, or set directly for a RunFileProcess before its hook
             /// runs. Reset to false before each listener.
             /// </summary>
             private bool _runProcessCompleted;
             /// <summary>
             /// Set by OnRunProcessError or KillRunningProcess. WaitForCompletion returns false at
             /// its next check unless completion is already set.
             /// </summary>
             private bool _errorOccured;
             /// <summary>
             /// Becomes the text of the exception thrown when a wait fails. When it is null, a
             /// generic "unknown error" text is used instead.
             /// </summary>
             private string _errorMessage;
             /// <summary>
             /// Once a service start has been tried, a listener that is still unattached fails at
             /// once without another start. Only the completion and error callbacks clear this
             /// flag.
             /// </summary>
             private bool _tryingtoRestartService = false;
							 
             #endregion

             private ProcessManager()
             {
                 _attachedProcessListeners = new Dictionary<string, IRunProcessListener>();
             }

             /// <summary>
             /// Stops no process itself. It raises the error flag, so the current wait ends with
             /// false within about a second. The thrown message is the generic one unless an error
             /// text was already stored.
             /// </summary>
             internal void KillRunningProcess()
             {
                 _errorOccured = true;
             }

             /// <summary>
             /// Returns null when there is no action or its Arguments are empty, which logs as
             /// "With no arguments". $IMPORT_PARM and $EXPORT_PARM are replaced only when the value
             /// is non-empty and the matching setting is on. Otherwise the placeholder stays in the
             /// string as it is. For example, "-f $IMPORT_PARM -d $IMPORT_DIR" with value "a.txt"
             /// and ImportPath "C:\in" gives "-f a.txt -d C:\in" when the setting is on, and "-f
             /// $IMPORT_PARM -d C:\in" when it is off.
             /// </summary>
             private string FindParameters(ServerConfiguration settings, ProcessListenerAction action, string importParameterValue, string exportParameterValue)
             {
                 if (action == null || String.IsNullOrEmpty(action.Arguments))
                 {
                     return null;
                 }

                 var parameters = action.Arguments;

                 if (!string.IsNullOrEmpty(importParameterValue) && settings.UseParameterForImportFiles)
                 {
                     parameters = parameters.Replace("$IMPORT_PARM", importParameterValue);
                 }

                 if (!string.IsNullOrEmpty(exportParameterValue) && settings.UseParameterForExportFiles)
                 {
                     parameters = parameters.Replace("$EXPORT_PARM", exportParameterValue);
                 }

                 // The directory placeholders are filled whatever the flags say.
                 parameters = parameters.Replace("$IMPORT_DIR", settings.ImportPath);
                 parameters = parameters.Replace("$EXPORT_DIR", settings.ExportPath);

                 return parameters;
             }


             /// <summary>
             /// Lets the current wait return true. It also clears the restart flag, so a later
             /// unattached listener may trigger a service start again.
             /// </summary>
             internal void OnRunProcessCompleted()
             {
                 Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "ProcessManager.OnRunProcessCompleted"));
                 _runProcessCompleted = true;
				 _tryingtoRestartService = false;
             }

             /// <summary>
             /// The stored text becomes the message of the InvalidOperationException thrown once
             /// the wait fails.
             /// </summary>
             internal void OnRunProcessError(string error)
             {
                 Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "ProcessManager.OnRunProcessError"));
                 _errorOccured = true;
                 _errorMessage = error;
				 _tryingtoRestartService = false;
             }

             /// <summary>
             /// Each list is copied with ToList, so the stage works on a snapshot of the
             /// registrations. Any other value of typeToRun does nothing.
             /// </summary>
             public void HandleRunProcess(ProcessListenerType typeToRun, ServerConfiguration settings, String importParameterValue, String exportParameterValue)
             {

                 switch (typeToRun)
                 {
					case ProcessListenerType.RunFileBefore:
						HandleRunProcessBefore(settings.RegisteredRunProcessBeforeListeners.ToList(), settings, importParameterValue, exportParameterValue);
						break;
					case ProcessListenerType.RunFileBetween:
						HandleRunProcessBetween(settings.RegisteredRunProcessBetweenListeners.ToList(), settings, importParameterValue, exportParameterValue);
						break;
					case ProcessListenerType.RunFileAfter:
						HandleRunProcessAfter(settings.RegisteredRunProcessAfterListeners.ToList(), settings, importParameterValue, exportParameterValue);
						break;
                 }
             }

             /// <summary>
             /// Polls once a second, with the timeout in seconds. A value of zero or less becomes
             /// 60. The loop runs i = 0..timeout and checks the flags before each sleep. For
             /// timeout 3 it checks at roughly 0, 1, 2 and 3 seconds and gives up at the fourth
             /// check without sleeping again. Completion is checked before error, so if both flags
             /// are set the result is success.
             /// </summary>
             private bool WaitForCompletion(string listenerName, int timeout)
             {
                 if (timeout <= 0)
                 {
                     timeout = 60;
                 }

                 for (var i = 0; i <= timeout; i++)
                 {
                     if (_runProcessCompleted)
                     {
                         return true;
                     }

                     if (_errorOccured)
                     {
                         return false;
                     }

                     // The last pass records the timeout text, which the caller throws, and leaves
                     // the loop to return false.
                     if (i == timeout)
                     {
                         _errorMessage = "Error: The process: " + listenerName + " did not complete within the timeout";
                         Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "The process: " + listenerName + " did not complete within the timeout"));
                         break;
                     }

                     Thread.Sleep(1000);
                 }

                 return false;
             }

             /// <summary>
             /// Goes through the registrations in order: reset the flags, look up the attached
             /// listener, resolve the action by name, build the arguments, announce, call the hook,
             /// then wait. An exception escapes ForEach, so the listeners after a failure do not
             /// run.
             /// </summary>
             private void HandleRunProcessBefore(List<RegisteredListener> registeredListeners, ServerConfiguration settings, String importParameterValue, String exportParameterValue)
             {
                 registeredListeners.ForEach(x =>
                 {
					string parameters;
					int timeout;

					 // The reset keeps a previous listener's result from deciding this listener's
					 // wait.
					 _runProcessCompleted = false;
					 _errorOccured = false;
					 _errorMessage = null;
					 // WaitForCompletion turns any value of zero or less into 60 seconds.
					 timeout = -1;
					 IRunProcessListener listener;
                     if (AttachedProcessListeners.TryGetValue(x.ListenerName, out listener))
                     {
                         parameters = null;
                         // Find gives null when no action name matches. That is accepted only for
                         // a RunFileProcess, which ignores its actions.
                         var action = listener.Actions.Find(y => y.Name == x.Action);

                         // A RunFileProcess takes its arguments and timeout from the settings
                         // instead of from an action. The timeout setting is divided by 1000, so
                         // 30000 becomes 30 seconds. Any value under 1000 becomes 0, and the wait
                         // then uses 60.
                         if (listener is RunFileProcess)
                         {
                             parameters = FindParameters(settings,
                                 new ProcessListenerAction { Arguments = settings.RunFileProcessBeforeArgs },
                                 importParameterValue, exportParameterValue);
							 timeout = settings.RunFileProcessBeforeTimeout/1000;
                         }
                         else
                         {
                             parameters = FindParameters(settings, action, importParameterValue, exportParameterValue);
							 // An action's Timeout is passed on unchanged, so it counts in
							 // seconds.
							 timeout = action == null ? timeout : action.Timeout;
                         }

                         var LogMessage = "Running Process: " + listener.ListenerName;

                         if (string.IsNullOrEmpty(parameters))
                         {
                             LogMessage += " With no arguments";
                         }
                         else
                         {
                             LogMessage = LogMessage + " With Arguments: " + parameters;
                         }

                         // Marking completion before the hook runs makes the wait succeed at its
                         // first check. A RunFileProcess therefore fails this stage only by
                         // throwing from its hook.
                         if (listener is RunFileProcess)
                         {
                             ((RunFileProcess)listener).Settings = settings;
                             _runProcessCompleted = true;
                         }

                         // The announcement goes out before the missing-action check, so clients
                         // see it even when the check then fails.
                         Service.CallClients(Space + LogMessage);
                         try
                         {
                             // The check sits inside the try so that this exception is logged and
                             // sent to clients by the handler below.
                             if (action == null && !(listener is RunFileProcess))
                             {
                                 throw new InvalidOperationException("Error running the process: " + x.ListenerName + ". The plugin has no action: " + x.Action);
                             }
                             // A RunFileProcess receives a null action here when none matched.
                             listener.OnRunProcessBefore(action, parameters);
                             // False means an error was reported or the timeout passed. Either way
                             // _errorMessage may hold the reason.
                             if (!WaitForCompletion(x.ListenerName, timeout))
                             {
                                 throw new InvalidOperationException(_errorMessage ?? ("An unknown error occured while running process: " + x.ListenerName));
                             }
                         }
                         catch (InvalidOperationException fe)
                         {
                             // Logged, sent to clients, then rethrown unchanged to stop the stage.
                             Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, fe.Message));
                             Service.CallClients(Space + fe.Message);
                             //throw the exception, we don't wan't to continue if a process failed
                             throw;
                         }
                         catch (Exception ex)
                         {
                             // Other exceptions are logged but not sent to clients, and they are
                             // replaced by an ArgumentException. The original message survives
                             // only in the log.
                             Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message));
                             //throw the exception, we don't wan't to continue if a process failed
                             throw new ArgumentException("An unknown error occured while running process: " + x.ListenerName);
                         }
                     }
                     else
                     {
						//start the plugin
						 if (!_tryingtoRestartService)
						 if (ServiceUtility.VerifyServiceExist(x.ListenerName))
                         {
							// A service with the listener's name is started only when no start
							// attempt is pending. The loop then checks up to five times, one
							// second apart, whether the listener has attached.
							ServiceUtility.StartService(x.ListenerName);
							// Raised before polling, so other unattached listeners do not start
							// services until a completion or error callback clears it.
							_tryingtoRestartService = true;
							for ( int i=0; i<5; i++)
							{
								// The listener attaches from elsewhere while this thread sleeps.
								if (AttachedProcessListeners.ContainsKey(x.ListenerName))
								{
									// The nested call runs this listener alone; the outer loop
									// then goes on with the next ones.
									HandleRunProcessBefore(new List<RegisteredListener> { x }, settings, importParameterValue, exportParameterValue);
									// The nested call resets the flags itself, and its exceptions
									// pass straight out through this lambda.
									return;
								}
								Thread.Sleep(1000);
							}
                         }
						 
                         // Reached when a start is already pending, when no such service exists,
                         // or when the listener did not attach within the five checks.
                         Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Error running the process: " + x.ListenerName + ". Please verify that the plugin is running"));
                         Service.CallClients(Space + "Error running the process: " + x.ListenerName + ". Please verify that the plugin is running");
                         // Nothing here catches this, so the remaining listeners of the stage are
                         // skipped.
                         throw new InvalidOperationException("Error running the process: " + x.ListenerName + ". Please verify that the plugin is running");
                     }
                 });
             }

			 /// <summary>
			 /// Works like the before stage, but takes the Between arguments and timeout from the
			 /// settings and calls OnRunProcessBetween.
			 /// </summary>
			 private void HandleRunProcessBetween(List<RegisteredListener> registeredListeners, ServerConfiguration settings, String importParameterValue, String exportParameterValue)
             {
                 registeredListeners.ForEach(x =>
                 {
					string parameters;
					int timeout;

					 _runProcessCompleted = false;
					 _errorOccured = false;
					 _errorMessage = null;
					 timeout = -1;
					 IRunProcessListener listener;
                     if (AttachedProcessListeners.TryGetValue(x.ListenerName, out listener))
                     {
                         parameters = null;
                         var action = listener.Actions.Find(y => y.Name == x.Action);

                         if (listener is RunFileProcess)
                         {
                             parameters = FindParameters(settings,
                                 new ProcessListenerAction { Arguments = settings.RunFileProcessBetweenArgs },
                                 importParameterValue, exportParameterValue);
							 // The timeout setting is in milliseconds, and integer division drops
							 // the remainder: 1500 becomes 1 second.
							 timeout = settings.RunFileProcessBetweenTimeout/1000;
                         }
                         else
                         {
                             parameters = FindParameters(settings, action, importParameterValue, exportParameterValue);
							 timeout = action == null ? timeout : action.Timeout;
                         }

                         var LogMessage = "Running Process: " + listener.ListenerName;

                         if (string.IsNullOrEmpty(parameters))
                         {
                             LogMessage += " With no arguments";
                         }
                         else
                         {
                             LogMessage = LogMessage + " With Arguments: " + parameters;
                         }

                         if (listener is RunFileProcess)
                         {
                             ((RunFileProcess)listener).Settings = settings;
                             // As in the before stage, this makes the wait succeed straight away
                             // for RunFileProcess.
                             _runProcessCompleted = true;
                         }

                         Service.CallClients(Space + LogMessage);
                         try
                         {
                             if (action == null && !(listener is RunFileProcess))
                             {
                                 throw new InvalidOperationException("Error running the process: " + x.ListenerName + ". The plugin has no action: " + x.Action);
                             }
                             listener.OnRunProcessBetween(action, parameters);
                             if (!WaitForCompletion(x.ListenerName, timeout))
                             {
                                 throw new InvalidOperationException(_errorMessage ?? ("An unknown error occured while running process: " + x.ListenerName));
                             }
                         }
                         catch (InvalidOperationException fe)
                         {
                             Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, fe.Message));
                             Service.CallClients(Space + fe.Message);
                             //throw the exception, we don't wan't to continue if a process failed
                             throw;
                         }
                         catch (Exception ex)
                         {
                             Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message));
                             //throw the exception, we don't wan't to continue if a process failed
                             throw new ArgumentException("An unknown error occured while running process: " + x.ListenerName);
                         }
                     }
                     else
                     {
						 //start the plugin
						 if (!_tryingtoRestartService)
						 if (ServiceUtility.VerifyServiceExist(x.ListenerName))
                         {
							// The same single start attempt and five-second attach poll as in the
							// before stage.
							ServiceUtility.StartService(x.ListenerName);
							_tryingtoRestartService = true;
							for ( int i=0; i<5; i++)
							{
								if (AttachedProcessListeners.ContainsKey(x.ListenerName))
								{
									// This listener alone is run; the outer loop goes on.
									HandleRunProcessBetween(new List<RegisteredListener> { x }, settings, importParameterValue, exportParameterValue);
									return;
								}
								Thread.Sleep(1000);
							}
						 }
						 
                         Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Error running the process: " + x.ListenerName + ". Please verify that the plugin is running"));
                         Service.CallClients(Space + "Error running the process: " + x.ListenerName + ". Please verify that the plugin is running");
                         throw new InvalidOperationException("Error running the process: " + x.ListenerName + ". Please verify that the plugin is running");
                     }
                 });
             }

             /// <summary>
             /// Works like the before stage, but takes the After arguments and timeout from the
             /// settings and calls OnRunProcessAfter.
             /// </summary>
             private void HandleRunProcessAfter(List<RegisteredListener> registeredListeners, ServerConfiguration settings, String importParameterValue, String exportParameterValue)
             {
                 registeredListeners.ForEach(x =>
                 {
					string parameters;
					int timeout;

					 _runProcessCompleted = false;
					 _errorOccured = false;
					 _errorMessage = null;
					 timeout = -1;
					 IRunProcessListener listener;
                     if (AttachedProcessListeners.TryGetValue(x.ListenerName, out listener))
                     {
                         parameters = null;
                         var action = listener.Actions.Find(y => y.Name == x.Action);

                         if (listener is RunFileProcess)
                         {
                             parameters = FindParameters(settings,
                                 new ProcessListenerAction { Arguments = settings.RunFileProcessAfterArgs },
                                 importParameterValue, exportParameterValue);
							 // Values under 1000 milliseconds become 0 here and then 60 seconds in
							 // WaitForCompletion.
							 timeout = settings.RunFileProcessAfterTimeout/1000;
                         }
                         else
                         {
                             parameters = FindParameters(settings, action, importParameterValue, exportParameterValue);
							 timeout = action == null ? timeout : action.Timeout;
                         }

                         var LogMessage = "Running Process: " + listener.ListenerName;

                         if (string.IsNullOrEmpty(parameters))
                         {
                             LogMessage += " With no arguments";
                         }
                         else
                         {
                             LogMessage = LogMessage + " With Arguments: " + parameters;
                         }

                         if (listener is RunFileProcess)
                         {
                             ((RunFileProcess)listener).Settings = settings;
                             // Completion is set before the hook, so only an exception from
                             // OnRunProcessAfter fails a RunFileProcess.
                             _runProcessCompleted = true;
                         }

                         Service.CallClients(Space + LogMessage);
                         try
                         {
                             if (action == null && !(listener is RunFileProcess))
                             {
                                 throw new InvalidOperationException("Error running the process: " + x.ListenerName + ". The plugin has no action: " + x.Action);
                             }
                             listener.OnRunProcessAfter(action, parameters);
                             if (!WaitForCompletion(x.ListenerName, timeout))
                             {
                                 throw new InvalidOperationException(_errorMessage ?? ("An unknown error occured while running process: " + x.ListenerName));
                             }
                         }
                         catch (InvalidOperationException fe)
                         {
                             Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, fe.Message));
                             Service.CallClients(Space + fe.Message);
                             //throw the exception, we don't wan't to continue if a process failed
                             throw;
                         }
                         catch (Exception ex)
                         {
                             Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message));
                             //throw the exception, we don't wan't to continue if a process failed
                             throw new ArgumentException("An unknown error occured while running process: " + x.ListenerName);
                         }
                     }
                     else
                     {
						 //start the plugin
						 if (!_tryingtoRestartService)
						 if (ServiceUtility.VerifyServiceExist(x.ListenerName))
                         {
							// Reached only if the service exists and no start is pending. A
							// listener that never attaches falls through to the error below.
							ServiceUtility.StartService(x.ListenerName);
							_tryingtoRestartService = true;
							for ( int i=0; i<5; i++)
							{
								if (AttachedProcessListeners.ContainsKey(x.ListenerName))
								{
									// This listener alone is run; the outer loop goes on.
									HandleRunProcessAfter(new List<RegisteredListener> { x }, settings, importParameterValue, exportParameterValue);
									return;
								}
								Thread.Sleep(1000);
							}
						 }
						 
                         Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Error running the process: " + x.ListenerName + ". Please verify that the plugin is running"));
                         Service.CallClients(Space + "Error running the process: " + x.ListenerName + ". Please verify that the plugin is running");
                         throw new InvalidOperationException("Error running the process: " + x.ListenerName + ". Please verify that the plugin is running");
                     }
                 });
             }

             /// <summary>
             /// Returns the eagerly created instance, so no locking is needed here.
             /// </summary>
             internal static ProcessManager Instance
             {
                 get
                 {
                     return _instance;
                 }
             }

             #region IRunProcessObservable Members

             /// <summary>
             /// Returns the live dictionary, which the Handle methods read to match registrations
             /// by name.
             /// </summary>
             public Dictionary<string, IRunProcessListener> AttachedProcessListeners
             {
                 get { return _attachedProcessListeners; }
             }

             /// <summary>
             /// Adds the listener, or replaces an existing one with the same ListenerName, under
             /// the lock. The last listener to attach wins.
             /// </summary>
             public void AttachRunProcessProcessListener(IRunProcessListener listener)
             {
                 lock (lockObject)
                 {
                     if (_attachedProcessListeners.ContainsKey(listener.ListenerName))
                     {
                         _attachedProcessListeners[listener.ListenerName] = listener;
                     }
                     else
                     {
                         _attachedProcessListeners.Add(listener.ListenerName, listener);
                     }
                 }
             }

             /// <summary>
             /// Removes the entry by name alone, so whichever listener holds that name is removed.
             /// An unknown name is logged as Critical and nothing is thrown.
             /// </summary>
             public void DetachRunProcessProcessListener(IRunProcessListener listener)
             {
                 lock (lockObject)
                 {
                     if (_attachedProcessListeners.ContainsKey(listener.ListenerName))
                     {
                         _attachedProcessListeners.Remove(listener.ListenerName);
                     }
                     else
                     {
                         Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Critical, "Could not detache process listener: " + listener.ListenerName));
                     }

                 }
             }


             #endregion
         }
}
