using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.CentralManagement;

namespace Pseudorandom.Common.EndpointManagement.Comfy
{
    /// <summary>
    /// Schema version for custom ComfyUI endpoint serialization format
    /// </summary>
    internal static class EndpointSchemaVersion
    {
        /// <summary>
        /// Current schema version for custom endpoints.
        /// </summary>
        internal static readonly float Version = 1.0f;
    }

    /// <summary>
    /// Handles serialization and deserialization of EndpointComfyCustom objects to/from JSON format.
    /// This class encapsulates all the knowledge about how custom ComfyUI endpoint data is structured
    /// in JSON and provides methods to convert between JSON strings and EndpointComfyCustom objects.
    /// </summary>
    public static class EndpointComfyCustomSerializer
    {
        /// <summary>
        /// Deserializes a JSON string into an EndpointComfyCustom object.
        /// </summary>
        /// <param name="jsonString">The JSON string containing the endpoint data</param>
        /// <param name="logger">Optional logger for debugging serialization issues</param>
        /// <returns>The deserialized EndpointComfyCustom object</returns>
        /// <exception cref="ArgumentException">Thrown when the JSON is invalid or missing required fields</exception>
        public static EndpointComfyCustom Deserialize(string jsonString, ILogger logger = null)
        {
            // Null and empty input are rejected here; whitespace-only input reaches JObject.Parse
            // and throws there instead.
            if (string.IsNullOrEmpty(jsonString))
                throw new ArgumentException("JSON content cannot be null or empty", nameof(jsonString));

            logger?.LogTrace("Starting custom endpoint deserialization");

            try
            {
                // Malformed JSON throws from Parse; the catch below logs it and rethrows.
                var jsonObject = JObject.Parse(jsonString);

                // Validate schema version
                var schemaVersion = (jsonObject["calleria_custom_endpoint_schema_version"] ?? throw new ArgumentException("Missing 'calleria_custom_endpoint_schema_version' field")).ToObject<float>();

                // This is an exact float match with no migration path. A file written as 1.0
                // loads, and any other version is rejected.
                if (schemaVersion != EndpointSchemaVersion.Version)
                    throw new ArgumentException($"Custom endpoint schema version {schemaVersion} is not supported. Expected version {EndpointSchemaVersion.Version}.");

                // Extract endpoint ID
                var idString = jsonObject["id"]?.ToString() ?? throw new ArgumentException("Missing 'id' field");
                // The id must parse as a GUID, because it is the endpoint's identity.
                if (!System.Guid.TryParse(idString, out var id))
                    throw new ArgumentException($"Invalid GUID format for endpoint id: {idString}");

                // Extract user-defined name
                var userDefinedName = jsonObject["user_defined_name"]?.ToString() ?? throw new ArgumentException("Missing 'user_defined_name' field");

                // Extract URL configuration
                var urlHostname = jsonObject["url_hostname"]?.ToString() ?? throw new ArgumentException("Missing 'url_hostname' field");
                // ToObject<int> throws when the value cannot convert, for example "abc" or a
                // number beyond the int range.
                var urlPort = (jsonObject["url_port"] ?? throw new ArgumentException("Missing 'url_port' field")).ToObject<int>();

                // Extract optional auth token
                var authToken = jsonObject["auth_token"]?.ToString();

                // Extract timestamps
                var createdAt = jsonObject["created_at"]?.ToObject<DateTime>() ?? DateTime.Now;
                // Missing timestamps default to the load time, so a file without last_used looks
                // as if it was just used.
                var lastUsed = jsonObject["last_used"]?.ToObject<DateTime>() ?? DateTime.Now;

                // Goes through the constructor, so the hostname is kept exactly as stored, without
                // slash trimming.
                var endpoint = new EndpointComfyCustom(id, userDefinedName, urlHostname, urlPort, authToken)
                {
                    CreatedAt = createdAt,
                    LastUsed = lastUsed
                };

                logger?.LogTrace("Successfully deserialized custom endpoint '{EndpointName}' with ID {EndpointId}",
                    userDefinedName, id);

                return endpoint;
            }
            catch (Exception ex)
            {
                logger?.LogError("Failed to deserialize custom endpoint JSON: {Error}",
                    ex.Message);
                // A bare throw keeps the original exception type and stack, so callers may see
                // JSON or format exceptions, not only ArgumentException.
                throw;
            }
        }

        /// <summary>
        /// Serializes an EndpointComfyCustom object to a JSON string.
        /// </summary>
        /// <param name="endpoint">The endpoint to serialize</param>
        /// <param name="logger">Optional logger for debugging serialization issues</param>
        /// <returns>A JSON string representing the endpoint</returns>
        /// <exception cref="ArgumentNullException">Thrown when endpoint is null</exception>
        public static string Serialize(EndpointComfyCustom endpoint, ILogger logger = null)
        {
            if (endpoint == null)
                throw new ArgumentNullException(nameof(endpoint));

            logger?.LogTrace("Starting custom endpoint serialization for '{EndpointName}'",
                endpoint.UserDefinedName);

            try
            {
                // These keys must match the ones Deserialize reads. A null auth token is written
                // as JSON null, which reads back through ToString as an empty string rather than
                // null.
                var jsonObject = new JObject
                {
                    ["calleria_custom_endpoint_schema_version"] = EndpointSchemaVersion.Version,
                    ["id"] = endpoint.ID.ToString(),
                    ["user_defined_name"] = endpoint.UserDefinedName,
                    ["url_hostname"] = endpoint.UrlHostname,
                    ["url_port"] = endpoint.UrlPort,
                    ["auth_token"] = endpoint.AuthToken,
                    ["created_at"] = endpoint.CreatedAt,
                    ["last_used"] = endpoint.LastUsed,
                };

                // Indented output keeps the stored file readable and editable by hand.
                var jsonString = jsonObject.ToString(Newtonsoft.Json.Formatting.Indented);

                logger?.LogTrace("Successfully serialized custom endpoint '{EndpointName}' with ID {EndpointId}",
                    endpoint.UserDefinedName, endpoint.ID);

                return jsonString;
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception itself is rethrown unchanged.
                logger?.LogError("Failed to serialize custom endpoint '{EndpointName}': {Error}",
                    endpoint.UserDefinedName ?? "Unknown", ex.Message);
                throw;
            }
        }
    }
}
