using Rhino.Display;
using System.Drawing;
using System.Reflection;

namespace ZDepth;

/// <summary>
/// The "Z Depth" display mode: a copy of the shaded mode with a solid background and everything
/// turned off that would be drawn over the depth colours -- grid, axes, curves, points, edges,
/// wires, annotations, text, lights, clipping planes, grips and shadows.
/// </summary>
static class ZDepthDisplayMode
{
    public const string Name = "Z Depth";

    /// <summary>
    /// The mode, by name, or null if there is none.
    /// </summary>
    public static DisplayModeDescription? Find() => DisplayModeDescription.FindByName(Name);

    /// <summary>
    /// Creates the mode as a copy of the shaded mode if it does not exist yet, sets its attributes
    /// and saves it. Returns the mode, or null if it could not be created.
    /// </summary>
    public static DisplayModeDescription? Ensure()
    {
        var mode = Find()
            ?? DisplayModeDescription.GetDisplayMode(DisplayModeDescription.CopyDisplayMode(
                DisplayModeDescription.ShadedId, Name));
        if (mode == null)
            return null;

        var attrs = mode.DisplayAttributes;
        attrs.FillMode = DisplayPipelineAttributes.FrameBufferFillMode.SolidColor;
        attrs.SetFill(Color.Black);

        attrs.ViewSpecificAttributes.DrawGrid = false;
        attrs.ViewSpecificAttributes.DrawGridAxes = false;
        attrs.ViewSpecificAttributes.DrawWorldAxes = false;
        attrs.ShowCurves = false;
        attrs.ShowPoints = false;
        attrs.ShowPointClouds = false;
        attrs.ShowIsoCurves = false;
        attrs.ShowSurfaceEdges = false;
        attrs.ShowTangentEdges = false;
        attrs.ShowTangentSeams = false;
        attrs.ShowClipIntersectionEdges = false;
        attrs.MeshSpecificAttributes.ShowMeshWires = false;
        attrs.ShowAnnotations = false;
        attrs.ShowText = false;
        attrs.ShowLights = false;
        attrs.ShowClippingPlanes = false;
        attrs.ShowGrips = false;
        attrs.CastShadows = false;

        // Attributes that not every RhinoCommon version exposes are set by name where they exist.
        foreach (var name in new[]
        {
            "PostProcessGamma", "ShowSubDEdges", "ShowSubDBoundary", "ShowSubDCreases",
            "ShowSubDNonmanifoldEdges", "ShowClippingEdges",
        })
        {
            // Only writable bool properties are set; a name this RhinoCommon version lacks is
            // skipped.
            if (typeof(DisplayPipelineAttributes).GetProperty(name) is { CanWrite: true } prop
                && prop.PropertyType == typeof(bool))
            {
                prop.SetValue(attrs, false);
            }
        }

        DisplayModeDescription.UpdateDisplayMode(mode);
        // Read again after the update, so that the caller gets the mode as it was saved.
        return Find();
    }
}
