/*
 * Checks what loading the plug-in sets up. The Z Depth display mode is made only once, even when
 * two models are opened. It fills the frame with solid black and turns off the grid, axes, curves,
 * edges, mesh wires, clipping planes and shadows. The conduit is enabled.
 */
using Rhino.Display;
using System.Drawing;
using System.Linq;
using Xunit;

namespace ZDepth.Tests;

public class PlugInTests
{
    [Fact]
    public void Loading_makes_the_Z_Depth_mode_once_and_enables_the_conduit()
    {
        using var model = new TestModel();
        model.Open();
        using var again = new TestModel();
        again.Open();

        // Two opens leave exactly one mode with this name.
        var modes = DisplayModeDescription.GetDisplayModes().Where(m => m.EnglishName == "Z Depth").ToList();
        var attrs = Assert.Single(modes).DisplayAttributes;
        Assert.Equal(DisplayPipelineAttributes.FrameBufferFillMode.SolidColor, attrs.FillMode);
        Assert.Equal(Color.Black.ToArgb(), attrs.FillColor.ToArgb());
        Assert.False(attrs.ViewSpecificAttributes.DrawGrid || attrs.ViewSpecificAttributes.DrawWorldAxes
            || attrs.ShowCurves || attrs.ShowSurfaceEdges || attrs.MeshSpecificAttributes.ShowMeshWires
            || attrs.ShowClippingPlanes || attrs.CastShadows);
        Assert.True(ZDepthPlugin.Instance.Conduit.Enabled);
    }
}
