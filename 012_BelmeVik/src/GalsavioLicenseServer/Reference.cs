namespace BelmeVik.GalsavioLicenseServer {
    using System.Xml.Serialization;
    using System.Web.Services.Protocols;
    using System.ComponentModel;

    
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
}
