using Pseudorandom.Common.CentralManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using System.Runtime.CompilerServices;
using Pseudorandom.Common.Properties;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.Util;
using System.Reflection;
using System.IO;

namespace Pseudorandom.Common.PromptManagement
{
    public class PromptManager : BaseManagerSingleton<PromptManager>, IStartupService
    {
        // Material prompt mapping: prompt ID -> (render material ID, prompt)
        private Dictionary<Guid, (Guid renderMaterialGuid, MaterialPrompt MaterialPrompt)> _materialPromptMapping;

        // Active environmental prompts (null means the fallback is used)
        private string? _scenePrompt;
        private string? _stylePrompt;
        private string? _negativePrompt;
        private SKBitmap? _styleImage;

        // Loggers
        private ILogger? _log;
        private ILogger? _utilLog;

        // Seed management properties
        private int _seed = new Random().Next(MinSeed, MaxSeed);

        // Fallback properties
        private string _scenePromptFallback = scenePromptDefaultFallback;
        private string _stylePromptFallback = stylePromptDefaultFallback;
        private string _negativePromptFallback = negativePromptDefaultFallback;
        private SKBitmap _styleImageFallback = LoadStyleImageDefaultFallback();

        // Minimum dimension for style image.
        public static readonly int MinimumStyleImageDimension = 512;

        private PromptManager() { }

        public static void Initialize()
        {
            BaseManagerSingleton<PromptManager>.Initialize(new PromptManager());
        }

        // Indicates when this service becomes active in the startup sequence.
        public StartupPhase Phase => StartupPhase.Foundation;

        // Called when this service CAN be activated. 
        public void InitializeService()
        {
            // Initialize logger
            _log = BaseManagerSingleton<CentralManager>.Instance.loggerFactory.CreateLogger<PromptManager>();
            _utilLog = BaseManagerSingleton<CentralManager>.Instance.loggerFactory.CreateLogger("RhinoRenderMaterialUtil");
            
            // Do service setup...
            InitializeEnvironmentalPrompts();
            InitializeMaterialPrompts();

            // Verify mapping consistency after initialization - this is important after file opens / loads            
            RhinoRenderMaterialUtil.VerifyMaterialPromptMapping(_materialPromptMapping, true, _utilLog!);
            
            _log.LogDebug("PromptManager initialization completed");
        }

        // Called when plugin is fully loaded and ready to provide services.
        public void ActivateService()
        {
            // Post-initialization activation...

            _log.LogDebug("PromptManager activation completed");
        }

        // Called once when Rhino begins plug-in unloading.
        public void ShutdownService()
        {
            // Clean up SKBitmap resources
            _styleImage?.Dispose();
            _styleImage = null;
            
            // The fallback is disposed at shutdown as well. Any copy handed out earlier through
            // StyleImage is independent and stays valid.
            _styleImageFallback?.Dispose();
            _styleImageFallback = null;
            
            _log?.LogDebug("PromptManager shutdown completed - disposed SKBitmap resources");
        }

        // Called from Base class/interface directly, but we do want to implement it (not interface), specific shutdown tasks before base.Shutdown.
        // Called here once when Rhino begins plug-in unloading.
        public override void Shutdown()
        {
            // Service cleanup must run before base.Shutdown, so the bitmaps are disposed while the
            // singleton is still in place.
            ShutdownService();
            base.Shutdown();
        }

        /// <summary>
        /// Reinitializes the prompt manager state by resetting prompts and re-initializing material mappings.
        /// This method should be called on 'File Open' or 'File Replace' events to ensure prompt consistency.
        /// </summary>
        public void Reinitialize()
        {
            _log.LogTrace("Reinitializing PromptManager state");
            
            // Reset environmental prompts
            InitializeEnvironmentalPrompts();

            // Reinitialize material prompts mapping
            InitializeMaterialPrompts();

            OnPropertyChanged(MaterialPromptsResetPropertyName);
            _log.LogTrace("PromptManager reinitialized");
        }

        /// <summary>
        /// Synchronizes the prompt manager with the active Rhino document.
        /// Verifies that all mapped materials still exist and cleans up orphaned prompts.
        /// Call this method when the active document changes to ensure consistency.
        /// </summary>
        public void SyncWithActiveDocument()
        {
            _log.LogTrace("SyncWithActiveDocument called");
            
            var removePrompts = true;
            // Passing true lets verification remove prompts whose materials are gone. The cleaned
            // result is copied back below.
            var verified = RhinoRenderMaterialUtil.VerifyMaterialPromptMapping(_materialPromptMapping, removePrompts, _utilLog);
            
            // Update our internal mapping to reflect the cleaned state
            _materialPromptMapping.Clear();
            foreach (var kvp in verified)
            {
                _materialPromptMapping[kvp.Key] = kvp.Value;
            }
            
            OnPropertyChanged(MaterialPromptsResetPropertyName);
            _log?.LogDebug("Updated _materialPromptMapping with {MappingCount} verified mappings", verified.Count);
        }

        public int NextPromptIndex()
        {
            // Get all currently used indices
            var usedIndices = new HashSet<int>();
            foreach (var mapping in _materialPromptMapping)
            {
                usedIndices.Add(mapping.Value.MaterialPrompt.PromptIndex);
            }
            
            // Find first unused index from 0-11
            for (int i = 0; i < MaterialColorUtil.MaxColorCount; i++)
            {
                if (!usedIndices.Contains(i))
                {
                    return i;
                }
            }
            
            // No available indices found
            return -1;
        }

        /// <summary>
        /// Gets a list of which indices are currently available.
        /// </summary>
        public List<int> GetAvailableIndices()
        {
            var usedIndices = new HashSet<int>();
            foreach (var mapping in _materialPromptMapping)
            {
                usedIndices.Add(mapping.Value.MaterialPrompt.PromptIndex);
            }

            var availableIndices = new List<int>();
            // This builds the same used set as NextPromptIndex; the first element of the result
            // equals NextPromptIndex when the list is non-empty.
            for (int i = 0; i < MaterialColorUtil.MaxColorCount; i++)
            {
                if (!usedIndices.Contains(i))
                {
                    availableIndices.Add(i);
                }
            }
            return availableIndices;
        }
        
