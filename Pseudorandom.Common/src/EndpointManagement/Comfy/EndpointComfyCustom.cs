using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.SnapshotManagement;
using SkiaSharp;

namespace Pseudorandom.Common.EndpointManagement.Comfy
{
    /// <summary>
    /// ComfyUI endpoint for connecting to user-managed remote servers.
    /// Uses URL/port configuration instead of access keys.
    /// </summary>
    public class EndpointComfyCustom : EndpointBaseComfy
    {
        /// <summary>
        /// Set only in the constructors, so an endpoint keeps the same ID through a serialize and
        /// deserialize round trip.
        /// </summary>
        private readonly Guid _id;
        private string _userDefinedName;

        private string _authToken;

        // Default values for new custom endpoints
        private static string defaultUrlHostname = "https://your-custom-server.com";
        private static int defaultUrlPort = 8000;
        private static string defaultAuthToken = "secret-token";

        /// <summary>
        /// Unique identifier for this endpoint
        /// </summary>
        public override Guid ID => _id;

        /// <summary>
        /// User-defined display name for this endpoint
        /// </summary>
        public string UserDefinedName
        {
            get => _userDefinedName;
            set
            {
                // Change events fire only when the value actually changes, so rebinding the same
                // name does not notify the UI.
                if (_userDefinedName != value)
                {
                    _userDefinedName = value;
                    this.OnPropertyChanged(nameof(UserDefinedName));
                    // Name is derived from UserDefinedName, so anything bound to Name must be told
                    // separately.
                    this.OnPropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// Display name is the user-defined name, or fallback if empty
        /// </summary>
        public override string Name
        {
            get
            {
                // Null or empty falls back to "Custom Server"; a whitespace-only name is returned
                // as it is.
                if (string.IsNullOrEmpty(this.UserDefinedName))
                {
                    return "Custom Server";
                }
                return this.UserDefinedName;
            }
        }

        /// <summary>
        /// Validates the current configuration using the shared validator
        /// </summary>
        public (bool isValid, List<string> errors) ValidateConfiguration()
        {
            // Uses the shared validator so the UI and stored endpoints apply the same rules; every
            // error is returned, not just the first.
            return ComfyCustomEndpointConfigValidator.ValidateConfiguration(
                this.UserDefinedName,
                this.UrlHostname,
                this.UrlPort,
                this.AuthToken
            );
        }

        /// <summary>
        /// Tests the current endpoint configuration
        /// </summary>
        /// <returns>A task that returns the connection test result</returns>
        public async Task<ComfyConnectionTestResult> TestCurrentConfiguration()
        {
            // The UI variant uses a 10-second timeout and never changes this endpoint's ping
            // state.
            return await ComfyEndpointTester.TestForUI(
                this.UrlHostname,
                this.UrlPort,
                this.AuthToken,
                _log
            );
        }

        /// <summary>
        /// Checks if the configuration is complete (all required fields filled)
        /// </summary>
        public bool IsConfigurationComplete =>
            !string.IsNullOrWhiteSpace(UserDefinedName) &&
            !string.IsNullOrWhiteSpace(this.UrlHostname) &&
            this.UrlPort > 0;

        public override string AuthToken
        {
            get
            {
                return _authToken;
            }
            set
            {
                // Raises the change event only when the token differs from the current one.
                if (_authToken != value)
                {
                    _authToken = value;
                    this.OnPropertyChanged("AuthToken");
                }
            }
        }

        public override string UrlHostname
        {
            get
            {
                return this._urlHostname;
            }
            set
            {
                // The comparison uses the untrimmed input, so setting "host/" when "host" is
                // stored still stores "host" and raises the event again. A null value that differs
                // from the stored one throws on EndsWith.
                if (this._urlHostname != value)
                {
                    // If the input is terminated in a slash, remove it
                    // If the user tries to save a URL endpoint like 127.0.0.1:8000/
                    // it should simply save as 127.0.0.1:8000
                    if (value.EndsWith("/"))
                    {
                        // TrimEnd removes every trailing slash, so "host:8000//" becomes
                        // "host:8000".
                        value = value.TrimEnd('/');
                    }

                    this._urlHostname = value;
                    // Notifies UrlAPI rather than UrlHostname, because bindings read the composed
                    // URL.
                    this.OnPropertyChanged(nameof(this.UrlAPI));
                }
            }
        }

        public override int UrlPort
        {
            get
            {
                return this._urlPort;
            }
            set
            {
                if (this._urlPort != value)
                {
                    this._urlPort = value;
                    // The port is part of the composed URL, so UrlAPI is the property that must
                    // refresh.
                    this.OnPropertyChanged(nameof(this.UrlAPI));
                }
            }
        }

        /// <summary>
        /// Constructor for creating new custom endpoints with a newly generated ID
        /// </summary>
        /// <param name="userDefinedName">User-friendly name for this endpoint</param>
        /// <param name="hostname">Custom server hostname or IP address</param>
        /// <param name="port">Custom server port number</param>
        /// <param name="authToken">Authentication token for the endpoint</param>
        public EndpointComfyCustom(string userDefinedName, string hostname, int port, string authToken = null) : this(Guid.NewGuid(), userDefinedName, hostname, port, authToken)
        {
        }

        public override string Description { get; } = "Renders on a user-managed remote server running Comfy UI.";

        /// <summary>
        /// When this endpoint was created (for serialization purposes)
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// When this endpoint was last used (for serialization purposes)
        /// </summary>
        public DateTime LastUsed { get; set; } = DateTime.Now;

        /// <summary>
        /// Creates a custom ComfyUI endpoint from JSON data (deserialization constructor)
        /// </summary>
        /// <param name="id">The unique identifier for this endpoint</param>
        /// <param name="userDefinedName">User-friendly name for this endpoint</param>
        /// <param name="hostname">Custom server hostname or IP address</param>
        /// <param name="port">Custom server port number</param>
        /// <param name="authToken">Authentication token for the endpoint (optional)</param>
        public EndpointComfyCustom(Guid id, string userDefinedName, string hostname, int port, string authToken = null)
        {
            // Fields are assigned directly, bypassing the setters, so loaded hostnames are not
            // slash-trimmed and no change events fire during construction.
            _id = id;
            // CentralManager must already be initialized before any endpoint is constructed.
            _log = CentralManager.Instance.loggerFactory.CreateLogger<EndpointComfyCustom>();

            this._userDefinedName = userDefinedName;
            this._urlHostname = hostname;
            this._urlPort = port;
            this._authToken = authToken;
        }


        /// <summary>
        /// Uploads the JSON content to the snapshot bucket. Returns the uploaded file's path, or null on failure.
        /// </summary>
        private static async Task<string> CreateJSONFileInS3Bucket(string jsonContent)
        {
            // Every upload gets a fresh GUID name, so repeated or concurrent exports never
            // overwrite each other.
            string fileName = $"{Guid.NewGuid()}.json";
            string fullPath = Path.Combine(Properties.Settings.Default.CustomEndpointSnapshotBucketBaseUrl, fileName);
            using (var client = new HttpClient())
            {
                var content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");

                // A non-success status gives null; network exceptions from PutAsync are not caught
                // here and reach the caller.
                var response = await client.PutAsync(fullPath, content); // Public S3 bucket URL
                if (response.IsSuccessStatusCode)
                {
                    return fullPath;
                }
            }

            return null;
        }


        internal override async Task<string> ExportSnapshot(Snapshot snapshot)
        {
            string snapshotSerializedJSON = SnapshotSerializer.Serialize(snapshot);
            // Null when the upload fails, so callers must check before using the path.
            return await CreateJSONFileInS3Bucket(snapshotSerializedJSON);
        }
    }
}
