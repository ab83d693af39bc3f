using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.CentralManagement;

namespace Pseudorandom.Common.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.11.0.0")]
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Resets all properties in this Settings instance to their default values as defined in the .settings file.
        /// Uses reflection to iterate over all properties and set them back to their factory defaults.
        /// </summary>
        /// <remarks>
        /// This method saves the settings after resetting.
        /// </remarks>
        internal int ResetToDefaults()
        {
            var log = CentralManager.Instance?.loggerFactory?.CreateLogger<Settings>();
            log?.LogDebug("Starting Settings.Default factory reset");
            
            try
            {
                var properties = typeof(Settings).GetProperties();
                var resetCount = 0;
                
                foreach (var property in properties)
                {
                    if (property.CanWrite && property.CanRead && property.Name != "Default")
                    {
                        var defaultAttr = property.GetCustomAttribute<global::System.Configuration.DefaultSettingValueAttribute>();
                        if (defaultAttr != null)
                        {
                            try
                            {
                                var defaultValue = ConvertDefaultValue(defaultAttr.Value, property.PropertyType);
                                var currentValue = property.GetValue(this);
                                
                                // Only set if different to minimize change notifications
                                if (!object.Equals(currentValue, defaultValue))
                                {
                                    property.SetValue(this, defaultValue);
                                    resetCount++;
                                    log?.LogTrace("Reset {PropertyName} from '{CurrentValue}' to '{DefaultValue}'", 
                                        property.Name, currentValue, defaultValue);
                                }
                            }
                            catch (Exception propEx)
                            {
                                log?.LogWarning(propEx, "Failed to reset property {PropertyName}", property.Name);
                            }
                        }
                    }
                }
                
                // Save the reset settings
                this.Save();
                log?.LogDebug("Successfully reset {ResetCount} settings to defaults", resetCount);
                
                return resetCount;
            }
            catch (Exception ex)
            {
                log?.LogError(ex, "Failed to reset settings to defaults");
                throw;
            }
        }
        
        /// <summary>
        /// Converts a default value string to the appropriate type for the property.
        /// </summary>
        /// <param name="defaultValue">The string representation of the default value</param>
        /// <param name="targetType">The target property type</param>
        /// <returns>The converted default value</returns>
        private object ConvertDefaultValue(string defaultValue, Type targetType)
        {
            if (string.IsNullOrEmpty(defaultValue))
            {
                // Return appropriate defaults for common types
                if (targetType == typeof(string))
                    return "";
                if (targetType.IsValueType)
                    return Activator.CreateInstance(targetType);
                return null;
            }
            
            // Handle GUID specially since it's not directly convertible from string in ChangeType
            if (targetType == typeof(Guid))
            {
                return Guid.Parse(defaultValue);
            }
            
            return Convert.ChangeType(defaultValue, targetType);
        }
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EndpointPackageExportPath {
            get {
                return ((string)(this["EndpointPackageExportPath"]));
            }
            set {
                this["EndpointPackageExportPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid ActiveEndpointGuid {
            get {
                return ((global::System.Guid)(this["ActiveEndpointGuid"]));
            }
            set {
                this["ActiveEndpointGuid"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ResultPath {
            get {
                return ((string)(this["ResultPath"]));
            }
            set {
                this["ResultPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SeedMode {
            get {
                return ((int)(this["SeedMode"]));
            }
            set {
                this["SeedMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CustomEndpointsJson {
            get {
                return ((string)(this["CustomEndpointsJson"]));
            }
            set {
                this["CustomEndpointsJson"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string GitHubPersonalAccessToken {
            get {
                return ((string)(this["GitHubPersonalAccessToken"]));
            }
            set {
                this["GitHubPersonalAccessToken"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8.8.8.8")]
        public string UsageReporterPingHost {
            get {
                return ((string)(this["UsageReporterPingHost"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://snapshot-storage.example/")]
        public string CustomEndpointSnapshotBucketBaseUrl {
            get {
                return ((string)(this["CustomEndpointSnapshotBucketBaseUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api.github.com")]
        public string GitHubApiBaseUrl {
            get {
                return ((string)(this["GitHubApiBaseUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://cloudengine.example")]
        public string CloudEngineApiUrl {
            get {
                return ((string)(this["CloudEngineApiUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://snapshot-bucket.example/")]
        public string CloudSnapshotBucketUrl {
            get {
                return ((string)(this["CloudSnapshotBucketUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://analytics.example/")]
        public string AnalyticsApiUrl {
            get {
                return ((string)(this["AnalyticsApiUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://upload-bucket.example/")]
        public string UploadBucketUrl {
            get {
                return ((string)(this["UploadBucketUrl"]));
            }
        }
    }
}
