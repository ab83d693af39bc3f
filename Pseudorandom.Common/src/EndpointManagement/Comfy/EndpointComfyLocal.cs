/*
 * Describes a Comfy endpoint fixed to a local server address. It exports snapshots by writing
 * their serialized JSON to one file inside a subfolder of the system temp directory. The
 * constructor sets the default hostname and port, and ExportSnapshot depends on
 * VerifiedTempDirectory to create that subfolder first.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.SnapshotManagement;
using SkiaSharp;

namespace Pseudorandom.Common.EndpointManagement.Comfy
{
    /// <summary>
    /// A service for handling image import API endpoint and any necessary core API information.
    /// </summary>
    public class EndpointComfyLocal : EndpointBaseComfy
    {
        private static string defaultUrlHostname = "http://127.0.0.1";
        private static int defaultUrlPort = 8000;
        private static readonly string tempDirectoryName = "Calleria";
        /// <summary>
        /// Every export writes to this same file name, so each new export replaces the previous
        /// snapshot.
        /// </summary>
        private static readonly string tempFilename = "snapshot.json";

        public override string AuthToken { get; set; }

        /// <summary>
        /// The GUID is a constant, so every instance of this class reports the same ID.
        /// </summary>
        public override Guid ID { get; } = new Guid("CFC5597D-CCE7-4462-857E-1D411A513AB1");

        public override string Name { get; } = "Local GPU";

        public override string Description { get; } = "Renders on your local hardware. Requires compatible software locally-stored model files.";

        public EndpointComfyLocal()
        {
            _log = CentralManager.Instance.loggerFactory.CreateLogger<EndpointComfyLocal>();

            UrlHostname = defaultUrlHostname;
            UrlPort = defaultUrlPort;
        }

        internal override async Task<string> ExportSnapshot(Snapshot snapshot)
        {
            string directory = VerifiedTempDirectory();
            string filePath = Path.Combine(directory, tempFilename);

            string snapshotSerializedJSON = SnapshotSerializer.Serialize(snapshot);
            File.WriteAllText(filePath, snapshotSerializedJSON);

            // Returns the folder rather than filePath, so the caller receives the directory that
            // holds the snapshot file.
            return directory;
        }

        private static string VerifiedTempDirectory()
        {
            string tempPath = Path.GetTempPath();
            string tempDirectory = Path.Combine(tempPath, tempDirectoryName);
            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }
            return tempDirectory;
        }
    }
}
