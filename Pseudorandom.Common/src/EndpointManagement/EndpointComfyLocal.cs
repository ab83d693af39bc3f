/*
 * Renders on a Comfy server on the local machine at a fixed loopback host and port 8000, and saves
 * none of these to settings. Each export serializes the spatial package into one fixed file inside
 * a temp subdirectory and returns that directory's path, which the base class passes to the
 * workflow template. AuthToken is never set here, so it stays null and the base class clears the
 * bearer header before each request.
 */
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.Properties;
using Pseudorandom.Common.SpatialPackageManagement;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Pseudorandom.Common.EndpointManagement
{
    /// <summary>
    /// An endpoint which uses the standard Comfy Desktop install on port 8000 to render.
    /// </summary>
    public class EndpointComfyLocal : EndpointBaseComfy
    {
        static string defaultUrlHostname = "http://127.0.0.1";
        static int defaultUrlPort = 8000;
        static readonly string tempDirectoryName = "Pseudorandom";
        static readonly string tempFilename = "spatial_package.json";




        public override Guid ID => new Guid("CFC5597D-CCE7-4462-857E-1D411A513AB1");
        public override string Name => "Local Server";
        public override string Description => "Renders on a local server running Comfy UI.";
        public override string AuthToken { get; set; }

        public EndpointComfyLocal()
        {
            _log = CentralManager.Instance.loggerFactory.CreateLogger<EndpointComfyLocal>();

            UrlHostname = defaultUrlHostname;
            UrlPort = defaultUrlPort;
        }

        internal override async Task<string> ExportSpatialPackage(SpatialPackage spatialPackage)
        {
            // The file always has the same name, so each export overwrites the previous one; the
            // directory, not the file path, is returned.
            var tempDirPath = VerifiedTempDirectory();
            var tempFilePath = Path.Combine(tempDirPath, tempFilename);
            var packageJson = SpatialPackageManagement.SpatialPackageSerializer.Serialize(spatialPackage);
            // The write is synchronous, so the file is complete before the returned task finishes.
            File.WriteAllText(tempFilePath, packageJson);

            return tempDirPath;
        }

        /// <summary>
        /// Verifies that the temporary directory exists, creating it if needed.
        /// </summary>
        /// <returns>The path of the temporary directory.</returns>
        private static string VerifiedTempDirectory()
        {
            var tempDirectory = Path.Combine(Path.GetTempPath(), tempDirectoryName);
            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }

            return tempDirectory;
        }
    }
}
