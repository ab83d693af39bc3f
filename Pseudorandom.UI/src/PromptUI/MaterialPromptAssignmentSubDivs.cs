/*
 * Builds three selection-dependent panels for assigning material prompts to selected objects, all
 * reading and changing the shared PromptManager. The unassigned panel (B) lists every material
 * prompt in a read-only combo box, and picking one attaches it to each selected object. Its button
 * instead opens MaterialPromptDetailsDialog to create a new prompt for the selection. The
 * homogeneous panel (C) counts how many selected objects carry one given prompt, shows that prompt
 * with assign and detach buttons, and the heterogeneous panel (D) only reports counts and offers
 * detaching. Each panel builds its controls once, in its constructor, through
 * WrapLayout(MainLayout()).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.UI.Util;
using Rhino;

namespace Pseudorandom.UI.PromptUI
{
    #region material prompt assignment

    // unassigned prompt subdivision
    internal class MaterialPromptAssignmentSubDivB : UnmanagedSubDiv
    {
        /// <summary>
        /// Fetched from the service locator, so every panel and the dialog work against the same
        /// prompt store and object-to-prompt attachments.
        /// </summary>
        private readonly PromptManager _promptManager;
        private List<Guid> _selectedObjsGuids = new List<Guid>();

        public MaterialPromptAssignmentSubDivB(List<Guid> selectedObjsGuids)
        {
            divTitle = "Unassigned Objects";
            // The caller's list is stored by reference, not copied, and the same list is later
            // handed to the details dialog.
            _selectedObjsGuids = selectedObjsGuids;
            _promptManager = ServiceLocatorProvider.ServiceLocator.GetPromptManager();

            // Must run after the fields are assigned, because MainLayout reads both the selection
            // and the prompt manager.
            Content = WrapLayout(MainLayout());
        }

        internal override Panel MainLayout()
        {
            Label instructionLabel = ControlUtil.LabelModuleInstruction($"{_selectedObjsGuids.Count} objects are selected");

            Button addPromptButton = new Button { Text = "assign to new prompt" };
            addPromptButton.Click += (sender, e) => OnAddPromptButtonClick();

            // dropdown to select existing prompt
            ComboBox materialPromptComboBox = new ComboBox { ReadOnly = true };

            // create a list of prompts
            var promptList = new List<ImageTextItem>();
            // Items are added in the dictionary's enumeration order, so combo box position N
            // stands for the Nth entry of MaterialPrompts.
            foreach (var kvp in _promptManager.MaterialPrompts)
            {
                promptList.Add(new ImageTextItem(kvp.Value));
            }

            materialPromptComboBox.DataStore = promptList;
            materialPromptComboBox.ItemTextBinding = Binding.Property((ImageTextItem r) => r.Text);
            materialPromptComboBox.ItemImageBinding = Binding.Property((ImageTextItem r) => r.Image);

            materialPromptComboBox.SelectedIndexChanged += (sender, e) =>
            {
                int i = materialPromptComboBox.SelectedIndex;
                // Maps the combo box position back to a prompt id by position in Keys, which
                // matches the list only while the dictionary is unchanged since the list was
                // built.
                Guid guid = _promptManager.MaterialPrompts.Keys.ElementAt(i);
                // Loops over a snapshot copy of the selection, so changes to the shared list
                // during attachment do not disturb the loop.
                foreach (Guid sel in new List<Guid>(_selectedObjsGuids))
                { _promptManager.AttachMaterialPromptToObject(sel, guid); }
            };

            // create a stacklayout with all the controls
            var mainlayout = new DynamicLayout { DefaultSpacing = new Size(5, 5) };
            // Empty rows before and after the controls act as spacers around them.
            mainlayout.AddRow(null);
            mainlayout.AddRow(addPromptButton);
            mainlayout.AddRow(instructionLabel);

            mainlayout.AddRow(new Label { Text = "Assign an existing prompt to objects:" });
            mainlayout.AddRow(materialPromptComboBox);
            mainlayout.AddRow(null);
            return mainlayout;
        }

        private void OnAddPromptButtonClick()
        { new MaterialPromptDetailsDialog(null, _selectedObjsGuids).ShowModal(); }

        /// <summary>
        /// Holds the cropped text and small icon that the combo box shows through its text and
        /// image bindings.
        /// </summary>
        public class ImageTextItem
        {
            public string Text { get; set; }
            public Image Image { get; set; }

            public ImageTextItem() { }

            public ImageTextItem(MaterialPrompt mp)
            {
                // Null text or image stays null; otherwise the text goes through CropString with
                // 18 and the image through ResizeToMinimumDimension with 16.
                Text = mp.TextPrompt == null ? null : ControlUtil.CropString(mp.TextPrompt, 18);
                Image = mp.ImagePrompt == null ? null : ImageUtil.SkBitmapToEtoImage(ImageUtil.ResizeToMinimumDimension(mp.ImagePrompt, 16));
            }
        }
    }

    // homogeneous subdivision
    internal class MaterialPromptAssignmentSubDivC : UnmanagedSubDiv
    {
        private readonly PromptManager _promptManager;
        private Guid _selectedPromptGuid;
        /// <summary>
        /// Both icons are loaded at 16 by 16 when the panel is created and are handed to the prompt
        /// item control.
        /// </summary>
        private Image selIcon = ImageUtil.LoadAndResizeIcon(ImageResources.SelAll, 16, 16);
        private Image removeIcon = ImageUtil.LoadAndResizeIcon(ImageResources.remove, 16, 16);
        private List<Guid> _selectedObjsGuids = new List<Guid>();

        public MaterialPromptAssignmentSubDivC(List<Guid> selectedObjsGuids, Guid selectedPromptGuid)
        {
            divTitle = "Homogeneous Assignment";
            _selectedObjsGuids = selectedObjsGuids;
            _selectedPromptGuid = selectedPromptGuid;
            _promptManager = ServiceLocatorProvider.ServiceLocator.GetPromptManager();

            Content = WrapLayout(MainLayout());
        }

        internal override Panel MainLayout()
        {
            // count how many of the selected objects are attached to the selected prompt
            int selectedObjectsWithSelectedPromptCount = 0;

            // Compares each selected object's attached prompt id with the panel's prompt id.
            foreach (Guid o in _selectedObjsGuids)
            {
                if (_promptManager.MaterialPromptGuidFromObjectGuid(o) == _selectedPromptGuid)
                { selectedObjectsWithSelectedPromptCount++; }
            }

            string labelText;
            // Order matters: a single selection always gets the first text. For example, 3
            // selected with 3 matching reads "All of the 3", 3 with 1 reads "1 is", and 5 with 2
            // reads "2 are". An empty selection hits the "All of the 0" branch, since 0 equals 0.
            if (_selectedObjsGuids.Count == 1) { labelText = "The selected object is assigned the material below."; }
            else if (selectedObjectsWithSelectedPromptCount == _selectedObjsGuids.Count) { labelText = $"All of the {_selectedObjsGuids.Count} selected objects\nare assigned the material below."; }
            else if (selectedObjectsWithSelectedPromptCount == 1) { labelText = $"Of the {_selectedObjsGuids.Count} objects selected,\n1 is assigned the material below."; }
            else { labelText = $"Of the {_selectedObjsGuids.Count} objects selected,\n{selectedObjectsWithSelectedPromptCount} are assigned the material below."; }
            Label instructionLabel = ControlUtil.LabelModuleInstruction(labelText);

            // The prompt is looked up by the id the panel was given, not by any object's
            // attachment.
            bool foundSelectedPrompt = _promptManager.MaterialPrompts.TryGetValue(_selectedPromptGuid, out MaterialPrompt selectedPrompt);
            if (!foundSelectedPrompt)
            {
                RhinoApp.WriteLine("Error: MaterialPromptAssignmentSubDivC could not find the prompt associated with the selected objects.");
                // On a failed lookup, the error is logged and an empty tentative prompt with index
                // 0 stands in, so the item control can still be built.
                selectedPrompt = MaterialPrompt.CreateTentative("", 0);
            }

            Panel materialPromptItem = new MaterialPromptItemSubDiv(selectedPrompt, _selectedPromptGuid, selIcon, removeIcon);
            // create buttons
            Button detachMaterialFromSelectedButton = SharedControls.DetachPromptsFromObjectsButton(_selectedObjsGuids, "Detach Material From All");
            // Attaching and detaching both act on the whole selection, including objects that
            // already match or have no prompt.
            Button assignMaterialToSelectedButton = SharedControls.AttachPromptsToObjectsButton(_selectedObjsGuids, _selectedPromptGuid, "Assign Material To All");

            // create a stacklayout with all the controls
            var mainlayout = new DynamicLayout { DefaultSpacing = new Size(5, 5) };
            mainlayout.AddRow(null);
            mainlayout.AddRow(instructionLabel);
            mainlayout.AddRow(materialPromptItem);
            mainlayout.AddRow(detachMaterialFromSelectedButton);
            mainlayout.AddRow(assignMaterialToSelectedButton);
            mainlayout.AddRow(null);
            return mainlayout;
        }
    }

    // heterogenous subdivision
    internal class MaterialPromptAssignmentSubDivD : UnmanagedSubDiv
    {
        /// <summary>
        /// Never assigned in this class; this panel only shows counts and a shared detach button.
        /// </summary>
        private readonly PromptManager _promptManager;

        private List<Guid> _selectedObjsGuids = new List<Guid>();
        private List<Guid> _selectedPromptGuids = new List<Guid>();

        public MaterialPromptAssignmentSubDivD(List<Guid> selectedObjsGuids, List<Guid> selectedPromptGuids)
        {
            divTitle = "Heterogeneous Assignment";
            _selectedObjsGuids = selectedObjsGuids;
            // Only the number of distinct prompt ids is used here, in the label.
            _selectedPromptGuids = selectedPromptGuids;

            Content = WrapLayout(MainLayout());
        }

        internal override Panel MainLayout()
        {
            // objects have multiple prompts, so there is no single prompt to show
            // there is an option to 'detach prompts from selected objects'
            // create a text full of information
            Label instructionLabel = ControlUtil.LabelModuleInstruction($"{_selectedObjsGuids.Count} objects are selected,\nand are assigned {_selectedPromptGuids.Count} different materials");
            // Detaching acts on every selected object, whatever prompt each one holds.
            Button detachMaterialFromSelectedButton = SharedControls.DetachPromptsFromObjectsButton(_selectedObjsGuids, "Detach Materials From All");

            // create a stacklayout with all the controls
            var mainlayout = new DynamicLayout { DefaultSpacing = new Size(5, 5) };
            mainlayout.AddRow(null);
            mainlayout.AddRow(instructionLabel);
            mainlayout.AddRow(detachMaterialFromSelectedButton);
            mainlayout.AddRow(null);
            return mainlayout;
        }
    }

    #endregion
}
