using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ZDepth;

/// <summary>
/// Draws what a viewport in the Z Depth display mode would show in greyscale by distance from the
/// camera. The objects are not drawn the normal way; they are collected, their meshes are coloured
/// per vertex by depth and drawn with false colours. Triangles that cross an end of the depth range
/// are hidden and redrawn, split at that end, in a separate band mesh.
/// </summary>
class ZDepthConduit : DisplayConduit
{
    /// <summary>
    /// One triangulated mesh of an object. The vertices are held as a flat float array, and
    /// <see cref="X"/>, <see cref="Y"/> and <see cref="Depth"/> hold them in camera space for the
    /// current frame.
    /// </summary>
    class Entry
    {
        public Mesh Mesh;
        public float[] Vertices;
        public int[] Triangles;
        public float[] X;
        public float[] Y;
        public float[] Depth;
        public Color[] Colors;
        /// <summary>
        /// The band mesh of this entry for the current frame: the triangles that an end of the
        /// range passes through, split there and coloured per part (see <see cref="Colorize"/>),
        /// or <c>null</c> if no triangle is crossed.
        /// </summary>
        public Mesh Band;
        /// <summary>
        /// Indices of the faces of Mesh collapsed for the current frame; Restore puts them back
        /// from Triangles and empties the list.
        /// </summary>
        public readonly List<int> Hidden = new();
    }

    /// <summary>
    /// The depth range used for the last frame.
    /// </summary>
    public Interval LastRange { get; private set; }

    /// <summary>
    /// The probe measuring a viewport, or <c>null</c> when none is running.
    /// </summary>
    public DepthProbe Probe { get; set; }

    readonly Guid _modeId;
    readonly List<RhinoObject> _pending = new();
    readonly List<(Entry Entry, Transform Xform)> _items = new();
    /// <summary>
    /// Keyed by serial and occurrence, so a block placed several times gets one cached entry per
    /// placement reached in a frame.
    /// </summary>
    readonly Dictionary<(uint Serial, int Occurrence), Entry> _entries = new();
    /// <summary>
    /// How many times each serial has been reached this frame; it gives the occurrence part of the
    /// key and is cleared every frame.
    /// </summary>
    readonly Dictionary<uint, int> _occurrences = new();
    /// <summary>
    /// Two buffers used in turn by GeometryRange; sixteen vertices covers a triangle clipped by up
    /// to thirteen planes, since each plane adds at most one vertex.
    /// </summary>
    ClipVertex[] _polyA = new ClipVertex[16];
    ClipVertex[] _polyB = new ClipVertex[16];
    /// <summary>
    /// Outcode per vertex, grown to the largest entry seen and then reused.
    /// </summary>
    int[] _outside = new int[0];

    /// <summary>
    /// One opaque grey per byte value.
    /// </summary>
    private static readonly Color[] Greys = Enumerable.Range(0, 256)
        .Select(g => Color.FromArgb(255, g, g, g)).ToArray();

    public ZDepthConduit(Guid modeId)
    {
        _modeId = modeId;
    }

    bool IsActive(RhinoViewport viewport) => viewport.DisplayMode?.Id == _modeId;
    bool IsProbing(RhinoViewport viewport) => Probe != null && viewport.Id == Probe.ViewportId;

    protected override void PreDrawObjects(DrawEventArgs e)
    {
        // A probe run must not be painted over, and other display modes are left alone.
        if (IsProbing(e.Viewport) || !IsActive(e.Viewport))
            return;

        _pending.Clear();
        // The background takes the far colour, so empty space reads as beyond the range.
        var bg = ZDepthSettings.NearIsWhite ? Color.Black : Color.White;
        var b = e.Viewport.Bounds;
        // Two pixels of margin on every side so that no edge of the viewport is left uncovered.
        e.Display.Draw2dRectangle(
            new Rectangle(-2, -2, b.Width + 4, b.Height + 4), bg, 0, bg);
    }

    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
        var obj = e.RhinoObject;

        // Probe: nothing is drawn, every candidate object is only noted.
        if (IsProbing(e.Viewport))
        {
            e.DrawObject = false;
            if (obj != null && !obj.IsInstanceDefinitionGeometry)
                Probe.Add(obj);
            return;
        }

        if (!IsActive(e.Viewport))
            return;

        // In Z Depth mode the object is not drawn here; it is collected and drawn in
        // PostDrawObjects below.
        e.DrawObject = false;
        if (obj != null && !obj.IsInstanceDefinitionGeometry)
            _pending.Add(obj);
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // Probe pass: only the camera of this viewport is recorded.
        if (IsProbing(e.Viewport))
        {
            Probe.Passes.Add(DepthCamera.FromViewport(
                e.Viewport, Probe.Width, Probe.Height));
            return;
        }

