using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;


namespace Pseudorandom.Common.PromptManagement;

/// <summary>
/// Keeps prompt-driven render materials in the active document in step with their prompts. A
/// material counts as managed only while its Tags contain MANAGED_MATERIAL_TAG, so clearing the tag
/// is how a material is released from management.
/// </summary>
public static class RhinoRenderMaterialUtil
{
    // note to put on the material that indicates it is managed by us
    private const string MANAGED_MATERIAL_NOTE = "This material is managed by Pseudorandom for AI-generated content. Please do not modify this material as it may cause errors in the application.";

    // tag to put on the material that indicates it is managed by us
    private const string MANAGED_MATERIAL_TAG = "🐱 PseudorandomManagedMaterial";

    // maximum length for material name
    private const int MAX_MATERIAL_NAME_LENGTH = 16;

    /// <summary>
    /// Tags a material as being managed by this application by adding the standard note and tag.
    /// </summary>
    /// <param name="material">The material to tag as managed.</param>
    private static void TagMaterialAsManaged(RenderMaterial material)
    {
        if (material == null) return;

        material.Notes = MANAGED_MATERIAL_NOTE;
        // Overwrites any user tags rather than appending. Removing the managed tag later therefore
        // clears every tag on the material.
        material.Tags = MANAGED_MATERIAL_TAG;
    }

    /// <summary>
    /// Removes the managed material tag from a material by clearing its notes and tags.
    /// </summary>
    /// <param name="material">The material to remove the managed tag from.</param>
    private static void UnTagMaterialAsManaged(RenderMaterial material)
    {
        if (material == null) return;

        // Clearing both fields means IsManagedMaterial returns false from now on, so later
        // verification passes never pick this material up again.
        material.Notes = string.Empty;
        material.Tags = string.Empty;
    }

    /// <summary>
    /// Checks if a material is managed by this application by examining its tags.
    /// </summary>
    /// <param name="material">The material to check.</param>
    /// <returns>True if the material has the managed material tag, false otherwise.</returns>
    private static bool IsManagedMaterial(RenderMaterial material)
    {
        if (material == null) return false;

        try
        {
            // A null or empty Tags string means the material is unmanaged. Returning here keeps
            // Split from running on null.
            if (string.IsNullOrEmpty(material.Tags)) return false;

            // Tags are read as a ';'-separated list and each entry is trimmed. A user may add
            // other tags around ours and the material still counts as managed, but the tag must
            // match exactly, emoji included.
            return material.Tags.Split(';').Any(tag => tag.Trim() == MANAGED_MATERIAL_TAG);
        }
        catch (Exception ex)
        {
            // Any failure while reading tags is treated as unmanaged, so the material is left
            // alone rather than deleted.
            return false;
        }
    }

    /// <summary>
    /// Creates a new managed material based on the provided MaterialPrompt and adds it to the current Rhino document.
    /// The created material is tagged with a note indicating it is managed by this application.
    /// </summary>
    /// <param name="materialPrompt">The MaterialPrompt containing the parameters for the material.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <returns>The unique identifier (Guid) of the created material.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there is no active Rhino document.</exception>
    public static Guid CreateManagedMaterial(
    MaterialPrompt materialPrompt,
    ILogger logger = null)
    {
        try
        {
            // Every public entry point reads RhinoDoc.ActiveDoc itself rather than taking a
            // document, so all steps of one pass act on whichever document is active.
            var doc = RhinoDoc.ActiveDoc;

            if (doc == null)
            {
                if (logger != null)
                    logger.LogError("Cannot create material: No active Rhino document");
                throw new InvalidOperationException("Cannot create material: No active Rhino document");
            }

            // create a descriptive name for the material
            string materialName = GenerateMaterialName(materialPrompt);

            // create new plaster material
            var material = RenderContentType.NewContentFromTypeId(
                RenderMaterial.PlasterMaterialGuid) as RenderMaterial;

            // A failed cast or an unknown type id both give null here. Throwing stops an untagged,
            // unnamed material from being added.
            if (material == null)
            {
                if (logger != null)
                    logger.LogError(
                        "NewContentFromTypeId returned null for plaster material '{MaterialName}'",
                        materialName);
                throw new InvalidOperationException(
                    $"NewContentFromTypeId returned null for plaster material '{materialName}'");
            }

            // set material properties using Fields
            material.BeginChange(RenderContent.ChangeContexts.Program);
            // The name and colour are set inside one BeginChange/EndChange bracket, so the
            // material sees a single program change.
            material.Name = materialName;

            // only set color field
            Color color = materialPrompt.Color;
            // "color" is the plaster material's field key. Only the colour is set, and
            // VerifyManagedMaterial later compares against exactly this value.
            material.Fields.Set("color", color);

            material.EndChange();

            // tag the material as managed by our application
            TagMaterialAsManaged(material);

            // add material to document
            doc.RenderMaterials.Add(material);

            if (logger != null)
                logger.LogTrace(
                    "Created managed plaster material '{MaterialName}' ({MaterialId}) with color {Color}",
                    materialName, material.Id, color);

            // This method either returns a real id or throws. It never returns Guid.Empty, so the
            // Empty checks in callers only guard against that contract changing.
            return material.Id;
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.LogError(ex, "Exception occurred while creating managed material");
            // The exception is rethrown after logging, so callers see the no-document and
            // null-content errors unchanged.
            throw;
        }
    }

