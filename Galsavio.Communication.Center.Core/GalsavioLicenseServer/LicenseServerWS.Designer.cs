namespace Galsavio.Communication.Center.Core.GalsavioLicenseServer {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.8018")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="GalsavioLicenseServer")]
    [Serializable()]
    public class PluginAutoUpdateInformation {
        
        private string pluginIdField;
        
        private string pluginNameField;
        
        private string pluginFilenameField;
        
        private string versionField;
        
        private bool hasUpdateField;
        
        private string newestVersionOnServerField;
        
        /// <summary>
        /// PluginId
        /// </summary>
        public string PluginId {
            get {
                return this.pluginIdField;
            }
            set {
                this.pluginIdField = value;
            }
        }
        
        /// <summary>
        /// PluginName
        /// </summary>
        public string PluginName {
            get {
                return this.pluginNameField;
            }
            set {
                this.pluginNameField = value;
            }
        }
        
        /// <summary>
        /// Filename of the plugin
        /// </summary>
        public string PluginFilename {
            get {
                return this.pluginFilenameField;
            }
            set {
                this.pluginFilenameField = value;
            }
        }
        
        /// <summary>
        /// Version of the plugin
        /// </summary>
        public string Version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }

        /// <summary>
        /// Indication if an update is required
        /// </summary>
        public bool HasUpdate {
            get {
                return this.hasUpdateField;
            }
            set {
                this.hasUpdateField = value;
            }
        }
        
        /// <summary>
        /// If hasUpdate is true, this is the newest version on the server
        /// </summary>
        public string NewestVersionOnServer {
            get {
                return this.newestVersionOnServerField;
            }
            set {
                this.newestVersionOnServerField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.8018")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="GalsavioLicenseServer")]
    [Serializable()]
    public class LicenseInformation {
        
        private string licenseKeyField;
        
        private string activationKeyField;

        /// <summary>
        /// Actual license key
        /// </summary>
        public string LicenseKey {
            get {
                return this.licenseKeyField;
            }
            set {
                this.licenseKeyField = value;
            }
        }
        
        /// <summary>
        /// Actual activation key
        /// </summary>
        public string ActivationKey {
            get {
                return this.activationKeyField;
            }
            set {
                this.activationKeyField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.8018")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="GalsavioLicenseServer")]
    [Serializable()]
    public class SerializableKeyValuePairOfStringString {
        
        private string keyField;
        
        private string valueField;
        
        /// <summary>
        /// Key
        /// </summary>
        public string Key {
            get {
                return this.keyField;
            }
            set {
                this.keyField = value;
            }
        }
        
        /// <summary>
        /// Value
        /// </summary>
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.8018")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="GalsavioLicenseServer")]
    [Serializable()]
    public class SerializableKeyValuePairOfStringArrayOfString {
        
        private string keyField;
        
        private string[] valueField;
        
        /// <summary>
        /// Key
        /// </summary>
        public string Key {
            get {
                return this.keyField;
            }
            set {
                this.keyField = value;
            }
        }
        
        /// <summary>
        /// Values
        /// </summary>
        public string[] Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
}
