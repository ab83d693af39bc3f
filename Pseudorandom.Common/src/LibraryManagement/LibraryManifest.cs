/*
 * Parses the text of manifest.json into a schema version, a name and a description. FromJson
 * returns null for empty input or any parse failure; missing keys become 0.2, "Unknown Library"
 * and an empty description.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Pseudorandom.Common.LibraryManagement
{
    /// <summary>
    /// Represents a library manifest from manifest.json
    /// </summary>
    public class LibraryManifest
    {
        public float SchemaVersion { get; }
        public string Name { get; }
        public string Description { get; }

        public LibraryManifest(float schemaVersion, string name, string description)
        {
            SchemaVersion = schemaVersion;
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Description = description ?? "";
        }

        public static LibraryManifest FromJson(string jsonContent)
        {
            if (string.IsNullOrEmpty(jsonContent))
                return null;

            try
            {
                var json = JObject.Parse(jsonContent);

                // A schema_version that is present but not numeric throws in ToObject, and the
                // whole result becomes null.
                var schemaVersion = json["schema_version"]?.ToObject<float>() ?? 0.2f;
                var name = json["name"]?.ToString() ?? "Unknown Library";
                var description = json["description"]?.ToString() ?? "";

                return new LibraryManifest(schemaVersion, name, description);
            }
            catch
            {
                return null;
            }
        }
    }
}
