using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Xunit;

namespace Galsavio.Tests.Client
{
    public class ClientResourcesTests
    {
        /// <summary>
        /// The view models and converters load these through pack URIs of the client assembly
        /// (WPF keeps resource names in lower case).
        /// </summary>
        [Fact]
        public void ClientHoldsEveryImageThePackUrisName()
        {
            var exe = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galsavio Communication Center.exe"));
            string[] keys;
            using (var reader = new ResourceReader(exe.GetManifestResourceStream("Galsavio Communication Center.g.resources")))
                keys = reader.Cast<DictionaryEntry>().Select(x => (string)x.Key).ToArray();

            foreach (var name in new[] { "ServiceStopped", "ServiceRunning", "ServiceWarning", "Accept", "ExclamationMark", "question", "error", "info", "accept", "disabled" })
                Assert.Contains("resources/" + name.ToLowerInvariant() + ".png", keys);
        }
    }
}
