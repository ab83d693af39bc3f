/*
 * Stores each resolved job's analytics JSON as its own file in a per-user local application data
 * folder, then uploads all stored files together as one batch. ReportUsage starts
 * ReportPendingJobLogs on a thread-pool task and does not wait for it. That method checks
 * connectivity with a ping, reads and parses every stored file, and wraps the records with the
 * user and environment signatures from CentralManager. It then sends the batch through
 * AnalyticsAPIReporter. The static constructor creates the folder before any member runs.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.EndpointManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pseudorandom.Common.CentralManagement
{
    internal static class UsageReporter 
    {
        private static readonly string _logDirectory;

        static UsageReporter()
        {
            // The folder is shared by every process of the same user, so all pending job files are
            // picked up together.
            _logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pseudorandom", "job_logs");
            if (!Directory.Exists(_logDirectory))
                Directory.CreateDirectory(_logDirectory);
        }

        public static void LogResolvedJob(Job job)
        {
            string analytics = job.GetAnalyticsJsonString();
            // The file is named after the job id, so logging the same job again replaces its
            // earlier record instead of adding a second one.
            string filePath = Path.Combine(_logDirectory, $"{job.Id}.json");
            File.WriteAllText(filePath, analytics);
        }

        public static void ReportUsage()
        {
            // Exceptions thrown inside the task do not reach the caller.
            System.Threading.Tasks.Task.Run(async () => await ReportPendingJobLogs());
        }

        public static async System.Threading.Tasks.Task ReportPendingJobLogs()
        {
            var _log = CentralManager.Instance.loggerFactory.CreateLogger("AnalyticsReporting.UsageReporter.ReportPendingJobLogs");

            // check for an internet connection
            if (!IsInternetAvailable())
            {
                _log.LogDebug("Cannot report usage with no internet connection available.");
                return;
            }

            // This snapshot of file names is used later for deletion, so files written after this
            // point are kept for a later report.
            var logFiles = Directory.GetFiles(_logDirectory, "*.json");
            if (logFiles.Length == 0)
                return;

            var jobDataList = logFiles
                .Select(file => 
                    {
                        try 
                        { 
                            return JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file));
                        }
                        catch (Exception ex) 
                        {
                            // An unreadable file is skipped here but is still in logFiles.
                            _log.LogError(ex, $"Error reading job log {file}: {ex.Message}");
                            return null;
                        } 
                    })
                .Where(job => job != null)
                .ToList();

            // When no file could be parsed, nothing is sent and every file stays on disk.
            if (jobDataList.Count == 0)
                return;

            // Without a complete payload nothing is sent and the files stay for the next report.
            var payload = PrepareUsageReportPayload(jobDataList);
            if (payload == null)
                return;

            // report usage to the analytics api
            bool sent = await AnalyticsAPIReporter.SendToApi(JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None), AnalyticsAPIReporter.reportJobRequestPath);

            if (sent)
            {
                try 
                {
                    // Every file found, including any that failed to parse, is removed. An
                    // exception stops the loop, and the remaining files are read again by the next
                    // report.
                    foreach (var logFile in logFiles) 
                    {
                        // Files are deleted only after a successful send, so records from a failed
                        // send are retried.
                        File.Delete(logFile); 
                        _log.LogTrace("Deleted log file: "+logFile);
                    }
                } catch (Exception ex) 
                { 
                    _log.LogError(ex, $"Error deleting job logs: {ex.Message}");
                }

                _log.LogDebug("Successfully reported usage data.");
            }
            else
            {
                _log.LogError("Failed to report usage data.");
            }

        }

        /// <summary>
        /// Prepares the usage report payload to deliver to the pseudorandom analytics api.
        /// </summary>
        /// <param name="jobDataList">List of job data dictionaries to be reported.</param>
        /// <returns>The prepared usage report payload as a JObject, or null if the request would be incomplete.</returns>
        public static JObject PrepareUsageReportPayload(List<Dictionary<string, object>> jobDataList)
        {
            // Both signatures come from CentralManager. If either is null, the method returns null
            // and no payload is sent.
            JObject userSignature = CentralManager.Instance.UserAPISignature;
            JObject envSignature = CentralManager.Instance.EnvironmentAPISignature;

            if (userSignature == null || envSignature == null)
            {
                return null;
            }

            // The date is in UTC with six fractional second digits and a literal +00 offset
            // suffix.
            return new JObject
            {
                ["date_reported"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffff+00"),
                ["jobs"] = JArray.FromObject(jobDataList),
                ["user_signature"] = userSignature,
                ["environment_signature"] = envSignature
            };
        }

        private static bool IsInternetAvailable()
        {
            try
            {
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    var reply = ping.Send(Properties.Settings.Default.UsageReporterPingHost, 3000); // Google's public DNS unless set otherwise
                    // A null reply or any status other than Success counts as no connection.
                    return reply != null && reply.Status == System.Net.NetworkInformation.IPStatus.Success;
                }
            }
            catch
            {
                // Any exception, such as a host that cannot be resolved, is treated as being
                // offline.
                return false;
            }
        }
    }
}
