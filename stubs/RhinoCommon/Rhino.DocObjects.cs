// Stand-in for the Rhino host's RhinoCommon API (not served as a package): document objects, their
// attributes, layers, materials and the document tables, all held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }

    public abstract class ModelComponent
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Material : ModelComponent
    {
        public Color DiffuseColor { get; set; } = Color.White;
    }

    public class Layer : ModelComponent
    {
        public int Index { get; internal set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        /// <summary>The layer's render material (null when none is assigned).</summary>
        public RenderMaterial RenderMaterial
        {
            get => Document?.RenderMaterials.Find(RenderMaterialId);
            set => RenderMaterialId = value?.Id ?? Guid.Empty;
        }
        internal Guid RenderMaterialId;
        internal RhinoDoc Document;
    }

    public class ObjectAttributes
    {
        Dictionary<string, string> _userStrings = new Dictionary<string, string>();

        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        /// <summary>Index in the document's <see cref="Tables.MaterialTable"/>, -1 for none.</summary>
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        public bool Visible { get; set; } = true;
        internal Guid RenderMaterialId;

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _userStrings.Remove(key); else _userStrings[key] = value;
            return true;
        }
        public string GetUserString(string key) => key != null && _userStrings.TryGetValue(key, out var v) ? v : null;

        internal ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._userStrings = new Dictionary<string, string>(_userStrings);
            return copy;
        }
    }

    public class RhinoObject
    {
        bool _selected;

        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Id = Guid.NewGuid();
            Document = doc;
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; }
        internal RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; set; }
        public bool Visible => Attributes.Visible && (Document?.Layers.FindIndex(Attributes.LayerIndex)?.IsVisible ?? true);

        /// <summary>0 when not selected, 2 when selected (there are no sub-object selections here).</summary>
        public int IsSelected(bool checkSubObjects) => _selected ? 2 : 0;

        /// <summary>Selects or deselects the object; returns 1 when it is selected afterwards, 0 otherwise.</summary>
        public int Select(bool on)
        {
            if (on && !Visible) return 0;
            SetSelected(on, raise: true);
            return _selected ? 1 : 0;
        }

        internal bool SetSelected(bool on, bool raise)
        {
            if (_selected == on) return false;
            _selected = on;
            if (raise) Document?.OnSelectionChanged(new[] { this }, on);
            return true;
        }

        /// <summary>The render material the object shows, taken from the object or from its layer.</summary>
        public RenderMaterial RenderMaterial
        {
            get
            {
                if (Document == null) return null;
                if (Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject)
                    return Document.RenderMaterials.Find(Attributes.RenderMaterialId);
                return Document.Layers.FindIndex(Attributes.LayerIndex)?.RenderMaterial;
            }
            set
            {
                Attributes.RenderMaterialId = value?.Id ?? Guid.Empty;
                Attributes.MaterialSource = value == null ? ObjectMaterialSource.MaterialFromLayer : ObjectMaterialSource.MaterialFromObject;
            }
        }

        /// <summary>
        /// In this stub the method only sets the document's Modified flag and reports success
        /// whenever a document is attached, whereas Rhino writes the object's pending changes back
        /// into its document.
        /// </summary>
        public bool CommitChanges()
        {
            if (Document == null) return false;
            Document.Modified = true;
            return true;
        }

        /// <summary>The colour the object is drawn in by wireframe and shaded display modes.</summary>
        internal Color DisplayColor()
        {
            switch (Attributes.ColorSource)
            {
                case ObjectColorSource.ColorFromObject: return Attributes.ObjectColor;
                case ObjectColorSource.ColorFromMaterial: return MaterialColor() ?? Attributes.ObjectColor;
                default: return Document?.Layers.FindIndex(Attributes.LayerIndex)?.Color ?? Attributes.ObjectColor;
            }
        }

        /// <summary>Diffuse colour of the object's render material, or of its material table entry.</summary>
        internal Color? MaterialColor()
        {
            var rm = RenderMaterial;
            if (rm != null) return rm.ToMaterial(RenderTexture.TextureGeneration.Skip).DiffuseColor;
            if (Document != null && Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject
                && Attributes.MaterialIndex >= 0 && Attributes.MaterialIndex < Document.Materials.Count)
                return Document.Materials[Attributes.MaterialIndex].DiffuseColor;
            return null;
        }
    }

    public class InstanceDefinition : ModelComponent
    {
        internal readonly List<Guid> ObjectIds = new List<Guid>();
        public Guid[] GetObjectIds() => ObjectIds.ToArray();
    }

    /// <summary>A reference to a document object, as returned by object picking.</summary>
    public class ObjRef
    {
        internal ObjRef(Guid objectId) { ObjectId = objectId; }
        public Guid ObjectId { get; }
    }

    /// <summary>Camera description of a viewport (the stand-in uses a parallel projection).</summary>
    public class ViewportInfo
    {
        readonly ViewProjection _projection;
        public ViewportInfo(RhinoViewport viewport)
        {
            _projection = ViewProjection.For(viewport, viewport.ParentView.Size);
        }

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            var p = _projection;
            left = -p.HalfWidth; right = p.HalfWidth; bottom = -p.HalfHeight; top = p.HalfHeight;
            nearDistance = p.Near; farDistance = p.Far;
            return p.HalfWidth > 0 && p.HalfHeight > 0 && farDistance > nearDistance;
        }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, bool selected, RhinoObject[] objects)
        {
            Document = doc; Selected = selected; RhinoObjects = objects;
        }
        public RhinoDoc Document { get; }
        public bool Selected { get; }
        public RhinoObject[] RhinoObjects { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
}

