using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Pseudorandom.Common.EndpointManagement;

namespace Pseudorandom.Common
{
	/// <summary>
	/// Stores one JSON file per finished job under local app data and later sends them all in one
	/// signed POST.
	/// </summary>
	internal static class AnalyticsReporter
	{
		private static readonly string _logDirectory;

		// Constants
		private static string baseUrlAPI = "http://127.0.0.1:5000/";
		private static string reportJobReqPath = "/report_usage";

		// Static constructor
		static AnalyticsReporter()
		{
			// Runs once on first use; a failure creating the folder throws a type initializer
			// exception on every later access to this class.
			_logDirectory = Path.Combine
			(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"Pseudorandom",
				"job_logs"
			);
			if (!Directory.Exists(_logDirectory))
				Directory.CreateDirectory(_logDirectory);
		}

		/// <summary>
		///     Logs a resolved job to the log directory.
		/// </summary>
		/// <param name="job">Job to log.</param>
		public static void LogResolvedJob(Job job)
		{
			string serializedJob = job.GetAnalyticsJsonString();
			// File name is the job Id, so logging the same job twice overwrites its earlier file.
			string jobFilePath = Path.Combine(_logDirectory, $"{job.Id}.json");
			try
			{
				File.WriteAllText(jobFilePath, serializedJob);
			}
			catch (Exception)
			{
				// Fail silently
			}
		}

		/// <summary>
		///     Perform attempted send of job logs to the Pseudorandom API, after we've finished
		///     resolving jobs for the day. This method is not intended to be run in a real time environment
		///     because it processes all pending job reports in series.
		/// </summary>
		public static async Task ReportPendingJobLogs(JObject LicenseInfo, string pluginVersion, string IntraAPISecretKey)
		{
			// Get all .json files in the log directory
			string[] jobFiles = Directory.GetFiles(_logDirectory, "*.json");
			// Files that fail to read or parse become null and are filtered out, yet they are
			// still deleted below with the rest.
			if (jobFiles.Length == 0)
				return;

			// Deserialize and validate each log into a list of dictionaries with dynamic values
			List<Dictionary<string, object>> jobLogs = jobFiles
				.Select(file =>
				{
					try
					{
						var content = File.ReadAllText(file);
						return JsonConvert.DeserializeObject<Dictionary<string, object>>(content);
					}
					catch (Exception)
					{
						// If any exception occurs during file read or deserialization, return null
						return null;
					}
				})
				.Where(job => job != null)
				.ToList();
			// proceed only with non-empty list of job logs
			if (jobLogs.Count == 0)
				return;

			// Count the jobs with "is_successful" == true and the rest
			int jobCountSuccess = jobLogs.Count(job =>
				job.TryGetValue("is_successful", out var success) && success is bool && (bool)success);
			// Anything without a boolean true "is_successful" counts as a failure, including a
			// missing key or a string value.
			int jobCountFail = jobLogs.Count - jobCountSuccess;

			// Delete all .json files in the log directory regardless of success or failure
			try
			{
				// Deletion happens before sending, so if the POST fails these jobs are not resent;
				// a mid-loop error leaves the remaining files to be read again next time.
				foreach (string file in jobFiles)
					File.Delete(file);
			}
			catch (Exception)
			{
				// pass silently
			}

			// Add user license info to the job log container
			var dataPayload = new Dictionary<string, object>
			{
				{ "zoo_sub", LicenseInfo["zoo_sub"] },
				{ "zoo_user_name", LicenseInfo["zoo_user_name"] },
				{ "license", new Dictionary<string, object>
					{
						{ "zoo_product_id", LicenseInfo["zoo_product_id"] },
						{ "zoo_product_edition", LicenseInfo["zoo_product_edition"] }
					}
				},
				{ "date_reported", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffff+00") },
				{ "job_count_success", jobCountSuccess },
				{ "job_count_fail", jobCountFail },
				{ "jobs", jobLogs }
			};

			// Add environment
			var envInfo = GatherSystemAndRhinoInfo(pluginVersion);
			// Merges in the "environment" key; a same-named key from envInfo would overwrite the
			// payload value.
			foreach(var kvpair in envInfo)
				dataPayload[kvpair.Key] = kvpair.Value;

			// Serialize the container to a JSON string
			var jsonPayload = JsonConvert.SerializeObject(dataPayload, Newtonsoft.Json.Formatting.Indented);

			// Send the payload to the API
			await SendToApi(jsonPayload, IntraAPISecretKey);
		}

		/// <summary>
		///		Return dict of system info.
		/// </summary>
		private static Dictionary<string, object> GatherSystemAndRhinoInfo(string pluginVersion)
		{
			// Get user and machine information
			string username = Environment.UserName;
			string machineName = Environment.MachineName;

			// Get OS and .NET runtime versions
			string osVersion = Environment.OSVersion.ToString();
			string dotnetVersion = Environment.Version.ToString();

			// Get Rhino version
			string rhinoVersion = RhinoApp.Version.ToString();

			return new Dictionary<string, object>
			{
				{ "environment", new Dictionary<string, object>
					{
						{ "os_version", osVersion },
						{ "dotnet_version", dotnetVersion },
						{ "rhino_version", rhinoVersion },
						{ "pseudorandom_plugin_version", pluginVersion }
					}
				}
			};
		}

		/// <summary>
		///     Sends the JSON payload to an API endpoint via POST request, with HMAC signing.
		/// </summary>
		/// <param name="payloadJson">The JSON payload to send.</param>
		/// <param name="intraAPISecretKey">The secret key used for signing.</param>
		/// <returns>true if successful, false otherwise</returns>
		private static async Task<bool> SendToApi(string payloadJson, string intraAPISecretKey)
		{
			// Every error, including an HTTP failure, becomes false, which ReportPendingJobLogs
			// ignores.
			try
			{
				// Generate HMAC signature for the API request
				var signature = GenerateHmacSignature(payloadJson, intraAPISecretKey);

				// Add headers
				var headers = new Dictionary<string, string>
				{
						{ "X-Signature", signature },
				};
				// Define the API endpoint URL
				string apiUrl = AnalyticsReporter.baseUrlAPI + AnalyticsReporter.reportJobReqPath;

				// Create the HTTP request message
				using HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, apiUrl);

				// Add headers to the request message
				foreach (var header in headers)
				{
					// The signature covers the exact serialized string sent as the body, so the
					// body must not be re-serialized after signing.
					requestMessage.Headers.Add(header.Key, header.Value);
				}

				// Set the request content
				requestMessage.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");

				// Send the HTTP request
				using HttpClient client = new HttpClient();
				// A new HttpClient per call is disposed right after this single report.
				HttpResponseMessage response = await client.SendAsync(requestMessage);

				// Check the response status
				if (response.IsSuccessStatusCode)
				{
					// Report succeeded
					return true;
				}
				else
				{
					// Report failed
					return false;
				}
			}
			catch (Exception )
			{
				// Fail silently and likely do nothing about it.
				return false;
			}
		}

		/// <summary>
		///     Generates an HMAC signature using the specified key and payload.
		/// </summary>
		/// <param name="payload">The data to be signed.</param>
		/// <param name="secretKey">The secret key for HMAC.</param>
		/// <returns>The HMAC signature as a hex string.</returns>
		private static string GenerateHmacSignature(string payload, string secretKey)
		{
			// Create the HMAC instance using the secret key
			using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
			{
				// Compute the hash
				byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));

				// Convert the hash bytes to a hexadecimal string
				return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
			}
		}
	}
}
