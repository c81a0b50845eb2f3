// A stand-in for Rhino's RhinoCommon API (namespace Rhino.Display): display modes, views and
// conduits. There is no renderer: drawing a view runs the enabled conduits and records what they
// draw. See the "Stand-ins" section of README.md.
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Display;

public record DisplayPipelineAttributes
{
    public enum FrameBufferFillMode
    {
        DefaultColor,
        SolidColor,
    }

    public record ViewDisplayAttributes
    {
        public bool DrawGrid { get; set; } = true;
        public bool DrawGridAxes { get; set; } = true;
        public bool DrawWorldAxes { get; set; } = true;
    }

    public record MeshDisplayAttributes
    {
        public bool ShowMeshWires { get; set; } = true;
    }

    public FrameBufferFillMode FillMode { get; set; }
    /// <summary>The colour of the last SetFill.</summary>
    public Color FillColor { get; private set; } = Color.White;
    public ViewDisplayAttributes ViewSpecificAttributes { get; private init; } = new();
    public MeshDisplayAttributes MeshSpecificAttributes { get; private init; } = new();
    public bool ShowCurves { get; set; } = true;
    public bool ShowPoints { get; set; } = true;
    public bool ShowPointClouds { get; set; } = true;
    public bool ShowIsoCurves { get; set; } = true;
    public bool ShowSurfaceEdges { get; set; } = true;
    public bool ShowTangentEdges { get; set; } = true;
    public bool ShowTangentSeams { get; set; } = true;
    public bool ShowClipIntersectionEdges { get; set; } = true;
    public bool ShowAnnotations { get; set; } = true;
    public bool ShowText { get; set; } = true;
    public bool ShowLights { get; set; } = true;
    public bool ShowClippingPlanes { get; set; } = true;
    public bool ShowGrips { get; set; } = true;
    public bool CastShadows { get; set; } = true;

    public void SetFill(Color color) => FillColor = color;

    internal DisplayPipelineAttributes Copy() => this with
    {
        ViewSpecificAttributes = ViewSpecificAttributes with { },
        MeshSpecificAttributes = MeshSpecificAttributes with { },
    };
}

/// <summary>A display mode. The table of modes is shared by every document, as in Rhino.</summary>
public class DisplayModeDescription
{
    internal static readonly Guid WireframeId = Guid.NewGuid();
    public static Guid ShadedId { get; } = Guid.NewGuid();
    static readonly List<DisplayModeDescription> Table = new()
    {
        new(WireframeId, "Wireframe", new DisplayPipelineAttributes()),
        new(ShadedId, "Shaded", new DisplayPipelineAttributes()),
    };

    DisplayModeDescription(Guid id, string englishName, DisplayPipelineAttributes attributes)
    {
        Id = id;
        EnglishName = englishName;
        DisplayAttributes = attributes;
    }

    public Guid Id { get; }
    public string EnglishName { get; }
    public DisplayPipelineAttributes DisplayAttributes { get; }

    /// <summary>A copy of a mode of the table; its attributes are saved by UpdateDisplayMode.</summary>
    static DisplayModeDescription Copy(DisplayModeDescription mode)
        => mode == null ? null : new(mode.Id, mode.EnglishName, mode.DisplayAttributes.Copy());

    public static DisplayModeDescription[] GetDisplayModes() => Table.Select(Copy).ToArray();

    public static DisplayModeDescription FindByName(string englishName)
        => Copy(Table.Find(m => m.EnglishName.Equals(englishName, StringComparison.OrdinalIgnoreCase)));

    public static DisplayModeDescription GetDisplayMode(Guid id) => Copy(Table.Find(m => m.Id == id));

    /// <summary>Adds a copy of mode <paramref name="id"/> under a new id and name; Guid.Empty when there is none.</summary>
    public static Guid CopyDisplayMode(Guid id, string name)
    {
        var source = Table.Find(m => m.Id == id);
        if (source == null)
            return Guid.Empty;
        var mode = new DisplayModeDescription(Guid.NewGuid(), name, source.DisplayAttributes.Copy());
        Table.Add(mode);
        return mode.Id;
    }

    public static bool UpdateDisplayMode(DisplayModeDescription displayMode)
    {
        int index = Table.FindIndex(m => m.Id == displayMode.Id);
        if (index < 0)
            return false;
        Table[index] = Copy(displayMode);
        return true;
    }
}

/// <summary>A viewport: a Rhino3dm ViewportInfo (camera, frustum, screen port) with a name and a mode.</summary>
public class RhinoViewport
{
    internal readonly ViewportInfo Info;

    /// <summary>A viewport without an id of its own gets a new one.</summary>
    internal RhinoViewport(ViewportInfo info, string name, Guid id = default)
    {
        Info = info;
        Name = name;
        Id = id != Guid.Empty ? id : info.Id != Guid.Empty ? info.Id : Guid.NewGuid();
    }

