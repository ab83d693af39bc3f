/*
 * Holds the view, the document and each setting a capture changes, so that teardown can restore
 * them afterwards.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Render;

namespace Pseudorandom.Capture.Win
{
    /// <summary>
    /// What CaptureManager changes during a capture and GeneralTeardown puts back.
    /// </summary>
    internal class CaptureTeardownState
    {
        public RhinoView View { get; set; }
        public RhinoDoc Doc { get; set; }
        public bool RedrawEnabled { get; set; } = true;
        /// <summary>
        /// Guid.Empty means this display mode was never created, so there is nothing to delete.
        /// </summary>
        public Guid UserDisplayModeId { get; set; } = Guid.Empty;
        public Guid SemanticDisplayModeId { get; set; } = Guid.Empty;
        public Guid EdgeDisplayModeId { get; set; } = Guid.Empty;
        /// <summary>
        /// This list has no setter and is filled in place.
        /// </summary>
        public List<Guid> SelectedObjectIds { get; } = new List<Guid>();
        public Dictionary<Guid, RenderMaterial> OriginalMaterialContent { get; set; } = new Dictionary<Guid, RenderMaterial>();
    }
}