        public const string MaterialPromptsResetPropertyName = "MaterialPromptsReset";

        public Dictionary<Guid, MaterialPrompt> MaterialPrompts => _materialPromptMapping.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.MaterialPrompt);
        public List<Guid> MaterialPromptGuids => _materialPromptMapping.Keys.ToList();
        private void InitializeMaterialPrompts()
        {
            _materialPromptMapping = new Dictionary<Guid, (Guid renderMaterialGuid, MaterialPrompt MaterialPrompt)>();
            // All managed materials are deleted together with the mapping, so after a reset no
            // managed material is left without a prompt.
            RhinoRenderMaterialUtil.DeleteAllManagedMaterials(_utilLog);
            OnPropertyChanged(nameof(MaterialPrompts));
        }
        /// <summary>
        /// Adds a new MaterialPrompt and creates a corresponding managed RenderMaterial.
        /// If the requested PromptIndex is already in use, a new index will be assigned.
        /// </summary>
        /// <param name="tentativePrompt">The MaterialPrompt to add (its PromptIndex may be changed if there's a conflict)</param>
        /// <returns>The ID of the new prompt on success, or Guid.Empty as a sentinel error value.</returns>
        public Guid AddMaterialPrompt(MaterialPrompt tentativePrompt)
        {
            // Validate that the prompt is not already registered
            if (tentativePrompt.IsRegistered)
            {
                _log.LogError("Cannot register MaterialPrompt: prompt is already registered");
                return Guid.Empty;
            }
            
            // Check if we've already reached the maximum of 12 prompts
            if (_materialPromptMapping.Count >= MaterialColorUtil.MaxColorCount)
            {
                _log.LogWarning("Cannot register MaterialPrompt: maximum of {MaxCount} prompts already reached", MaterialColorUtil.MaxColorCount);
                return Guid.Empty; // Sentinel error value
            }

            // Determine the final PromptIndex to use
            int assignedIndex = tentativePrompt.PromptIndex;
            
            // Check if the requested index is valid and available
            if (MaterialColorUtil.IsValidColorIndex(assignedIndex))
            {
                // Verify the requested index is not already in use
                bool indexInUse = false;
                foreach (var mapping in _materialPromptMapping)
                {
                    if (mapping.Value.MaterialPrompt.PromptIndex == assignedIndex)
                    {
                        indexInUse = true;
                        break;
                    }
                }
                
                if (indexInUse)
                {
                    _log.LogError("PromptIndex {PromptIndex} is already in use, using next available index instead", assignedIndex);
                    // When the cap check above passed, fewer than twelve prompts exist.
                    // NextPromptIndex can still return -1 only if stored indices fall outside
                    // 0..11, and that case is caught below.
                    assignedIndex = NextPromptIndex();
                }
            }
            else
            {
                // A negative index is the expected way to ask for automatic assignment, so it is
                // logged only at debug level. Other out-of-range values are logged as errors.
                if (assignedIndex < 0)
                {
                    _log.LogDebug("PromptIndex {PromptIndex} is negative, using next available index instead", assignedIndex);
                }
                else
                {
                    _log.LogError("PromptIndex {PromptIndex} is invalid, using next available index instead", assignedIndex);
                }
                assignedIndex = NextPromptIndex();
            }
            
            // If all indices are taken, return sentinel error value
            if (assignedIndex == -1)
            {
                _log.LogWarning("Cannot register MaterialPrompt: all 12 indices are already in use");
                return Guid.Empty; // Sentinel error value
            }

            // Create a new MaterialPrompt internally using the tentative content but with the assigned index and registered state set
            var materialPrompt = new MaterialPrompt(
                tentativePrompt.TextPrompt,
                assignedIndex,
                tentativePrompt.ImagePrompt,
                true); // Mark as registered
            
            // Generate a unique ID for this prompt
            Guid promptId = Guid.NewGuid();
            
            // Create the managed RenderMaterial
            Guid renderMaterialGuid = RhinoRenderMaterialUtil.CreateManagedMaterial(materialPrompt, _utilLog);
            
            if (renderMaterialGuid == Guid.Empty)
            {
                _log.LogError("Failed to create RenderMaterial for prompt {PromptId}", promptId);
                return Guid.Empty; // Sentinel error value
            }
            
            // Store the mapping
            _materialPromptMapping[promptId] = (renderMaterialGuid, materialPrompt);
            
            OnPropertyChanged(nameof(MaterialPrompts));
            // This assumes an active document exists. With no document open, ActiveDoc is null and
            // this line throws after the mapping has already been updated.
            Rhino.RhinoDoc.ActiveDoc.Modified = true;
            
            return promptId;
        }

