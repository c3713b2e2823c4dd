/*
 * Decides whether a newer terminal update exists under an update root folder.
 * GetNewestTerminalUpdatePath gathers version-named folders from the app folder and from its
 * per-serial-number subfolder, then returns the highest one. IsTerminalUpdateAvailable requires
 * that folder to hold at least one file, then hands it to CalculateIsUpdateAvailable. That method
 * compares the folder name, read as a Version, against the running version. In trial mode an equal
 * version also counts as an update when GetNewUpdateLicenseType, which reads the first line of
 * software.dll from update.zip or from a loose file, reports a type other than lane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DCC_SerialEngine;
using DCC_Validation;
using ICSharpCode.SharpZipLib.Zip;

namespace Communication
{
	internal static class AutoUpdateHelper
	{
		private static bool CalculateIsUpdateAvailable(string currentVersion, string versionOnServer, bool isDCITrial)
		{
			try
			{
				Version version = new Version(Path.GetFileName(versionOnServer));
				Version version2 = new Version(currentVersion);
				// Lane is also the fallback when the package type can't be read, so an unreadable
				// package never turns an equal version into an update.
				if (isDCITrial && version == version2 && GetNewUpdateLicenseType(versionOnServer) != ClientSoftwareType.lane)
				{
					return true;
				}
				return version > version2;
			}
			catch (Exception)
			{
				return false;
			}
		}

		internal static bool IsTerminalUpdateAvailable(string autoUpdatePath, string appName, string version, string serialNumber, bool isDCITrial)
		{
			string text = Path.Combine(autoUpdatePath, appName);
			if (Directory.Exists(text))
			{
				Path.Combine(text, version);
				string newestTerminalUpdatePath = GetNewestTerminalUpdatePath(autoUpdatePath, appName, serialNumber);
				if (newestTerminalUpdatePath == null)
				{
					return false;
				}
				// A version folder that exists but holds no files directly inside it is not
				// offered as an update.
				if (Directory.GetFiles(newestTerminalUpdatePath).Count() <= 0)
				{
					return false;
				}
				return CalculateIsUpdateAvailable(version, newestTerminalUpdatePath, isDCITrial);
			}
			return false;
		}

		private static ClientSoftwareType GetNewUpdateLicenseType(string filePath)
		{
			try
			{
				// update.zip takes precedence. If it exists but lacks a software.dll entry, the
				// result is lane and any loose software.dll is not read.
				string[] files = Directory.GetFiles(filePath, "update.zip", SearchOption.TopDirectoryOnly);
				if (files != null && files.Count() > 0)
				{
					using (ZipFile zipFile = new ZipFile(files[0]))
					{
						ZipEntry entry = zipFile.GetEntry("software.dll");
						if (entry != null)
						{
							using (Stream inputStream = zipFile.GetInputStream(entry))
							{
								using (StreamReader streamReader = new StreamReader(inputStream))
								{
									return ConvertToClientSoftwareType(streamReader.ReadLine());
								}
							}
						}
					}
					return ClientSoftwareType.lane;
				}
				string[] files2 = Directory.GetFiles(filePath, "software.dll", SearchOption.TopDirectoryOnly);
				if (files2 != null && files2.Count() > 0)
				{
					using (StreamReader streamReader = new StreamReader(files2[0]))
					{
						return ConvertToClientSoftwareType(streamReader.ReadLine());
					}
				}
			}
			catch (Exception exception)
			{
				// Any I/O or zip error is logged and the method falls through to the lane result.
				Galsavio.Communication.Center.Utility.Logger.Instance.LogMessage(new Galsavio.Communication.Center.Utility.LogEventArgs(Galsavio.Communication.Center.Utility.LogLevel.WARNING, "Could not retrive the software type of the updatefile", exception));
			}
			return ClientSoftwareType.lane;
		}

		private static ClientSoftwareType ConvertToClientSoftwareType(string softwareType)
		{
			return BaseValidatorClass.GetSoftwareType(softwareType);
		}

		internal static string GetNewestTerminalUpdatePath(string autoUpdatePath, string appName, string serialNumber)
		{
			string appNamePath = Path.Combine(autoUpdatePath, appName);
			string serialNumberPath = Path.Combine(appNamePath, serialNumber);
			if (Directory.Exists(appNamePath))
			{
				// Each folder name matching the pattern is parsed with new Version. A matching
				// name that can't be parsed throws out of this method, and
				// IsTerminalUpdateAvailable does not catch it.
				List<KeyValuePair<string, Version>> list = (from x in Directory.GetDirectories(appNamePath, "??.??.??.??", SearchOption.TopDirectoryOnly)
					select new KeyValuePair<string, Version>(x, new Version(Path.GetFileName(x)))).ToList();
				if (Directory.Exists(serialNumberPath))
				{
					list.AddRange((from x in Directory.GetDirectories(serialNumberPath, "??.??.??.??", SearchOption.TopDirectoryOnly)
						select new KeyValuePair<string, Version>(x, new Version(Path.GetFileName(x)))).ToList());
				}
				if (list.Count > 0)
				{
					// The sort is ascending, so the last entry is the highest version. If the same
					// version exists in both the app folder and the serial folder, List.Sort is
					// not stable, so which path wins is not fixed.
					list.Sort((KeyValuePair<string, Version> a, KeyValuePair<string, Version> b) => a.Value.CompareTo(b.Value));
					return list[list.Count - 1].Key;
				}
			}
			return null;
		}
	}
}
