using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.CentralManagement;
using Newtonsoft.Json;

namespace Pseudorandom.Common.EndpointManagement.Comfy
{
    // Shared validator for custom endpoint configuration
    public static class ComfyCustomEndpointConfigValidator
    {
        // Validates basic configuration properties
        public static (bool isValid, List<string> errors) ValidateConfiguration(
            string userDefinedName,
            string urlHostname,
            int urlPort,
            string authToken = null)
        {
            // Every problem found is collected, so the caller can show all of them at once.
            var errors = new List<string>();

            // Validate user-defined name
            if (string.IsNullOrWhiteSpace(userDefinedName))
            {
                errors.Add("Endpoint name cannot be empty");
            }
            else if (userDefinedName.Length > 100)
            {
                // The length check counts surrounding whitespace, so a padded name can exceed 100
                // characters.
                errors.Add("Endpoint name cannot exceed 100 characters");
            }

            // Validate URL hostname
            if (string.IsNullOrWhiteSpace(urlHostname))
            {
                errors.Add("URL hostname cannot be empty");
            }
            else
            {
                // Process the hostname to handle cases where protocol is missing
                string processedHostname = ProcessHostname(urlHostname);

                if (!IsValidUrl(processedHostname))
                {
                    errors.Add("URL hostname is not a valid URL format (must be a valid hostname, IP address, or URL starting with http:// or https://)");
                }
            }

            // Validate port
            if (urlPort <= 0 || urlPort > 65535)
            {
                // Port 0 is rejected here, although the connection tester treats 0 as "no explicit
                // port".
                errors.Add("Port must be between 1 and 65535");
            }

            // Validate auth token if provided (optional for custom endpoints)
            if (!string.IsNullOrEmpty(authToken))
            {
                // Length is measured after trimming, so "  abcd  " counts as 4. A null or empty
                // token is allowed and skips these checks.
                var cleanedAuthToken = authToken.Trim();
                if (cleanedAuthToken.Length < 8)
                {
                    errors.Add("Auth token should be at least 8 characters if provided");
                }
                else if (cleanedAuthToken.Length > 500)
                {
                    errors.Add("Auth token cannot exceed 500 characters");
                }
            }

            return (errors.Count == 0, errors);
        }

        // Private helper method to process hostname and add protocol if necessary
        private static string ProcessHostname(string hostname)
        {
            if (string.IsNullOrWhiteSpace(hostname))
                return hostname;

            var trimmedHostname = hostname.Trim();

            // If it already has a protocol, return as-is
            if (trimmedHostname.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                trimmedHostname.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Keeps the original casing and any path; only surrounding whitespace is removed.
                return trimmedHostname;
            }

            // Check for localhost variants - these should use http
            if (trimmedHostname.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                trimmedHostname.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                trimmedHostname.Equals("::1", StringComparison.OrdinalIgnoreCase))
            {
                // Loopback names get plain http.
                return "http://" + trimmedHostname;
            }

            // Check if it's an IP address or a hostname containing a dot
            // This covers IP addresses (192.168.1.1) and domain names (example.com)
            if (trimmedHostname.Contains(".") || IsValidIpAddress(trimmedHostname))
            {
                // Other hostnames/IPs also default to http
                return "http://" + trimmedHostname;
            }

            // If it doesn't look like a valid hostname or IP, return as-is
            // Let the URL validation handle it
            return trimmedHostname;
        }

        // Private helper method to check if a string is a valid IP address
        private static bool IsValidIpAddress(string ipString)
        {
            if (string.IsNullOrWhiteSpace(ipString))
                return false;

            // Only IPv4 and IPv6 addresses count as valid.
            return IPAddress.TryParse(ipString, out var address) &&
                   (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ||
                    address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
        }

        // Private helper method to validate URL format
        private static bool IsValidUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
