/*
 * Acts as a package-export endpoint that writes snapshot data to a fixed folder under the system
 * temp path instead of contacting a remote service. PrepareEndpointPayload clears or creates that
 * folder. It writes the depth map and each regional guidance mask as PNG files, plus the three
 * prompts as indented JSON, and returns an empty payload. The initialization, completion and
 * retrieval steps only yield briefly and report success, and Ping always returns true. As a result
 * the job flow runs to completion with the files as its only output.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Pseudorandom.Common.EndpointManagement.PackageExport
{
	public class EndpointArtbreederPackageExporter : EndpointBasePackageExporter // EndpointBase
	{
		// GUID: D25E5E5F-B974-4B69-B67F-538AB8655605

		public override Guid ID { get; } = new Guid("D25E5E5F-B974-4B69-B67F-538AB8655605");
		public override string Name { get; } = $"Artbreeder Export";
		public override string Description { get; } = $"Exports a ZIP file for Artbreeder.";

		/// <summary>
		/// The folder name is shared, so each export replaces the files left by the previous one.
		/// </summary>
		private string tempFolderName = "pseudorandom_artbreeder";

		public EndpointArtbreederPackageExporter()
		{
			_log = CentralManagement.CentralManager.Instance.loggerFactory.CreateLogger<EndpointArtbreederPackageExporter>();
		}

		public override async Task<(EndpointResponse response, StringContent content)> PrepareEndpointPayload(SnapshotManagement.Snapshot snapshot, WorkflowManagement.Workflow workflow, int seed)
		{
			// Get temporary folder
			string tempFolderPath = Path.Combine(Path.GetTempPath(), tempFolderName);

			// Gather things
			_log.LogDebug($"Gathering things in {tempFolderPath}");
			// Only top-level files are deleted; any subdirectories remain.
			if (Directory.Exists( tempFolderPath ))
			{
				DirectoryInfo directory = new DirectoryInfo(tempFolderPath);
				foreach (FileInfo file in directory.GetFiles())
				{
					file.Delete();
				}
			}
			else
			{
				Directory.CreateDirectory(tempFolderPath);
			}

			// Save the depth map as PNG
			string depthMapPath = Path.Combine(tempFolderPath, $"DepthBitmap.png");
			SaveBitmapToFile(snapshot.DepthMap, depthMapPath);

			// Save regional guidance masks as PNG
			for (int i = 0; i < snapshot.RegionalGuidanceCount; i++)
			{
				SKBitmap regionalGuidanceMask = snapshot.GetRegionalGuidanceMaskBitmap(i);
				// Masks are numbered from zero; for example, a count of 2 gives
				// SemanticMapMask_0.png and SemanticMapMask_1.png.
				string regionalGuidanceMaskPath = Path.Combine(tempFolderPath, $"SemanticMapMask_{i}.png");

				SaveBitmapToFile(regionalGuidanceMask, regionalGuidanceMaskPath);
			}

			// Save the text as JSON
			var promptRecord = new
			{
				scene_prompt = snapshot.ScenePrompt,
				style_prompt = snapshot.StylePrompt,
				negative_prompt = snapshot.NegativePrompt
			};
			File.WriteAllText(Path.Combine(tempFolderPath, "prompts.json"), JsonConvert.SerializeObject(promptRecord, Newtonsoft.Json.Formatting.Indented));

			// Return Payload
			return (EndpointResponse.SuccessResponse("Payload prepared"), new StringContent(String.Empty));
		}

		public override async Task<(EndpointResponse response, string endpointTaskId)> InitializeEndpointTask(StringContent endpointPayload)
		{
			// The one-millisecond delay gives the method something to await. The empty task id
			// returned here is passed straight through by AwaitEndpointTaskCompletion.
			await Task.Delay(1);

			return (EndpointResponse.SuccessResponse($"Started image generation task for each prompt."), String.Empty);
		}

		public override async Task<(EndpointResponse response, string endpointTaskId)> AwaitEndpointTaskCompletion(string endpointTaskId, Job job)
		{
			await Task.Delay(1);

			// Await the status of image generation
			return (EndpointResponse.SuccessResponse($"Images are ready."), endpointTaskId);
		}

		public override async Task<EndpointResponse> RetrieveEndpointTaskResult(string endpointRetrieveId)
		{
			await Task.Delay(1);

			return EndpointResponse.SuccessResponse("Rendering to Artbreeder complete.");
		}

		public override async Task<bool> Ping()
		{
			// The ping time is recorded before awaiting, even though nothing is contacted.
			lastSuccessfulPingTime = DateTime.Now;
			await Task.Delay(1);

			return true;
		}

		/// <summary>
		/// File.OpenWrite does not truncate an existing file. The folder is emptied beforehand, so
		/// each PNG is written into a fresh file.
		/// </summary>
		private static void SaveBitmapToFile(SKBitmap bitmap, string filePath)
		{
			using (SKImage image = SKImage.FromBitmap(bitmap))
			using (SKData encodedData = image.Encode(SKEncodedImageFormat.Png, 100))
			using (var stream = File.OpenWrite(filePath))
			{
				encodedData.SaveTo(stream);
			}
		}
	}
}
