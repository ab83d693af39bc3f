using Microsoft.Extensions.Logging;
using Pseudorandom.Common.CentralManagement;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Pseudorandom.Common.EndpointManagement.Comfy
{
    /// <summary>
    /// Contains results of a ComfyUI connection test
    /// </summary>
    public class ComfyConnectionTestResult
    {
        /// <summary>
        /// Immutable result; the factory methods below set each field in a fixed way.
        /// </summary>
        public bool Success { get; }
        public string Message { get; }
        public string DetailedError { get; }
        public TimeSpan ResponseTime { get; }
        public int HttpStatusCode { get; }

        public ComfyConnectionTestResult(
            bool success,
            string message,
            string detailedError = null,
            TimeSpan responseTime = default,
            int httpStatusCode = 0)
        {
            this.Success = success;
            this.Message = message;
            this.DetailedError = detailedError;
            this.ResponseTime = responseTime;
            this.HttpStatusCode = httpStatusCode;
        }

        public static ComfyConnectionTestResult SuccessResult(TimeSpan responseTime, int httpStatusCode = 200)
        {
            // The detail reads like "Server responded with HTTP 200 in 153ms".
            return new ComfyConnectionTestResult(
                true,
                $"Connection successful",
                $"Server responded with HTTP {httpStatusCode} in {responseTime.TotalMilliseconds:F0}ms",
                responseTime,
                httpStatusCode);
        }

        public static ComfyConnectionTestResult FailureResult(string message, string detailedError = null, int httpStatusCode = 0)
        {
            // A failure always reports a zero response time, even when the server answered.
            return new ComfyConnectionTestResult(
                false,
                message,
                detailedError,
                TimeSpan.Zero,
                httpStatusCode);
        }
    }

    /// <summary>
    /// Service for testing ComfyUI endpoint connections
    /// </summary>
    public static class ComfyEndpointTester
    {
        /// <summary>
        /// Tests connection to a ComfyUI server endpoint
        /// </summary>
        /// <param name="hostname">The server hostname or IP address</param>
        /// <param name="port">The server port number</param>
        /// <param name="authToken">Optional authentication token</param>
        /// <param name="timeoutSeconds">Timeout in seconds (default 10)</param>
        /// <param name="logger">Optional logger for debugging</param>
        /// <param name="updateEndpointState">Whether to update the endpoint's connectivity state (for health checks)</param>
        /// <param name="endpoint">Optional endpoint instance to update state on (required if updateEndpointState is true)</param>
        /// <returns>A task that returns the test result</returns>
        public static async Task<ComfyConnectionTestResult> TestComfyUIConnection(
            string hostname,
            int port,
            string authToken = null,
            int timeoutSeconds = 10,
            ILogger logger = null,
            bool updateEndpointState = false,
            EndpointBase endpoint = null)
        {
            // The timing includes client setup as well as the request itself.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Create HTTP client with timeout
                using (var client = new HttpClient())
                {
                    // Add authentication if provided
                    if (!string.IsNullOrEmpty(authToken))
                    {
                        // A Bearer header is sent only for a non-empty token.
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
                    }

                    // Process hostname to strip protocol and ensure we use http for connection testing
                    string processedHostname = hostname.Trim();
                    string protocol = "http://"; // Default to http for ComfyUI servers

                    if (processedHostname.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        processedHostname = processedHostname.Substring(7);
                        protocol = "http://";
                    }
                    else if (processedHostname.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        // For testing, we can try https if that's what they intentionally specified
                        // But default to http for typical ComfyUI setups
                        protocol = "https://";
                        processedHostname = processedHostname.Substring(8);
                    }

                    // Remove any trailing paths from the URL to get just the base hostname
                    var pathIndex = processedHostname.IndexOf('/');
                    if (pathIndex >= 0)
                    {
                        // Everything from the first slash on is dropped, so "host/api" becomes
                        // "host".
                        processedHostname = processedHostname.Substring(0, pathIndex);
                    }

                    // Construct the URL using the clean processed hostname
                    // Only add an explicit port if one is given
                    string baseUrl;
                    // A port of 0 or less leaves the port off, so the scheme's default port is
                    // used.
                    if (port > 0)
                    {
                        baseUrl = $"{protocol}{processedHostname}:{port}";
                    }
                    else
                    {
                        baseUrl = $"{protocol}{processedHostname}";
                    }
                    // The probe is a GET on /prompt; only a success status counts as reachable.
                    var url = baseUrl + "/prompt";

                    // Set timeout
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
                    {
                        // The shorter token timeout ends the request first, unless timeoutSeconds
                        // is over HttpClient's default of 100 seconds.
                        var response = await client.GetAsync(url, cts.Token);

                        stopwatch.Stop();

                        if (response.IsSuccessStatusCode)
                        {
                            // Update endpoint ping time if requested
                            if (updateEndpointState && endpoint != null)
                            {
                                // Only a successful probe refreshes the endpoint's
                                // last-successful-ping time.
                                endpoint.lastSuccessfulPingTime = DateTime.Now;
                            }

                            logger?.LogTrace("Connection test successful for {Url} in {ResponseTime}ms", baseUrl, stopwatch.ElapsedMilliseconds);

                            return ComfyConnectionTestResult.SuccessResult(
                                stopwatch.Elapsed,
                                (int)response.StatusCode);
                        }
                        else
                        {
                            // Even if ComfyUI is reachable but returns an error, mark endpoint as needing ping retry
                            if (updateEndpointState && endpoint != null)
                            {
                                // The server answered with an error status, so a new ping is
                                // forced before the next render.
                                endpoint.RequirePingAtNextRender();
                            }

                            var errorMessage = $"Server responded with {response.StatusCode}";
                            var detailedError = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}. " +
                                               $"The server is running but returned an error response.";

                            logger?.LogWarning("Connection test failed for {Url}: {Error}", baseUrl, errorMessage);

                            return ComfyConnectionTestResult.FailureResult(
                                errorMessage,
                                detailedError,
                                (int)response.StatusCode);
                        }
                    }
                }
            }
            catch (TaskCanceledException ex) when (ex.CancellationToken.IsCancellationRequested)
            {
                // Mark endpoint as needing ping retry on timeout
                if (updateEndpointState && endpoint != null)
                {
                    endpoint.RequirePingAtNextRender();
                }

                // The filter separates a timeout on our own token from other cancellations. This
                // catch must stay above the plain TaskCanceledException catch.
                return ComfyConnectionTestResult.FailureResult(
                    $"Connection timed out after {timeoutSeconds} seconds",
                    "The server did not respond within the timeout period. " +
                    "Check if the server is running and accessible.");
            }
            catch (HttpRequestException httpEx)
            {
                // Mark endpoint as needing ping retry on HTTP request failure
                if (updateEndpointState && endpoint != null)
                {
                    endpoint.RequirePingAtNextRender();
                }

                // Handle socket-level errors with more specific messages
                if (httpEx.InnerException is System.Net.Sockets.SocketException socketEx)
                {
                    // Socket errors get specific messages; other request errors fall through to
                    // the generic one.
                    return GetSocketErrorResult(socketEx);
                }

                return ComfyConnectionTestResult.FailureResult(
                    $"HTTP request error: {httpEx.Message}",
                    $"An HTTP request error occurred: {httpEx.Message}");
            }
            catch (TaskCanceledException ex)
            {
                // Mark endpoint as needing ping retry on cancellation
                if (updateEndpointState && endpoint != null)
                {
                    endpoint.RequirePingAtNextRender();
                }

                // Reached only for cancellations that were not caused by our timeout token.
                return ComfyConnectionTestResult.FailureResult(
                    "Connection was canceled",
                    $"The connection attempt was canceled: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Mark endpoint as needing ping retry on unexpected errors
                if (updateEndpointState && endpoint != null)
                {
                    endpoint.RequirePingAtNextRender();
                }

                // Logs the original hostname and port, not the processed URL.
                logger?.LogError(ex, "Unexpected error testing connection to {Hostname}:{Port}", hostname, port);
                return ComfyConnectionTestResult.FailureResult(
                    $"Unexpected error: {ex.Message}",
                    $"An unexpected error occurred while testing the connection: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets a specific error result for socket-level errors
        /// </summary>
        /// <param name="socketEx">The socket exception</param>
        /// <returns>Connection test result with specific error details</returns>
        private static ComfyConnectionTestResult GetSocketErrorResult(System.Net.Sockets.SocketException socketEx)
        {
            // Every unlisted socket code falls to the default, which shows the raw code and
            // message.
            switch (socketEx.SocketErrorCode)
            {
                case System.Net.Sockets.SocketError.ConnectionRefused:
                    return ComfyConnectionTestResult.FailureResult(
                        "Connection refused",
                        "The server is not running or not accepting connections on this port. " +
                        "Verify the server is started and the port is correct.");

                case System.Net.Sockets.SocketError.TimedOut:
                    return ComfyConnectionTestResult.FailureResult(
                        "Connection timed out",
                        "The server may be unreachable or overloaded. " +
                        "Check network connectivity and server status.");

                case System.Net.Sockets.SocketError.HostNotFound:
                    return ComfyConnectionTestResult.FailureResult(
                        "Host not found",
                        "The hostname could not be resolved. " +
                        "Check the URL spelling and network connectivity.");

                case System.Net.Sockets.SocketError.NetworkUnreachable:
                    return ComfyConnectionTestResult.FailureResult(
                        "Network unreachable",
                        "The network is not accessible. " +
                        "Check your internet connection and firewall settings.");

                default:
                    return ComfyConnectionTestResult.FailureResult(
                        $"Network error: {socketEx.Message}",
                        $"Socket error {socketEx.SocketErrorCode}: {socketEx.Message}");
            }
        }

        /// <summary>
        /// Convenience method for UI testing (no endpoint state updates)
        /// </summary>
        public static async Task<ComfyConnectionTestResult> TestForUI(
            string hostname,
            int port,
            string authToken = null,
            ILogger logger = null)
        {
            // UI tests use 10 seconds and never touch endpoint state.
            return await TestComfyUIConnection(hostname, port, authToken, 10, logger, updateEndpointState: false);
        }

        /// <summary>
        /// Convenience method for health checks (updates endpoint state)
        /// </summary>
        public static async Task<ComfyConnectionTestResult> TestForHealthCheck(
            EndpointBase endpoint,
            string hostname,
            int port,
            string authToken = null,
            ILogger logger = null)
        {
            // Health checks allow 20 seconds and update the given endpoint's ping state.
            return await TestComfyUIConnection(hostname, port, authToken, 20, logger, updateEndpointState: true, endpoint: endpoint);
        }
    }
}
