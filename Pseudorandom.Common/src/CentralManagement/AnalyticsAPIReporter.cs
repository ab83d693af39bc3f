using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Common.CentralManagement
{
    // Class relating to reporting that the package has been used or
    // errored.
    public class AnalyticsAPIReporter
    {
        private static string baseUrlAPI => Properties.Settings.Default.AnalyticsApiUrl;


        public AnalyticsAPIReporter() { }

        // Function to create HMAC signature
        internal static string GenerateHmacSignature(string payloadJson)
        {
            // Get secret key from the central manager
            string secretKey = BaseManagerSingleton<CentralManager>.Instance.IntraAPISecretKey;

            // The key comes from CentralManager and must be non-null, or GetBytes throws.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                var jsonPayloadHash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payloadJson));
                // Gives 64 lowercase hex characters with the dashes removed.
                return BitConverter.ToString(jsonPayloadHash).Replace("-", "").ToLowerInvariant();
            }
        }

        public static readonly string reportJobRequestPath = "/report_usage";
        public static readonly string reportErrorRequestPath = "/report_error";

        // Posts a signed JSON payload to the Analytics API
        // Returns true if the request succeeded, false otherwise
        public static async System.Threading.Tasks.Task<bool> SendToApi(string payloadJson, string requestPathAPI)
        {
            var _log = BaseManagerSingleton<CentralManager>.Instance
                .loggerFactory.CreateLogger("AnalyticsReporting.AnalyticsAPIReporter.SendToApi");

            try
            {
                // The signature covers the exact JSON body sent below, so the payload must not
                // change after signing.
                var signature = GenerateHmacSignature(payloadJson);
                var customHeaders = new Dictionary<string, string> { { "X-Signature", signature } };

                var url = baseUrlAPI + requestPathAPI;

                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    // Add custom headers
                    foreach (var header in customHeaders)
                    {
                        requestMessage.Headers.Add(header.Key, header.Value);
                    }

                    // Set the content (JSON body)
                    requestMessage.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");

                    using (var client = new HttpClient())
                    {
                        // Send the POST request
                        HttpResponseMessage response = await client.SendAsync(requestMessage);

                        // Check if the request was successful
                        if (response.IsSuccessStatusCode)
                        {
                            _log.LogDebug($"Payload successfully sent to Analytics API: {url}");
                            return true;
                        }

                        // Attempt to extract a description from the response's JSON body.
                        var responseBody = await response.Content.ReadAsStringAsync();

                        string logMessage = $"Analytics API returned error '{response.StatusCode}' when attempting to post to '{url}'. ";

                        try
                        {
                            // The error "description" field is appended only when the body is a
                            // JSON object that has one.
                            var resultJObject = JObject.Parse(responseBody);
                            var bodyDescription = resultJObject.GetValue("description")?.ToString();
                            if (!string.IsNullOrEmpty(bodyDescription))
                            {
                                logMessage += $"{bodyDescription}.";
                            }
                        }
                        catch (JsonReaderException) // The response wasn't a JSON body, or was not in the json format expected.
                        {
                            // A body that is not JSON only adds a fixed note; the request still
                            // returns false.
                            logMessage += "No further information available.";
                        }

                        _log.LogError(logMessage);

                        // This method never throws; every failure path logs and returns false.
                        return false;
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Handle network or protocol-related exceptions.
                _log.LogError(httpEx, "A network error occurred while attempting to connect to Analytics API. Likely no internet connection.");
                // Network failures are logged with the exception and reported as false.
                return false;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, $"Error sending payload to Analytics API: {ex.Message}");
                // Any other error is also swallowed, so analytics can never break the caller.
                return false;
            }
        }
    }
}
