/*
 * Connects to a Comfy server that the user runs remotely. Its hostname, port and bearer token are
 * read from application settings when it is built, and every change is written back to settings.
 * The base class sends its requests to the resulting UrlAPI with that token. Before each render,
 * the base payload builder calls ExportSpatialPackage, which serializes the spatial package,
 * uploads it with an HTTP PUT under a new GUID file name, and returns the uploaded URL for the
 * workflow template. A failed upload throws, so payload preparation stops instead of going on
 * without a package location.
 */
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.Properties;
using Pseudorandom.Common.SpatialPackageManagement;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Pseudorandom.Common.EndpointManagement
{
    /// <summary>
    /// An endpoint which interacts with a pre-existing Comfy UI server hosted remotely.
    /// </summary>
    public class EndpointComfyCustom : EndpointBaseComfy
    {
        /// <summary>
        /// The publicly writable bucket URL for Spatial Packages.
        /// </summary>
        static string spatialPackageBucketBaseUrl = "https://upload-bucket.example/";

        static string defaultUrlHostname = "https://your-custom-server.com";
        static int defaultUrlPort = 8000;
        static string defaultAuthToken = "secret-token";

        public override Guid ID => new Guid("CFC5597D-CCE7-4462-857E-1D411A513AA7");
        public override string Name => "Custom Server";
        public override string Description => "Renders on a user-managed remote server running Comfy UI.";

        private string _authToken;
        public override string AuthToken
        {
            get { return _authToken; }
            set
            {
                // Only a changed value is stored and saved, so assigning the same token again
                // neither raises PropertyChanged nor writes settings.
                if (_authToken != value)
                {
                    _authToken = value;
                    OnPropertyChanged(nameof(AuthToken));
                    Pseudorandom.Common.Properties.Settings.Default.EndpointComfyCustomAuthToken = value;
                    Pseudorandom.Common.Properties.Settings.Default.Save();
                }
            }
        }

        public override string UrlHostname
        {
            get { return _urlHostname; }
            set
            {
                if (_urlHostname != value)
                {
                    // The comparison above runs before trimming, so a trailing slash is removed
                    // before the value is stored and saved; "host/" becomes "host", and UrlAPI
                    // then gives "host:8000" instead of "host/:8000".
                    if (value.EndsWith("/"))
                    {
                        value = value.TrimEnd('/');
                    }
                    _urlHostname = value;
                    OnPropertyChanged(nameof(UrlAPI));
                    Pseudorandom.Common.Properties.Settings.Default.EndpointComfyCustomUrlHostname = value;
                    Pseudorandom.Common.Properties.Settings.Default.Save();
                }
            }
        }

        public override int UrlPort
        {
            get { return _urlPort; }
            set
            {
                if (_urlPort != value)
                {
                    _urlPort = value;
                    // The notification names UrlAPI, the URL built from hostname and port, rather
                    // than UrlPort itself.
                    OnPropertyChanged(nameof(UrlAPI));
                    Pseudorandom.Common.Properties.Settings.Default.EndpointComfyCustomUrlPort = value;
                    Pseudorandom.Common.Properties.Settings.Default.Save();
                }
            }
        }

        public EndpointComfyCustom()
        {
            _log = CentralManager.Instance.loggerFactory.CreateLogger<EndpointComfyCustom>();

            string hostname = Pseudorandom.Common.Properties.Settings.Default.EndpointComfyCustomUrlHostname;
            if (!string.IsNullOrEmpty(hostname))
            {
                UrlHostname = hostname;
            }
            else
            {
                // A null or empty stored hostname falls back to the default, and because the
                // setter saves, the default is then written into settings as well.
                UrlHostname = defaultUrlHostname;
            }

            int port = Pseudorandom.Common.Properties.Settings.Default.EndpointComfyCustomUrlPort;
            // Any stored port of -1 or higher is kept, including 0 and -1, for which UrlAPI leaves
            // out the port and uses only the hostname; only values below -1 fall back to the
            // default, so -2 becomes 8000.
            if (port >= -1)
            {
                UrlPort = port;
            }
            else
            {
                UrlPort = defaultUrlPort;
            }

            var auth = Pseudorandom.Common.Properties.Settings.Default.EndpointComfyCustomAuthToken;
            // A null or empty stored token falls back to the default, so after construction
            // AuthToken is non-null and the base class attaches a bearer header to its requests.
            if (!string.IsNullOrEmpty(auth))
            {
                AuthToken = auth;
            }
            else
            {
                AuthToken = defaultAuthToken;
            }
        }

        /// <summary>
        /// Asynchronously creates a JSON file containing the provided content in a remote bucket.
        /// </summary>
        /// <param name="jsonContent">The JSON content to be written to the file.</param>
        /// <returns>The URL of the created file.</returns>
        private static async Task<string> CreateJSONFileInS3Bucket(string jsonContent)
        {
            // A new GUID for each upload gives every package its own object name, so one render's
            // upload does not replace another's.
            string fileName = $"{Guid.NewGuid()}.json";
            string fullPath = Path.Combine(spatialPackageBucketBaseUrl, fileName);

            // This separate client carries none of the shared client's default headers, so the
            // Comfy server's bearer token is not sent to the bucket.
            HttpClient httpClient = new HttpClient();
            StringContent content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            HttpResponseMessage response = await httpClient.PutAsync(fullPath, content);

            // Check for success
            if (response.IsSuccessStatusCode)
            {
                // This URL is what the workflow template receives as the package location.
                return fullPath;
            }

            // On failure, an error is raised so that no missing package location goes on to the
            // workflow template.
            throw new HttpRequestException($"Spatial package upload failed with status {(int)response.StatusCode}.");
        }

        internal override async Task<string> ExportSpatialPackage(SpatialPackage spatialPackage)
        {
            var packageJson = SpatialPackageManagement.SpatialPackageSerializer.Serialize(spatialPackage);
            return await CreateJSONFileInS3Bucket(packageJson);
        }
    }
}
