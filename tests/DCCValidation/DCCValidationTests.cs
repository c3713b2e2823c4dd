using System;
using System.Reflection;
using DCC_SerialEngine;
using DCC_Validation;
using Xunit;

namespace Galsavio.Tests.DCCValidation
{
    // Lines are made with DCC_SerialEngine's Encrypt, as the desktop writes them for the handheld;
    // none holds a key that passes the check.
    public class DCCValidationTests
    {
        [Fact]
        public void ValidateClientActivationRefusesAKeyThatDoesNotMatchTheSerial()
        {
            string line = EncryptionDecryption.Encrypt("S1234|NOTTHEKEYFORTHISSERIAL|true|Display");
            Assert.False(BaseValidatorClass.ValidateClientActivation(line, ClientSoftwareType.Display));
        }

        [Fact]
        public void ValidateClientActivationRefusesALineOfAnotherEditionBeforeMakingAKey()
        {
            // A blank serial makes key generation throw, so the refusal shows that the edition check came first.
            Assert.False(BaseValidatorClass.ValidateClientActivation(EncryptionDecryption.Encrypt("|K|true|Secure"), ClientSoftwareType.Display));
            Assert.Throws<ArgumentException>(() => BaseValidatorClass.ValidateClientActivation(EncryptionDecryption.Encrypt("|K|true|Display"), ClientSoftwareType.Display));
        }

        [Fact]
        public void ValidateClientActivationOnMalformedLines()
        {
            Assert.Throws<IndexOutOfRangeException>(() => BaseValidatorClass.ValidateClientActivation(EncryptionDecryption.Encrypt("S1234|K"), ClientSoftwareType.Display));
            Assert.Throws<FormatException>(() => BaseValidatorClass.ValidateClientActivation("not base64!", ClientSoftwareType.Display));
            // The multi-device edition needs field 4; without it the check refuses instead of throwing.
            Assert.False(BaseValidatorClass.ValidateClientActivation(EncryptionDecryption.Encrypt("S1234|K|true|DCCLojistikPDACoklu"), ClientSoftwareType.DCCLojistikPDACoklu));
        }

        [Fact]
        public void GetSoftwareTypeReadsAnEditionIgnoringCase()
        {
            Assert.Equal(ClientSoftwareType.GalsavioMobileNMEA, BaseValidatorClass.GetSoftwareType(EncryptionDecryption.Encrypt("galsaviomobilenmea")));
            Assert.Throws<ArgumentException>(() => BaseValidatorClass.GetSoftwareType(EncryptionDecryption.Encrypt("NoSuchEdition")));
        }

        [Fact]
        public void AValidLineThatEncryptWritesIsReadBackByDecryptActivationKey()
        {
            var decrypt = typeof(BaseValidatorClass).Assembly.GetType("DCC_Validation.DecryptActivationKey")
                .GetMethod("Decrypt", BindingFlags.Static | BindingFlags.NonPublic);
            string line = "SN-0042-ÆØÅ|" + new string('K', 60) + "|true|GalsavioClientIntegratorServiceCSD|APP7";
            Assert.Equal(line, decrypt.Invoke(null, new object[] { EncryptionDecryption.Encrypt(line) }));
        }
    }
}