        /// <summary>
        /// Restores a MaterialPrompt with its original ID and material ID.
        /// This method is used during file opening to restore prompts with their existing materials.
        /// </summary>
        /// <param name="promptId">The original prompt ID to restore</param>
        /// <param name="materialId">The original material ID to restore</param>
        /// <param name="tentativePrompt">The MaterialPrompt to restore (must have a valid prompt index)</param>
        public void RestoreMaterialPrompt(Guid promptId, Guid materialId, MaterialPrompt tentativePrompt)
        {
            // Validate that the prompt color is valid
            if (!MaterialColorUtil.IsValidColorIndex(tentativePrompt.PromptIndex))
            {
                _log.LogWarning("Cannot restore MaterialPrompt {PromptId}: invalid prompt index {PromptIndex}", promptId, tentativePrompt.PromptIndex);
                return;
            }

            // Check if this color index is already in use
            foreach (var existingMapping in _materialPromptMapping)
            {
                if (existingMapping.Value.MaterialPrompt.PromptIndex == tentativePrompt.PromptIndex)
                {
                    _log.LogWarning("Cannot restore MaterialPrompt {PromptId}: prompt index {PromptIndex} is already in use by prompt {ExistingPromptId}", promptId, tentativePrompt.PromptIndex, existingMapping.Key);
                    return;
                }
            }

            // Create a new MaterialPrompt internally using the tentative content but with the registered state set
            var materialPrompt = new MaterialPrompt(
                tentativePrompt.TextPrompt,
                tentativePrompt.PromptIndex,
                tentativePrompt.ImagePrompt,
                true); // Mark as registered

            // Create a new material if no material ID was given
            if (materialId == Guid.Empty)
            {
                Guid renderMaterialGuid = RhinoRenderMaterialUtil.CreateManagedMaterial(materialPrompt, _utilLog);
                if (renderMaterialGuid != Guid.Empty)
                {
                    _materialPromptMapping[promptId] = (renderMaterialGuid, materialPrompt);
                    _log.LogDebug("Created new material {NewMaterialId} for MaterialPrompt {PromptId} during restoration", renderMaterialGuid, promptId);
                }
                else
                {
                    _log.LogWarning("Failed to create new material for MaterialPrompt {PromptId} during restoration", promptId);
                    return;
                }
            }
            else
            {
                // An existing entry under the same promptId is overwritten without any check.
                _materialPromptMapping[promptId] = (materialId, materialPrompt);
                _log.LogTrace("Restored MaterialPrompt {PromptId} with existing material {MaterialId}", promptId, materialId);
            }
            
            OnPropertyChanged(nameof(MaterialPrompts));
            Rhino.RhinoDoc.ActiveDoc.Modified = true;
        }
        
        /// <summary>
        /// Gets the material ID for a specific prompt ID.
        /// </summary>
        /// <param name="promptId">The prompt ID to look up</param>
        /// <returns>The material ID for the prompt, or Guid.Empty if not found</returns>
        public Guid GetMaterialIdForPrompt(Guid promptId)
        {
            _log.LogTrace("GetMaterialIdForPrompt called for promptId: {PromptId}", promptId);
            
            if (_materialPromptMapping.TryGetValue(promptId, out var mapping))
            {
                var (materialId, prompt) = mapping;
                
                try
                {
                    // Verify the material still exists and is valid
                    var verifiedMaterialId = RhinoRenderMaterialUtil.VerifyManagedMaterial(materialId, prompt, _utilLog);
                    
                    if (verifiedMaterialId != materialId)
                    {
                        // Material was recreated, update our mapping
                        _log.LogDebug("Material ID changed from {OldMaterialId} to {NewMaterialId}. Updating mapping for promptId {PromptId}", materialId, verifiedMaterialId, promptId);
                        // Overwriting an existing key while not enumerating is allowed for
                        // Dictionary, so updating here does not disturb other callers.
                        _materialPromptMapping[promptId] = (verifiedMaterialId, prompt);
                    }
                    
                    _log.LogDebug("Updated mapping for promptId {PromptId}: materialId={MaterialId}, prompt='{PromptText}'", promptId, verifiedMaterialId, prompt?.TextPrompt ?? "null");
                    return verifiedMaterialId;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to verify material {MaterialId} for prompt {PromptId}", materialId, promptId);
                    return Guid.Empty;
                }
            }
            
            _log.LogTrace("No mapping found for promptId: {PromptId}", promptId);
            return Guid.Empty;
        }
        
        /// <summary>
        /// Gets a mapping of prompt indices to their corresponding material color/guid pairs
        /// for use during capture operations.
        /// </summary>
        /// <returns>List of tuples containing (promptId, color, render material)</returns>
        public List<Tuple<Guid, System.Drawing.Color, Rhino.Render.RenderMaterial>> GetPromptMaterialMappings()
        {
            // Syncing first drops prompts whose materials no longer exist, so the loop below
            // mostly sees live materials. The null check remains for materials removed between the
            // two steps.
            SyncWithActiveDocument();
            var mapping = new List<Tuple<Guid, System.Drawing.Color, Rhino.Render.RenderMaterial>>();
            
            foreach (var kvp in _materialPromptMapping)
            {
                var promptId = kvp.Key;
                var (renderMaterialGuid, materialPrompt) = kvp.Value;

                // Get the render material from the document
                Rhino.Render.RenderMaterial? renderMaterial = RhinoRenderMaterialUtil.GetRenderMaterial(renderMaterialGuid, _utilLog);
                
                if (renderMaterial != null)
                {
                    var color = materialPrompt.Color;
                    mapping.Add(new Tuple<Guid, System.Drawing.Color, Rhino.Render.RenderMaterial>(promptId, color, renderMaterial));
                    _log.LogTrace("Added mapping for prompt {PromptId}: color {Color}, material '{MaterialName}' ({MaterialId})", promptId, color, renderMaterial.Name, renderMaterialGuid);
                }
                else
                {
                    _log.LogWarning("RenderMaterial {MaterialId} not found for prompt {PromptId}, skipping mapping", renderMaterialGuid, promptId);
                }
            }
            
            _log.LogDebug("Generated {MappingCount} prompt material mappings for capture", mapping.Count);
            return mapping;
        }
        
