/*
 * Writes a device serial number, then an application ID, to text files beside the running
 * executable, using only reflection. Main checks two serial-number DLLs in order and falls back to
 * a third without checking that it exists. It then calls GetSerialNumber on the first type whose
 * name ends in DeviceSerialNumber and writes the result to SNFile.txt. Unless the third DLL
 * succeeds, Main then calls ExtractAppID, which scans the folder's executables for a marker
 * attribute and writes its DCIAppID value to AppID.txt. Failures either print a message or are
 * swallowed.
 */
using System;
using System.IO;
using System.Reflection;

namespace MobileSNGenerator
{
    class Program
    {
        /// <summary>
        /// Folder of the executing assembly's first module, so every file read or written sits
        /// beside the executable rather than in the working directory.
        /// </summary>
        static string currentDir = Path.GetDirectoryName((Assembly.GetExecutingAssembly().GetModules())[0].FullyQualifiedName);

        static void Main(string[] args)
        {
            // Swallows anything the inner handlers let through, so ExtractAppID still runs
            // afterwards.
            try
            {
                //The first way to get the SN
                if (File.Exists(Path.Combine(currentDir, "Galsavio.Communication.MobileForce.Client.SerialNumber.dll")))
                {
                    try
                    {
                        Assembly assembly = Assembly.LoadFrom(Path.Combine(currentDir, "Galsavio.Communication.MobileForce.Client.SerialNumber.dll"));
                        object deviceSN = null;
                        // Only the first matching type is used; if none matches, deviceSN stays
                        // null and the call below throws, which the catch reports.
                        foreach(Type type in assembly.GetTypes())
                        {
                            if(type.Name.EndsWith("DeviceSerialNumber"))
                            {
                                deviceSN = Activator.CreateInstance(type);
                                break;
                            }
                        }

                        // The writer is created, overwriting SNFile.txt, before the serial number
                        // is fetched, so a failing call leaves the file empty.
                        using (StreamWriter sw = new StreamWriter(Path.Combine(currentDir, "SNFile.txt"), false))
                        {
                            // Invoking with a null target works only if GetSerialNumber is static;
                            // the instance created above is used just to reach its type.
                            var outputSN = (string)deviceSN.GetType().GetMethod("GetSerialNumber").Invoke(null, null);
                            sw.WriteLine(outputSN);
                        }
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }

                //Another possible way to get the SN
                else if (File.Exists(Path.Combine(currentDir, "Galsavio.Communication.MobileForce.Client.Device.dll")))
                {
                    try
                    {
                        // Same steps as the first branch, applied to the second candidate DLL.
                        Assembly assembly = Assembly.LoadFrom(Path.Combine(currentDir, "Galsavio.Communication.MobileForce.Client.Device.dll"));

                        object deviceSN = null;
                        foreach (Type type in assembly.GetTypes())
                        {
                            if (type.Name.EndsWith("DeviceSerialNumber"))
                            {
                                deviceSN = Activator.CreateInstance(type);
                                break;
                            }
                        }

                        using (StreamWriter sw = new StreamWriter(Path.Combine(currentDir, "SNFile.txt"), false))
                        {
                            var outputSN = (string)deviceSN.GetType().GetMethod("GetSerialNumber").Invoke(null, null);
                            sw.WriteLine(outputSN);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }

                //Another possible way to get the SN
                else
                {
                    try
                    {
                        // Loaded without an existence check; a missing file throws, and only its
                        // message is printed.
                        Assembly assembly = Assembly.LoadFrom(Path.Combine(currentDir, "Galsavio.Communication.Center.Client.Device.dll"));

                        object deviceSN = null;
                        foreach (Type type in assembly.GetTypes())
                        {
                            if (type.Name.EndsWith("DeviceSerialNumber"))
                            {
                                deviceSN = Activator.CreateInstance(type);
                                break;
                            }
                        }

                        using (StreamWriter sw = new StreamWriter(Path.Combine(currentDir, "SNFile.txt"), false))
                        {
                            var outputSN = (string)deviceSN.GetType().GetMethod("GetSerialNumber").Invoke(null, null);
                            sw.WriteLine(outputSN);
                        }
                        // Success here is the one path that skips ExtractAppID; the first two
                        // branches fall through to it whether or not they succeed.
                        return;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception)
            {
            }

            ExtractAppID();
        }

        private static void ExtractAppID()
        {
            // An executable that is not a .NET assembly is passed over; any other failure ends
            // the whole search with no output.
            try
            {
                string[] files = Directory.GetFiles(currentDir, "*.exe");

                foreach (string file in files)
                {
                    if (!file.EndsWith("updater.exe") && !file.EndsWith("MobileSNGenerator.exe"))
                    {
                        Assembly assembly;
                        try
                        {
                            assembly = Assembly.LoadFrom(file);
                        }
                        catch (BadImageFormatException)
                        {
                            continue;
                        }
                        // The false argument makes this return null instead of throwing when the
                        // assembly does not define the marker type.
                        Type type = assembly.GetType("Galsavio.MobileForce.AssemblyDCIAppID", false);
                        if (type != null)
                        {
                            object[] customAttributes = assembly.GetCustomAttributes(false);
                            foreach (object obj in customAttributes)
                            {
                                // Requires an exact type match, so attributes derived from the
                                // marker type are ignored.
                                if (obj.GetType().Equals(type))
                                {
                                    string appID = GetPropValue(obj, "DCIAppID").ToString();

                                    using (StreamWriter sw = new StreamWriter(Path.Combine(currentDir, "AppID.txt"), false))
                                    {
                                        sw.WriteLine(appID);
                                        // Leaves only the attribute loop and disposes the writer
                                        // on the way out; scanning continues, so when several
                                        // executables carry the attribute, the last one found
                                        // wins.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static object GetPropValue(object src, string propName)
        {
            // Reads a public property; if the property is missing, GetProperty returns null, and
            // the resulting exception ends ExtractAppID through its catch.
            return src.GetType().GetProperty(propName).GetValue(src, null);
        }
    }
}
