/*
 * Sets up and switches to a hidden display mode that the capture classes render with, keyed by one
 * fixed GUID. ApplyDisplayMode calls EnsureHiddenDisplayMode, which scans the registered display
 * modes for that GUID and falls back to CreateHiddenDisplayMode only when it is absent. Creation
 * writes the settings text from FlatColorDispmodeIniString to a file in the temp folder, imports
 * that file, then renames the mode and hides it from menus. The same GUID literal appears in
 * EnsureHiddenDisplayMode and in the settings text, and the two must match for the lookup to find
 * a mode this code imported. Failures in applying are logged and reported as Guid.Empty.
 */
using System;
using System.Linq;
using System.IO;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using Rhino;
using Rhino.FileIO;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;

namespace Pseudorandom.Capture.Win
{
    /// <summary>
    /// We use a temporary, hidden display mode to capture semantic information.
    /// Such display modes need a unique ID.
    /// </summary>
    class DisplayModeHelper
    {
        /// <summary>
        /// Thrown only by RemoveTempFlatColorINIFile, which wraps any failure's message in it; the
        /// inner exception is not attached there.
        /// </summary>
        public class PseudorandomDispmodeException : Exception
        {
            public PseudorandomDispmodeException() { }
            public PseudorandomDispmodeException(string message) : base(message) { }
            public PseudorandomDispmodeException(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// Set the display mode for a view to a custom display mode.
        /// Returns the ID of that display mode, or Guid.Empty if it could not be applied.
        /// </summary>
        public static Guid ApplyDisplayMode(RhinoView view)
        {
            // Any exception from lookup, import or assignment is logged and turned into
            // Guid.Empty, so callers test the returned ID instead of catching. CaptureSemantic,
            // for example, skips the semantic render when it receives Guid.Empty.
            try
            {
                // This runs before the null check, so the hidden mode gets registered even when no
                // view is passed.
                Guid displayModeId = EnsureHiddenDisplayMode();
                if (view != null)
                {
                    view.ActiveViewport.DisplayMode = DisplayModeDescription.GetDisplayMode(displayModeId);
                    // Redraws so the view is drawn with the hidden mode before the caller captures
                    // depth or colors from it.
                    view.Redraw();
                    // The caller passes this ID on to ZBufferCapture.SetDisplayMode,
                    // CaptureToBitmap and teardown.
                    return displayModeId;
                }
                else
                {
                    // A null view changes no viewport, but the mode may still have been created by
                    // the call above.
                    return Guid.Empty;
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("Error: " + e.Message);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Returns the ID of the hidden display mode if it already exists.
        /// If it doesn't exist, it creates it and returns the new ID.
        /// </summary>
        /// <returns></returns>
        public static Guid EnsureHiddenDisplayMode()
        {
            Guid guid;
            try
            {
                // Parsing a constant literal; only a FormatException is handled here, and the same
                // string is stamped into the settings text so an imported mode can be found again.
                guid = Guid.Parse("e508efc8-d0fe-4a42-b499-ea0b7b9d190b");
            }
            catch (FormatException)
            {
                RhinoApp.WriteLine("The provided GUID string 'e508efc8-d0fe-4a42-b499-ea0b7b9d190b' is not in a correct format.");
                return Guid.Empty;
            }
            // Linear scan over every registered display mode.
            var modes = DisplayModeDescription.GetDisplayModes();
            foreach (var dm in modes)
            {
                if (dm.Id == guid)
                {
                    // Returning on the first match means later calls reuse the registered mode
                    // instead of importing the file again.
                    return guid;
                }
            }

            // Reached only when no registered mode carries the fixed ID.
            return CreateHiddenDisplayMode();
        }

        static Guid CreateHiddenDisplayMode()
        {
            // Create a temporary ini file
            string fPath = null;
            // The ref argument receives the temp path; the bool result is not checked here.
            CreateTempFlatColorINIFile(ref fPath);
            // The ID returned by the import is used from here on, not the parsed literal.
            Guid guid = DisplayModeDescription.ImportFromFile(fPath);

            // Hide the display mode from menus.
            var dm = DisplayModeDescription.GetDisplayMode(guid);
            // If the lookup finds nothing, the imported ID is still returned but the mode keeps
            // the name and menu setting from the file.
            if (dm != null)
            {
                // Overrides the Name=TEMPORARY entry written in the settings text.
                dm.EnglishName = "SemanticPseudorandom";
                // Overrides the AddToMenu=y entry from the settings text.
                dm.InMenu = false; // Prevent it from displaying in the menu
                // Edits on the description take effect only once they are written back with this
                // call.
                DisplayModeDescription.UpdateDisplayMode(dm);
            }

            return guid;
        }

        /// <summary>
        /// Returns true on every path that does not throw; a failed write surfaces as an exception
        /// from File.WriteAllText.
        /// </summary>
        public static bool CreateTempFlatColorINIFile(ref string fPath)
        {
            string iniContent = FlatColorDispmodeIniString();
            // The file name is fixed, so every call targets the same file in the user's temp
            // folder and replaces the previous content.
            string tempFilePath = Path.Combine(Path.GetTempPath(), "SemanticPseudorandom.ini");
            // WriteAllText creates the file or overwrites it if it exists.
            File.WriteAllText(tempFilePath, iniContent);
            fPath = tempFilePath;
            return true;
        }

        public static bool RemoveTempFlatColorINIFile(string fPath)
        {
            // Both a missing file and a failed delete end up as PseudorandomDispmodeException,
            // with only the original message kept.
            try
            {
                // A missing file is treated as an error rather than as already removed.
                if (File.Exists(fPath))
                {
                    File.Delete(fPath);
                    return true;
                }
                else
                {
                    // This exception is caught just below and rewrapped, so callers never see this
                    // type directly.
                    throw new Exception(String.Format("File does not exist {0}", fPath));
                }
            }
            catch (Exception ex)
            {
                throw new PseudorandomDispmodeException(String.Format("Unable to remove temporary display mode file: {0}.", ex.Message));
            }
        }

        /// <summary>
        /// Builds the display mode definition in the INI layout Rhino imports, where each section
        /// header carries the mode's GUID. Grid, axes, curves, points, text, annotations and
        /// isocurves are switched off, so those elements do not show up in a capture taken with
        /// this mode.
        /// </summary>
        public static string FlatColorDispmodeIniString()
        {
            // Must stay identical to the literal in EnsureHiddenDisplayMode; otherwise the scan
            // there never finds the imported mode and each call imports a new one.
            string guidString = "e508efc8-d0fe-4a42-b499-ea0b7b9d190b";
            // Replace substitutes every [[GUID]] placeholder, one per section header. The text is
            // a verbatim string, so the indentation on each line is part of the written file.
            return @"[DisplayMode\[[GUID]]]
      SupportsShadeCmd=y
      SupportsShading=y
      SupportsStereo=y
      AddToMenu=y
      AllowObjectAssignment=y
      ShadedPipelineRequired=y
      WireframePipelineRequired=y
      PipelineLocked=n
      Order=10
      DerivedFrom=8bc8debe-c83b-4c47-b13c-9db074510cac
      Name=TEMPORARY
      XrayAllObjects=n
      IgnoreHighlights=n
      DisableConduits=n
      DisableTransparency=n
      BBoxMode=0
      RealtimeDisplayId=00000000-0000-0000-0000-000000000000
      PipelineId=952b2830-ce8a-4b4f-935a-8cd570d162c7
      [DisplayMode\[[GUID]]\View settings]
      UseDocumentGrid=n
      DrawGrid=n
      DrawAxes=n
      DrawZAxis=n
      DrawWorldAxes=n
      ShowGridOnTop=n
      ShowTransGrid=n
      BlendGrid=n
      GridTrans=60
      DrawTransGridPlane=n
      GridPlaneTrans=90
      PlaneVisibility=0
      AxesPercentage=100
      PlaneUsesGridColor=n
      GridPlaneColor=0,0,0
      WorldAxesColor=0
      WxColor=150,75,75
      WyColor=75,150,75
      WzColor=0,0,150
      GroundPlaneUsage=1
      CustomGroundPlaneShow=n
      CustomGroundPlaneAltitude=0
      CustomGroundPlaneAutomaticAltitude=y
      CustomGroundPlaneShadowOnly=y
      LinearWorkflowUsage=1
      CustomLinearWorkflowPreProcessColors=n
      CustomLinearWorkflowPreProcessTextures=n
      CustomLinearWorkflowPostProcessFrameBuffer=n
      CustomLinearWorkflowPreProcessGamma=1
      CustomLinearWorkflowPostProcessGamma=1
      FillMode=2
      SolidColor=0,0,0
      GradTopLeft=200,200,200
      GradBotLeft=140,140,140
      GradTopRight=200,200,200
      GradBotRight=140,140,140
      BackgroundBitmap=
      StereoModeEnabled=0
      StereoSeparation=1
      StereoParallax=1
      AGColorMode=0
      AGViewingMode=0
      FlipGlasses=n
      ShowClippingPlanes=n
      ClippingShowXSurface=y
      ClippingShowXEdges=y
      ClippingClipSelected=y
      ClippingShowCP=y
      ClippingSurfaceUsage=0
      ClippingEdgesUsage=0
      ClippingCPUsage=0
      ClippingCPTrans=95
      ClippingEdgeThickness=3
      ClippingSurfaceColor=128,128,128
      ClippingEdgeColor=0,0,0
      ClippingCPColor=255,255,255
      HorzScale=1
      VertScale=1
      [DisplayMode\[[GUID]]\Shading]
      CullBackfaces=n
      ShadeVertexColors=n
      SingleWireColor=n
      WireColor=0,0,0
      ShadeSurface=y
      UseObjectMaterial=n
      UseObjectBFMaterial=n
      BakeTextures=y
      ShowDecals=y
      SurfaceColorWriting=y
      ShadingEffect=0
      ParallelLineWidth=2
      ParallelLineSeparation=3
      ParallelLineRotation=0
      [DisplayMode\[[GUID]]\Shading\Material]
      UseBackMaterial=y
      FrontIsCustom=n
      BackIsCustom=n
      [DisplayMode\[[GUID]]\Shading\Material\Front Material]
      FlatShaded=n
      OverrideObjectColor=n
      OverrideObjectTransparency=y
      OverrideObjectReflectivity=y
      Diffuse=255,255,255
      Shine=0
      Specular=255,255,255
      Transparency=0
      Reflectivity=0
      ShineIntensity=100
      Luminosity=0
      [DisplayMode\[[GUID]]\Shading\Material\Front Material\EmapTexture]
      Filename=rhino_shaded_mode_emap_background.png
      TextureID=00000000-0000-0000-0000-000000000000
      BlendAmount=0.3
      Mode=3
      Type=86
      WrapU=0
      WrapV=0
      WrapW=0
      MagFilter=1
      MinFilter=1
      TextureOn=y
      Transform=1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1
      [DisplayMode\[[GUID]]\Shading\Material\Back Material]
      FlatShaded=n
      OverrideObjectColor=n
      OverrideObjectTransparency=y
      OverrideObjectReflectivity=y
      Diffuse=1,1,1
      Shine=0
      Specular=255,255,255
      Transparency=0
      Reflectivity=0
      ShineIntensity=100
      Luminosity=0
      [DisplayMode\[[GUID]]\Lighting]
      ShowLights=n
      UseHiddenLights=n
      UseLightColor=n
      LightingScheme=0
      Luminosity=0
      AmbientColor=25,25,25
      LightCount=3
      Light1Direction=1,5,-15
      Light1Color=190,190,190
      Light1Specular=64,64,64
      Light2Direction=-10,5,2
      Light2Color=128,128,128
      Light2Specular=32,32,32
      Light3Direction=1,-4,0
      Light3Color=128,128,128
      Light3Specular=64,64,64
      CastShadows=n
      ShadowMapSize=2048
      SkylightShadowQuality=4
      NumSamples=4
      ShadowMapType=2
      ShadowBitDepth=32
      ShadowColor=0,0,0
      ShadowIntensity=100
      ShadowBias=10,12,0
      ShadowBlur=0
      TransparencyTolerance=40
      PerPixelLighting=n
      ShadowClippingUsage=0
      ShadowClippingRadius=0
      [DisplayMode\[[GUID]]\Objects]
      CPSolidLines=n
      CPSingleColor=n
      CPHidePoints=n
      CPHideSurface=n
      CPHighlight=y
      CPHidden=n
      nCPWireThickness=1
      nCVSize=3
      eCVStyle=102
      CPColor=0,0,0
      GhostLockedObjects=n
      LockedTrans=50
      LockedUsage=2
      LockedColor=100,100,100
      LockedObjectsBehind=n
      LayersFollowLockUsage=n
      [DisplayMode\[[GUID]]\Objects\Surfaces]
      SurfaceKappaHair=n
      HighlightSurfaces=n
      ShowIsocurves=n
      IsoThicknessUsed=n
      IsocurveThickness=1
      IsoUThickness=1
      IsoVThickness=1
      IsoWThickness=1
      SingleIsoColor=n
      IsoColor=0,0,0
      IsoColorsUsed=n
      IsoUColor=0,0,0
      IsoVColor=0,0,0
      IsoWColor=0,0,0
      IsoPatternUsed=n
      IsocurvePattern=-1
      IsoUPattern=-1
      IsoVPattern=-1
      IsoWPattern=-1
      ShowEdges=y
      ShowNakedEdges=n
      ShowTangentEdges=n
      ShowTangentSeams=n
      ShowNonmanifoldEdges=n
      ShowEdgeEndpoints=n
      EdgeThickness=2
      EdgeColorUsage=0
      NakedEdgeOverride=0
      NakedEdgeThickness=1
      NakedEdgeColorUsage=0
      EdgeColorReduction=0
      NakedEdgeColorReduction=0
      EdgeColor=0,0,0
      NakedEdgeColor=0,0,0
      NonmanifoldEdgeColor=0,0,0
      EdgePattern=-1
      NakedEdgePattern=-1
      NonmanifoldEdgePattern=-1
      [DisplayMode\[[GUID]]\Objects\Meshes]
      HighlightMeshes=n
      SingleMeshWireColor=n
      MeshWireColor=0,0,0
      MeshWireThickness=1
      MeshWirePattern=-1
      ShowMeshWires=n
      ShowMeshVertices=n
      MeshVertexSize=0
      ShowMeshEdges=n
      ShowMeshNakedEdges=n
      ShowMeshNonmanifoldEdges=n
      MeshEdgeThickness=2
      MeshNakedEdgeThickness=2
      MeshNonmanifoldEdgeThickness=0
      MeshEdgeColorReduction=0
      MeshNakedEdgeColorReduction=0
      MeshNonmanifoldEdgeColorReduction=0
      MeshEdgeColor=0,0,0
      MeshNakedEdgeColor=0,0,0
      MeshNonmanifoldEdgeColor=0,0,0
      [DisplayMode\[[GUID]]\Objects\SubD]
      SmoothVisible=n
      SmoothUsage=0
      SmoothColor=255,255,255
      SmoothColorReduction=0
      SmoothThickness=1
      CreaseVisible=n
      CreaseUsage=0
      CreaseColor=255,255,255
      CreaseColorReduction=0
      CreaseThickness=2
      NonmanifoldVisible=n
      NonmanifoldUsage=0
      NonmanifoldColor=255,255,255
      NonmanifoldColorReduction=0
      NonmanifoldThickness=1
      BoundaryVisible=n
      BoundaryUsage=0
      BoundaryColor=255,255,255
      BoundaryColorReduction=0
      BoundaryThickness=2
      ShowReflectedPlane=n
      ShowSymmetryAxis=y
      PlaneColorUsage=2
      SymmetryAxisThickness=0.0625
      ReflectedColor=64,64,64
      ColorPercentage=30
      AxisColor=255,0,0
      [DisplayMode\[[GUID]]\Objects\Curves]
      ShowCurvatureHair=n
      ShowCurves=n
      SingleCurveColor=n
      CurveColor=0,0,0
      CurveThickness=1
      CurveTrans=0
      CurvePattern=-1
      LineEndCapStyle=0
      LineJoinStyle=0
      [DisplayMode\[[GUID]]\Objects\Points]
      PointSize=3
      PointStyle=102
      ShowPoints=n
      ShowPointClouds=n
      PCSize=2
      PCStyle=50
      PCGripSize=2
      PCGripStyle=102
      [DisplayMode\[[GUID]]\Objects\Annotations]
      ShowText=n
      ShowAnnotations=n
      DotTextColor=-1
      DotBorderColor=-1
      [DisplayMode\[[GUID]]\Objects\Technical]
      TechnicalMask=47
      TechnicalUsageMask=0
      THThickness=1
      TEThickness=1
      TSiThickness=1
      TCThickness=1
      TSThickness=1
      TIThickness=1
      THColor=0,0,0
      TEColor=0,0,0
      TSiColor=0,0,0
      TCColor=0,0,0
      TSColor=0,0,0
      TIColor=0,0,0".Replace(@"[[GUID]]", guidString);
        }
    }
}