        /// <summary>
        /// Edits an existing MaterialPrompt, updating its content and refreshing the material.
        /// If the PromptIndex is being changed to an already-in-use index, the change is rejected for safety.
        /// </summary>
        /// <param name="key">The ID of the prompt to edit</param>
        /// <param name="content">The new MaterialPrompt content</param>
        /// <returns>True if the prompt was successfully edited, false if the prompt was not found, the new index is invalid, or the new index is already in use</returns>
        public bool UpdateMaterialPrompt(Guid key, MaterialPrompt content)
        {
            // Try to get the existing mapping
            if (!_materialPromptMapping.TryGetValue(key, out var existingMapping))
            {
                _log.LogWarning("Cannot edit MaterialPrompt {PromptId}: prompt not found", key);
                return false;
            }

            var (renderMaterialGuid, existingPrompt) = existingMapping;

            // Determine if the PromptIndex is being changed
            int newPromptIndex = content.PromptIndex;
            int existingPromptIndex = existingPrompt.PromptIndex;

            // If the index is being changed, validate the new index
            if (newPromptIndex != existingPromptIndex)
            {
                _log.LogDebug("MaterialPrompt {PromptId} index changed from {OldIndex} to {NewIndex}", key, existingPromptIndex, newPromptIndex);

                // Check if new index is valid
                if (!MaterialColorUtil.IsValidColorIndex(newPromptIndex))
                {
                    _log.LogError("Cannot edit MaterialPrompt {PromptId}: new index {NewIndex} is out of range (must be 0-{MaxIndex})", key, newPromptIndex, MaterialColorUtil.MaxColorCount - 1);
                    return false;
                }

                // Check if new index is already in use by another prompt
                foreach (var mapping in _materialPromptMapping)
                {
                    if (mapping.Key != key && mapping.Value.MaterialPrompt.PromptIndex == newPromptIndex)
                    {
                        _log.LogError("Cannot edit MaterialPrompt {PromptId}: new index {NewIndex} is already in use by prompt {ExistingPromptId}", key, newPromptIndex, mapping.Key);
                        return false;
                    }
                }

                _log.LogDebug("MaterialPrompt {PromptId} index change validated: {OldIndex} -> {NewIndex}", key, existingPromptIndex, newPromptIndex);
            }

            // Verify and update the managed RenderMaterial with new prompt content
            Guid verifiedRenderMaterialGuid = RhinoRenderMaterialUtil.VerifyManagedMaterial(renderMaterialGuid, content, _utilLog);
            
            // Update the dictionary with new content and potentially new render material guid
            _materialPromptMapping[key] = (verifiedRenderMaterialGuid, content);
            
            // Notify UI
            OnPropertyChanged(nameof(MaterialPrompts));
            Rhino.RhinoDoc.ActiveDoc.Modified = true;
            
            _log.LogDebug("Successfully edited MaterialPrompt {PromptId} with index {Index}", key, content.PromptIndex);
            
            return true;
        }

        /// <summary>
        /// Removes a MaterialPrompt and its corresponding managed RenderMaterial.
        /// </summary>
        /// <param name="key">The ID of the prompt to remove</param>
        public void RemoveMaterialPrompt(Guid key)
        {
            // Get the material before removing from dictionary
            if (_materialPromptMapping.TryGetValue(key, out var mapping))
            {
                // Delete the managed RenderMaterial
                RhinoRenderMaterialUtil.DeleteManagedMaterial(mapping.renderMaterialGuid, _utilLog);
                
                // Remove from mapping
                _materialPromptMapping.Remove(key);
            }
            
            OnPropertyChanged(nameof(MaterialPrompts));
            Rhino.RhinoDoc.ActiveDoc.Modified = true;
        }

        /// <summary>
        /// Attaches a prompt to a document object by giving the object the prompt's managed
        /// RenderMaterial. Unknown objects or prompts are ignored.
        /// </summary>
        public void AttachMaterialPromptToObject(Guid objectId, Guid promptId)
        {
            var obj = Rhino.RhinoDoc.ActiveDoc.Objects.Find(objectId);
            var material = RhinoRenderMaterialUtil.GetRenderMaterial(GetMaterialIdForPrompt(promptId), _utilLog);
            if (obj == null || material == null) return;
            obj.RenderMaterial = material;
            obj.CommitChanges();
            OnPropertyChanged(nameof(MaterialPrompts));
        }

        /// <summary>
        /// Detaches the prompt an object shows by clearing the object's own RenderMaterial, so it
        /// shows its layer's material. Objects showing no prompt are left alone.
        /// </summary>
        public void DetachMaterialPromptFromObject(Guid objectId)
        {
            var obj = Rhino.RhinoDoc.ActiveDoc.Objects.Find(objectId);
            if (obj == null || MaterialPromptGuidFromObjectGuid(objectId) == Guid.Empty) return;
            obj.RenderMaterial = null;
            obj.CommitChanges();
            OnPropertyChanged(nameof(MaterialPrompts));
        }

        /// <summary>
        /// ID of the prompt whose managed RenderMaterial the object shows, or Guid.Empty.
        /// </summary>
        public Guid MaterialPromptGuidFromObjectGuid(Guid objectId)
        {
            var materialId = Rhino.RhinoDoc.ActiveDoc.Objects.Find(objectId)?.RenderMaterial?.Id;
            return _materialPromptMapping.FirstOrDefault(kvp => kvp.Value.renderMaterialGuid == materialId).Key;
        }

        /// <summary>
        /// Distinct IDs of the prompts the objects show; objects without a prompt add nothing.
        /// </summary>
        public List<Guid> MaterialPromptGuidsFromObjectGuids(List<Guid> objectIds)
        {
            return objectIds.Select(MaterialPromptGuidFromObjectGuid).Where(id => id != Guid.Empty).Distinct().ToList();
        }

        /// <summary>
        /// Selects every document object that shows the prompt.
        /// </summary>
        public void SelectThisPromptObjs(Guid promptId)
        {
            foreach (var obj in Rhino.RhinoDoc.ActiveDoc.Objects)
            {
                if (MaterialPromptGuidFromObjectGuid(obj.Id) == promptId) obj.Select(true);
            }
        }

        // Runtime-configurable bounds (user editable)
        public static int MinSeed = 0;
        /// <summary>
        /// MinSeed and MaxSeed are mutable statics shared by every caller. The _seed field
        /// initializer reads them when the singleton is constructed. Random.Next throws if MinSeed
        /// exceeds MaxSeed.
        /// </summary>
        public static int MaxSeed = int.MaxValue;

