using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Galsavio.Communication.Center.SerialEngine;
using Xunit;

namespace Galsavio.Tests.SerialEngine
{
    public class SerialEngineTests
    {
        [Fact]
        public void LicenceIsRefusedWhenTheSetupFileIsMissing()
        {
            string bin = Path.GetDirectoryName(typeof(UserActivationInfo).Assembly.Location);
            Assert.False(File.Exists(Path.Combine(bin, "DCS_Setup.dbf")));
            var engine = new Galsavio.Communication.Center.SerialEngine.SerialEngine();
            Assert.Throws<FileNotFoundException>(() => engine.ReadHiddenFile());
        }

        [Fact]
        public void MachineIdIsStableOnOneMachine()
        {
            string id = new Galsavio.Communication.Center.SerialEngine.SerialEngine("DCS").GenerateMachineID();
            Assert.True(id.Length >= 25);
            Assert.Equal(id, new Galsavio.Communication.Center.SerialEngine.SerialEngine("DCS").GenerateMachineID());
        }

        [Fact]
        public void ActivationInfoCrossesWcfWithAllItsValues()
        {
            // Licence information in memory, as the licence file hands it on.
            var info = (UserActivationInfo)Activator.CreateInstance(typeof(UserActivationInfo), true);
            typeof(UserActivationInfo).GetMethod("ParseDataString", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(info, new object[] { "MachineID=M1|LicenseType=Enterprise|MaxWIFIClients=40|IsTrial=False|IsActivated=True|CurrentInstalledVersion=1.2.3.4" });
            Assert.Equal(LicenseType.Enterprise_Edition, info.LicenseType);
            Assert.Equal("ENTERPRISE", info.LicenseTypeString);

            var serializer = new DataContractSerializer(typeof(UserActivationInfo));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, info);
            stream.Position = 0;
            var sent = (UserActivationInfo)serializer.ReadObject(stream);
            Assert.Equal("M1", sent.MachineID);
            Assert.Equal(LicenseType.Enterprise_Edition, sent.LicenseType);
            Assert.Equal(40, sent.MaxWIFIClients);
            Assert.True(sent.IsActivated);
            Assert.False(sent.IsTrial);
            Assert.Equal("1.2.3.4", sent.CurrentInstalledVersion);
        }
    }
}
