/*
 * Tests of the ZDepth toggle command and of what the Z Depth mode draws. Each test runs ZDepth on
 * the active view and inspects View.LastFrame, which records the rectangles drawn and the meshes
 * drawn, each with its transform. Greys are checked against the vertex colours, with world y taken
 * as the depth seen from Perspective.
 */
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace ZDepth.Tests;

public class DisplayTests
{
    /// <summary>
    /// Moves each vertex into world space with its mesh's transform, so block instances are checked
    /// where they stand. The red channel may differ from the expected grey by one, to allow for
    /// rounding.
    /// </summary>
    static void AssertGreys(DisplayPipeline frame, Func<double, double> grey)
    {
        foreach (var (mesh, xform) in frame.Meshes)
            for (int i = 0; i < mesh.Vertices.Count; i++)
                Assert.InRange(mesh.VertexColors[i].R - grey((xform * (Point3d)mesh.Vertices[i]).Y), -1, 1);
    }

    [Fact]
    public void ZDepth_switches_to_the_mode_and_back_to_the_recorded_one()
    {
        using var model = new TestModel();
        model.Open();
        var viewport = model.View.ActiveViewport;

        // The first run records the mode in use, Wireframe here, before switching.
        Assert.Contains("Z Depth on in Perspective (range auto, near is white).", model.Run("ZDepth"));
        Assert.Equal("Z Depth", viewport.DisplayMode.EnglishName);
        Assert.NotEmpty(model.View.LastFrame.Meshes);

        Assert.Contains("Z Depth off in Perspective.", model.Run("ZDepth"));
        // The second run puts back the recorded mode.
        Assert.Equal("Wireframe", viewport.DisplayMode.EnglishName);
        // Another mode draws nothing of the conduit's.
        Assert.Empty(model.View.LastFrame.Meshes);
        Assert.Empty(model.View.LastFrame.Rectangles);
    }

    [Fact]
    public void Each_viewport_keeps_its_own_record_and_Shaded_stands_in_for_none()
    {
        using var model = new TestModel();
        var doc = model.Open();
        var perspective = doc.Views.Find("Perspective");
        var top = doc.Views.Find("Top");
        string Toggle(RhinoView view)
        {
            doc.Views.ActiveView = view;
            model.Run("ZDepth");
            return view.ActiveViewport.DisplayMode.EnglishName;
        }

        // Setting the mode directly leaves Perspective with no record, so turning Z Depth off
        // there falls back to Shaded.
        perspective.ActiveViewport.DisplayMode = DisplayModeDescription.FindByName("Z Depth");
        Assert.Equal("Shaded", Toggle(perspective));
        // Top records Wireframe and Perspective records Shaded; each later turn-off restores its
        // own view's record.
        Toggle(top);
        Toggle(perspective);
        Assert.Equal("Wireframe", Toggle(top));
        Assert.Equal("Shaded", Toggle(perspective));
    }

    [Fact]
    public void A_redraw_draws_every_mesh_in_greys_from_white_near_to_black_far()
    {
        using var model = new TestModel();
        var block = model.File.AllInstanceDefinitions.Add("Block", "", Point3d.Origin,
            new GeometryBase[] { TestModel.Box(new BoundingBox(0, 0, 0, 10, 10, 10)) });
        // Two instances of one 10-unit box block, both spanning y 150 to 160.
        model.File.Objects.AddInstanceObject(block, Transform.Translation(-45, 150, -5));
        model.File.Objects.AddInstanceObject(block, Transform.Translation(35, 150, -5));
        model.File.Objects.AddSubD(SubD.CreateFromCylinder(new Cylinder(new Circle(new Point3d(0, 160, -30), 5), 10),
            6, 1, SubDEndCapStyle.Quads, SubDEdgeTag.Smooth, SubDComponentLocation.ControlNet));
        // A polysurface shows its render meshes; it has no analysis meshes.
        var polysurface = Brep.CreateFromBox(new BoundingBox(15, 150, 15, 25, 160, 25));
        polysurface.Faces[0].SetMesh(MeshType.Render, TestModel.Box(new BoundingBox(15, 150, 15, 25, 160, 25)));
        model.File.Objects.AddBrep(polysurface);
        model.Open();
        model.Run("ZDepth");

        var frame = model.View.LastFrame;
        // Near is white by default, so the background is filled black, the colour of the far end.
        Assert.Equal(Color.Black.ToArgb(), Assert.Single(frame.Rectangles).Fill.ToArgb());
        // The two boxes, the SubD, the polysurface and each placement of the block with its own transform.
        Assert.Equal(6, frame.Meshes.Count);
        // Each instance mesh is drawn with its instance transform instead of being moved into
        // place, and AssertGreys applies that transform.
        Assert.Contains(frame.Meshes, m => m.Xform.Equals(Transform.Translation(-45, 150, -5)));
        Assert.Contains(frame.Meshes, m => m.Xform.Equals(Transform.Translation(35, 150, -5)));
        // Depth is y; the auto range runs from the nearest box's front (100) to the far box's back (240).
        AssertGreys(frame, y => 255 * (240 - y) / 140);
    }

    [Fact]
    public void A_fixed_range_clamps_and_redraws_the_triangles_an_end_crosses_split_in_a_band()
    {
        using var model = new TestModel();
        model.File.Strings.SetString("ZDepth", "Near", "110");
        model.File.Strings.SetString("ZDepth", "Far", "220");
        model.Open();
        // With near black, the far end and the background are white.
        ZDepthSettings.NearIsWhite = false;
        model.Run("ZDepth");

        var frame = model.View.LastFrame;
        Assert.Equal(Color.White.ToArgb(), Assert.Single(frame.Rectangles).Fill.ToArgb());
        // Depth clamps below 110 and above 220: y = 100 gives 0, y = 200 gives 255 * 90 / 110,
        // about 209, and y = 240 gives 255.
        AssertGreys(frame, y => Math.Clamp(255 * (y - 110) / 110, 0, 255));
        // Each box's eight side triangles cross an end: hidden in the box's mesh, redrawn split in its band.
        Assert.Equal(4, frame.Meshes.Count);
        // A hidden triangle has all three vertex indices equal, so it draws nothing; 8 per box
        // make 16.
        Assert.Equal(16, frame.Meshes.Sum(m => m.Mesh.Faces.Count(f => f.A == f.B && f.B == f.C)));
        // The band meshes hold new vertices exactly where triangles were split at the ends, 110
        // and 220.
        Assert.Contains(frame.Meshes[1].Mesh.Vertices, v => Math.Abs(v.Y - 110) < 1e-4);
        Assert.Contains(frame.Meshes[3].Mesh.Vertices, v => Math.Abs(v.Y - 220) < 1e-4);
    }
}
