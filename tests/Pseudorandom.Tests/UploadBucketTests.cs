/*
 * Runs the test upload command in the host and reads the URL it prints. It then checks that the
 * URL lies under the fixture's upload bucket and that the stored bytes decode to the expected JSON
 * text.
 */
using System.Linq;
using System.Text;
using Rhino.Commands;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class UploadBucketTests
    {
        private readonly HostFixture _host;
        public UploadBucketTests(HostFixture host) { _host = host; }

        [Fact]
        public void TestUploadPutsTheFileInTheUploadBucket()
        {
            var (result, output) = HostFixture.Run("PseudorandomTestS3Upload");
            Assert.Equal(Result.Success, result);
            // Exactly one output line must start with the prefix, or Single throws; Trim drops any
            // trailing '\r' left by splitting on '\n'.
            var url = output.Split('\n').Single(l => l.StartsWith("File uploaded to: ")).Substring("File uploaded to: ".Length).Trim();
            Assert.StartsWith(_host.Services.BaseUrl + "/upload-bucket/", url);
            // Stored objects are keyed by the URL's path, so a URL ending in
            // "/upload-bucket/a.json" is looked up as "/upload-bucket/a.json" when the base URL
            // has no path of its own.
            var stored = _host.Services.State.Bucket[new System.Uri(url).AbsolutePath];
            Assert.Equal("hey, it worked. there's json here!", Encoding.UTF8.GetString(stored.Data));
        }
    }
}
