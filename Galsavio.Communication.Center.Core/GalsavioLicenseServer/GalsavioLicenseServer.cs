namespace Galsavio.Communication.Center.Core.GalsavioLicenseServer {
    using System.Web.Services;
    using System.Web.Services.Protocols;

    /// <summary>
    /// SOAP client of the licence server web service; its data classes are in
    /// LicenseServerWS.Designer.cs. The URL is the setting
    /// Galsavio_Communication_Center_Core_GalsavioLicenseServer_GalsavioLicenseServer.
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [WebServiceBinding(Name = "GalsavioLicenseServerSoap", Namespace = "GalsavioLicenseServer")]
    public class GalsavioLicenseServer : SoapHttpClientProtocol {

        public GalsavioLicenseServer() {
            this.Url = global::Galsavio.Communication.Center.Core.Properties.Settings.Default.Galsavio_Communication_Center_Core_GalsavioLicenseServer_GalsavioLicenseServer;
        }

        [SoapDocumentMethod]
        public string ActivateGalsavioCommunicationCenter(string name, string organization, string email, string machineId, string licenseKey, string version) {
            return (string)this.Invoke("ActivateGalsavioCommunicationCenter", new object[] { name, organization, email, machineId, licenseKey, version })[0];
        }

        [SoapDocumentMethod]
        public string ChangeLicense(string machineId, string oldLicenseKey, string newLicenseKey) {
            return (string)this.Invoke("ChangeLicense", new object[] { machineId, oldLicenseKey, newLicenseKey })[0];
        }

        [SoapDocumentMethod]
        public string GetGalsavioCommunicationLicenseInformation(string licenseKey, string machineId, string version, string licenseType, string serialKey) {
            return (string)this.Invoke("GetGalsavioCommunicationLicenseInformation", new object[] { licenseKey, machineId, version, licenseType, serialKey })[0];
        }

        [SoapDocumentMethod]
        public string GetExpireDate(string licenseKey) {
            return (string)this.Invoke("GetExpireDate", new object[] { licenseKey })[0];
        }

        [SoapDocumentMethod]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType = "base64Binary")]
        public byte[] DownloadGalsavioPlugin(string licenseKey, string machineId, string moduleId) {
            return (byte[])this.Invoke("DownloadGalsavioPlugin", new object[] { licenseKey, machineId, moduleId })[0];
        }

        [SoapDocumentMethod]
        public string GetGalsavioCommunicationCenterClientLicense(string serialNumber, string licenseType) {
            return (string)this.Invoke("GetGalsavioCommunicationCenterClientLicense", new object[] { serialNumber, licenseType })[0];
        }

        [SoapDocumentMethod]
        public string GetGalsavioCommunicationCenterClientDCILicense(string serialNumber, string appId) {
            return (string)this.Invoke("GetGalsavioCommunicationCenterClientDCILicense", new object[] { serialNumber, appId })[0];
        }

        [SoapDocumentMethod]
        public SerializableKeyValuePairOfStringString[] GetGalsavioCommunicationCenterClientDCILicenses(string serialNumber) {
            return (SerializableKeyValuePairOfStringString[])this.Invoke("GetGalsavioCommunicationCenterClientDCILicenses", new object[] { serialNumber })[0];
        }

        [SoapDocumentMethod]
        public string[] GetPluginInformation(string machineId, string licenseKey) {
            return (string[])this.Invoke("GetPluginInformation", new object[] { machineId, licenseKey })[0];
        }
    }
}
