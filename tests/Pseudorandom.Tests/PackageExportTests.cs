using System.IO;
using System.Threading.Tasks;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.EndpointManagement.PackageExport;
using Pseudorandom.Common.Properties;
using Pseudorandom.Common.SnapshotManagement;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class PackageExportTests
    {
        [Fact]
        public async Task PackageExportWritesTheSnapshotToTheExportFolder()
        {
            var saved = Settings.Default.EndpointPackageExportPath;
            var folder = Directory.CreateDirectory(Path.Combine(HostFixture.Home, "export")).FullName;
            try
            {
                var exporter = new EndpointComfyPackageExporter { PackageExportPath = folder };
                Assert.Equal(folder, Settings.Default.EndpointPackageExportPath);

                var (job, snapshot, statuses) = await ComfyRenderTests.RunJob(exporter, ComfyRenderTests.LibraryWorkflow("sdxl_depth_render"), 5);

                Assert.Equal(JobStatus.Resolved, job.Status);
                Assert.Contains(JobStatus.Running, statuses);
                var loaded = SnapshotManager.Instance.LoadSnapshotFromJSONFile(Path.Combine(folder, "pseudorandom_snapshot.json"));
                Assert.True(loaded.Success);
                Assert.Equal(snapshot.GetRegionalGuidanceTextPrompts(), loaded.Snapshot.GetRegionalGuidanceTextPrompts());
                Assert.Equal(snapshot.DepthMap.Width, loaded.Snapshot.DepthMap.Width);
            }
            finally
            {
                SnapshotManager.Instance.ClearSnapshot();
                Settings.Default.EndpointPackageExportPath = saved;
                Settings.Default.Save();
            }
        }
    }
}
