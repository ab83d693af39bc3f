/*
 * Builds JSON error reports and log exports from the in-memory entries that PseudorandomLogger
 * collects. LoggerHelper names per-job loggers with a "job.<id>" category, and
 * ExportLogsRelevantToJobIdToJsonArray matches that category by suffix to pick out a job's
 * entries. The job export gathers the job's entries plus nearby, central-management and error
 * entries, removes repeats, sorts them newest first and writes them with LogEntryConverter's short
 * keys. PrepareErrorReportPayload wraps such an array with error text and the API signatures read
 * from CentralManager.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using Pseudorandom.Common;
using Pseudorandom.Common.CentralManagement;

namespace Pseudorandom.Common
{
    public static class LoggerHelper
    {
        /// <summary>
        /// The category must keep the job.{id} form, since the job export looks for it as a suffix.
        /// </summary>
        public static ILogger CreateLoggerWithJobId(Guid jobId)
        {
            return Pseudorandom.Common.CentralManagement.CentralManager.Instance.loggerFactory
                .CreateLogger($"job.{jobId}");
        }
    }

    public static class LogReporter
    {
        public static JObject PrepareErrorReportPayload(string errorMessage, string errorDetails, string errorContext, string userNotes = null, JArray logs = null)
        {
            var userApiSignature = Pseudorandom.Common.CentralManagement.CentralManager.Instance.UserAPISignature;
            var environmentApiSignature =
                Pseudorandom.Common.CentralManagement.CentralManager.Instance.EnvironmentAPISignature;
            // Without both signatures no payload is built, and callers get null instead of an
            // object.
            if (userApiSignature == null || environmentApiSignature == null)
            {
                return null;
            }

            // The report date is UTC with six fractional-second digits and a literal +00 suffix,
            // formatted with the invariant culture.
            return new JObject()
            {
                ["user_notes"] = userNotes,
                ["error"] = new JObject()
                {
                    ["context"] = errorContext,
                    ["message"] = errorMessage,
                    ["details"] = errorDetails
                },
                ["date_reported"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffff+00", CultureInfo.InvariantCulture),
                ["user_signature"] = userApiSignature,
                ["environment_signature"] = environmentApiSignature,
                ["logs"] = logs
            };
        }

        public static JArray ExportLogsRelevantToJobIdToJsonArray(string jobId, int bufferSeconds = 60)
        {
            var jobLoggerCategorySuffix = $"job.{jobId}";
            var jobLogs = PseudorandomLogger._logEntries
                .Where(entry => entry.Category.EndsWith(jobLoggerCategorySuffix))
                .ToList();

            // When this job has no entries there is no export at all, not even an empty array.
            if (jobLogs.Count == 0)
            {
                return null;
            }

            var earliestJobLogTimestamp = jobLogs.Min(entry => entry.Timestamp);

            // Window example: with the first job entry at 12:00:30 and bufferSeconds 60, entries
            // from 11:59:30 up to but not including 12:00:30 are kept, whatever their category.
            var preJobLogs = PseudorandomLogger._logEntries
                .Where(entry => entry.Timestamp >= earliestJobLogTimestamp.AddSeconds(-bufferSeconds) && entry.Timestamp < earliestJobLogTimestamp)
                .ToList();

            var centralManagementLogs = PseudorandomLogger._logEntries
                .Where(entry => entry.Category.Contains("CentralManagement"))
                .ToList();

            // Every entry at Error level or above in the whole list is added, not only this job's.
            var errorLogs = PseudorandomLogger._logEntries
                .Where(entry=> entry.LogLevel >= LogLevel.Error)
                .ToList();

            // Distinct compares by reference, since LogEntry does not override equality, so an
            // entry found by several filters appears only once.
            var relevantLogs = jobLogs
                .Concat(preJobLogs)
                .Concat(centralManagementLogs)
                .Concat(errorLogs)
                .Distinct()
                .OrderByDescending(entry => entry.Timestamp)
                .ToList();

            // Serializing and then parsing gives a JArray that uses the converter's short keys.
            string logsJson = JsonConvert.SerializeObject(relevantLogs, Formatting.None, new LogEntryConverter());
            return JArray.Parse(logsJson);
        }

        public static JArray ExportAllLogsToJsonArray()
        {
            var allLogs = PseudorandomLogger._logEntries
                .OrderByDescending(entry => entry.Timestamp)
                .ToList();

            // An empty log yields null rather than an empty array.
            if (allLogs.Count == 0)
            {
                return null;
            }

            string logsJson = JsonConvert.SerializeObject(allLogs, Formatting.None, new LogEntryConverter());
            return JArray.Parse(logsJson);
        }

        internal class LogEntryConverter : JsonConverter<PseudorandomLogger.LogEntry>
        {
            public override void WriteJson(JsonWriter writer, PseudorandomLogger.LogEntry value, JsonSerializer serializer)
            {
                var logObject = new JObject
                {
                    { "lvl", JToken.FromObject(value.LogLevel) },
                    { "cat", JToken.FromObject(value.Category) },
                    { "msg", JToken.FromObject(value.Message) },
                    { "tim", JToken.FromObject(value.Timestamp) }
                };

                // The exp key appears only when exception text was recorded.
                if (!string.IsNullOrEmpty(value.Exception))
                {
                    logObject.Add("exp", JToken.FromObject(value.Exception));
                }

                logObject.WriteTo(writer);
            }

            public override PseudorandomLogger.LogEntry ReadJson(JsonReader reader, Type objectType, PseudorandomLogger.LogEntry existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException(); // Reading log entries is not supported
            }
        }
    }
}
