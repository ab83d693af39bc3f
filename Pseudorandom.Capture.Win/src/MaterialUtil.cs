using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Render;

namespace Pseudorandom.Capture.Win;

internal static class MaterialUtil
{
	internal static void SetupMaterials(RhinoDoc doc, List<Tuple<Guid, Color, RenderMaterial>> promptMaterialMappings, ref Dictionary<Guid, RenderMaterial> originalMaterialContent, ILogger log = null)
	{
		if (log != null)
		{
			log.LogTrace("MaterialUtil.SetupMaterials() started with {MaterialCount} total materials, {PromptCount} prompt materials", (object)doc.RenderMaterials.Count, (object)promptMaterialMappings.Count((Tuple<Guid, Color, RenderMaterial> m) => m.Item3 != null));
		}
		// Any entries left from an earlier Setup that was never torn down are dropped here, so
		// those originals can no longer be restored.
		originalMaterialContent.Clear();
		// Only the third tuple item matters here; mappings with no material are ignored, and
		// duplicate Ids collapse into one.
		HashSet<Guid> promptMaterialIds = new HashSet<Guid>();
		foreach (Tuple<Guid, Color, RenderMaterial> mapping in promptMaterialMappings)
		{
			if (mapping.Item3 != null)
			{
				promptMaterialIds.Add(mapping.Item3.Id);
			}
		}
		// The loop walks a fixed list taken up front while Replace changes the contents of the
		// table.
		List<RenderMaterial> allMaterials = doc.RenderMaterials.ToList();
		doc.RenderMaterials.BeginChange(RenderContent.ChangeContexts.Program);
		try
		{
			int replacedCount = 0;
			int skippedCount = 0;
			int errorCount = 0;
			foreach (RenderMaterial material in allMaterials)
			{
				if (material == null)
				{
					continue;
				}
				if (!promptMaterialIds.Contains(((RenderContent)material).Id))
				{
					try
					{
						((RenderContent)material).BeginChange(RenderContent.ChangeContexts.Program);
						// The copy is stored under the material's Id before Replace overwrites the
						// content, because TeardownMaterials later finds the material by this same
						// Id.
						RenderMaterial originalCopy = ((RenderContent)material).MakeCopy() as RenderMaterial;
						if (originalCopy != null)
						{
							originalMaterialContent[((RenderContent)material).Id] = originalCopy;
							RenderMaterial nullMaterial = CreateNullMaterial(((RenderContent)material).Name, log);
							if (nullMaterial != null)
							{
								((RenderContent)material).Replace((RenderContent)(object)nullMaterial);
								replacedCount++;
							}
							else
							{
								errorCount++;
							}
						}
						else
						{
							if (log != null)
							{
								log.LogError("MaterialUtil.SetupMaterials() failed to copy material '{MaterialName}'", ((RenderContent)material).Name);
							}
							errorCount++;
						}
						((RenderContent)material).EndChange();
					}
					catch (Exception ex)
					{
						if (log != null)
						{
							log.LogError(ex, "MaterialUtil.SetupMaterials() exception processing material '{MaterialName}': {ErrorMessage}", ((RenderContent)material).Name, ex.Message);
						}
						errorCount++;
					}
				}
				else
				{
					// Prompt materials are counted as skipped and never stored, so teardown leaves
					// them alone.
					skippedCount++;
				}
			}
			if (log != null)
			{
				log.LogTrace("MaterialUtil.SetupMaterials() completed: {ProcessedCount} replaced, {SkippedCount} skipped, {ErrorCount} errors, {StoredCount} stored", replacedCount, skippedCount, errorCount, originalMaterialContent.Count);
			}
		}
		finally
		{
			// The table's change batch is closed in finally, so it still closes when logging or an
			// unexpected error throws.
			doc.RenderMaterials.EndChange();
		}
	}