    /// <summary>
    /// Generates a descriptive name for a material based on its prompt parameters.
    /// </summary>
    /// <param name="materialPrompt">The MaterialPrompt containing the parameters for the material.</param>
    /// <returns>A descriptive name for the material.</returns>
    private static string GenerateMaterialName(MaterialPrompt materialPrompt)
    {
        // Format: 🐱 {PromptDisplayName}
        return $"🐱 {materialPrompt.GetPromptDisplayName()}";
    }

    /// <summary>
    /// Ensures that a material has the correct name based on its prompt, and updates it if necessary.
    /// </summary>
    /// <param name="material">The material to check and potentially rename.</param>
    /// <param name="materialPrompt">The prompt that should determine the material's name.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    private static void EnsureMaterialName(
        RenderMaterial material,
        MaterialPrompt materialPrompt,
        ILogger logger = null)
    {
        if (material == null || materialPrompt == null) return;

        string expectedName = GenerateMaterialName(materialPrompt);

        // The name is compared exactly against the generated name. For example, a prompt displayed
        // as "Brick" expects "🐱 Brick", so a user rename is silently reverted on the next
        // verification.
        if (material.Name != expectedName)
        {
            if (logger != null)
                logger.LogTrace(
                    "Renaming material {MaterialId} from '{OldName}' to '{NewName}'",
                    material.Id, material.Name, expectedName);

            // Assumes an active document. The only callers reach this after checking ActiveDoc.
            var doc = RhinoDoc.ActiveDoc;
            // The rename is bracketed on the document's material table so the change is reported
            // as a program edit.
            doc.RenderMaterials.BeginChange(RenderContent.ChangeContexts.Program);
            material.Name = expectedName;
            doc.RenderMaterials.EndChange();
        }
    }

    /// <summary>
    /// Gets all managed materials in the current Rhino document.
    /// </summary>
    /// <returns>A list of all managed materials, or an empty list if none are found.</returns>
    private static List<RenderMaterial> GetAllManagedMaterials()
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no document there is nothing to scan, so an empty list is returned rather than
            // an exception.
            if (doc == null) return new List<RenderMaterial>();

            var managedMaterials = new List<RenderMaterial>();

            foreach (var material in doc.RenderMaterials)
            {
                if (IsManagedMaterial(material))
                {
                    managedMaterials.Add(material);
                }
            }

            return managedMaterials;
        }
        catch (Exception ex)
        {
            // Any failure while scanning reads as "no managed materials".
            // DeleteAllManagedMaterials then reports success without deleting anything.
            return new List<RenderMaterial>();
        }
    }

    /// <summary>
    /// Deletes all managed materials from the current Rhino document.
    /// Only materials with the managed material tag will be deleted.
    /// </summary>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <returns>True if all deletions were successful, false if any failed or there is no active document.</returns>
    public static bool DeleteAllManagedMaterials(ILogger logger = null)
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;

            if (doc == null)
            {
                if (logger != null) logger.LogDebug("RhinoRenderMaterialUtil.DeleteAllManagedMaterials() called before ActiveDoc is loaded.");
                // Returns false here rather than throwing, because this can run before a document
                // has loaded.
                return false;
            }

            var managedMaterials = GetAllManagedMaterials();

            // Nothing to delete counts as success.
            if (managedMaterials.Count == 0)
            {
                if (logger != null)
                    logger.LogTrace("No managed materials to delete");
                return true;
            }

            // mark the document as modified
            if (RhinoDoc.ActiveDoc != null)
                RhinoDoc.ActiveDoc.Modified = true;

            bool allDeleted = true;
            int deletedCount = 0;

            foreach (var material in managedMaterials)
            {
                // Each removal is attempted independently. One failure does not stop the rest, but
                // it makes the result false.
                if (doc.RenderMaterials.Remove(material))
                {
                    deletedCount++;
                }
                else
                {
                    allDeleted = false;
                }
            }

            if (allDeleted)
            {
                if (logger != null)
                    logger.LogTrace(
                        "Successfully deleted all {MaterialCount} managed materials",
                        managedMaterials.Count);
            }
            else
            {
                // Failed count equals the managed count minus successful removals. For example,
                // with 5 managed and 3 removed, the message reads "2/5".
                if (logger != null)
                    logger.LogWarning(
                        "Failed to delete {FailedCount}/{TotalCount} managed materials",
                        managedMaterials.Count - deletedCount,
                        managedMaterials.Count);
            }

            return allDeleted;
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.LogError(
                    ex,
                    "Exception occurred while deleting all managed materials");
            throw;
        }
    }

    /// <summary>
    /// Deletes a managed material from the current Rhino document by its unique identifier.
    /// </summary>
    /// <param name="materialId">The unique identifier of the material to be deleted.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <returns>True if the material was successfully deleted, false if the material was not found or deletion failed.</returns>

    public static bool DeleteManagedMaterial(Guid materialId, ILogger logger = null)
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;

            if (doc == null)
            {
                if (logger != null)
                    logger.LogError("Cannot delete material {MaterialId}: No active Rhino document",
                        materialId);
                // This exception is caught below and turns into a false return, so the method
                // never throws on a missing document.
                throw new InvalidOperationException(
                    $"Cannot delete material {materialId}: No active Rhino document");
            }

            // try to find the material first
            var material = doc.RenderMaterials.Find(materialId);

            if (material == null)
            {
                if (logger != null)
                    logger.LogWarning("Material {MaterialId} not found for deletion",
                        materialId);
                return false;
            }

            // A material that has lost its tag is never deleted here. It is renamed as an orphan,
            // its notes are replaced, and false is returned.
            if (!IsManagedMaterial(material))
            {
                if (logger != null)
                    logger.LogWarning("Material {MaterialId} is not managed by Pseudorandom, orpahaning this material but not deleting.",
                        materialId);
                HandleOrphanedMaterial(material, doc, doDeleteOrphans: false, logger);
                return false;
            }

            // delete the material
            bool deleted = doc.RenderMaterials.Remove(material);

            if (deleted)
            {
                if (logger != null)
                    logger.LogTrace(
                        "Successfully deleted managed material {MaterialId}",
                        materialId);
            }
            else
            {
                if (logger != null)
                    logger.LogWarning(
                        "Failed to delete managed material {MaterialId}",
                        materialId);
            }

            return deleted;
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.LogError(
                    ex,
                    "Exception occurred while deleting managed material {MaterialId}",
                    materialId);
            // Unlike the other public methods, failures here are swallowed and reported only as
            // false.
            return false;
        }
    }

    /// <summary>
    /// Gets a RenderMaterial from the current Rhino document by its unique identifier.
    /// </summary>
    /// <param name="materialId">The unique identifier of the material to retrieve.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <returns>The RenderMaterial with the specified ID, or null if not found.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there is no active Rhino document.</exception>

    public static RenderMaterial GetRenderMaterial(
        Guid materialId,
        ILogger logger = null)
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;

            if (doc == null)
            {
                if (logger != null)
                    logger.LogError(
                        "Cannot get material {MaterialId}: No active Rhino document",
                        materialId);
                throw new InvalidOperationException(
                    $"Cannot get material {materialId}: No active Rhino document");
            }

            // Find returns null for an unknown id. That is logged at trace level and handed back,
            // not treated as an error.
            var material = doc.RenderMaterials.Find(materialId);

            if (material == null && logger != null)
                logger.LogTrace("Material {MaterialId} not found", materialId);

            return material;
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.LogError(
                    ex,
                    "Exception occurred while getting material {MaterialId}",
                    materialId);
            throw;
        }
    }

    /// <summary>
    /// Verifies that a material managed by this program exists, has the correct color for its prompt,
    /// and has not been tampered with.
    /// If the material doesn't exist, is not managed, or has incorrect color, creates a new one and assigns it to objects/layers.
    /// </summary>
    /// <param name="materialId">The unique identifier of the material to verify.</param>
    /// <param name="prompt">The material prompt associated with this material.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <returns>The unique identifier of the valid managed material. Returns the same ID if verification passes, or a new ID if recreated.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there is no active Rhino document or recreation fails.</exception>

    internal static Guid VerifyManagedMaterial(
    Guid materialId,
    MaterialPrompt prompt,
    ILogger logger = null)
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;

            if (doc == null)
            {
                if (logger != null)
                    logger.LogError("Cannot verify material: No active Rhino document");
                throw new InvalidOperationException(
                    "Cannot verify material: No active Rhino document");
            }

            // Verification runs in this order: existence, then the managed tag, then colour, then
            // name. Each earlier failure replaces the material before the later checks run.
            var material = GetRenderMaterial(materialId, logger);

            // check if material exists
            if (material == null)
            {
                // material was deleted, recreate it
                if (logger != null)
                    logger.LogDebug(
                        "Material {MaterialId} not found for prompt '{PromptName}', creating replacement",
                        materialId,
                        prompt.GetPromptDisplayName());

                var newMaterialId = CreateManagedMaterial(prompt, logger);
                // On success the caller gets a new id and must store it, because the missing
                // material's id is dead.
                if (newMaterialId != Guid.Empty)
                {
                    if (logger != null)
                        logger.LogTrace(
                            "Created replacement material {NewMaterialId} for missing {OriginalMaterialId}",
                            newMaterialId, materialId);
                    return newMaterialId;
                }
                else
                {
                    if (logger != null)
                        logger.LogError(
                            "Failed to create replacement material for missing {MaterialId}",
                            materialId);
                    throw new InvalidOperationException(
                        $"Failed to create replacement material for missing {materialId}");
                }
            }

            // check if material is still managed by us
            if (!IsManagedMaterial(material))
            {
                if (logger != null)
                    logger.LogTrace(
                        "Material {MaterialId} is not managed, calling HandleTamperedMaterial",
                        materialId);
                // A material whose tag was removed is replaced, and the old one is deleted after
                // its objects and layers are moved over.
                return HandleTamperedMaterial(material, doc, prompt, logger);
            }

            // check if material color matches the prompt by comparing with converted material
            Color materialColor = material.ToMaterial(RenderTexture.TextureGeneration.Skip).DiffuseColor;
            Color expectedColor = prompt.Color;

            // Compares ARGB integers because Color equality also compares the colour's name, and a
            // named colour would not equal the same ARGB value.
            if (materialColor.ToArgb() != expectedColor.ToArgb())
            {
                if (logger != null)
                    logger.LogWarning(
                        "Material {MaterialId} has incorrect color {ActualColor} instead of expected {ExpectedColor}. Recreating material.",
                        material.Id, materialColor, expectedColor);
                return HandleTamperedMaterial(material, doc, prompt, logger);
            }

            // ensure material has the correct name
            EnsureMaterialName(material, prompt, logger);

            // material is valid
            if (logger != null)
                logger.LogTrace(
                    "Material {MaterialId} verified as valid and managed for prompt '{PromptName}'",
                    materialId,
                    prompt.GetPromptDisplayName());

            // The id returned is unchanged only when every check passes.
            return material.Id;
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.LogError(
                    ex,
                    "Exception occurred during material verification for {MaterialId}",
                    materialId);
            throw;
        }
    }

    /// <summary>
    /// Handles a tampered material by marking it as orphaned and creating a new material to replace it.
    /// </summary>
    /// <param name="existingMaterial">The tampered material that is no longer managed.</param>
    /// <param name="doc">The Rhino document.</param>
    /// <param name="prompt">The MaterialPrompt for the new material.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <returns>The new material ID after replacement.</returns>
    private static Guid HandleTamperedMaterial(
        RenderMaterial existingMaterial,
        RhinoDoc doc,
        MaterialPrompt prompt,
        ILogger logger = null)
    {
        if (logger != null)
            logger.LogWarning(
                "Managed material '{MaterialName}' ({MaterialId}) was tampered with for prompt '{PromptName}'. Handling as 'orphan' and creating a new managed material.",
                existingMaterial.Name, existingMaterial.Id, prompt.GetPromptDisplayName());

        // create new material to replace the tampered one
        var newMaterialId = CreateManagedMaterial(prompt, logger);
        // New material is created before anything touches the old one, so objects always have a
        // target to move to.
        if (newMaterialId != Guid.Empty)
        {
            // assign objects/layers to point to new material
            ReassignMaterialReferences(existingMaterial.Id, newMaterialId, logger);

            // Always deletes the tampered material, whatever doDeleteOrphans the caller passed to
            // the mapping pass.
            HandleOrphanedMaterial(existingMaterial, doc, doDeleteOrphans: true, logger);

            // Reapplies the expected name after creation using the prompt's current display name.
            EnsureMaterialName(GetRenderMaterial(newMaterialId), prompt, logger);

            if (logger != null)
                logger.LogTrace(
                    "Recreated managed material {NewMaterialId} replacing tampered {OriginalMaterialId}",
                    newMaterialId, existingMaterial.Id);
            return newMaterialId;
        }
        else
        {
            if (logger != null)
                logger.LogError(
                    "Failed to recreate material after tampering detection for {MaterialId}",
                    existingMaterial.Id);
            throw new InvalidOperationException(
                $"Failed to recreate material after tampering detection for {existingMaterial.Id}");
        }
    }

    /// <summary>
    /// Marks a material as orphaned by updating its name to indicate it's no longer managed properly
    /// </summary>
    /// <param name="material">The material to mark as orphaned</param>
    /// <param name="doc">The Rhino document</param>
    /// <param name="doDeleteOrphans">Whether to delete the material if it is no longer actively managed via a prompt</param>
    /// <param name="logger">Optional logger for diagnostics</param>
    private static void HandleOrphanedMaterial(
        RenderMaterial material,
        RhinoDoc doc,
        bool doDeleteOrphans,
        ILogger logger = null)
    {
        if (material == null || doc == null) return;

        try
        {
            // When true, the material is removed outright. Otherwise it stays in the document but
            // is released from management.
            if (doDeleteOrphans)
            {
                bool deleted = doc.RenderMaterials.Remove(material);


                if (deleted)
                {
                    if (logger != null)
                        logger.LogTrace(
                            "Deleted orphaned material '{MaterialName}' ({MaterialId})",
                            material.Name,
                            material.Id);
                }
                else
                {
                    if (logger != null)
                        logger.LogWarning(
                            "Failed to delete orphaned material '{MaterialName}' ({MaterialId})",
                            material.Name, material.Id);
                }
            }
            else
            {
                doc.RenderMaterials.BeginChange(RenderContent.ChangeContexts.Program);
                    // With the tag gone, this material is excluded from every later managed scan
                    // and deletion.
                    UnTagMaterialAsManaged(material); // tag should be removed to prevent further management attempts
                    material.Name = "Orphan Pseudorandom Material";
                    material.Notes = "This material was previously managed by Pseudorandom but has been tampered with. It is now orphaned and may cause rendering issues.";
                doc.RenderMaterials.EndChange();

                if (logger != null)
                    logger.LogTrace(
                        "Material '{MaterialName}' ({MaterialId}) marked as orphaned",
                        material.Name,
                        material.Id);
            }
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.LogError(
                    ex,
                    "Failed to properly handle orphaned material '{MaterialName}' ({MaterialId})",
                    material.Name, material.Id);
            throw;
        }
    }

    /// <summary>
    /// Finds all objects and layers in the current Rhino document that are using the specified material
    /// and reassigns them to point to a different material.
    /// </summary>
    /// <param name="oldMaterialId">The unique identifier of the material to search for.</param>
    /// <param name="newMaterialId">The unique identifier of the material to reassign to.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    private static void ReassignMaterialReferences(
        Guid oldMaterialId,
        Guid newMaterialId,
        ILogger logger = null)
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                if (logger != null)
                    logger.LogTrace(
                        "No active Rhino document, cannot reassign material references");
                return;
            }

            int objectsReassigned = 0;
            int totalObjects = 0;
            int objectsWithMaterials = 0;
            int objectsUsingOldMaterial = 0;

            // Get the new material reference
            var newMaterial = doc.RenderMaterials.Find(newMaterialId);
            if (newMaterial == null)
            {
                if (logger != null)
                    logger.LogError(
                        "New RenderMaterial {NewMaterialId} not found for reassignment",
                        newMaterialId);
                return;
            }

            // Check all objects in the document
            foreach (var obj in doc.Objects)
            {
                totalObjects++;

                if (obj.RenderMaterial != null)
                {
                    objectsWithMaterials++;

                    // Matches on material id, so objects using a different material with the same
                    // name are untouched.
                    if (obj.RenderMaterial.Id == oldMaterialId)
                    {
                        objectsUsingOldMaterial++;

                        // Reassign the object to the new material
                        obj.RenderMaterial = newMaterial;
                        // The object's material change takes effect only once it is committed.
                        obj.CommitChanges();

                        objectsReassigned++;
                    }
                }
            }

            // Check all layers for material assignments
            int layersReassigned = 0;
            int totalLayers = 0;
            int layersWithMaterials = 0;
            int layersUsingOldMaterial = 0;

            foreach (var layer in doc.Layers)
            {
                totalLayers++;

                if (layer.RenderMaterial != null)
                {
                    layersWithMaterials++;

                    if (layer.RenderMaterial.Id == oldMaterialId)
                    {
                        layersUsingOldMaterial++;

                        // Reassign the layer to the new material
                        layer.RenderMaterial = newMaterial;
                        layersReassigned++;
                    }
                }
            }

            if (logger != null)
            {
                // The totals and per-category counters feed only this log line.
                if (objectsReassigned > 0 || layersReassigned > 0)
                    logger.LogTrace(
                        "Reassigned {ObjectCount} objects and {LayerCount} layers from RenderMaterial {OldMaterialId} to '{NewMaterialName}' ({NewMaterialId})",
                        objectsReassigned,
                        layersReassigned,
                        oldMaterialId,
                        newMaterial.Name,
                        newMaterialId);
                else
                    logger.LogTrace(
                        "No objects or layers found using RenderMaterial {OldMaterialId} for reassignment",
                        oldMaterialId);
            }
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.LogError(
                    ex,
                    "Failed to reassign material references from {OldMaterialId} to {NewMaterialId}",
                    oldMaterialId,
                    newMaterialId);
            throw;
        }
    }

    /// <summary>
    /// Verifies and updates a material-prompt mapping dictionary to ensure all materials are valid and managed.
    /// </summary>
    /// <param name="materialPromptMapping">Dictionary mapping promptId to (materialId, MaterialPrompt) tuples.</param>
    /// <param name="doDeleteOrphans">Whether managed materials not referenced by any prompt are deleted rather than orphaned.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    /// <returns>Updated dictionary with verified and potentially recreated materials.</returns>

    public static Dictionary<Guid, (Guid materialId, MaterialPrompt prompt)> VerifyMaterialPromptMapping(
        Dictionary<Guid, (Guid materialId, MaterialPrompt prompt)> materialPromptMapping,
         bool doDeleteOrphans,
        ILogger logger = null)
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;

            if (doc == null)
            {
                if (logger != null) logger.LogDebug("VerifyMaterialPromptMapping() called before ActiveDoc is loaded. Returning materialPromptMapping as is.");
                // return original on failure
                return materialPromptMapping;
            }

            // A fresh dictionary is built so the caller's mapping is not mutated. Keys remain the
            // prompt ids.
            var updatedMapping = new Dictionary<Guid, (Guid materialId, MaterialPrompt prompt)>();
            var referencedMaterialIds = new HashSet<Guid>();

            // Step 1: Verify and update material-prompt mappings
            foreach (var kv in materialPromptMapping)
            {
                var promptId = kv.Key;
                // Each entry is verified in turn. The first failure throws, and no partial mapping
                // is returned.
                var (originalMaterialId, prompt) = kv.Value;

                // Verify this material is still valid and managed
                var verifiedMaterialId = VerifyManagedMaterial(
                    originalMaterialId,
                    prompt,
                    logger);

                if (verifiedMaterialId != Guid.Empty)
                {
                    updatedMapping[promptId] = (verifiedMaterialId, prompt);
                    // Only verified ids are recorded, so replacements created in this step count
                    // as referenced and survive step 2.
                    referencedMaterialIds.Add(verifiedMaterialId);

                    if (verifiedMaterialId != originalMaterialId)
                    {
                        if (logger != null)
                            logger.LogTrace(
                                "Material ID changed for promptId {PromptId}: {OldMaterialId} -> {NewMaterialId}",
                                promptId, originalMaterialId, verifiedMaterialId);
                    }
                }
                else
                {
                    if (logger != null)
                        logger.LogError(
                            "Material verification failed for prompt '{PromptName}' ({PromptId})",
                            prompt.GetPromptDisplayName(), promptId);
                    throw new InvalidOperationException(
                        $"Material verification failed for prompt {promptId}");
                }
            }

            // Step 2: Handle orphaned materials (materials that are still managed but no longer referenced by prompts)
            var allManagedMaterials = new List<RenderMaterial>();
            // The document is rescanned after step 1 so newly created replacements are seen.
            // Tampered materials are already deleted, so they no longer appear.
            foreach (var material in doc.RenderMaterials)
            {
                if (IsManagedMaterial(material))
                {
                    allManagedMaterials.Add(material);
                }
            }

            var orphanedMaterials = new List<RenderMaterial>();
            foreach (var material in allManagedMaterials)
            {
                // Any managed material not referenced by a verified prompt is stale, including
                // managed duplicates of a prompt's current material.
                if (!referencedMaterialIds.Contains(material.Id))
                {
                    orphanedMaterials.Add(material);
                }
            }

            if (orphanedMaterials.Count > 0)
            {
                if (logger != null)
                    logger.LogInformation(
                        "Found {OrphanCount} materials in this document that are managed by Pseudorandom but are not related to any prompts. These will be deleted.",
                        orphanedMaterials.Count);

                foreach (var material in orphanedMaterials)
                {
                    // doDeleteOrphans decides whether each stale material is removed or kept but
                    // untagged and renamed.
                    HandleOrphanedMaterial(material, doc, doDeleteOrphans, logger);
                }
            }

            // Step 3: Log summary
            int originalCount = materialPromptMapping.Count;
            int updatedCount = updatedMapping.Count;
            int orphanedCount = orphanedMaterials.Count;

            if (logger != null)
                logger.LogTrace(
                    "Material prompt mapping verification complete: {OriginalCount} original mappings, {UpdatedCount} verified mappings, {OrphanedCount} orphaned materials handled",
                    originalCount, updatedCount, orphanedCount);

            return updatedMapping;
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.LogError(
                    ex,
                    "Exception occurred during material prompt mapping verification");
            throw;
        }
    }
}
