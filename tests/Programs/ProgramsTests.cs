using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace Galsavio.Tests.Programs
{
    public class ProgramsTests
    {
        static void RunMain(Type program, string[] args)
        {
            program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(null, new object[] { args });
        }

        /// <summary>Runs a copy of the program in a new folder under Mono, with Enter as its input, and returns that folder.</summary>
        static string RunCopy(string program, string args, Action<string> prepare)
        {
            string dir = Path.Combine(Path.GetTempPath(), "programs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Assembly.Load(program).Location, Path.Combine(dir, program + ".exe"));
            prepare(dir);
            var run = Process.Start(new ProcessStartInfo("mono", program + ".exe " + args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true });
            run.StandardInput.WriteLine();
            run.WaitForExit();
            return dir;
        }

        [Fact]
        public void MobileSNGeneratorWritesTheDeviceSerialIntoSNFile()
        {
            var program = Assembly.Load("MobileSNGenerator").GetType("MobileSNGenerator.Program");
            var snFile = Path.Combine(Path.GetDirectoryName(program.Assembly.Location), "SNFile.txt");
            Environment.SetEnvironmentVariable("HANDHELD_SERIAL_NUMBER", "S12345678");
            try
            {
                RunMain(program, new string[0]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HANDHELD_SERIAL_NUMBER", null);
            }
            Assert.Equal("S12345678", File.ReadAllText(snFile).Trim());
        }

        [Fact]
        public void UpdaterRefusesToRunWithoutAnArgument()
        {
            var program = Assembly.Load("Updater").GetType("Updater.Program");
            var output = new StringWriter();
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            Console.SetOut(output);
            Console.SetIn(new StringReader(Environment.NewLine));
            try
            {
                RunMain(program, new string[0]);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            Assert.Contains("no arguments received", output.ToString());
            Assert.DoesNotContain("Closing Galsavio", output.ToString());
        }

        [Fact]
        public void MobileSNGeneratorWritesTheAppIDPastAnExecutableThatIsNoProgram()
        {
            string dir = RunCopy("MobileSNGenerator", "", folder =>
            {
                new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = Path.Combine(folder, "App.exe"), GenerateExecutable = true },
                    "[assembly: Galsavio.MobileForce.AssemblyDCIAppID(\"APP-7\")] namespace Galsavio.MobileForce { public class AssemblyDCIAppID : System.Attribute {" +
                    " public AssemblyDCIAppID(string id) { DCIAppID = id; } public string DCIAppID { get; set; } } } class App { static void Main() { } }");
                // Executables that are no .NET program, until one is listed before App.exe.
                for (int i = 0; i < 100 && Directory.GetFiles(folder, "*.exe").First(f => !f.EndsWith("MobileSNGenerator.exe")).EndsWith("App.exe"); i++)
                    File.WriteAllText(Path.Combine(folder, "Addon" + i + ".exe"), "not a program");
            });
            try
            {
                Assert.Equal("APP-7", File.ReadAllText(Path.Combine(dir, "AppID.txt")).Trim());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UpdaterStartsTheClientAgainWhenTheServiceCannotBeStopped()
        {
            // Under Mono the service control manager cannot be asked, so the service is not stopped.
            string dir = RunCopy("Updater", "update", folder =>
            {
                string client = Path.Combine(folder, "Galsavio Communication Center.exe");
                File.WriteAllText(client, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
                Process.Start("chmod", "+x '" + client + "'").WaitForExit();
            });
            try
            {
                for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "started")); i++)
                    Thread.Sleep(100);
                Assert.True(File.Exists(Path.Combine(dir, "started")));
                Assert.False(Directory.Exists(Path.Combine(dir, "Backup")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
