using System;
using System.IO;
using System.Reflection;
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
    }
}
