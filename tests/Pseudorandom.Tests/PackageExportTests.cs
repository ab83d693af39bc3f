/*
 * Checks that rendering through the package-export endpoint writes the current snapshot as JSON
 * into its configured folder. The test points the endpoint at a fresh folder and renders. It then
 * loads the written file back and compares it with the live snapshot.
 */
using System.IO;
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
        public void RenderOnThePackageExportWritesTheSnapshotToTheExportFolder()
        {
            // The export path is a persisted setting, so the original is kept here and written
            // back and saved in the finally block.
            var saved = Settings.Default.EndpointPackageExportPath;
            var folder = Directory.CreateDirectory(Path.Combine(HostFixture.Home, "export")).FullName;
            try
            {
                ComfyRenderTests.UseEndpoint("Export_to_ComfyUI");
                ((EndpointBasePackageExporter)EndpointManager.Instance.ActiveEndpoint).PackageExportPath = folder;
                // Setting the path on the endpoint writes straight through to the stored setting.
                Assert.Equal(folder, Settings.Default.EndpointPackageExportPath);

                var job = ComfyRenderTests.Render();

                Assert.Equal(JobStatus.Resolved, job.Status);
                var snapshot = SnapshotManager.Instance.CurrentSnapshot;
                // Only the regional prompts and the depth-map width are compared, not the whole
                // snapshot.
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
