/*
 * Draws document objects in flat, unlit colors that show which prompt group each belongs to, and
 * hides Rhino's normal drawing of those objects. MyConduit holds at most one SemanticColorConduit.
 * RunConduit builds it, fills its parallel geometry and color lists from the document once, hands
 * its PromptDict back to the caller and enables it; CloseConduit disables and drops it. On each
 * redraw the conduit replays the captured geometry through DrawGeometryWithMaterial, which expands
 * block instances into their member geometry.
 */
using System;
using System.Drawing;
using System.Collections.Generic;



using Rhino;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Pseudorandom.Capture.Win
{
	//-------------------------------------------------  MY CONDUIT
	class MyConduit
	{
		SemanticColorConduit _conduit;

		public void RunConduit(RhinoDoc doc,
		List<Guid> promptGuids, string promptKey, ref PromptDict promptDict)
		{
			// The color map is built only on the first call; later calls just re-enable the
			// existing conduit and leave promptDict as the caller passed it.
			if (_conduit == null)
			{
				_conduit = new SemanticColorConduit();
				_conduit.SetObjectColorToPromptDictColorMap(doc, promptGuids, promptKey);

				//update reference
				promptDict = _conduit.pDict;
			}

			_conduit.Enabled = true;
		}

		public void CloseConduit()
		{
			if (_conduit != null)
			{
				_conduit.Enabled = false;
				_conduit = null;
				// Redraw so the culled objects show again once the conduit stops drawing; this
				// uses the active document, not the one given to RunConduit.
				RhinoDoc.ActiveDoc.Views.Redraw();
			}
		}

		//-------------------------------------------------  SEMANTIC COLOR CONDUIT
		public class SemanticColorConduit : DisplayConduit
		{
			/// <summary>
			/// Parallel lists: _colors[i] is the display color of _geometries[i], so both must
			/// always grow together.
			/// </summary>
			List<GeometryBase> _geometries;
			List<Color> _colors;
			public PromptDict pDict;

			public SemanticColorConduit()
			{
				_geometries = new List<GeometryBase>();
				_colors = new List<Color>();
				pDict = new PromptDict();
			}

			public void SetObjectColorToPromptDictColorMap(RhinoDoc doc,
			List<Guid> promptGuids, string promptKey)
			{
				pDict.ConstructDict(promptGuids, promptKey);

				//assign colors to objects in conduit representation
				foreach (RhinoObject rhinoObject in doc.Objects)
				{
					// Objects matched by no entry stay white; an object listed under several
					// colors takes the first key met while enumerating the dictionary.
					Color color = Color.White;

					//default fill
					foreach (var p in pDict.ColorPromptObjectDict)
					{
						if (p.Value.Item2.Contains(rhinoObject.Id))
						{
							color = p.Key;
							break;
						}
					}

					// Entries are appended and never cleared, so each call adds another full set
					// of the document's objects.
					_geometries.Add(rhinoObject.Geometry);
					_colors.Add(color);
				}
			}

			/// <summary>
			/// Only Brep, Mesh, SubD, Extrusion and block instance geometry is drawn; curves,
			/// points and other types are skipped silently. Extrusions are converted to a Brep on
			/// every frame, and block instances are expanded and each piece drawn recursively, so
			/// nested blocks unfold one level per call.
			/// </summary>
			void DrawGeometryWithMaterial(DrawEventArgs e, GeometryBase geometry, DisplayMaterial material)
			{
				if (geometry is Brep brep)
				{
					e.Display.DrawBrepShaded(brep, material);
				}
				else if (geometry is Mesh mesh)
				{
					e.Display.DrawMeshShaded(mesh, material);
				}
				else if (geometry is SubD subd)
				{
					e.Display.DrawSubDShaded(subd, material);
				}
				else if (geometry is Extrusion extrusion)
				{
					Brep brepFromExtrusion = extrusion.ToBrep();
					if (brepFromExtrusion != null)
					{
						e.Display.DrawBrepShaded(brepFromExtrusion, material);
					}
				}
				else if (geometry is InstanceReferenceGeometry instanceRef)
				{
					List<GeometryBase> geometryList = ExtractGeometriesFromBlock(geometry, RhinoDoc.ActiveDoc);
					foreach (GeometryBase extractedGeometry in geometryList)
					{
						DrawGeometryWithMaterial(e, extractedGeometry, material);
					}
				}
			}


			/// <summary>
			/// Duplicates each member of the instance's definition and moves the copy by the
			/// instance transform, so the definition's own geometry is left unchanged. Returns an
			/// empty list for non-block input or a definition that cannot be found.
			/// </summary>
			public List<GeometryBase> ExtractGeometriesFromBlock(GeometryBase blockGeometry, RhinoDoc doc)
			{
				List<GeometryBase> geometryList = new List<GeometryBase>();
				
				if (blockGeometry is InstanceReferenceGeometry instanceRef)
				{
					InstanceDefinition instance = doc.InstanceDefinitions.FindId(instanceRef.ParentIdefId);
					if (instance != null)
					{
						foreach (Guid objId in instance.GetObjectIds())
						{
							RhinoObject obj = doc.Objects.Find(objId);
							if (obj != null)
							{
								var geo = obj.Geometry;
								if (geo != null)
								{
									GeometryBase geometryDup = geo.Duplicate();
									geometryDup.Transform(instanceRef.Xform);
									geometryList.Add(geometryDup);
								}
							}
						}
					}
				}

				return geometryList;
			}


			protected override void PreDrawObjects(DrawEventArgs e)
			{
				base.PreDrawObjects(e);
				e.Display.EnableLighting(false);

				for (int i = 0; i < _geometries.Count; i++)
				{
					// Diffuse, specular and emission all carry the object's color with zero shine,
					// so with lighting off each shape reads as one flat color.
					DisplayMaterial material = new DisplayMaterial(_colors[i])
					{
						Diffuse = _colors[i],				    
						Specular = _colors[i],			        
						Emission = _colors[i],
						Shine = 0
					};

					//* set no lighting
					e.Display.EnableLighting(false);
					e.Display.DisplayPipelineAttributes.AmbientLightingColor = Color.Black;

					DrawGeometryWithMaterial(e, _geometries[i], material);
				}
			}

			protected override void ObjectCulling(CullObjectEventArgs e)
			{
				base.ObjectCulling(e);
				// Cull every object from normal drawing so only the flat-colored copies drawn in
				// PreDrawObjects appear.
				e.CullObject = true;
			}
		}
	}
}
