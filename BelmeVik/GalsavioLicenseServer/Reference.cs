namespace BelmeVik.GalsavioLicenseServer {
    using System.Xml.Serialization;
    using System.Web.Services.Protocols;
    using System.ComponentModel;

    
    /// <summary>
    /// Client of the licence server's web service: the calls the service makes for an enterprise
    /// licence. The address is the setting BelmeVik_GalsavioLicenseServer_GalsavioLicenseServer.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="GalsavioLicenseServerSoap", Namespace="GalsavioLicenseServer")]
    public partial class GalsavioLicenseServer : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public GalsavioLicenseServer() {
            this.Url = global::BelmeVik.Properties.Settings.Default.BelmeVik_GalsavioLicenseServer_GalsavioLicenseServer;
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("GalsavioLicenseServer/GetGalsavioCommunicationCenterLicenseDisabledState", RequestNamespace="GalsavioLicenseServer", ResponseNamespace="GalsavioLicenseServer", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool GetGalsavioCommunicationCenterLicenseDisabledState(string licenseKey, string companyName, string email, string machineId, string computerName, string version, string licenseType, string activationKey) {
            object[] results = this.Invoke("GetGalsavioCommunicationCenterLicenseDisabledState", new object[] {
                        licenseKey,
                        companyName,
                        email,
                        machineId,
                        computerName,
                        version,
                        licenseType,
                        activationKey});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("GalsavioLicenseServer/GetGalsavioCommunicationCenterEnterpriseMaxClient", RequestNamespace="GalsavioLicenseServer", ResponseNamespace="GalsavioLicenseServer", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetGalsavioCommunicationCenterEnterpriseMaxClient(string licenseKey, string machineId, string version, string licenseType, string activationKey) {
            object[] results = this.Invoke("GetGalsavioCommunicationCenterEnterpriseMaxClient", new object[] {
                        licenseKey,
                        machineId,
                        version,
                        licenseType,
                        activationKey});
            return ((string)(results[0]));
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void ActivateGalsavioCommunicationCenterCompletedEventHandler(object sender, ActivateGalsavioCommunicationCenterCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void ActivateGalsavioServerCompletedEventHandler(object sender, ActivateGalsavioServerCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void ActivateBravitixCompletedEventHandler(object sender, ActivateBravitixCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void ChangeLicenseCompletedEventHandler(object sender, ChangeLicenseCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void CheckForPluginsAutoupdateCompletedEventHandler(object sender, CheckForPluginsAutoupdateCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void CheckNewGalsavioComCenterUpdaterUtilityCompletedEventHandler(object sender, CheckNewGalsavioComCenterUpdaterUtilityCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void DownloadGalsavioPluginCompletedEventHandler(object sender, DownloadGalsavioPluginCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetDCIDesktopManifestFileCompletedEventHandler(object sender, GetDCIDesktopManifestFileCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetDCIDesktopUpdateCompletedEventHandler(object sender, GetDCIDesktopUpdateCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetGalsavioComCenterUpdateCompletedEventHandler(object sender, GetGalsavioComCenterUpdateCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetGalsavioCommunicationCenterClientDCILicenseCompletedEventHandler(object sender, GetGalsavioCommunicationCenterClientDCILicenseCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetGalsavioCommunicationCenterClientDCILicensesCompletedEventHandler(object sender, GetGalsavioCommunicationCenterClientDCILicensesCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetGalsavioCommunicationCenterClientLicenseCompletedEventHandler(object sender, GetGalsavioCommunicationCenterClientLicenseCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetGalsavioCommunicationCenterEnterpriseMaxClientCompletedEventHandler(object sender, GetGalsavioCommunicationCenterEnterpriseMaxClientCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetGalsavioCommunicationCenterLicenseDisabledStateCompletedEventHandler(object sender, GetGalsavioCommunicationCenterLicenseDisabledStateCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetGalsavioCommunicationCenterMaxClientsCompletedEventHandler(object sender, GetGalsavioCommunicationCenterMaxClientsCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetExpireDateCompletedEventHandler(object sender, GetExpireDateCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetManifestFileCompletedEventHandler(object sender, GetManifestFileCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetPluginInformationCompletedEventHandler(object sender, GetPluginInformationCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void GetReleaseNotesCompletedEventHandler(object sender, GetReleaseNotesCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void InstallEasyScanCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void InstallEasyScanV2CompletedEventHandler(object sender, InstallEasyScanV2CompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void ReActivateGalsavioServerCompletedEventHandler(object sender, ReActivateGalsavioServerCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void ReActivateBravitixCompletedEventHandler(object sender, ReActivateBravitixCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void ResendActivationEmailCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.7905")]
    public delegate void ResendGalsavioCommunicationCenterActivationEmailCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
    
    /// <remarks/>
    public partial class ActivateGalsavioCommunicationCenterCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal ActivateGalsavioCommunicationCenterCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class ActivateGalsavioServerCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal ActivateGalsavioServerCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class ActivateBravitixCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal ActivateBravitixCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class ChangeLicenseCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal ChangeLicenseCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class CheckForPluginsAutoupdateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal CheckForPluginsAutoupdateCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class CheckNewGalsavioComCenterUpdaterUtilityCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal CheckNewGalsavioComCenterUpdaterUtilityCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class DownloadGalsavioPluginCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal DownloadGalsavioPluginCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetDCIDesktopManifestFileCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetDCIDesktopManifestFileCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetDCIDesktopUpdateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetDCIDesktopUpdateCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetGalsavioComCenterUpdateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetGalsavioComCenterUpdateCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetGalsavioCommunicationCenterClientDCILicenseCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetGalsavioCommunicationCenterClientDCILicenseCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetGalsavioCommunicationCenterClientDCILicensesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetGalsavioCommunicationCenterClientDCILicensesCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetGalsavioCommunicationCenterClientLicenseCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetGalsavioCommunicationCenterClientLicenseCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetGalsavioCommunicationCenterEnterpriseMaxClientCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetGalsavioCommunicationCenterEnterpriseMaxClientCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetGalsavioCommunicationCenterLicenseDisabledStateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetGalsavioCommunicationCenterLicenseDisabledStateCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetGalsavioCommunicationCenterMaxClientsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetGalsavioCommunicationCenterMaxClientsCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetExpireDateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetExpireDateCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetManifestFileCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetManifestFileCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetPluginInformationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetPluginInformationCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class GetReleaseNotesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal GetReleaseNotesCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class InstallEasyScanV2CompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal InstallEasyScanV2CompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class ReActivateGalsavioServerCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal ReActivateGalsavioServerCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
    
    /// <remarks/>
    public partial class ReActivateBravitixCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal ReActivateBravitixCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