    public Guid Id { get; }
    public string Name { get; }
    public Size Size => Info.ScreenPort.Size;
    public Rectangle Bounds => Info.ScreenPort;
    public Point3d CameraLocation => Info.CameraLocation;
    public Vector3d CameraDirection => Info.CameraDirection;
    public Vector3d CameraX => Info.CameraX;
    public Vector3d CameraY => Info.CameraY;
    public bool IsParallelProjection => Info.IsParallelProjection;
    public double Camera35mmLensLength => Info.Camera35mmLensLength;
    public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.WireframeId);

    public bool GetFrustum(out double left, out double right, out double bottom, out double top,
        out double nearDistance, out double farDistance)
        => Info.GetFrustum(out left, out right, out bottom, out top, out nearDistance, out farDistance);
}

public class RhinoView
{
    readonly RhinoDoc _doc;

    internal RhinoView(RhinoDoc doc, RhinoViewport viewport)
    {
        _doc = doc;
        ActiveViewport = viewport;
    }

    public RhinoViewport ActiveViewport { get; }

    /// <summary>What the last Redraw drew, or null before the first.</summary>
    public DisplayPipeline LastFrame { get; private set; }

    public void Redraw() => LastFrame = Draw(ActiveViewport);

    /// <summary>
    /// Draws once into a copy of the active viewport, with the same id, sized
    /// <paramref name="size"/>, its frustum fitted to that aspect. No pixels: the result is a
    /// placeholder.
    /// </summary>
    public IDisposable CaptureToBitmap(Size size, bool grid, bool worldAxes, bool cplaneAxes)
    {
        var info = new ViewportInfo(ActiveViewport.Info)
        {
            ScreenPort = new Rectangle(0, 0, size.Width, size.Height),
            FrustumAspect = size.Width / (double)size.Height,
        };
        Draw(new RhinoViewport(info, ActiveViewport.Name, ActiveViewport.Id) { DisplayMode = ActiveViewport.DisplayMode });
        return new Placeholder();
    }

    sealed class Placeholder : IDisposable
    {
        public void Dispose() { }
    }

    DisplayPipeline Draw(RhinoViewport viewport)
    {
        var display = new DisplayPipeline();
        var e = new DrawEventArgs(viewport, display, _doc);
        var conduits = DisplayConduit.EnabledConduits.ToList();
        foreach (var conduit in conduits)
            conduit.PreDrawObjects(e);
        foreach (var obj in _doc.Objects.GetObjectList(new ObjectEnumeratorSettings()))
        {
            var objectArgs = new DrawObjectEventArgs(viewport, display, _doc, obj);
            foreach (var conduit in conduits)
                conduit.PreDrawObject(objectArgs);
        }
        foreach (var conduit in conduits)
            conduit.PostDrawObjects(e);
        return display;
    }
}

public class DrawEventArgs : EventArgs
{
    internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display, RhinoDoc doc)
    {
        Viewport = viewport;
        Display = display;
        RhinoDoc = doc;
    }

    public RhinoViewport Viewport { get; }
    public DisplayPipeline Display { get; }
    public RhinoDoc RhinoDoc { get; }
}

public class DrawObjectEventArgs : DrawEventArgs
{
    internal DrawObjectEventArgs(RhinoViewport viewport, DisplayPipeline display, RhinoDoc doc, RhinoObject obj)
        : base(viewport, display, doc) => RhinoObject = obj;

    public RhinoObject RhinoObject { get; }
    public bool DrawObject { get; set; } = true;
}

public abstract class DisplayConduit
{
    internal static readonly List<DisplayConduit> EnabledConduits = new();

    /// <summary>An enabled conduit takes part in every draw.</summary>
    public bool Enabled
    {
        get => EnabledConduits.Contains(this);
        set
        {
            EnabledConduits.Remove(this);
            if (value)
                EnabledConduits.Add(this);
        }
    }

    protected internal virtual void PreDrawObjects(DrawEventArgs e) { }

    protected internal virtual void PreDrawObject(DrawObjectEventArgs e) { }

    protected internal virtual void PostDrawObjects(DrawEventArgs e) { }
}

/// <summary>Records a frame: each mesh drawn, copied with its colours and model transform, and each 2D rectangle.</summary>
public class DisplayPipeline
{
    readonly Stack<Transform> _pushed = new();
    Transform _model = Transform.Identity;

    public List<(Mesh Mesh, Transform Xform)> Meshes { get; } = new();
    public List<(Rectangle Rectangle, Color Color, Color Fill)> Rectangles { get; } = new();

    public void Draw2dRectangle(Rectangle rectangle, Color rectangleColor, int thickness, Color fillColor)
        => Rectangles.Add((rectangle, rectangleColor, fillColor));

    public void PushModelTransform(Transform xform)
    {
        _pushed.Push(_model);
        _model = _model * xform;
    }

    public void PopModelTransform() => _model = _pushed.Pop();

    public void DrawMeshFalseColors(Mesh mesh) => Meshes.Add((mesh.DuplicateMesh(), _model));
}
