using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.PlugIns;
using Pseudorandom.Common.EndpointManagement;
using System.Threading.Tasks;

namespace Pseudorandom.Common
{
	/// <summary>
	/// Owns plug-in health, licence state and the config secret; health is only ready once both the
	/// "Configuration" and "Licensing" tests have passed.
	/// </summary>
	public class CentralManager : BaseManager
	{
		private string _configFilename = "pseudorandom_config.dat";
		private string _configEncryptionKey = "REPLACE_WITH_KEY";
		private string _configInitVector = "REPLACE_WITH_IV!";

		private string _pluginInstallDirectory;
		private bool _isLicensed;
		private bool _isConfigured;

		public string IntraAPISecretKey { get; private set; } // remote shared secret between Rhino plugins and Pseudorandom API

		private JObject _licenseInfo;
		public JObject LicenseInfo { get => _licenseInfo; }

		// Health test results and messages
		private PluginHealth _healthOfPlugin = new PluginHealth();

		// Method to add individual test results
		private void LogHealthTestResult(string name, bool result, string message)
		{
			_healthOfPlugin.LogTestResult(name, result, message);
			OnPropertyChanged("_healthOfPlugin");
		}

		// Aggregated health properties
		public PluginHealth.HealthStatus HealthOfPluginStatus => _healthOfPlugin.Status;
		public string HealthOfPluginMessage => _healthOfPlugin.Message;
		public bool IsReadyToRender => _healthOfPlugin.IsHealthy;

		// constructor
		public CentralManager(string pluginInstallDirectory)
		{
			// Initialize health tests
			LogHealthTestResult("Licensing", false, "License not yet checked.");
			_licenseInfo = null;
			_pluginInstallDirectory = pluginInstallDirectory;

			// Handle configuration
			List<String> extractableVarNames = new() { "INTRA_API_SECRET_KEY" };
			// On failure IntraAPISecretKey stays null and only the health entry and a Rhino
			// message report it; nothing throws out of the constructor.
			var (success, configInfo) = DecryptConfigFile(extractableVarNames);
			if(success)
			{
				_isConfigured = true;
				LogHealthTestResult("Configuration", true, $"Configuration successful.");
				// Safe to index because DecryptConfigFile only returns success when every
				// requested name was present.
				IntraAPISecretKey = configInfo["INTRA_API_SECRET_KEY"].ToString();
			}
			else
			{
				_isConfigured = false;
				LogHealthTestResult("Configuration", false, $"Plugin could not be configured.");
				RhinoApp.WriteLine("Pseudorandom plugin error: Configuration file could not be loaded.");
			}
		}

		// method to decrypt config file and return requested variables
		public (bool, JObject) DecryptConfigFile(List<String> variablesToExtract)
		{
			try
			{
				// Convert the key and IV to byte arrays
				byte[] key = Encoding.UTF8.GetBytes(_configEncryptionKey);
				// Both key and IV come from UTF-8 bytes of strings, so multibyte characters change
				// their byte length; the IV must come out at exactly 16 bytes, and AES rejects a
				// key that is not 16, 24 or 32 bytes.
				byte[] iv = Encoding.UTF8.GetBytes(_configInitVector);

				// Ensure sufficient IV length
				if (iv.Length != 16)
					throw new ArgumentException("Initialization vector (IV) must be 16 bytes long.");

				// Decrypt the data
				byte[] decryptedData;
				// Any failure here (missing file, wrong key, bad padding, bad JSON) lands in the
				// catch and is reported as (false, null).
				using (FileStream fsDecrypt = new FileStream(Path.Combine(_pluginInstallDirectory, _configFilename), FileMode.Open, FileAccess.Read))
				{
					using (Aes aesAlg = Aes.Create())
					{
						aesAlg.Key = key;
						aesAlg.IV = iv;
						using (CryptoStream csDecrypt = new CryptoStream(fsDecrypt, aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV), CryptoStreamMode.Read))
						{
							using (MemoryStream msDecrypt = new MemoryStream())
							{
								csDecrypt.CopyTo(msDecrypt);
								decryptedData = msDecrypt.ToArray();
							}
						}
					}
				}

				// Convert decrypted bytes back to a string and then to a JObject
				JObject decryptedObject = JObject.Parse(Encoding.UTF8.GetString(decryptedData));

				// Initialize the result JObject
				JObject result = new JObject();

				// Verify each variable in the list is in the file
				foreach (string variable in variablesToExtract)
				{
					// All-or-nothing: one missing variable fails the whole extraction, even if
					// others were found.
					if (decryptedObject.ContainsKey(variable))
						result[variable] = decryptedObject[variable];
					else
					{
						RhinoApp.WriteLine($"Pseudorandom configuration variable missing: {variable}");
						return (false, null);
					}
				}
				return (true, result);
			}
			catch (Exception ex)
			{
				RhinoApp.WriteLine($"Pseudorandom configuration decryption error: {ex.Message}");
				return (false, null);
			}
		}

		// method to set the license info
		public void SetLicenseInfo(LicenseLease lease)
		{
			// Keys here are read back by AnalyticsReporter.ReportPendingJobLogs; renaming one
			// breaks the usage payload.
			_licenseInfo = new()
			{
				["zoo_product_title"] = lease.ProductTitle,
				["zoo_product_id"] = lease.ProductId,
				["zoo_product_edition"] = lease.ProductEdition,
				["zoo_sub"] = lease.UserId,
				["zoo_user_name"] = lease.UserName
			};
			_isLicensed = true;
			LogHealthTestResult("Licensing", true, $"Plugin is licensed to {lease.UserName}.");
		}

		// method to unset the license info
		public void UnSetLicenseInfo()
		{
			// Clears the licence info, so a later ReportUsage would pass null LicenseInfo into the
			// reporter.
			_isLicensed = false;
			_licenseInfo = null;
			LogHealthTestResult("Licensing", false, $"Plugin is not licensed.");
			RhinoApp.WriteLine("Pseudorandom found no valid license.\n\tCentral features of this plugin are not available without a license.");
		}

		// log resolved job to file
		public void LogResolvedJob(Job job)
		{
			AnalyticsReporter.LogResolvedJob(job);
		}

		// method to trigger report of usage
		public void ReportUsage(string pluginVersion)
		{
			try
			{
				// Fire-and-forget on the thread pool so reporting never blocks Rhino; all
				// exceptions are swallowed and the caller never learns the outcome.
				_ = Task.Run(async () =>
				{
					try
					{
						await AnalyticsReporter.ReportPendingJobLogs(LicenseInfo, pluginVersion, IntraAPISecretKey);
					}
					catch (Exception)
					{
						// We just do nothing upon failure to report usage.
					}
				});
			}
			catch (Exception)
			{
				// We just do nothing upon failure to report usage.
			}
		}
	}
}
