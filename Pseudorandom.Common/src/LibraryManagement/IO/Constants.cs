using System.Collections.Generic;
using System.Net.Http;
using Pseudorandom.Common.Properties;

namespace Pseudorandom.Common.LibraryManagement.IO
{
    public static class Constants
    {
        public static readonly string GlobalGuidanceKey = "global_guidance";
        public static readonly string RegionalGuidanceKey = "regional_guidance";
        public static readonly string StyleImageKey = "style_image";
        public static readonly string PromptLibraryKey = "prompt_library";
        
        public static readonly HashSet<string> AllowedJsonExtensions = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { ".json" };
        /// <summary>
        /// OrdinalIgnoreCase, so ".PNG" or ".Jpg" match without lowering first.
        /// </summary>
        public static readonly HashSet<string> AllowedImageExtensions = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".ico", ".wbmp", ".pkm", ".ktx", ".astc", ".dng", ".heif" };

        // Thread-safe singleton HttpClient for unauthenticated requests
        private static readonly System.Lazy<HttpClient> _httpClient = new System.Lazy<HttpClient>(() =>
        {
            // Lazy in its default mode builds this client once, even under concurrent first
            // access.
            return new HttpClient
            {
                DefaultRequestHeaders = { { "User-Agent", "PseudorandomPlugin" } }
            };
        });

        // Authenticated HttpClient singleton (created when settings change)
        private static HttpClient? _authenticatedHttpClient;
        /// <summary>
        /// Guards both creation and disposal of _authenticatedHttpClient.
        /// </summary>
        private static readonly object _authClientLock = new object();

        /// <summary>
        /// Gets the appropriate HttpClient based on current authentication settings.
        /// Returns authenticated client if PAT is configured, otherwise unauthenticated singleton.
        /// </summary>
        public static HttpClient GetHttpClient()
        {
            // If no PAT configured, always use unauthenticated client
            if (string.IsNullOrWhiteSpace(Settings.Default.GitHubPersonalAccessToken))
            {
                // A null, empty or whitespace-only token counts as no token.
                return _httpClient.Value;
            }

            // Create authenticated client only when PAT changes (expensive operation)
            if (_authenticatedHttpClient == null)
            {
                // The cached client keeps the token it was built with. A changed token takes
                // effect only after InvalidateAuthenticatedHttpClient. The second null check stops
                // two threads from each building a client.
                lock (_authClientLock)
                {
                    if (_authenticatedHttpClient == null)
                    {
                        _authenticatedHttpClient = CreateAuthenticatedClient();
                    }
                }
            }

            return _authenticatedHttpClient;
        }

        /// <summary>
        /// Gets the unauthenticated HttpClient singleton for non-GitHub requests
        /// </summary>
        public static HttpClient GetUnauthenticatedHttpClient()
        {
            return _httpClient.Value;
        }

        /// <summary>
        /// Invalidates the authenticated HttpClient cache. Call when PAT settings change.
        /// </summary>
        public static void InvalidateAuthenticatedHttpClient()
        {
            lock (_authClientLock)
            {
                if (_authenticatedHttpClient != null)
                {
                    // Callers still holding the old reference see a disposed client.
                    _authenticatedHttpClient.Dispose();
                    _authenticatedHttpClient = null;
                }
            }
        }

        private static HttpClient CreateAuthenticatedClient()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("User-Agent", "PseudorandomPlugin");
            
            var pat = Settings.Default.GitHubPersonalAccessToken;
            // The token is read again here. If it was cleared since GetHttpClient checked, the
            // client is built without an Authorization header.
            if (!string.IsNullOrWhiteSpace(pat))
            {
                // Sends the header as "Authorization: token <pat>".
                client.DefaultRequestHeaders.Add("Authorization", $"token {pat}");
            }
            
            return client;
        }
    }
}
