using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Render;
using System.Threading.Tasks;
using Rhino.DocObjects;
using Pseudorandom.Plugin;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;

namespace Pseudorandom.Plugin.Commands
{
    /// <summary>
    /// Hidden commands stay out of autocomplete but still run when their full name is typed or
    /// scripted.
    /// </summary>
    [CommandStyle(Style.Hidden)]
    public class PseudorandomTestS3Upload : Command
    {
        public PseudorandomTestS3Upload()
        {
            // Rhino creates one instance of each command when the plug-in loads, so this keeps
            // that object reachable.
            Instance = this;
        }

        ///<summary>The only instance of the PseudorandomTestS3upload command.</summary>
        public static PseudorandomTestS3Upload Instance { get; private set; }

        public override string EnglishName => "PseudorandomTestS3Upload";

        /// <summary>
        /// The upload is awaited synchronously, so Rhino waits until the PUT finishes or throws.
        /// Exceptions come back here unwrapped from any AggregateException.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string url = null;
            try
            {
                // Sample JSON content
                string jsonContent = "hey, it worked. there's json here!";

                // Upload to S3 and return URL
                url = CreateJSONFileInS3Bucket(jsonContent).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error during S3 upload: " + ex.Message);
                return Result.Failure;
            }

            RhinoApp.WriteLine("File uploaded to: " + url);
            return Result.Success;
        }

        /// <summary>
        /// Sends the text as a new object and returns its address, or null when the server gives a
        /// non-success status.
        /// </summary>
        private async Task<string> CreateJSONFileInS3Bucket(string jsonContent)
        {
            // Define your S3 bucket URL and generate a unique filename
            string bucketUrl = Pseudorandom.Common.Properties.Settings.Default.UploadBucketUrl;
            // A fresh GUID name means repeated runs never overwrite an earlier object.
            string uniqueFileName = $"{Guid.NewGuid()}.json";
            // The base URL ends in a slash, so this joins as "base/<guid>.json".
            string fullPath = Path.Combine(bucketUrl, uniqueFileName);

            // Create an instance of HttpClient
            HttpClient client = new HttpClient();

            // Convert the JSON content to a StringContent object
            StringContent content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            // Start the stopwatch
            Stopwatch stopwatch = new Stopwatch();
            // Only the PUT round trip is timed, not the client or content setup.
            stopwatch.Start();

            // Send the PUT request
            HttpResponseMessage response = await client.PutAsync(fullPath, content).ConfigureAwait(false);

            // Stop the stopwatch and get the time taken
            stopwatch.Stop();
            var timeTaken = stopwatch.Elapsed;

            // Check if the upload was successful
            if (response.IsSuccessStatusCode)
            {
                // Display a message with the time taken
                RhinoApp.WriteLine($"Upload successful. Time taken: {timeTaken.TotalSeconds} seconds.");
                // On success the returned address is the same URL the PUT targeted.
                return fullPath;
            }
            else
            {
                // Display a message with the error and time taken
                RhinoApp.WriteLine($"Upload failed: {response.ReasonPhrase}. Time taken: {timeTaken.TotalSeconds} seconds.");
                return null;
            }
        }
    }
}
