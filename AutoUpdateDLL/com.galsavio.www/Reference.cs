namespace AutoUpdateDLL.com.galsavio.www {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <summary>
    /// Client of the licence server's web service: the calls of the update check and downloads.
    /// The address is the setting AutoUpdateDLL_com_galsavio_www_GalsavioLicenseServer.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="GalsavioLicenseServerSoap", Namespace="GalsavioLicenseServer")]
    public partial class GalsavioLicenseServer : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetReleaseNotesOperationCompleted;
        
        public GalsavioLicenseServer() {
            this.Url = global::AutoUpdateDLL.Properties.Settings.Default.AutoUpdateDLL_com_galsavio_www_GalsavioLicenseServer;
        }
        
        public event GetReleaseNotesCompletedEventHandler GetReleaseNotesCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("GalsavioLicenseServer/GetExpireDate", RequestNamespace="GalsavioLicenseServer", ResponseNamespace="GalsavioLicenseServer", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetExpireDate(string licenseKey) {
            object[] results = this.Invoke("GetExpireDate", new object[] {
                        licenseKey});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("GalsavioLicenseServer/GetManifestFile", RequestNamespace="GalsavioLicenseServer", ResponseNamespace="GalsavioLicenseServer", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetManifestFile(string licenseKey, string machineId, string version) {
            object[] results = this.Invoke("GetManifestFile", new object[] {
                        licenseKey,
                        machineId,
                        version});
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("GalsavioLicenseServer/GetGalsavioComCenterUpdate", RequestNamespace="GalsavioLicenseServer", ResponseNamespace="GalsavioLicenseServer", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] GetGalsavioComCenterUpdate(string licenseKey, string machineId, string version, string fileName) {
            object[] results = this.Invoke("GetGalsavioComCenterUpdate", new object[] {
                        licenseKey,
                        machineId,
                        version,
                        fileName});
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("GalsavioLicenseServer/CheckForPluginsAutoupdate", RequestNamespace="GalsavioLicenseServer", ResponseNamespace="GalsavioLicenseServer", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public PluginAutoUpdateInformation[] CheckForPluginsAutoupdate(string licenseKey, string machineId, PluginAutoUpdateInformation[] plugins) {
            object[] results = this.Invoke("CheckForPluginsAutoupdate", new object[] {
                        licenseKey,
                        machineId,
                        plugins});
            return ((PluginAutoUpdateInformation[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("GalsavioLicenseServer/DownloadGalsavioPlugin", RequestNamespace="GalsavioLicenseServer", ResponseNamespace="GalsavioLicenseServer", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] DownloadGalsavioPlugin(string licenseKey, string machineId, string pluginId) {
            object[] results = this.Invoke("DownloadGalsavioPlugin", new object[] {
                        licenseKey,
                        machineId,
                        pluginId});
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("GalsavioLicenseServer/GetReleaseNotes", RequestNamespace="GalsavioLicenseServer", ResponseNamespace="GalsavioLicenseServer", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public SerializableKeyValuePairOfStringArrayOfString[] GetReleaseNotes(int major, int minor, int build, int revision) {
            object[] results = this.Invoke("GetReleaseNotes", new object[] {
                        major,
                        minor,
                        build,
                        revision});
            return ((SerializableKeyValuePairOfStringArrayOfString[])(results[0]));
        }
        
        /// <remarks/>
        public void GetReleaseNotesAsync(int major, int minor, int build, int revision) {
            if ((this.GetReleaseNotesOperationCompleted == null)) {
                this.GetReleaseNotesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetReleaseNotesOperationCompleted);
            }
            this.InvokeAsync("GetReleaseNotes", new object[] {
                        major,
                        minor,
                        build,
                        revision}, this.GetReleaseNotesOperationCompleted, null);
        }
        
        private void OnGetReleaseNotesOperationCompleted(object arg) {
            if ((this.GetReleaseNotesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetReleaseNotesCompleted(this, new GetReleaseNotesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="GalsavioLicenseServer")]
    public partial class PluginAutoUpdateInformation {
        
        public string PluginId { get; set; }
        
        public string PluginName { get; set; }
        
        public string PluginFilename { get; set; }
        
        public string Version { get; set; }
        
        public bool HasUpdate { get; set; }
        
        public string NewestVersionOnServer { get; set; }
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="GalsavioLicenseServer")]
    public partial class SerializableKeyValuePairOfStringArrayOfString {
        
        public string Key { get; set; }
        
        public string[] Value { get; set; }
    }
    
    /// <remarks/>
    public delegate void GetReleaseNotesCompletedEventHandler(object sender, GetReleaseNotesCompletedEventArgs e);
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetReleaseNotesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetReleaseNotesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public SerializableKeyValuePairOfStringArrayOfString[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((SerializableKeyValuePairOfStringArrayOfString[])(this.results[0]));
            }
        }
    }
}
