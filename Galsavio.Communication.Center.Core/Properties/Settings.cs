namespace Galsavio.Communication.Center.Core.Properties {
    
    /// <summary>
    /// Read from the section Galsavio.Communication.Center.Core.Properties.Settings of the
    /// program's config file; the default is used when the section is missing.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://license.vendor.example/licenseserver.asmx")]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        public string Galsavio_Communication_Center_Core_GalsavioLicenseServer_GalsavioLicenseServer {
            get {
                return ((string)(this["Galsavio_Communication_Center_Core_GalsavioLicenseServer_GalsavioLicenseServer"]));
            }
        }
    }
}
