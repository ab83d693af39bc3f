/*
 * Tests the usage and problem reports sent to the analytics service, as received by the fixture's
 * stub server, and how they fail when the service can't be reached. LogFinishedJob builds a
 * resolved job and logs it. Logged counts matching log entries while other threads may be adding
 * to the log. Commands return before their reports arrive, so requests and log entries are found
 * by polling with HostFixture.Until.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.Properties;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.Services.Stub;
using Rhino.Commands;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class ReportTests
    {
        private readonly HostFixture _host;
        public ReportTests(HostFixture host) { _host = host; }

        /// <summary>A finished job logged as the render loop logs it; returns its log file.</summary>
        private static string LogFinishedJob(out Job job)
        {
            SnapshotManager.Instance.CapturePackageFrom3dModel();
            var workflow = WorkflowSerializer.Deserialize(File.ReadAllText(ComfyRenderTests.LibraryFile("sdxl_depth_render")));
            // The job is marked resolved before it is logged; the returned path is where its log
            // file is expected under local application data.
            job = new Job(new EndpointPseudorandomCloud(), workflow, SnapshotManager.Instance.CurrentSnapshot, 3);
            job.SetStatus(JobStatus.Resolved, "Fetched results");
            CentralManager.Instance.LogResolvedJob(job);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pseudorandom", "job_logs", $"{job.Id}.json");
        }

        private static int Logged(string message)
        {
            while (true)
            {
                // Counts entries whose msg starts with the text; the loop retries with no delay or
                // limit until an export completes.
                try { return LogReporter.ExportAllLogsToJsonArray().Count(e => ((string)e["msg"]).StartsWith(message)); }
                catch (InvalidOperationException) { } // the log list was written meanwhile
            }
        }

        [Fact]
        public void FinishedJobLogIsSentWithTheUsageReport()
        {
            var file = LogFinishedJob(out var job);
            Assert.True(File.Exists(file));

            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomReportUsage").result);
            ReceivedRequest report = null;
            // The report is matched by the job id, since earlier tests may have sent reports of
            // their own.
            Assert.True(HostFixture.Until(() => (report = _host.Services.State.Received("/report_usage").FirstOrDefault(r => r.Body.ToString().Contains(job.Id.ToString()))) != null));
            Assert.Equal(200, report.StatusCode);
            Assert.True(report.SignatureValid);
            var sent = report.Body["jobs"].Single(j => (string)j["id"] == job.Id.ToString());
            Assert.True((bool)sent["is_successful"]);
            Assert.Equal("Pseudorandom Cloud", (string)sent["endpoint"]["name"]);
            Assert.Equal("user-1", (string)report.Body["user_signature"]["zoo_sub"]);
            // After a successful send the job's log file is removed; when the send fails it stays,
            // as the last test checks.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ProblemReportIsSentWithTheLogsWhenTheUserAgrees()
        {
            // Requests received before this test are skipped, so only the new report is checked.
            int before = _host.Services.State.Received("/report_error").Count;

            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomReportProblem", "yes").result);
            ReceivedRequest report = null;
            Assert.True(HostFixture.Until(() => (report = _host.Services.State.Received("/report_error").Skip(before).FirstOrDefault()) != null));
            Assert.Equal(200, report.StatusCode);
            Assert.True(report.SignatureValid);
            Assert.Equal("Problem Report", (string)report.Body["error"]["message"]);
            Assert.NotEmpty((JArray)report.Body["logs"]);
        }

        [Fact]
        public void ReportsFailWithoutBreakingTheCommandsWhenAnalyticsIsDown()
        {
            // A closed local port makes every analytics request fail to connect.
            Settings.Default["AnalyticsApiUrl"] = $"http://127.0.0.1:{ComfyRenderTests.ClosedPort()}/";
            try
            {
                // Baseline counts, because the log is shared with earlier tests.
                int usageFailures = Logged("Failed to report usage data."), networkErrors = Logged("A network error occurred while attempting to connect to Analytics API");
                var file = LogFinishedJob(out _);

                Assert.Equal(Result.Success, HostFixture.Run("PseudorandomReportUsage").result);
                Assert.True(HostFixture.Until(() => Logged("Failed to report usage data.") > usageFailures));
                // The failed usage report leaves the job's log file in place.
                Assert.True(File.Exists(file));
                Assert.Equal(Result.Success, HostFixture.Run("PseudorandomReportProblem", "yes").result);
                // The usage report's failure logged one network error already.
                Assert.True(HostFixture.Until(() => Logged("A network error occurred while attempting to connect to Analytics API") > networkErrors + 1));
            }
            finally
            {
                // Puts back the address the fixture started with.
                Settings.Default["AnalyticsApiUrl"] = _host.Addresses["AnalyticsApiUrl"];
            }
        }
    }
}