        // Built-in fallback constants
        internal static readonly string scenePromptDefaultFallback = "some things in a place";
        internal static readonly string stylePromptDefaultFallback = "high quality, professional product photography, high detail, perfect lighting";
        internal static readonly string negativePromptDefaultFallback = "blurry, low quality, distorted, low detail, bad lighting, jpeg artifacts";
        internal static readonly string styleImageDefaultFallbackFilename = "default_style.png";

        // Environmental prompts management properties
        /// <summary>
        /// Clears the style image, setting it to null so the fallback will be used.
        /// </summary>
        public void ClearStyleImage()
        {
            if (_styleImage != null)
            {
                _styleImage.Dispose();
                _styleImage = null;
                OnPropertyChanged(nameof(StyleImage));
                OnPropertyChanged(nameof(IsStyleImageUsingFallback));
                Rhino.RhinoDoc.ActiveDoc.Modified = true;
                _log.LogTrace("StyleImage cleared, now using fallback");
            }
        }
        
        /// <summary>
        /// Sets the style image from a SKBitmap.
        /// </summary>
        /// <param name="image">The image to set as style image</param>
        /// <param name="doProcess">Whether to process the image (resize and crop to square). 
        /// Set to false if the image is already properly processed (e.g., loaded from .3dm file).</param>
        public void SetStyleImage(SKBitmap image, bool doProcess = true)
        {
            DateTime overallStartTime = DateTime.Now;
            _log.LogDebug("PromptManager.SetStyleImage: Started (doProcess: {DoProcess})", doProcess);
            
            var hadPreviousValue = _styleImage != null;
            
            // Passing the currently held bitmap back in is a no-op. Without this guard, the bitmap
            // would be disposed first and then processed or copied while already disposed.
            if (image != _styleImage)
            {
                var previousImage = _styleImage;
                
                if (image == null)
                {
                    _styleImage = null;
                }
                else if (doProcess)
                {
                    DateTime processStartTime = DateTime.Now;
                    _styleImage = ProcessStyleImage(image);
                    TimeSpan processDuration = DateTime.Now - processStartTime;
                    _log.LogDebug("PromptManager.SetStyleImage: Image processed in {Duration:F1}ms", processDuration.TotalMilliseconds);
                    
                    if (_styleImage == null)
                    {
                        // ProcessStyleImage returns null both for undersized images and for any
                        // processing exception. The message names only the size rule, but it is
                        // raised for either cause.
                        _styleImage = previousImage;
                        throw new ArgumentException($"Failed to process style image - minimum dimension must be at least {MinimumStyleImageDimension} pixels");
                    }
                }
                else
                {
                    // Create a copy to ensure the manager owns the SKBitmap
                    DateTime copyStartTime = DateTime.Now;
                    // The manager always keeps its own copy, so the caller still owns and may
                    // dispose the bitmap it passed in. The null-conditional is never reached with
                    // null here, because the null case is handled above.
                    _styleImage = image?.Copy();
                    TimeSpan copyDuration = DateTime.Now - copyStartTime;
                    _log.LogDebug("PromptManager.SetStyleImage: Image copied and set in {Duration:F1}ms", copyDuration.TotalMilliseconds);
                }
                
                DateTime disposeStartTime = DateTime.Now;
                // The old image is disposed only after the new one is in place. If processing
                // fails, the previous image is kept.
                previousImage?.Dispose();
                TimeSpan disposeDuration = DateTime.Now - disposeStartTime;
                _log.LogDebug("PromptManager.SetStyleImage: Old image disposed in {Duration:F1}ms", disposeDuration.TotalMilliseconds);
                
                DateTime styleNotifyStartTime = DateTime.Now;
                OnPropertyChanged(nameof(StyleImage));
                TimeSpan styleNotifyDuration = DateTime.Now - styleNotifyStartTime;
                _log.LogDebug("PromptManager.SetStyleImage: StyleImage property notification sent in {Duration:F1}ms", styleNotifyDuration.TotalMilliseconds);
                
                var hasValueNow = _styleImage != null;
                // IsStyleImageUsingFallback is raised only when the image moves between "has a
                // value" and "null". Replacing one image with another leaves that flag unchanged.
                if (hadPreviousValue != hasValueNow)
                {
                    DateTime fallbackNotifyStartTime = DateTime.Now;
                    OnPropertyChanged(nameof(IsStyleImageUsingFallback));
                    TimeSpan fallbackNotifyDuration = DateTime.Now - fallbackNotifyStartTime;
                    _log.LogDebug("PromptManager.SetStyleImage: IsStyleImageUsingFallback property notification sent in {Duration:F1}ms", fallbackNotifyDuration.TotalMilliseconds);
                }
                else
                {
                    _log.LogDebug("PromptManager.SetStyleImage: Skipped IsStyleImageUsingFallback notification (status unchanged)");
                }
                
                DateTime docModifiedStartTime = DateTime.Now;
                Rhino.RhinoDoc.ActiveDoc.Modified = true;
                TimeSpan docModifiedDuration = DateTime.Now - docModifiedStartTime;
                _log.LogDebug("PromptManager.SetStyleImage: Rhino document marked as modified in {Duration:F1}ms", docModifiedDuration.TotalMilliseconds);
                _log.LogTrace("StyleImage set (processed: {DoProcess}). Has value test is now '{HasValue}'", doProcess, _styleImage != null);
            }
            
            TimeSpan overallDuration = DateTime.Now - overallStartTime;
            _log.LogDebug("PromptManager.SetStyleImage: Completed in {Duration:F1}ms", overallDuration.TotalMilliseconds);
        }

