/*
 * Takes a custom Comfy endpoint through its whole life against the fixture's loopback server.
 * Creation is refused under a consumer lease and for a bad host, bad port or closed port. The
 * created endpoint renders with its bearer token and a snapshot URL in the storage bucket. A local
 * endpoint rendering afterwards sends no token. The endpoint is then updated, reloaded from
 * settings and removed. The saved endpoint settings and the enterprise lease are restored in
 * finally, and the endpoints are reloaded from settings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.Properties;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class CustomEndpointTests
    {
        private readonly HostFixture _host;
        public CustomEndpointTests(HostFixture host) { _host = host; }

        [Fact]
        public async Task CustomEndpointsAreValidatedTestedSavedLoadedBackAndRenderThroughTheServer()
        {
            var manager = EndpointManager.Instance;
            int port = _host.Services.Port;
            // The saved JSON is restored in finally and then reloaded, so the in-memory list
            // matches what other tests expect.
            var savedJson = Settings.Default.CustomEndpointsJson;
            try
            {
                CentralManager.Instance.SetLicenseFromLease(HostFixture.TestLease("CONSUMER"));
                // The licence check comes before any validation, because the arguments here are
                // otherwise valid.
                Assert.Equal("Enterprise license required for custom endpoint operations",
                    (await manager.CreateComfyCustomEndpointWithValidation("Studio", "127.0.0.1", port)).Message);
                CentralManager.Instance.SetLicenseFromLease(HostFixture.TestLease("ENTERPRISE"));

                // Both the hostname error and the port error appear in one message, joined by ";
                // ", so validation reports every failure rather than stopping at the first.
                Assert.Equal("URL hostname is not a valid URL format (must be a valid hostname, IP address, or URL starting with http:// or https://); Port must be between 1 and 65535",
                    (await manager.CreateComfyCustomEndpointWithValidation("Studio", "not a host", 70000)).Message);
                Assert.StartsWith("Connection test failed: Connection refused.",
                    (await manager.CreateComfyCustomEndpointWithValidation("Studio", "127.0.0.1", ComfyRenderTests.ClosedPort())).Message);

                var (created, endpoint, _) = await manager.CreateComfyCustomEndpointWithValidation("Studio", "127.0.0.1", port, "studio-token-1");
                Assert.True(created);
                Assert.Equal("http://127.0.0.1", endpoint.UrlHostname);
                Assert.Contains("Studio", manager.AvailableEndpointNames);
                // Names are compared without regard to case, so "studio" clashes with "Studio".
                Assert.Equal("An endpoint with this name already exists",
                    (await manager.CreateComfyCustomEndpointWithValidation("studio", "127.0.0.1", port)).Message);

                // A render through it: the snapshot goes to the bucket, the workflow names it there.
                ComfyRenderTests.UseEndpoint("Studio");
                ComfyRenderTests.UseWorkflow("sdxl_depth_render");
                Assert.Equal(JobStatus.Resolved, ComfyRenderTests.Render().Status);
                var posted = _host.Services.State.Received("/prompt").Last(r => r.Method == "POST");
                Assert.Equal("Bearer studio-token-1", posted.Headers["Authorization"]);
                var url = posted.Body["prompt"]["1"]["inputs"]["snapshot_path"].ToString();
                // A custom endpoint gets a URL under the storage bucket, not a local folder as the
                // local endpoint does. The bucket is keyed by that URL's absolute path.
                Assert.StartsWith(_host.Services.BaseUrl + "/snapshot-storage/", url);
                Assert.True(_host.Services.State.Bucket.ContainsKey(new Uri(url).AbsolutePath));

                // The local endpoint that renders next sends none of the custom endpoint's token.
                ComfyRenderTests.UseLocalServer(port);
                Assert.Equal(JobStatus.Resolved, ComfyRenderTests.Render().Status);
                Assert.DoesNotContain("Authorization", _host.Services.State.Received("/prompt").Last(r => r.Method == "POST").Headers.Keys);

                // The update is checked after reloading from settings, which proves it was saved
                // and not only changed in memory. Single also requires that this is the only
                // custom endpoint.
                Assert.True((await manager.UpdateComfyCustomEndpointWithValidation(endpoint.ID, "Studio B", "127.0.0.1", port, "studio-token-2")).Success);
                manager.LoadCustomEndpoints();
                var loaded = manager.CustomEndpoints.Single();
                Assert.Equal((endpoint.ID, "Studio B", "http://127.0.0.1", port, "studio-token-2"),
                    (loaded.ID, loaded.UserDefinedName, loaded.UrlHostname, loaded.UrlPort, loaded.AuthToken));

                // Removal is checked the same way: once reloaded from settings, the list is empty.
                Assert.True(manager.RemoveCustomEndpoint(endpoint.ID));
                manager.LoadCustomEndpoints();
                Assert.Empty(manager.CustomEndpoints);
            }
            finally
            {
                CentralManager.Instance.SetLicenseFromLease(HostFixture.TestLease("ENTERPRISE"));
                Settings.Default.CustomEndpointsJson = savedJson;
                manager.LoadCustomEndpoints();
            }
        }
    }
}
