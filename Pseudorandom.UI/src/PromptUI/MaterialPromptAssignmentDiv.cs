/*
 * Picks which material-prompt sub-panel to show for the current Rhino selection. Rhino selection
 * events and PromptManager changes both lead back here. The handlers re-read the selected object
 * ids, and the prompt ids the manager returns for them, into two lists. A new layout is then built
 * whose single sub-panel is chosen from those lists. Every selection property below reads those
 * lists, so they must be refreshed before MainLayout runs.
 */
using System.ComponentModel;
using Rhino;
using Eto.Forms;
using Eto.Drawing;
using System;
using Pseudorandom.UI.Util;
using System.Collections.Generic;
using Rhino.DocObjects;
using System.Linq;
using Pseudorandom.Common.PromptManagement;

namespace Pseudorandom.UI.PromptUI
{
    internal class MaterialPromptAssignmentDiv : Div
    {
        private readonly PromptManager _promptManager;
        /// <summary>
        /// Ids of the selected objects and of the material prompts the manager maps them to. Both
        /// stay empty when nothing is selected.
        /// </summary>
        private List<Guid> _selectedObjsGuids = new List<Guid>();
        private List<Guid> _selectedPromptGuids = new List<Guid>();
        private int SelectedObjectCount => _selectedObjsGuids.Count;
        private int SelectedPromptCount => _selectedPromptGuids.Count;
        private bool ObjectsAreSelected => SelectedObjectCount > 0;
        private bool ObjectsAreSelectedAndPromptless => ObjectsAreSelected && SelectedPromptCount == 0;
        /// <summary>
        /// Guid.Empty from MaterialPromptGuidInCommon stands for "no common prompt", so these are
        /// true only when a single shared prompt is found.
        /// </summary>
        private bool SelectedObjectsShareCommonPromptStrict => MaterialPromptGuidInCommon(strict: true) != Guid.Empty;
        private bool SelectedObjectsShareCommonPromptNotStrict => MaterialPromptGuidInCommon(strict: false) != Guid.Empty;

        public MaterialPromptAssignmentDiv()
        {
            divTitle = "Material Assignment";
            _promptManager = ServiceLocatorProvider.ServiceLocator.GetPromptManager();
            _promptManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            Rhino.RhinoDoc.SelectObjects += OnSelectObjects;
            Rhino.RhinoDoc.DeselectObjects += OnSelectObjects;
            Rhino.RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;

            this.Content = WrapLayout(MainLayout());
            this.DataContext = _promptManager;
        }

        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The layout is rebuilt for every property change; a MaterialPrompts change (which
            // attaching and detaching raise too) also re-reads the selection first.
            if (e.PropertyName == nameof(_promptManager.MaterialPrompts))
            {
                UpdateSelectedObjectInfo();
            }
            this.DataContext = _promptManager;
            this.Content = WrapLayout(MainLayout());
        }

        /// <summary>
        /// Checks run from most to least specific. With nothing selected, SubDivA is shown. With
        /// objects selected and an empty prompt list, SubDivB is shown. Take three selected objects
        /// where two carry prompt P, one carries none, and the list is [P]: the non-strict check
        /// passes and SubDivC is shown. If the list is [P, Q], SubDivD is shown.
        /// </summary>
        internal override Panel MainLayout()
        {
            Panel selectedSubDiv;
            if (ObjectsAreSelectedAndPromptless)
            {
                selectedSubDiv = new MaterialPromptAssignmentSubDivB(_selectedObjsGuids);
            }
            else if (SelectedObjectsShareCommonPromptNotStrict)
            {
                // First() is reached only after MaterialPromptGuidInCommon found exactly one
                // prompt id in the list.
                selectedSubDiv = new MaterialPromptAssignmentSubDivC(_selectedObjsGuids, _selectedPromptGuids.First());
            } else if (ObjectsAreSelected)
            {
                selectedSubDiv = new MaterialPromptAssignmentSubDivD(_selectedObjsGuids, _selectedPromptGuids);
            }
            else
            {
                selectedSubDiv = new MaterialPromptAssignmentSubDivA();
            }

            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10)
            };


            layout.AddRow(selectedSubDiv);
            layout.AddRow(null);

            return layout;
        }

        /// <summary>
        /// Bound to both the select and the deselect event, since either only needs the selection
        /// re-read.
        /// </summary>
        private void OnSelectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            UpdateSelectedObjectInfo();
        }


        /// <summary>
        /// This handler is separate only because DeselectAllObjects passes a different argument
        /// type.
        /// </summary>
        private void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            UpdateSelectedObjectInfo();
        }

        private void UpdateSelectedObjectInfo()
        {
            // The lists are cleared first so that an empty selection leaves both of them empty,
            // which makes MainLayout fall back to SubDivA.
            _selectedObjsGuids.Clear();
            _selectedPromptGuids.Clear();
            // Reads the active document rather than the event sender. The two false arguments
            // leave lights and grips out of the selection.
            var selectedObjects = RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false).ToList();
            if (selectedObjects.Count > 0)
            {
                _selectedObjsGuids = selectedObjects.Select(obj => obj.Id).ToList();
                _selectedPromptGuids = _promptManager.MaterialPromptGuidsFromObjectGuids(_selectedObjsGuids);
            }
            // The layout is rebuilt here as well as in the property handler, so a MaterialPrompts
            // change builds it twice.
            this.Content = WrapLayout(MainLayout());
        }

        /// <summary>
        /// Returns the one prompt id shared by the whole selection, or Guid.Empty. Non-strict mode
        /// lets objects with no prompt pass, while strict mode requires every object to carry the
        /// prompt.
        /// </summary>
        private Guid MaterialPromptGuidInCommon(bool strict)
        {
            if (!ObjectsAreSelected)
                return Guid.Empty;

            if (SelectedPromptCount == 0)
                return Guid.Empty;

            // Two or more ids in the prompt list rule out a single shared prompt.
            if (SelectedPromptCount > 1)
                return Guid.Empty;

            if (strict)
            {
                foreach (var objGuid in _selectedObjsGuids)
                {
                    var objMaterialGuid = _promptManager.MaterialPromptGuidFromObjectGuid(objGuid);              
                    // In strict mode one object without a prompt is enough to return Guid.Empty.
                    if (objMaterialGuid == Guid.Empty)
                        return Guid.Empty;
                    if (objMaterialGuid != _selectedPromptGuids.First())
                        return Guid.Empty;
                }
            }


            else
            {
                foreach (var objGuid in _selectedObjsGuids)
                {
                    var objMaterialGuid = _promptManager.MaterialPromptGuidFromObjectGuid(objGuid);
                    // An object with no prompt (Guid.Empty) is skipped; only an object carrying a
                    // different prompt fails the check.
                    if (objMaterialGuid != Guid.Empty && objMaterialGuid != _selectedPromptGuids.First())
                        return Guid.Empty;
                }
            }
            return _selectedPromptGuids.First(); 
        }
    }
}
