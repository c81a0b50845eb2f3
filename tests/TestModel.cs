using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Xunit;

// The host's state (loaded plug-ins, display modes, the command line) is shared, as in Rhino.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZDepth.Tests;

/// <summary>
/// A test's model, written with File3dm into a temporary folder. Its "Perspective" camera sits at
/// the origin and looks along +Y, so that a point's depth is its y; its two boxes are centred on
/// that axis, the near one at depth 100 to 120 and the far one at 200 to 240, so only their front
/// faces (100 and 200) can be seen. "Top" looks down -Z from z = 500 in parallel projection.
/// </summary>
sealed class TestModel : IDisposable
{
    public readonly File3dm File = new();
    public readonly string Folder = Directory.CreateTempSubdirectory("zdepth-").FullName;
    public readonly Guid PerspectiveId = Guid.NewGuid();
    PlugIn _plugIn;

    public TestModel(bool boxes = true)
    {
        File.Settings.ModelUnitSystem = UnitSystem.Millimeters;
        AddView("Perspective", PerspectiveId, vp =>
        {
            vp.ChangeToPerspectiveProjection(100, true, 50);
            vp.SetCameraLocation(Point3d.Origin);
            vp.SetCameraDirection(Vector3d.YAxis);
            vp.SetCameraUp(Vector3d.ZAxis);
            vp.SetFrustum(-3.2, 3.2, -2.4, 2.4, 10, 1000);
        });
        AddView("Top", Guid.NewGuid(), vp =>
        {
            vp.ChangeToParallelProjection(true);
            vp.SetCameraLocation(new Point3d(0, 170, 500));
            vp.SetCameraDirection(-Vector3d.ZAxis);
            vp.SetCameraUp(Vector3d.YAxis);
            vp.SetFrustum(-100, 100, -75, 75, 1, 1000);
        });
        if (boxes)
        {
            File.Objects.AddMesh(Box(new BoundingBox(-10, 100, -10, 10, 120, 10)));
            File.Objects.AddMesh(Box(new BoundingBox(-40, 200, -40, 40, 240, 40)));
        }
    }

    public RhinoDoc Doc { get; private set; }
    public RhinoView View => Doc.Views.ActiveView;

    public static Mesh Box(BoundingBox box)
    {
        var mesh = new Mesh();
        foreach (var corner in box.GetCorners())
            mesh.Vertices.Add(corner);
        mesh.Faces.AddFace(0, 3, 2, 1);
        mesh.Faces.AddFace(4, 5, 6, 7);
        mesh.Faces.AddFace(0, 1, 5, 4);
        mesh.Faces.AddFace(1, 2, 6, 5);
        mesh.Faces.AddFace(2, 3, 7, 6);
        mesh.Faces.AddFace(3, 0, 4, 7);
        return mesh;
    }

    /// <summary>
    /// A 200 x 150 view. Rhino3dm has no public setter for a viewport's id, which Rhino writes in
    /// every view; its own native call sets it.
    /// </summary>
    void AddView(string name, Guid id, Action<ViewportInfo> set)
    {
        var view = new ViewInfo { Name = name };
        var vp = view.Viewport;
        var pointer = typeof(ViewportInfo).GetMethod("NonConstPointer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vp, null);
        typeof(ViewportInfo).Assembly.GetType("UnsafeNativeMethods")
            .GetMethod("ON_Viewport_SetViewportId", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Invoke(null, new[] { pointer, id });
        vp.ScreenPort = new Rectangle(0, 0, 200, 150);
        set(vp);
        File.AllViews.Add(view);
    }

    /// <summary>Writes the model, loads the plug-in as the start does and opens the model.</summary>
    public RhinoDoc Open()
    {
        var path = Path.Combine(Folder, "model.3dm");
        Assert.True(File.Write(path, 8));
        _plugIn = PlugIn.Load(typeof(ZDepthPlugin).Assembly);
        Doc = RhinoDoc.Open(path);
        return Doc;
    }

    /// <summary>Runs the command line on <paramref name="script"/> and returns what it printed.</summary>
    public string Run(string script)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            RhinoApp.RunCommandLine(Doc, new StringReader(script));
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    public void Dispose()
    {
        Doc?.Dispose();
        _plugIn?.Shutdown();
        File.Dispose();
        Directory.Delete(Folder, true);
    }
}