namespace Rhino.DocObjects.Custom
{
    /// <summary>Present so that the project's <c>using Rhino.DocObjects.Custom;</c> resolves; nothing in it is called.</summary>
    public abstract class UserData { }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _objects.Count;

        /// <summary>Adds an object (host and tests add geometry this way); returns its id.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var obj = new RhinoObject(_doc, geometry, attributes?.Duplicate() ?? new ObjectAttributes());
            _objects.Add(obj);
            _doc.Modified = true;
            return obj.Id;
        }

        public RhinoObject Find(Guid objectId) => _objects.FirstOrDefault(o => o.Id == objectId);

        /// <summary>
        /// Both flags are ignored here, so the result is simply every selected object in the table;
        /// in Rhino the flags decide whether selected lights and grips are included.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
            => _objects.Where(o => o.IsSelected(false) > 0).ToList();

        /// <summary>Deselects every object; returns how many were selected.</summary>
        public int UnselectAll()
        {
            int count = 0;
            foreach (var o in _objects) if (o.SetSelected(false, raise: false)) count++;
            if (count > 0) _doc.OnDeselectAll(count);
            return count;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc)
        {
            _doc = doc;
            Add("Default", Color.Black);
        }

        public int Count => _layers.Count;
        public Layer this[int index] => _layers[index];

        /// <summary>Adds a layer; returns its index.</summary>
        public int Add(string layerName, Color layerColor)
        {
            // No name check is made here: an empty or duplicate name still gets a new index,
            // whereas Rhino's LayerTable.Add returns -1 when the name is not valid or is already
            // in use.
            var layer = new Layer { Id = Guid.NewGuid(), Name = layerName, Color = layerColor, Index = _layers.Count, Document = _doc };
            _layers.Add(layer);
            return layer.Index;
        }

        public Layer FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;

        public IEnumerator<Layer> GetEnumerator() => _layers.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MaterialTable : IEnumerable<Material>
    {
        readonly RhinoDoc _doc;
        readonly List<Material> _materials = new List<Material>();
        internal MaterialTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _materials.Count;
        public Material this[int index] => _materials[index];

        /// <summary>Adds a copy of the material; returns its index.</summary>
        public int Add(Material material)
        {
            var copy = new Material { Id = material.Id == Guid.Empty ? Guid.NewGuid() : material.Id, Name = material.Name, DiffuseColor = material.DiffuseColor };
            _materials.Add(copy);
            _doc.Modified = true;
            return _materials.Count - 1;
        }

        public IEnumerator<Material> GetEnumerator() => _materials.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ViewTable : IEnumerable<RhinoView>
    {
        readonly List<RhinoView> _views = new List<RhinoView>();
        internal ViewTable(RhinoDoc doc)
        {
            Document = doc;
            foreach (var name in new[] { "Top", "Front", "Right", "Perspective" })
                _views.Add(new RhinoView(doc, name));
            ActiveView = _views[3];
        }

        internal RhinoDoc Document { get; }
        public RhinoView ActiveView { get; set; }
        public bool RedrawEnabled { get; set; } = true;

        /// <summary>Repaints every view (only while redraw is enabled).</summary>
        public void Redraw()
        {
            if (!RedrawEnabled) return;
            foreach (var v in _views) v.Redraw();
        }

        public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc _doc;
        readonly List<InstanceDefinition> _definitions = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }

        /// <summary>
        /// Nothing in this stub ever adds to this table, so the lookup gives null for any id, and
        /// enumerating it yields nothing.
        /// </summary>
        public InstanceDefinition FindId(Guid id) => _definitions.FirstOrDefault(d => d.Id == id);

        public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