	/// <summary>
	/// Restores each stored copy onto the material with the same Id. A missing material or a null
	/// copy is logged and counted as an error, and neither stops the loop.
	/// </summary>
	internal static void TeardownMaterials(RhinoDoc doc, Dictionary<Guid, RenderMaterial> originalMaterialContent, ILogger log = null)
	{
		if (log != null)
		{
			log.LogTrace("MaterialUtil.TeardownMaterials() started with {MaterialCount} materials to restore", originalMaterialContent.Count);
		}
		if (doc != null && originalMaterialContent.Count > 0)
		{
			doc.RenderMaterials.BeginChange(RenderContent.ChangeContexts.Program);
			try
			{
				int restoredCount = 0;
				int errorCount = 0;
				foreach (KeyValuePair<Guid, RenderMaterial> kvp in originalMaterialContent)
				{
					Guid materialId = kvp.Key;
					RenderMaterial originalContent = kvp.Value;
					RenderMaterial currentMaterial = doc.RenderMaterials.Find(materialId);
					if (currentMaterial != null)
					{
						if (originalContent != null)
						{
							try
							{
								((RenderContent)currentMaterial).Replace((RenderContent)(object)originalContent);
								restoredCount++;
							}
							catch (Exception ex)
							{
								if (log != null)
								{
									log.LogError(ex, "MaterialUtil.TeardownMaterials() failed to restore material '{MaterialName}': {ErrorMessage}", ((RenderContent)currentMaterial).Name, ex.Message);
								}
								errorCount++;
							}
							// A successful or failed restore skips the null-copy error below,
							// which applies only when the stored value is null.
							continue;
						}
						if (log != null)
						{
							log.LogError("MaterialUtil.TeardownMaterials() original content is null for material {MaterialId}", materialId);
						}
						errorCount++;
					}
					else
					{
						if (log != null)
						{
							log.LogError("MaterialUtil.TeardownMaterials() material {MaterialId} not found in document", materialId);
						}
						errorCount++;
					}
				}
				if (log != null)
				{
					log.LogTrace("MaterialUtil.TeardownMaterials() completed: {RestoredCount} restored, {ErrorCount} errors", restoredCount, errorCount);
				}
			}
			finally
			{
				doc.RenderMaterials.EndChange();
			}
		}
		else if (doc == null)
		{
			if (log != null)
			{
				log.LogError("MaterialUtil.TeardownMaterials() no active document found");
			}
		}
		else if (log != null)
		{
			log.LogDebug("MaterialUtil.TeardownMaterials() no materials to restore");
		}
		// The dictionary is cleared on every path, including a null document, so a later Setup
		// starts from empty.
		originalMaterialContent.Clear();
	}

	/// <summary>
	/// Builds a gray basic material named after the original with a "_replacement" suffix and a new
	/// Id, without binding it to a document. It returns null when creation fails or throws, and
	/// SetupMaterials counts that as an error.
	/// </summary>
	private static RenderMaterial CreateNullMaterial(string originalMaterialName, ILogger log = null)
	{
		try
		{
			Material basicMaterial = new Material
			{
				Name = originalMaterialName + "_replacement",
				DiffuseColor = Color.Gray
			};
			((ModelComponent)basicMaterial).Id = Guid.NewGuid();
			RenderMaterial nullMaterial = RenderMaterial.CreateBasicMaterial(basicMaterial, (RhinoDoc)null);
			if (nullMaterial == null)
			{
				if (log != null)
				{
					log.LogError("MaterialUtil.CreateNullMaterial() CreateBasicMaterial returned null for material '{MaterialName}'", originalMaterialName);
				}
				return null;
			}
			if (log != null)
			{
				log.LogTrace("MaterialUtil.CreateNullMaterial() successfully created null material '{MaterialName}' with ID {MaterialId} and color {Color}", ((ModelComponent)basicMaterial).Name, ((RenderContent)nullMaterial).Id, basicMaterial.DiffuseColor);
			}
			return nullMaterial;
		}
		catch (Exception ex)
		{
			if (log != null)
			{
				log.LogError(ex, "MaterialUtil.CreateNullMaterial() exception creating null material for '{MaterialName}': {ErrorMessage}", originalMaterialName, ex.Message);
			}
			return null;
		}
	}
}
