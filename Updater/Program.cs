/*
 * Updates an installed application in place from a console process. It kills the running
 * application, stops its Windows service if one is installed, and copies the base directory's
 * top-level files into a Backup folder. It then moves files from an autoupdate folder into the
 * base directory and loads a DLL from bytes to call UpdateCurrentInstalledVersion by reflection.
 * Finally it restarts the service and relaunches the executable. Failing steps set the shared
 * static _errorOccured flag, and CleanUp deletes the autoupdate and Backup folders only when that
 * flag is still false.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Updater
{
	class Program
	{
		//Variables
		private static bool _errorOccured;

		static bool VerifyServiceExist()
		{
			// Matches the display name exactly and case-sensitively; returns false when no
			// installed service has that display name.
			var service = ServiceController.GetServices().FirstOrDefault(tmp => tmp.DisplayName.Equals("Galsavio Communication Center Service"));
			return service != null;
		}

		static void StopService()
		{
			try
			{
				var service = new ServiceController("Galsavio Communication Center Service");

				// Acts only if the service is not already stopped. WaitForStatus is called without
				// a timeout, so it blocks until the service reports Stopped.
				if (service.Status != ServiceControllerStatus.Stopped)
				{
					service.Stop();
					service.WaitForStatus(ServiceControllerStatus.Stopped);
				}
			}
			catch (Exception es)
			{
				// Logs to both the file and the console, then rethrows so Main's catch sets
				// serviceStopped to false.
				_errorOccured = true;
				WriteLine(es.Message);
				Console.WriteLine(es.Message);
				throw es;
			}
		}

		static void StartService()
		{
			try
			{
				var service = new ServiceController("Galsavio Communication Center Service");

				// Same pattern as StopService: it starts only when not already Running, then waits
				// without a timeout.
				if (service.Status != ServiceControllerStatus.Running)
				{
					service.Start();
					service.WaitForStatus(ServiceControllerStatus.Running);
				}
			}
			catch (Exception es)
			{
				// Rethrown to the caller; both calls in Main catch it, and only the later one sets
				// the error flag.
				_errorOccured = true;
				WriteLine(es.Message);
				Console.WriteLine(es.Message);
				throw es;
			}
		}

		#region log
		static void WriteLine(string line)
		{
			// Opens UpdateLog.txt next to the executable in append mode, creating it if absent.
			// Each line is prefixed with DateTime.Now formatted under the thread culture, which
			// Main sets to da-DK.
			using (var sr = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateLog.txt"), true))
			{
				try
				{
					sr.WriteLine("[" + DateTime.Now.ToString() + "] " + line);
				}
				catch { }
				finally
				{
					sr.Close();
					sr.Dispose();
				}
			}
		}

		#endregion
		/// <summary>
		/// Copies only top-level files, so subfolders such as autoupdate and Backup are not
		/// included. Returns false at the first failure, leaving a partial backup.
		/// </summary>
		static bool BackupFiles()
		{
			//Backup current files in installation directory

			try
			{
				//Create folder to backup
				string backupdirectory = AppDomain.CurrentDomain.BaseDirectory;
				string backupfolder = Path.Combine(backupdirectory, "Backup");
				if (Directory.Exists(backupfolder))
				{
					//Delete backup folder
					try
					{
						// Removes any earlier backup first, so the folder holds only this run's
						// snapshot.
						Directory.Delete(backupfolder, true);
					}
					catch (Exception ex)
					{
						_errorOccured = true;
						WriteLine("Could not delete backup directory - " + ex.Message);
						Console.WriteLine("Could not delete Backup directory");
						return false;
					}
				}

				//Create new Backup directory
				Directory.CreateDirectory(backupfolder);

				//Copy all files from Install folder to Backup.
				foreach (string filename in Directory.GetFiles(backupdirectory))
				{
					try
					{
						// Overwrite is true, though the folder was just recreated empty.
						File.Copy(filename, Path.Combine(backupfolder, Path.GetFileName(filename)), true);
					}
					catch (Exception ex)
					{
						_errorOccured = true;
						WriteLine(ex.Message);
						Console.WriteLine("Could not move file: " + filename);
						return false;
					}
				}
			}
			catch (Exception e5)
			{
				_errorOccured = true;
				WriteLine(e5.Message);
				Console.WriteLine(e5.Message); return false;
			}

			return true;
		}
		static void Main(string[] args)
		{
            // Sets the culture for the current thread, which fixes the timestamp format in log
            // lines.
            CultureInfo ci = new CultureInfo("da-DK", false);
            Thread.CurrentThread.CurrentCulture = ci;

			// Exactly one argument is required. It is later passed as the second parameter of
			// UpdateCurrentInstalledVersion.
			if (args.Length != 1)
			{
				Console.WriteLine("Could not execute Galsavio Communication Center Update due to no arguments received ");
                Console.WriteLine("Press enter to continue");
                Console.ReadLine();
				return;
			}

			WriteLine("Updater: Starting Galsavio Communication Center Updater Utility");

			Console.WriteLine("Closing Galsavio communication Center");

			//Close other instances of Galsavio Communication Center instances.
			var instances = Process.GetProcessesByName("Galsavio Communication Center");
			// Each instance is killed and awaited so its files are not locked during replacement.
			// The 2-second sleep after the loop adds extra time.
			foreach (var process in instances)
			{
				WriteLine("Updater: Kill process Galsavio Communication Center");
				process.Kill();
				process.WaitForExit();
			}
			Thread.Sleep(2000);
			Console.WriteLine("Galsavio Communication center Closed.");


			Console.WriteLine("Stopping Galsavio Communication Center Service");
			//Stop Galsavio Communicaiton Center Service.
			bool serviceStopped = true;
			// If the service is not installed, serviceStopped stays true and the update goes
			// ahead.
			try
			{
				if (VerifyServiceExist())
				{
					StopService();
				}
				Console.WriteLine("Galsavio Communication Center Service Stopped..");
			}
			catch (Exception es)
			{
				serviceStopped = false;
				WriteLine("Updater: Could not stop Galsavio Communication Center Service - " + es.Message);
			}

			WriteLine("Updater: Handle update process...");
			Console.WriteLine("Applying update....");

			//Backup current files
			if (serviceStopped == false || BackupFiles() == false)
			{
				//If we could not stop the service or handle Backup properly we will restart it and exit
				Console.WriteLine("It was not possible to update Galsavio Communication Center");
                Console.WriteLine("Press enter to continue");
                Console.ReadLine();
				try
				{
					StartService();
				}
				catch { }
				Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galsavio Communication Center.exe"));
				// Exits with code -1 after relaunching the app, so ReplaceFiles is never reached.
				Environment.Exit(-1);
			}

			//Handle updating files
			ReplaceFiles();


			try
			{
				string file = "Galsavio.Communication.Center.SerialEngine.dll";

				Assembly asmbly = null;
				Object SerialEngine = null;

				// Reads the DLL fully into memory and loads it from a byte array, so the loaded
				// assembly does not keep the file on disk open.
				using (FileStream fs = File.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					using (MemoryStream memStream = new MemoryStream())
					{
						byte[] buffer = new byte[1024];
						int bytesRead = 0;

						// Copies in 1024-byte chunks until Read returns 0 at end of file.
						while ((bytesRead = fs.Read(buffer, 0, 1024)) > 0)
						{
							memStream.Write(buffer, 0, bytesRead);
						}

						asmbly = Assembly.Load(memStream.ToArray());
					}
				}


				// Instantiates the first exported type whose name ends in "SerialEngine", using
				// its parameterless constructor. If no type matches, SerialEngine stays null and
				// the GetType call throws into the catch below.
				foreach (Type t in asmbly.GetExportedTypes())
				{
					if (t.Name.EndsWith("SerialEngine"))
					{
						SerialEngine = Activator.CreateInstance(t);
						break;
					}
				}

				MethodInfo method =
					SerialEngine.GetType()
						.GetMethod("UpdateCurrentInstalledVersion");

				// Passes the base directory and the single command-line argument.
				method.Invoke(SerialEngine, new object[] { AppDomain.CurrentDomain.BaseDirectory, args[0] });

				Thread.Sleep(500);

			}
			catch (Exception e3)
			{
				_errorOccured = true;
				// Reflection wraps exceptions thrown inside the invoked method in
				// TargetInvocationException, so the inner message is the useful one.
				if (e3 is TargetInvocationException)
				{
					Console.WriteLine(e3.InnerException.Message);
					WriteLine(e3.InnerException.Message);
				}
				else
				{
					Console.WriteLine(e3.Message);
					WriteLine(e3.Message);
				}
			}




			//Restart Galsavio Communication Center Service
			Console.WriteLine("Restarting Galsavio Communication Center Service");
			try
			{
				StartService();
			}
			catch
			{
				_errorOccured = true;
				Console.WriteLine("It was not possible to restart the service");
			}

			// Runs before the relaunch. It does nothing if any earlier step set the error flag.
			CleanUp();

			Console.WriteLine("Restarting Galsavio Communication Center");

			//Restart galsavio communication Center
			WriteLine("Updater: Restart Galsavio Communication center");
			if (_errorOccured == false)
			{
				WriteLine("Updater: Galsavio Communication Center was updated successfully");
			}
			Console.WriteLine("Update completed...");

			Thread.Sleep(500);
			Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galsavio Communication Center.exe"));
		}

		/// <summary>
		/// Each recursive delete has its own try, so a failure in one does not stop the other.
		/// These failures are logged but do not set the flag.
		/// </summary>
		static void CleanUp()
		{
			if (_errorOccured == false)
			{
				//Remove temp directory
				try
				{
					WriteLine("Updater: Cleanup process...");
					//Remove temporary directory
					Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "autoupdate/", true);
				}
				catch (Exception e1)
				{
					Console.WriteLine(e1.Message);
					WriteLine(e1.Message);
				}
				//Remove Backup directory
				try
				{
					Directory.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup/"), true);
				}
				catch (Exception e2)
				{
					Console.WriteLine(e2.Message);
					WriteLine(e2.Message);
				}
			}
		}

		/// <summary>
		/// Each autoupdate file replaces the same-named file in the base directory. A failure on
		/// one file sets the flag and the loop moves on to the next file. If the autoupdate folder
		/// cannot be listed, the error is only logged and the flag is not set.
		/// </summary>
		static void ReplaceFiles()
		{
			//handle moving all temporary files to installation directory
			try
			{
				foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "autoupdate"))
				{
					if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(file))))
					{
						try
						{
							bool fileDeleted = false;
							//Verify file is not in use.
							for (int i = 0; i < 10; i++)
							{
								try
								{
									File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(file)));
									fileDeleted = true;
									break;
								}
								catch
								{
									Thread.Sleep(1000);
								}
							}

							if (fileDeleted)
							{
								// Moves only after a successful delete. Otherwise the old file
								// stays and the new one remains in autoupdate.
								File.Move(file, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(file)));
							}
							else
							{
								_errorOccured = true;
								WriteLine("Could not delete file: " + file);
								Console.WriteLine("Could not delete file: " + file);
							}
						}
						catch (Exception e3)
						{
							_errorOccured = true;
							Console.WriteLine(e3.Message);
							WriteLine("Updater: Delete File: " + e3.Message);
						}
					}
					else
					{
						try
						{
							File.Move(file, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(file)));
						}
						catch (Exception e4)
						{
							_errorOccured = true;
							Console.WriteLine(e4.Message);
							WriteLine("Updater: Delete File: " + e4.Message);
						}
					}
				}
			}
			catch (Exception e2)
			{
				Console.WriteLine(e2.Message);
				WriteLine("Updater: " + e2.Message);
			}
		}
	}
}
