/*
 * Writes a spatial package's depth bitmap, each semantic-map mask and its three prompts as PNG and
 * JSON files into one fixed folder under the system temp path. PrepareEndpointPayload does all the
 * work and returns an empty payload. The later start, await, retrieve and ping steps only wait one
 * millisecond and report success, so no remote endpoint is contacted.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Pseudorandom.Common.SpatialPackageManagement;
using Pseudorandom.Common.WorkflowManagement;
using SkiaSharp;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Pseudorandom.Common.EndpointManagement
{
	public class EndpointArtbreederPackageExporter : EndpointBasePackageExporter
	{
		public override Guid ID { get; } = Guid.Parse("D25E5E5F-B974-4B69-B67F-538AB8655605");
		public override string Name { get; } = "Artbreeder Export";
		public override string Description { get; } = "Exports a ZIP file for Artbreeder.";

		/// <summary>
		/// Every export reuses this folder, so each call replaces the previous export's files.
		/// </summary>
		private string tempFolderName = "pseudorandom_artbreeder";

		public EndpointArtbreederPackageExporter()
		{
			_log = BaseManagerSingleton<Pseudorandom.Common.CentralManagement.CentralManager>.Instance.loggerFactory.CreateLogger<EndpointArtbreederPackageExporter>();
		}

		/// <summary>
		/// Workflow and seed are not read, and the returned StringContent is empty because the
		/// output lives in the temp folder.
		/// </summary>
		public async override Task<(EndpointResponse, StringContent)> PrepareEndpointPayload(SpatialPackage spatialPackage, Workflow workflow, int seed)
		{
			var tempFolderPath = Path.Combine(Path.GetTempPath(), tempFolderName);

			_log.LogDebug("Gathering things in " + tempFolderPath);

			// Make sure the temp folder exists and is empty.
			if (Directory.Exists(tempFolderPath))
			{
				// Only top-level files are deleted, so subfolders survive. Clearing matters
				// because File.OpenWrite does not truncate, and a shorter PNG would otherwise keep
				// the trailing bytes of an older file.
				DirectoryInfo di = new DirectoryInfo(tempFolderPath);
				var filesToDelete = di.GetFiles();
				foreach (FileInfo file in filesToDelete)
				{
					file.Delete();
				}
			}
			else
			{
				Directory.CreateDirectory(tempFolderPath);
			}

			// Save our bitmaps in the temp folder.
			var depthMapPath = Path.Combine(tempFolderPath, "DepthBitmap.png");
			SaveBitmapToFile(spatialPackage.DepthBitmap, depthMapPath);

			for (int i = 0; i < spatialPackage.SemanticMapCount; i++)
			{
				var bitmap = spatialPackage.GetSemanticMapMaskBitmap(i);
				// Masks are numbered from zero in semantic-map order; for example, three maps give
				// SemanticMapMask_0.png to SemanticMapMask_2.png.
				var regionalGuidanceMaskPath = Path.Combine(tempFolderPath, $"SemanticMapMask_{(i)}.png");
				SaveBitmapToFile(bitmap, regionalGuidanceMaskPath);
			}

			// Create a structure representing the prompts
			var promptsData = new
			{
				scene = spatialPackage.ScenePrompt,
				style = spatialPackage.StylePrompt,
				negative = spatialPackage.NegativePrompt
			};

			string promptsPath = Path.Combine(tempFolderPath, "prompts.json");
			File.WriteAllText(promptsPath, JsonConvert.SerializeObject(promptsData, Formatting.Indented));

			return (EndpointResponse.SuccessResponse("Payload prepared"), new StringContent(string.Empty));
		}

		public override async Task<(EndpointResponse, string)> InitializeEndpointTask(StringContent endpointPayload)
		{
			await Task.Delay(1);
			// This returns an empty task id, which AwaitEndpointTaskCompletion hands back
			// unchanged.
			return (EndpointResponse.SuccessResponse("Started image generation task for each prompt."), string.Empty);
		}

		public override async Task<(EndpointResponse, string)> AwaitEndpointTaskCompletion(string endpointTaskId, Job job)
		{
			await Task.Delay(1);
			return (EndpointResponse.SuccessResponse("Images are ready."), endpointTaskId);
		}

		public override async Task<EndpointResponse> RetrieveEndpointTaskResult(string endpointRetrieveId)
		{
			await Task.Delay(1);
			return EndpointResponse.SuccessResponse("Rendering to Artbreeder complete.");
		}

		internal override async Task<bool> Ping()
		{
			lastSuccessfulPingTime = DateTime.Now;
			await Task.Delay(1);
			return true;
		}

		private static void SaveBitmapToFile(SKBitmap bitmap, string filePath)
		{
			// The bitmap is encoded to PNG in memory, then the bytes are written, and the using
			// blocks dispose the stream, data and image in reverse order.
			using (var image = SKImage.FromBitmap(bitmap))
			using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
			using (var stream = File.OpenWrite(filePath))
			{
				data.SaveTo(stream);
			}
		}
	}
}