        if (!IsActive(e.Viewport))
            return;

        // Faces hidden in the last frame are put back before anything is collected.
        foreach (var entry in _entries.Values)
            Restore(entry);

        _items.Clear();
        // Cleared before collecting, so that the same placement gets the same occurrence number,
        // and so the same cached entry, every frame.
        _occurrences.Clear();
        foreach (var obj in _pending)
            Collect(obj, Transform.Identity);
        _pending.Clear();

        var camera = DepthCamera.FromViewport(e.Viewport, e.Viewport.Size.Width, e.Viewport.Size.Height);
        var world = camera.WorldToCamera;
        foreach (var (entry, xform) in _items)
            ToCamera(entry, world * xform);

        Interval range;
        if (ZDepthSettings.TryGetFixedRange(e.RhinoDoc, out var near, out var far))
            range = new Interval(near, far);
        else
            range = GeometryRange(camera.FrustumPlanes().ToArray());
        LastRange = range;

        // The transform is pushed only when it is not the identity; the mesh vertices stay in
        // object coordinates and the band is built from those same coordinates.
        Colorize(range, ZDepthSettings.NearIsWhite);

        foreach (var (entry, xform) in _items)
        {
            bool identity = xform.IsIdentity;
            if (!identity)
                e.Display.PushModelTransform(xform);
            e.Display.DrawMeshFalseColors(entry.Mesh);
            if (entry.Band != null)
                e.Display.DrawMeshFalseColors(entry.Band);
            if (!identity)
                e.Display.PopModelTransform();
        }
    }

    /// <summary>
    /// Places the entry's vertices into camera space through <paramref name="m"/>, filling
    /// <see cref="Entry.X"/>, <see cref="Entry.Y"/> and <see cref="Entry.Depth"/>.
    /// </summary>
    static void ToCamera(Entry entry, Transform m)
    {
        var vertices = entry.Vertices;
        // Vertices holds three floats per vertex, so j moves three times as fast as i.
        for (int i = 0, j = 0; i < entry.Depth.Length; i++, j += 3)
        {
            double x = vertices[j], y = vertices[j + 1], z = vertices[j + 2];
            entry.X[i] = (float)(m.M00 * x + m.M01 * y + m.M02 * z + m.M03);
            entry.Y[i] = (float)(m.M10 * x + m.M11 * y + m.M12 * z + m.M13);
            entry.Depth[i] = (float)(m.M20 * x + m.M21 * y + m.M22 * z + m.M23);
        }
    }

    /// <summary>
    /// The nearest and farthest depth of what lies inside the view volume: every triangle is
    /// clipped to the planes and the corners that remain are measured. The clipping works in two
    /// small reused buffers, so nothing is allocated per triangle.
    /// </summary>
    Interval GeometryRange(ClipPlane[] planes)
    {
        double near = double.MaxValue, far = double.MinValue;
        foreach (var (entry, _) in _items)
        {
            var triangles = entry.Triangles;
            if (_outside.Length < entry.Depth.Length)
                _outside = new int[entry.Depth.Length];
            var outside = _outside;
            // Classified once per vertex rather than once per triangle: a mesh shares its
            // vertices between many triangles.
            for (int i = 0; i < entry.Depth.Length; i++)
            {
                var v = Vertex(entry, i);
                int code = 0;
                for (int p = 0; p < planes.Length; p++)
                    if (planes[p].Eval(v) < 0)
                        code |= 1 << p;
                outside[i] = code;
            }
            for (int t = 0; t < triangles.Length; t += 3)
            {
                // A triangle wholly outside one plane is skipped; one inside all planes is
                // measured as it is; only the rest is clipped.
                int c0 = outside[triangles[t]], c1 = outside[triangles[t + 1]], c2 = outside[triangles[t + 2]];
                // All three vertices lie outside a common plane, so no part of the triangle can be
                // visible.
                if ((c0 & c1 & c2) != 0)
                    continue;
                if ((c0 | c1 | c2) == 0)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        double d = entry.Depth[triangles[t + k]];
                        if (d < near) near = d;
                        if (d > far) far = d;
                    }
                    continue;
                }
                var poly = _polyA;
                var tmp = _polyB;
                for (int k = 0; k < 3; k++)
                    poly[k] = Vertex(entry, triangles[t + k]);
                int n = 3;
                for (int p = 0; p < planes.Length && n >= 3; p++)
                {
                    // Only planes that some vertex lies outside can cut the triangle.
                    if (((c0 | c1 | c2) & (1 << p)) == 0)
                        continue;
                    n = ClipVertex.Clip(poly, n, planes[p], tmp);
                    (poly, tmp) = (tmp, poly);
                }
                for (int k = 0; k < n && n >= 3; k++)
                {
                    var v = poly[k];
                    if (v.Depth < near) near = v.Depth;
                    if (v.Depth > far) far = v.Depth;
                }
            }
        }

        // Nothing visible was measured, so the unit range is used.
        if (near > far)
            return new Interval(0, 1);

        // A flat range would make the scale in Colorize divide by zero; with near 5 and far 5 the
        // range becomes 5 to 5 plus 1e-9.
        if (far - near < 1e-9)
            far = near + 1e-9;

        return new Interval(near, far);
    }

    void Colorize(Interval range, bool nearIsWhite)
    {
        double near = range.T0, far = range.T1;

        // near maps to 0 and far to 255 by default; mirrored for white-near.
        double m = 255.0 / (far - near);
        double offset = -near * m;
        if (nearIsWhite)
        {
            m = -m;
            // Mirrored, so that g becomes 255 - g: depth 10 gives 255 and depth 60 gives 0.
            offset = 255 - offset;
        }

        // The colours of the parts of a band that lie before and beyond the range.
        var nearGrey = Greys[nearIsWhite ? 255 : 0];
        var farGrey = Greys[nearIsWhite ? 0 : 255];

        // The planes at both ends of the range, in camera space, where +Z is into the scene.
        var inPlane = new ClipPlane(0, 0, 1, -near);
        var outPlane = new ClipPlane(0, 0, -1, near);
        var farInPlane = new ClipPlane(0, 0, -1, far);
        var farOutPlane = new ClipPlane(0, 0, 1, -far);

        foreach (var (entry, _) in _items)
        {
            var depth = entry.Depth;
            var colors = entry.Colors;
            for (int i = 0; i < depth.Length; i++)
                colors[i] = Grey(m * depth[i] + offset);

            entry.Mesh.VertexColors.SetColors(colors);

            // The band mesh is rebuilt every frame from the triangles an end of the range
            // passes through.
            entry.Band?.Dispose();
            entry.Band = null;

            var triangles = entry.Triangles;
            int face = 0;
            for (int t = 0; t < triangles.Length; t += 3, face++)
            {
                float d0 = depth[triangles[t]], d1 = depth[triangles[t + 1]], d2 = depth[triangles[t + 2]];
                float tmin = Math.Min(d0, Math.Min(d1, d2)), tmax = Math.Max(d0, Math.Max(d1, d2));
                // A strict test: a triangle whose vertices only touch an end of the range is not
                // split, because its per-vertex colours already match.
                if (!(tmin < near && tmax > near || tmin < far && tmax > far))
                    continue;

                entry.Band ??= new Mesh();
                // The near part is cut from the whole triangle; the middle and far parts are cut
                // from what lies beyond near. The three parts together cover the triangle.
                var tri = new ClipVertex[3];
                for (int k = 0; k < 3; k++)
                    tri[k] = Vertex(entry, triangles[t + k]);

                var nearPart = ClipOnce(tri, 3, outPlane);
                var inside = ClipOnce(tri, 3, inPlane);
                var middlePart = ClipOnce(inside, inside.Length, farInPlane);
                var farPart = ClipOnce(inside, inside.Length, farOutPlane);

                AddFan(entry.Band, nearPart, _ => nearGrey);
                AddFan(entry.Band, middlePart, v => Grey(m * v.Depth + offset));
                AddFan(entry.Band, farPart, _ => farGrey);

                // The original triangle is collapsed so that it is not drawn; it is restored
                // at the start of the next frame.
                entry.Mesh.Faces.SetFace(face, triangles[t], triangles[t], triangles[t]);
                entry.Hidden.Add(face);
            }
        }
    }

    /// <summary>
    /// The grey for a value <paramref name="g"/> on the 0 to 255 scale, rounded to the nearest
    /// byte and clamped.
    /// </summary>
    static Color Grey(double g)
    {
        // The half is added before the truncation so that the value rounds to the nearest byte;
        // out-of-range values clamp to 0 or 255.
        g += 0.5;
        return Greys[g <= 0 ? 0 : g >= 255 ? 255 : (int)g];
    }

    /// <summary>
    /// Clips a polygon of <paramref name="n"/> vertices against a single plane.
    /// </summary>
    static ClipVertex[] ClipOnce(ClipVertex[] poly, int n, ClipPlane plane)
    {
        // Clipping a convex polygon against one plane adds at most one vertex.
        var cut = new ClipVertex[n + 1];
        int kept = ClipVertex.Clip(poly, n, plane, cut);
        Array.Resize(ref cut, kept);
        return cut;
    }

    /// <summary>
    /// Adds a polygon to the band mesh as a fan of triangles, each vertex coloured by
    /// <paramref name="color"/>.
    /// </summary>
    static void AddFan(Mesh band, ClipVertex[] poly, Func<ClipVertex, Color> color)
    {
        if (poly.Length < 3)
            return;
        int b = band.Vertices.Count;
        foreach (var v in poly)
        {
            // The band is built in object coordinates so that it is drawn under the same model
            // transform as its mesh.
            band.Vertices.Add(v.LX, v.LY, v.LZ);
            band.VertexColors.Add(color(v));
        }
        // A fan is valid because each clipped part of a triangle is convex.
        for (int i = 1; i + 1 < poly.Length; i++)
            band.Faces.AddFace(b, b + i, b + i + 1);
    }

    /// <summary>
    /// The vertex <paramref name="i"/> of the entry, in camera space and in its own coordinates.
    /// </summary>
    static ClipVertex Vertex(Entry entry, int i)
    {
        var vertices = entry.Vertices;
        return new ClipVertex
        {
            X = entry.X[i],
            Y = entry.Y[i],
            Depth = entry.Depth[i],
            LX = vertices[3 * i],
            LY = vertices[3 * i + 1],
            LZ = vertices[3 * i + 2],
        };
    }

    /// <summary>
    /// Puts back the faces that were hidden in the last frame.
    /// </summary>
    static void Restore(Entry entry)
    {
        var t = entry.Triangles;
        foreach (int f in entry.Hidden)
            entry.Mesh.Faces.SetFace(f, t[3 * f], t[3 * f + 1], t[3 * f + 2]);
        entry.Hidden.Clear();
    }

    /// <summary>
    /// Adds the meshes of <paramref name="obj"/> with their transform: the object's render
    /// meshes where there are any, otherwise a mesh made from a SubD. Instances are followed
    /// into their definitions. The merged, triangulated mesh is cached per object and occurrence,
    /// so only the colouring is redone every frame.
    /// </summary>
    void Collect(RhinoObject obj, Transform xform)
    {
        if (obj is InstanceObject inst)
        {
            // An instance whose definition is missing draws nothing.
            var def = inst.InstanceDefinition;
            if (def == null)
                return;
            // Nested instances combine their transforms from the outside in.
            var xf = xform * inst.InstanceXform;
            foreach (var o in def.GetObjects())
                Collect(o, xf);
            return;
        }

        uint serial = obj.RuntimeSerialNumber;
        int occurrence = _occurrences.TryGetValue(serial, out var seen) ? seen : 0;
        _occurrences[serial] = occurrence + 1;

        if (!_entries.TryGetValue((serial, occurrence), out var entry))
        {
            var meshes = obj.GetMeshes(MeshType.Render);
            if (meshes == null || meshes.Length == 0)
            {
                // A SubD has no meshes of its own here, so one is made at its display density.
                if (obj.Geometry is SubD sub)
                {
                    var surface = Mesh.CreateFromSubD(sub, (int)SubDDisplayParameters.Default().DisplayDensity(sub));
                    meshes = surface != null ? new[] { surface } : null;
                }
            }
            if (meshes == null || meshes.Length == 0)
                return;

            // Triangulated, so that every face can be clipped and measured as a triangle.
            var merged = new Mesh();
            merged.Append(meshes);
            // Triangles and the face indices of the band rely on every face having three corners.
            merged.Faces.ConvertQuadsToTriangles();

            int n = merged.Vertices.Count;
            entry = new Entry
            {
                Mesh = merged,
                Vertices = merged.Vertices.ToFloatArray(),
                Triangles = merged.Faces.ToIntArray(true),
                X = new float[n],
                Y = new float[n],
                Depth = new float[n],
                Colors = new Color[n],
            };
            _entries[(serial, occurrence)] = entry;
        }
        _items.Add((entry, xform));
    }

    /// <summary>
    /// Drops everything cached for this object, in all its occurrences, and disposes the meshes.
    /// </summary>
    public void Forget(uint serial)
    {
        // The keys are copied to a list first because the dictionary is changed inside the loop.
        foreach (var k in _entries.Keys.Where(k => k.Serial == serial).ToList())
        {
            _entries[k].Mesh.Dispose();
            _entries[k].Band?.Dispose();
            _entries.Remove(k);
        }
    }

    public void ForgetAll()
    {
        foreach (var e in _entries.Values)
        {
            e.Mesh.Dispose();
            e.Band?.Dispose();
        }
        _entries.Clear();
    }
}
