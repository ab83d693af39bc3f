// Stand-in for the Rhino host's RhinoCommon API (not served as a package): render contents (materials)
// with their named fields, and the document's render-material table, all held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Render.Fields;

namespace Rhino.Render
{
    public abstract class RenderContent
    {
        public enum ChangeContexts { UI = 0, Drop = 1, Program = 2, Ignore = 3, Tree = 4, Undo = 5, FunctionCall = 6, RealTimeUI = 7, Script = 8 }

        int _changeDepth;

        protected RenderContent(Guid typeId)
        {
            TypeId = typeId;
            Id = Guid.NewGuid();
        }

        public Guid Id { get; internal set; }
        internal Guid TypeId { get; private set; }
        public string Name { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Tags { get; set; } = "";
        public FieldDictionary Fields { get; private set; } = new FieldDictionary();
        /// <summary>The document whose table holds this content, or null.</summary>
        internal RhinoDoc Document { get; set; }

        public bool BeginChange(ChangeContexts changeContext) { _changeDepth++; return true; }

        public bool EndChange()
        {
            if (_changeDepth == 0) return false;
            if (--_changeDepth == 0 && Document != null) Document.Modified = true;
            return true;
        }

        /// <summary>A free-standing copy (new id, no document) with the same type, name, notes, tags and fields.</summary>
        public RenderContent MakeCopy()
        {
            var copy = (RenderContent)MemberwiseClone();
            copy.Id = Guid.NewGuid();
            copy.Document = null;
            copy._changeDepth = 0;
            copy.Fields = Fields.Copy();
            return copy;
        }

        /// <summary>Takes over the type, name, notes, tags and fields of another content, keeping this one's id and place.</summary>
        public bool Replace(RenderContent newContent)
        {
            if (newContent == null || newContent == this) return false;
            TypeId = newContent.TypeId;
            Name = newContent.Name;
            Notes = newContent.Notes;
            Tags = newContent.Tags;
            Fields = newContent.Fields.Copy();
            if (Document != null) Document.Modified = true;
            return true;
        }
    }

    public class RenderMaterial : RenderContent
    {
        /// <summary>Type id of the plaster material (one colour field, "color").</summary>
        public static Guid PlasterMaterialGuid { get; } = new Guid("2c6b1f52-8a3e-4d7f-b1c0-5e9a7d3f4c21");
        /// <summary>Type id of the basic (custom) material made from a <see cref="Material"/> (field "diffuse").</summary>
        internal static readonly Guid BasicMaterialGuid = new Guid("2c6b1f52-8a3e-4d7f-b1c0-5e9a7d3f4c22");

        internal RenderMaterial(Guid typeId) : base(typeId)
        {
            Fields.Set(DiffuseField, Color.White);
        }

        string DiffuseField => TypeId == PlasterMaterialGuid ? "color" : "diffuse";

        /// <summary>A basic render material with the material's name and diffuse colour (not added to any table).</summary>
        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc)
        {
            if (material == null) return null;
            var rm = new RenderMaterial(BasicMaterialGuid) { Name = material.Name ?? "" };
            rm.Fields.Set("diffuse", material.DiffuseColor);
            return rm;
        }

        /// <summary>The simple material this content stands for (its diffuse colour is the colour field).</summary>
        public Material ToMaterial(RenderTexture.TextureGeneration tg)
        {
            var color = Fields.TryGetValue(DiffuseField, out Color c) ? c : Color.White;
            return new Material { Id = Id, Name = Name, DiffuseColor = color };
        }
    }

    public abstract class RenderTexture : RenderContent
    {
        public enum TextureGeneration { Allow = 0, Skip = 1, Disallow = 2 }
        protected RenderTexture(Guid typeId) : base(typeId) { }
    }

    public static class RenderContentType
    {
        /// <summary>A new content of a known type (plaster or basic material), or null for an unknown type id.</summary>
        public static RenderContent NewContentFromTypeId(Guid typeId)
        {
            if (typeId == RenderMaterial.PlasterMaterialGuid) return new RenderMaterial(typeId) { Name = "Plaster" };
            if (typeId == RenderMaterial.BasicMaterialGuid) return new RenderMaterial(typeId) { Name = "Custom" };
            return null;
        }
    }

    public sealed class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        readonly RhinoDoc _doc;
        readonly List<RenderMaterial> _materials = new List<RenderMaterial>();
        int _changeDepth;
        internal RenderMaterialTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _materials.Count;

        public bool Add(RenderMaterial material)
        {
            if (material == null || material.Document != null || _materials.Any(m => m.Id == material.Id)) return false;
            material.Document = _doc;
            _materials.Add(material);
            _doc.Modified = true;
            return true;
        }

        public bool Remove(RenderMaterial material)
        {
            if (material == null || !_materials.Remove(material)) return false;
            material.Document = null;
            _doc.Modified = true;
            return true;
        }

        public RenderMaterial Find(Guid id) => id == Guid.Empty ? null : _materials.FirstOrDefault(m => m.Id == id);

        public void BeginChange(RenderContent.ChangeContexts changeContext) => _changeDepth++;

        public void EndChange()
        {
            if (_changeDepth > 0 && --_changeDepth == 0) _doc.Modified = true;
        }

        public IEnumerator<RenderMaterial> GetEnumerator() => _materials.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Render.Fields
{
    /// <summary>Named values of a render content.</summary>
    public class FieldDictionary
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Set(string key, Color value) => _values[key] = value;

        internal bool TryGetValue<T>(string key, out T value)
        {
            if (key != null && _values.TryGetValue(key, out var v) && v is T t) { value = t; return true; }
            value = default;
            return false;
        }

        internal FieldDictionary Copy()
        {
            var copy = new FieldDictionary();
            foreach (var kv in _values) copy._values[kv.Key] = kv.Value;
            return copy;
        }
    }
}

namespace Rhino.Render.ChangeQueue
{
    /// <summary>Present so that the project's <c>using Rhino.Render.ChangeQueue;</c> resolves; nothing in it is called.</summary>
    public abstract class ChangeQueue { }
}
