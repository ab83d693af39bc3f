/*
 * Holds plugin-wide state as a singleton startup service. During startup it decrypts a config file
 * in the install directory to get the INTRA_API_SECRET_KEY value. It records licensing and
 * configuration checks in one shared PluginHealth and announces each change through
 * OnPropertyChanged. Licensing is set or cleared from outside through SetLicenseFromLease and
 * UnSetLicense, and IsReadyToRender turns true only once every logged check passes. Other members
 * build JSON signatures from the license, the OS identity and WMI hardware queries, and run a
 * factory reset that resets settings, clears library data and reinitializes every service through
 * a new StartupOrchestrator.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.LibraryManagement;
using Pseudorandom.Common.Properties;
using Rhino.PlugIns;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

#pragma warning disable CS0067 // The event is never used warning

namespace Pseudorandom.Common.CentralManagement
{
    public class CentralManager : BaseManagerSingleton<CentralManager>, IStartupService
    {
        public readonly ILoggerFactory loggerFactory;
        private readonly ILogger _log;

        private string _pluginInstallDirectory;
        private string _pluginVersion;
        public string PluginVersion
        {
            get => _pluginVersion;
            private set => _pluginVersion = value;
        }

        /// <summary>
        /// The instance must exist before leases are parsed, because
        /// PseudorandomLicense.FromLicenseLease reaches the logger factory through the singleton
        /// Instance.
        /// </summary>
        public static void Initialize(string pluginInstallDirectory, string pluginVersion, ILoggerFactory loggerFact)
        {
            Initialize(new CentralManager(pluginInstallDirectory, pluginVersion, loggerFact));
        }

        private PluginHealth _healthOfPlugin = new PluginHealth();

        /// <summary>
        /// The file name is combined with the install directory in DecryptConfigFile, so the file
        /// is looked up next to the plugin rather than in the working directory.
        /// </summary>
        private string _configFilename = "pseudorandom_config.dat";
        /// <summary>
        /// The key and IV strings become AES key and IV bytes through UTF-8. The IV must come out
        /// at 16 bytes. The key must come out at a length Aes accepts (16, 24 or 32 bytes), or the
        /// setter throws and decryption reports failure.
        /// </summary>
        private string _configEncryptionKey = "imposter_gadget!";
        private string _configInitVector = "gizmo_inspector!";

        protected CentralManager(string pluginInstallDirectory, string pluginVersion, ILoggerFactory loggerFact)
        {
            this.loggerFactory = loggerFact;
            _log = loggerFactory.CreateLogger<CentralManager>();
            _pluginInstallDirectory = pluginInstallDirectory;
            _pluginVersion = pluginVersion;
            // Seeding Licensing as failed makes the status UNHEALTHY rather than INITIALIZING from
            // the start, so IsReadyToRender stays false until a valid lease is registered.
            LogHealthTestResult("Licensing", false, "License not yet checked.");
            _userLicense = null;
        }

        private PseudorandomLicense? _userLicense;
        public PseudorandomLicense? UserLicense
        {
            get => _userLicense;
            private set => _userLicense = value;
        }

        // Centrally log plugin health checks
        private void LogHealthTestResult(string name, bool result, string message)
        {
            _healthOfPlugin.LogTestResult(name, result, message);
            OnPropertyChanged(nameof(HealthOfPlugin));
        }

        public PluginHealth HealthOfPlugin => _healthOfPlugin;
        public PluginHealth.HealthStatus HealthOfPluginStatus => _healthOfPlugin.Status;
        public string HealthOfPluginMessage => _healthOfPlugin.Message;

        /// <summary>
        /// Example: after construction and a successful InitializeService, Configuration passes but
        /// Licensing still fails, so this is false. After SetLicenseFromLease with a valid lease,
        /// both pass and it turns true.
        /// </summary>
        public bool IsReadyToRender => _healthOfPlugin.IsHealthy;

        // Service phase
        public StartupPhase Phase => StartupPhase.Foundation;

        /// <summary>
        /// Loads the configuration once during the Foundation phase. On failure it marks
        /// Configuration as failed and leaves IntraAPISecretKey null; nothing is thrown to the
        /// caller.
        /// </summary>
        public void InitializeService()
        {
            // Config decryption gets us INTRA_API_SECRET_KEY
            List<string> CONFIG_VARS_TO_EXTRACT = new() { "INTRA_API_SECRET_KEY" };
            var (isSuccess, jsonData) = DecryptConfigFile(
                CONFIG_VARS_TO_EXTRACT
                );

            if (isSuccess)
            {
                LogHealthTestResult("Configuration", true, "Configuration successful.");
                // Both null-forgiving operators hold here, because DecryptConfigFile returns true
                // only after copying every requested variable into the object.
                IntraAPISecretKey = jsonData!["INTRA_API_SECRET_KEY"]!.ToString();
            }
            else
            {
                LogHealthTestResult("Configuration", false, "Plugin could not be configured.");
                _log.LogCritical("Pseudorandom plugin error: Configuration file could not be loaded.");
                // Returning early skips the debug summary, and the failed Configuration entry
                // keeps IsReadyToRender false.
                return;
            }
            _log.LogDebug($"Health of plugin after configuration: {HealthOfPluginStatus}; {HealthOfPluginMessage}.");
            _log.LogDebug("CentralManager initialization completed");
        }

        // Called after ALL services are initialized - validate cross-service dependencies
        public void ActivateService()
        {
            // CentralManager has no cross-service dependencies to validate
            _log.LogDebug("CentralManager activation completed");
        }

        public void ShutdownService()
        {
            _log.LogDebug("CentralManager shutdown completed");
        }

        public JObject? UserAPISignature
        {
            get
            {
                // Without a registered license there is no signature at all, rather than one
                // holding only the OS fields.
                if (UserLicense == null)
                {
                    return null;
                }

                // Get username from operating system
                string osUsername = System.Environment.UserName;
                string osMachineName = System.Environment.MachineName;
                JObject licenseJson = UserLicense.ToJsonSignature();
                // ToJsonSignature builds a new JObject on each call, so adding the OS fields here
                // does not change the license itself.
                licenseJson["os_username"] = osUsername;
                licenseJson["os_machine_name"] = osMachineName;
                return licenseJson;
            }
        }

        public JObject EnvironmentAPISignature
        {
            get
            {
                string osVersion = System.Environment.OSVersion.ToString();
                string clrVersion = System.Environment.Version.ToString();
                // Each read of this property reruns all three WMI queries, so callers should not
                // read it in a tight loop.
                string graphicsCardInfo = GetGraphicsCardInfo();
                string totalRAM = GetTotalRAM();
                string processorInfo = GetProcessorInfo();
                string rhinoVersion = Rhino.RhinoApp.Version.ToString();

                return new JObject
                {
                    { "os_version", osVersion },
                    { "dotnet_version", clrVersion },
                    { "rhino_version", rhinoVersion },
                    { "plugin_version", _pluginVersion },
                    { "hardware_graphics", graphicsCardInfo },
                    { "hardware_ram", totalRAM },
                    { "hardware_processor", processorInfo }
                };
            }
        }

        private string GetGraphicsCardInfo()
        {
            // WMI is only queried on Windows; elsewhere this marker string is returned instead of
            // "Unknown".
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "Unknown: Non-Windows System";
            }

            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_VideoController"))
                {
                    List<string> videoCards = new();
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        videoCards.Add(obj["Name"].ToString());
                    }
                    // Several adapters are joined as "A, B". If the query returns no adapters, the
                    // result is an empty string rather than "Unknown".
                    return string.Join(", ", videoCards);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the query or from reading a Name value is logged and ends in
                // "Unknown", so the signature can always be built.
                _log.LogError(ex, "Error retrieving graphics card information.");
            }
            return "Unknown";
        }

        private string GetTotalRAM()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "Unknown: Non-Windows System";
            }

            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_PhysicalMemory"))
                {
                    List<string> memoryInfo = new();
                    double totalCapacity = 0;
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        // Capacity is reported per memory module in bytes, so the loop sums every
                        // installed module.
                        totalCapacity += Convert.ToDouble(obj["Capacity"]);
                    }
                    // Example: two modules of 8589934592 bytes give 17179869184 / 1073741824 =
                    // 16.00 GB. If no modules are returned, the result is "0.00 GB".
                    double ramInGB = totalCapacity / (1024 * 1024 * 1024);
                    memoryInfo.Add($"{ramInGB:F2} GB");
                    // The list only ever holds the one total, so the join returns that single
                    // entry unchanged.
                    return string.Join(", ", memoryInfo);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error retrieving total RAM information.");
            }
            return "Unknown";
        }

        private string GetProcessorInfo()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "Unknown: Non-Windows System";
            }

            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_Processor"))
                {
                    List<string> processors = new();
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        processors.Add(obj["Name"].ToString());
                    }
                    return string.Join(", ", processors);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error retrieving processor information.");
            }
            return "Unknown";
        }


        /// <summary>
        /// Stays null until InitializeService has decrypted the configuration successfully.
        /// </summary>
        public string? IntraAPISecretKey { get; private set; }

        public void SetLicenseFromLease(LicenseLease lease)
        {
            // A null result means the lease could not be parsed or its edition is unknown. Any
            // license registered earlier is replaced by null in that case too.
            UserLicense = PseudorandomLicense.FromLicenseLease(lease);
            if (UserLicense == null)
            {
                LogHealthTestResult("Licensing", false, "Attempted to register an invalid license.");
                _log.LogError("Attempted to register an invalid license."
                    + " Product: " + lease.ProductTitle
                    + " (" + lease.ProductId + ")"
                    + " Edition: '" + lease.ProductEdition
                    + "' User: " + lease.UserName
                    + " UserId: " + lease.UserId
                );
                return;
            }
            LogHealthTestResult("Licensing", true, "Plugin is licensed to " + UserLicense.UserName + ".");
            _log.LogDebug("Pseudorandom found a valid license."
                + " Product: " + UserLicense.ProductTitle
                + " (" + UserLicense.ProductId + ")"
                + " Edition: '" + UserLicense.Edition.ToString()
                + "' User: " + UserLicense.UserName
            );
            _log.LogDebug($"Health of plugin after SetLicenseInfo: {HealthOfPluginStatus}; {HealthOfPluginMessage}.");
        }
        public void UnSetLicense()
        {
            // Clearing the license also makes UserAPISignature return null and IsReadyToRender
            // false.
            UserLicense = null;
            LogHealthTestResult("Licensing", false, "Plugin is not licensed.");
            _log.LogCritical("Pseudorandom found no valid license. Central features of this plugin will not be available.");
        }

        /// <summary>
        /// Decrypts the AES-encrypted config file, parses it as JSON and returns only the requested
        /// variables. It is all-or-nothing: one missing variable, a read error, a decryption error
        /// or a parse error yields (false, null).
        /// </summary>
        private (bool, JObject?) DecryptConfigFile(List<string> variablesToExtract)
        {
            try
            {
                byte[] key = System.Text.Encoding.UTF8.GetBytes(_configEncryptionKey);
                byte[] iv = Encoding.UTF8.GetBytes(_configInitVector);

                // 16 bytes is the AES block size, which the IV must match.
                if (iv.Length != 16)
                {
                    throw new ArgumentException("Initialization vector (IV) must be 16 bytes long.");
                }

                byte[] decryptedBytes;
                string configFullFilename = Path.Combine(_pluginInstallDirectory, _configFilename);
                _log.LogDebug("Attempting to decrypt configuration file: " + configFullFilename + " from '" + _pluginInstallDirectory + "'");
                // FileMode.Open fails if the file is missing. A missing directory is handled by
                // its own catch below; a missing file falls through to the general catch.
                using (FileStream fsInput = new FileStream(configFullFilename, FileMode.Open, FileAccess.Read))
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;

                    // Aes.Create defaults to CBC mode with PKCS7 padding. A wrong key or a damaged
                    // file usually shows up as a padding error during CopyTo, which lands in the
                    // general catch.
                    using (CryptoStream csDecrypt = new CryptoStream(fsInput, aes.CreateDecryptor(aes.Key, aes.IV), CryptoStreamMode.Read))
                    using (MemoryStream msOutput = new MemoryStream())
                    {
                        csDecrypt.CopyTo(msOutput);
                        decryptedBytes = msOutput.ToArray();
                    }
                }

                // Deserialize JSON
                string decryptedJson = System.Text.Encoding.UTF8.GetString(decryptedBytes);
                JObject decryptedJsonData = JObject.Parse(decryptedJson);
                var filteredJsonData = new JObject();
                // Only the listed names are copied. Extra entries in the decrypted JSON never
                // leave this method.
                foreach (var variableName in variablesToExtract)
                {
                    if (decryptedJsonData.ContainsKey(variableName))
                    {
                        filteredJsonData[variableName] = decryptedJsonData[variableName];
                    }
                    else
                    {
                        _log.LogCritical("A configuration variable is missing.");
                        return (false, null);
                    }
                }
                return (true, filteredJsonData);
            }
            catch (DirectoryNotFoundException)
            {
                _log.LogTrace("_pluginInstallDirectory not found: " + _pluginInstallDirectory);
                _log.LogError("Configuration file not found. If you just ran this plugin for the first time, try restarting Rhino.");
                return (false, null);
            }
            catch (Exception e)
            {
                _log.LogError(e, "Configuration decryption error.");
                return (false, null);
            }
        }

        /// <summary>
        /// Errors from usage logging are logged and swallowed so that a finished job is not
        /// disturbed. ReportUsage below lets its exceptions reach the caller.
        /// </summary>
        public void LogResolvedJob(Job job)
        {
            try
            {
                UsageReporter.LogResolvedJob(job);
            }
            catch (Exception e)
            {
                _log.LogError(e, "Error occurred while logging resolved job.");
            }
        }
        public void ReportUsage()
        {
            UsageReporter.ReportUsage();
        }

        /// <summary>
        /// Performs a factory reset: clears all data, resets settings to defaults, and reinitializes everything.
        /// </summary>
        /// <returns>Number of settings that were detected as changed before reset</returns>
        public int PerformFactoryReset()
        {
            // The order matters: settings are reset first, then cached manager data is cleared,
            // and only then are services reinitialized, so they start from defaults. Any failure
            // is logged and rethrown, and the steps already done are not undone.
            _log.LogInformation("Starting factory reset and plugin reinitialization");

            try
            {
                _log.LogDebug("Resetting Settings.Default values");
                int changedSettingsCount = Settings.Default.ResetToDefaults();

                _log.LogDebug("Clearing manager data and caches");
                ClearManagerData();

                _log.LogDebug("Reinitializing all managers after factory reset");
                // The orchestrator receives this instance and is built anew for each reset.
                StartupOrchestrator orchestrator = new StartupOrchestrator(this, loggerFactory.CreateLogger<StartupOrchestrator>());
                bool reinitializeSucceeded = orchestrator.ReinitializeAllServices();
                if (!reinitializeSucceeded)
                {
                    throw new InvalidOperationException("Manager reinitialization failed during startup orchestration");
                }
                _log.LogInformation("Factory reset completed, plugin reinitialized");

                return changedSettingsCount;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Factory reset failed");
                throw;
            }
        }

        /// <summary>
        /// Clears all manager data and caches as part of factory reset.
        /// </summary>
        private void ClearManagerData()
        {
            try
            {
                // The library is only cleared when LibraryManager has been initialized, so a reset
                // before library startup skips this step instead of failing.
                if (LibraryManager.IsInitialized)
                {
                    _log.LogTrace("Clearing LibraryManager data");
                    LibraryManager.Instance.ClearLibraryDataForFactoryReset();
                }

                _log.LogDebug("Manager data clearing completed successfully");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to clear manager data");
                throw;
            }
        }
    }
}