        /// <summary>
        /// Processes a style image by resizing and cropping to square if needed.
        /// Handles cases where the image doesn't meet minimum dimension requirements.
        /// </summary>
        /// <param name="rawImage">The input image to process</param>
        /// <returns>Processed image that meets requirements, or null if processing fails</returns>
        public static SKBitmap? ProcessStyleImage(SKBitmap rawImage)
        {
            if (rawImage == null || rawImage.IsNull)
            {
                return null;
            }

            try
            {
                // Check if minimum dimension is at least MinimumStyleImageDimension
                var minDimension = Math.Min(rawImage.Width, rawImage.Height);
                // The minimum-size check throws inside the try block. The catch below turns that
                // into a null return, so callers only see null, never the exception.
                if (minDimension < MinimumStyleImageDimension)
                {
                    throw new ArgumentException($"The minimum dimension of the image must be at least {MinimumStyleImageDimension} pixels, but was {minDimension}px");
                }

                // Resize to MinimumStyleImageDimension while maintaining aspect ratio
                var resizedImage = ImageUtil.ResizeToMinimumDimension(rawImage, MinimumStyleImageDimension);
                
                // Crop to square and center
                var squareImage = ImageUtil.CropToSquare(resizedImage);
                
                // Dispose intermediate resized image
                resizedImage.Dispose();
                
                return squareImage;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the style image from a file path, resizing and cropping to square if needed.
        /// </summary>
        /// <param name="filePath">Path to the image file</param>
        /// <returns>True if image was successfully set, false if file not found or processing failed</returns>
        public bool SetStyleImageFromFile(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                _log?.LogWarning("Cannot set style image: file path is null or empty");
                return false;
            }

            if (!File.Exists(filePath))
            {
                _log?.LogWarning("Cannot set style image: file not found at path '{FilePath}'", filePath);
                return false;
            }

            try
            {
                var rawImage = SKBitmap.Decode(filePath);
                if (rawImage == null)
                {
                    _log?.LogWarning("Cannot set style image: failed to decode image at path '{FilePath}'", filePath);
                    return false;
                }

                var minDimension = Math.Min(rawImage.Width, rawImage.Height);
                // The file path uses MinimumStyleImageDimension, the same rule as SetStyleImage.
                if (minDimension < MinimumStyleImageDimension)
                {
                    _log?.LogWarning("Cannot set style image: minimum dimension must be at least {MinimumDimension} pixels, but was {MinDimension}px", MinimumStyleImageDimension, minDimension);
                    rawImage.Dispose();
                    return false;
                }

                var resizedImage = ImageUtil.ResizeToMinimumDimension(rawImage, MinimumStyleImageDimension);
                var squareImage = ImageUtil.CropToSquare(resizedImage);

                // Dispose intermediate images
                rawImage.Dispose();
                resizedImage.Dispose();

                // The previous image is disposed only after the new square image has been built. A
                // decode or resize failure therefore leaves the current image untouched.
                _styleImage?.Dispose();
                _styleImage = squareImage;
                OnPropertyChanged(nameof(StyleImage));
                OnPropertyChanged(nameof(IsStyleImageUsingFallback));
                Rhino.RhinoDoc.ActiveDoc.Modified = true;
                _log?.LogTrace("StyleImage set from file '{FilePath}' (resized to {Width}x{Height})", filePath, squareImage.Width, squareImage.Height);
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, "Exception occurred while loading style image from file '{FilePath}'", filePath);
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the seed, clamped to the range MinSeed..MaxSeed.
        /// </summary>
        public int Seed
        {
            get => _seed;
            set
            {
                if (_seed != value)
                {
                    // Clamping runs after the equality check. A value is compared unclamped, so
                    // setting a value above MaxSeed while _seed already equals MaxSeed still
                    // clamps to the same number and raises the change notification.
                    if (value < MinSeed) value = MinSeed;
                    if (value > MaxSeed) value = MaxSeed;
                    _seed = value;
                    OnPropertyChanged(nameof(Seed));
                    Rhino.RhinoDoc.ActiveDoc.Modified = true;
                    _log.LogTrace("Seed changed to '{Seed}'", _seed);
                }
            }
        }

        /// <summary>
        /// Generates a new random seed value and sets it to the Seed property.
        /// </summary>
        public void GenerateRandomSeed()
        {
            // Random.Next excludes its upper bound, so with the defaults the generated seed lies
            // in 0..2147483646 and MaxSeed itself is never produced. A new Random is created per
            // call and is seeded from the clock.
            Seed = new Random().Next(MinSeed, MaxSeed);
        }

        /// <summary>
        /// Gets or sets the seed mode that determines seed behavior for rendering operations.
        /// </summary>
        public SeedModeType SeedMode        
        {
            get => (SeedModeType)Settings.Default.SeedMode;
            set
            {
                // SeedMode is stored in user settings rather than in the document, so it persists
                // across files and sessions and is not reset by Reinitialize.
                if (Settings.Default.SeedMode != (int)value)
                {
                    Settings.Default.SeedMode = (int)value;
                    Settings.Default.Save();
                    OnPropertyChanged(nameof(SeedMode));
                    _log.LogTrace("SeedMode changed to '{SeedMode}'", value);
                }
            }
        }

        /// <summary>
        /// Notifies the prompt manager that rendering is being initialized.
        /// This allows the manager to prepare for the rendering operation and perform
        /// any necessary initialization based on the current seed mode setting.
        /// </summary>
        internal void NotifyRenderingInitialized()
        {
            // Check if SeedMode is RandomPerRender and generate new seed
            if (SeedMode == SeedModeType.RandomPerRender)
            {
                GenerateRandomSeed();
                _log.LogDebug("Generated new random seed {Seed} for rendering", Seed);
            }
        }

        /// <summary>
        /// Gets a copy of the environmental prompts as a dictionary for capture operations.
        /// </summary>
        public Dictionary<string, string> EnvironmentalPromptsCopy => new Dictionary<string, string>
        {
            { "pmt_scene", ScenePrompt },
            { "pmt_style", StylePrompt },
            { "pmt_negative", NegativePrompt }
        };

        public string ScenePrompt
        {
            get => _scenePrompt ?? ScenePromptFallback;
            set
            {
                bool wasUsingFallback = IsScenePromptUsingFallback;
                // The fallback flag is read before the assignment so that a change between user
                // value and null can be detected. Setting null returns to the fallback.
                if (value != _scenePrompt)
                {
                    _scenePrompt = value;
                    OnPropertyChanged(nameof(ScenePrompt));
                    bool isUsingFallback = IsScenePromptUsingFallback;
                    if (wasUsingFallback != isUsingFallback) OnPropertyChanged(nameof(IsScenePromptUsingFallback));
                    Rhino.RhinoDoc.ActiveDoc.Modified = true;
                    _log.LogTrace("ScenePrompt changed to '{ScenePrompt}'", ScenePrompt);
                }
            }
        }
        
        public string StylePrompt
        {
            get => _stylePrompt ?? StylePromptFallback;
            set
            {
                bool wasUsingFallback = IsStylePromptUsingFallback;
                if (value != _stylePrompt)
                {
                    _stylePrompt = value;
                    OnPropertyChanged(nameof(StylePrompt));
                    bool isUsingFallback = IsStylePromptUsingFallback;
                    if (wasUsingFallback != isUsingFallback) OnPropertyChanged(nameof(IsStylePromptUsingFallback));
                    Rhino.RhinoDoc.ActiveDoc.Modified = true;
                    _log.LogTrace("StylePrompt changed to '{StylePrompt}'", StylePrompt);
                }
            }
        }
        
        public string NegativePrompt
        {
            get => _negativePrompt ?? NegativePromptFallback;
            set
            {
                bool wasUsingFallback = IsNegativePromptUsingFallback;
                if (value != _negativePrompt)
                {
                    _negativePrompt = value;
                    OnPropertyChanged(nameof(NegativePrompt));
                    bool isUsingFallback = IsNegativePromptUsingFallback;
                    if (wasUsingFallback != isUsingFallback) OnPropertyChanged(nameof(IsNegativePromptUsingFallback));
                    Rhino.RhinoDoc.ActiveDoc.Modified = true;
                    _log.LogTrace("NegativePrompt changed to '{NegativePrompt}'", NegativePrompt);
                }
            }
        }
        
        public SKBitmap? StyleImage
        {
            // Each read returns a new copy, which the caller must dispose. Returning the held
            // bitmap would let a caller dispose it out from under the manager.
            get => _styleImage != null ? _styleImage.Copy() : _styleImageFallback?.Copy();
        }

        public bool IsScenePromptUsingFallback => _scenePrompt == null;
        public bool IsStylePromptUsingFallback => _stylePrompt == null;
        public bool IsNegativePromptUsingFallback => _negativePrompt == null;
        public bool IsStyleImageUsingFallback => _styleImage == null;

        public string ScenePromptFallback => _scenePromptFallback;
        public string StylePromptFallback => _stylePromptFallback;
        public string NegativePromptFallback => _negativePromptFallback;
        /// <summary>
        /// Unlike StyleImage, this returns the held fallback bitmap itself, not a copy.
        /// </summary>
        public SKBitmap? StyleImageFallback => _styleImageFallback;

        /// <summary>
        /// Sets fallback values for scene, style and negative prompts.
        /// Does not alter any active state.
        /// </summary>
        internal void SetFallbackValues(string sceneFallback, string styleFallback, string negativeFallback)
        {
            bool changed = false;
            
            if (_scenePromptFallback != sceneFallback)
            {
                // The field is compared with the raw argument but assigned with null replaced by
                // the default. Passing null while the field already holds the default still raises
                // the notifications.
                _scenePromptFallback = sceneFallback ?? scenePromptDefaultFallback;
                OnPropertyChanged(nameof(ScenePromptFallback));
                // ScenePrompt is raised only while no user value is set, because only then does
                // the new fallback change what ScenePrompt returns.
                if (IsScenePromptUsingFallback) OnPropertyChanged(nameof(ScenePrompt));
                changed = true;
                _log.LogTrace("ScenePromptFallback changed to '{ScenePromptFallback}'", _scenePromptFallback);
            }
            
            if (_stylePromptFallback != styleFallback)
            {
                _stylePromptFallback = styleFallback ?? stylePromptDefaultFallback;
                OnPropertyChanged(nameof(StylePromptFallback));
                if (IsStylePromptUsingFallback) OnPropertyChanged(nameof(StylePrompt));
                changed = true;
                _log.LogTrace("StylePromptFallback changed to '{StylePromptFallback}'", _stylePromptFallback);
            }
            
            if (_negativePromptFallback != negativeFallback)
            {
                _negativePromptFallback = negativeFallback ?? negativePromptDefaultFallback;
                OnPropertyChanged(nameof(NegativePromptFallback));
                if (IsNegativePromptUsingFallback) OnPropertyChanged(nameof(NegativePrompt));
                changed = true;
                _log.LogTrace("NegativePromptFallback changed to '{NegativePromptFallback}'", _negativePromptFallback);
            }
            
            if (changed)
            {
                _log.LogDebug("Updated fallback values - Scene: '{SceneFallback}', Style: '{StyleFallback}', Negative: '{NegativeFallback}'", _scenePromptFallback, _stylePromptFallback, _negativePromptFallback);
            }
        }

        /// <summary>
        /// Sets all fallback values including style image for scene, style, negative prompts, and style image.
        /// Does not alter any active state.
        /// </summary>
        /// <param name="sceneFallback">Fallback scene prompt</param>
        /// <param name="styleFallback">Fallback style prompt</param>
        /// <param name="negativeFallback">Fallback negative prompt</param>
        /// <param name="styleImageFallback">Fallback style image (can be null)</param>
        internal void SetFallbackValues(string sceneFallback, string styleFallback, string negativeFallback, SKBitmap? styleImageFallback)
        {
            // Set the text prompt fallbacks
            SetFallbackValues(sceneFallback, styleFallback, negativeFallback);
            
            // Set the style image fallback
            if (styleImageFallback != null)
            {
                // Ownership of the passed bitmap moves to the manager. It is not copied, and it
                // will be disposed on replacement or shutdown, so the caller must not dispose it.
                _styleImageFallback?.Dispose();
                _styleImageFallback = styleImageFallback;
                OnPropertyChanged(nameof(StyleImageFallback));
                if (_styleImage == null) OnPropertyChanged(nameof(StyleImage));
                _log.LogTrace("StyleImageFallback changed to provided image");
            }
            else
            {
                _styleImageFallback?.Dispose();
                // A null argument restores the embedded default rather than leaving no fallback.
                // The default can still be null if the resource fails to load.
                _styleImageFallback = LoadStyleImageDefaultFallback();
                OnPropertyChanged(nameof(StyleImageFallback));
                if (_styleImage == null) OnPropertyChanged(nameof(StyleImage));
                _log.LogTrace("StyleImageFallback reset to default");
            }
        }

        /// <summary>
        /// Loads the default style image fallback from embedded resource.
        /// Returns null if the image cannot be loaded.
        /// </summary>
        /// <returns>Default style image or null</returns>
        public static SKBitmap? LoadStyleImageDefaultFallback()
        {
            // Create a temporary logger instance
            var loggerFactory = BaseManagerSingleton<CentralManager>.Instance?.loggerFactory;
            var log = loggerFactory?.CreateLogger<PromptManager>();
            
            try
            {
                // Load embedded resource as fallback
                var assembly = Assembly.GetExecutingAssembly();
                // The resource name is the default namespace plus the folder plus the file name.
                // Renaming the file, the folder or the root namespace makes this lookup fail and
                // return null.
                var resourcePath = $"Pseudorandom.Common.Resources.{styleImageDefaultFallbackFilename}";
                
                // Check if resource exists first
                var resourceNames = assembly.GetManifestResourceNames();
                if (!resourceNames.Any(r => r == resourcePath))
                {
                    log?.LogWarning("LoadStyleImageDefaultFallback: Resource '{ResourcePath}' not found", resourcePath);
                    return null;
                }
                
                using (Stream? stream = assembly.GetManifestResourceStream(resourcePath))
                {
                    if (stream != null)
                    {
                        // Decode may return null for unreadable data. That null is returned as the
                        // fallback, and the log line handles it with null-conditional access.
                        var fallbackImage = SKBitmap.Decode(stream);
                        log?.LogTrace("LoadStyleImageDefaultFallback: Successfully loaded embedded resource '{ResourcePath}' ({Width}x{Height})", resourcePath, fallbackImage?.Width, fallbackImage?.Height);
                        return fallbackImage;
                    }
                }
                log?.LogWarning("LoadStyleImageDefaultFallback: Failed to load resource stream for '{ResourcePath}'", resourcePath);
                return null;
            }
            catch (Exception ex)
            {
                log?.LogWarning("LoadStyleImageDefaultFallback: Exception loading resource: {Message}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Resets fallback values back to their default constant values.
        /// </summary>
        internal void ResetFallbackValuesToDefaults()
        {
            SetFallbackValues(scenePromptDefaultFallback, stylePromptDefaultFallback, negativePromptDefaultFallback);
        }

        private void InitializeEnvironmentalPrompts()
        {
            _scenePrompt = null; // Use fallback value
            _stylePrompt = null; // Use fallback value
            _negativePrompt = null; // Use fallback value
            // The current image is dropped without being disposed here. Only ClearStyleImage,
            // SetStyleImage and shutdown dispose it.
            _styleImage = null; // Use fallback image
            
            OnPropertyChanged(nameof(ScenePrompt));
            OnPropertyChanged(nameof(StylePrompt));
            OnPropertyChanged(nameof(NegativePrompt));
            OnPropertyChanged(nameof(StyleImage));
            OnPropertyChanged(nameof(IsStyleImageUsingFallback));
            OnPropertyChanged(nameof(IsScenePromptUsingFallback));
            OnPropertyChanged(nameof(IsStylePromptUsingFallback));
            OnPropertyChanged(nameof(IsNegativePromptUsingFallback));
        }
        
        /// <summary>
        /// Sets an environmental prompt by key.
        /// </summary>
        /// <param name="key">The prompt key to set</param>
        /// <param name="prompt">The prompt value to set</param>
        internal void SetEnvironmentalPrompt(string key, string prompt)
        {
            // This path is used when loading, so it does not mark the document modified. A null
            // prompt switches that prompt back to its fallback.
            switch (key)
            {
                case "pmt_scene":
                    _scenePrompt = prompt;
                    OnPropertyChanged(nameof(ScenePrompt));
                    OnPropertyChanged(nameof(IsScenePromptUsingFallback));
                    break;
                case "pmt_style":
                    _stylePrompt = prompt;
                    OnPropertyChanged(nameof(StylePrompt));
                    OnPropertyChanged(nameof(IsStylePromptUsingFallback));
                    break;
                case "pmt_negative":
                    _negativePrompt = prompt;
                    OnPropertyChanged(nameof(NegativePrompt));
                    OnPropertyChanged(nameof(IsNegativePromptUsingFallback));
                    break;
                default:
                    _log.LogWarning("Unknown environmental prompt key: {Key}", key);
                    break;
            }
        }
        
        /// <summary>
        /// Gets an environmental prompt value by key.
        /// </summary>
        /// <param name="key">The prompt key to retrieve</param>
        /// <returns>The prompt value or empty string if not found</returns>
        public string GetEnvironmentalPrompt(string key)
        {
            return key switch
            {
                "pmt_scene" => ScenePrompt,
                "pmt_style" => StylePrompt,
                "pmt_negative" => NegativePrompt,
                _ => string.Empty
            };
        }

        public enum SeedModeType
        {
            /// <summary>
            /// These numeric values are stored in user settings, so renumbering them changes how
            /// saved settings are read.
            /// </summary>
            Fixed = 0,
            RandomPerRender = 1
        }
    }
}
