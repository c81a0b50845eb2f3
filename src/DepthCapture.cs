using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ZDepth
{
    /// <summary>
    /// A viewport pose captured for depth rasterization: camera frame,
    /// frustum and output size.
    /// </summary>
    internal sealed class DepthCamera
    {
        public Point3d Location;
        /// <summary>
        /// Right-handed camera frame: X right, Y up, Direction into the scene; WorldToCamera treats
        /// these as rows of a rotation.
        /// </summary>
        public Vector3d X, Y, Direction;   // unit, mutually perpendicular
        public bool Parallel;
        // Frustum at the near plane, in camera units, relative to the camera.
        public double Left, Right, Bottom, Top, Near, Far;
        public int Width, Height;

        public static DepthCamera FromViewport(RhinoViewport viewport, int width, int height)
        {
            viewport.GetFrustum(out double left, out double right,
                out double bottom, out double top, out double near, out double far);
            var direction = viewport.CameraDirection;
            // Unitized so the third row of WorldToCamera yields distance along the view axis, not
            // a scaled value.
            direction.Unitize();
            return new DepthCamera
            {
                Location = viewport.CameraLocation,
                X = viewport.CameraX,
                Y = viewport.CameraY,
                Direction = direction,
                Parallel = viewport.IsParallelProjection,
                Left = left,
                Right = right,
                Bottom = bottom,
                Top = top,
                Near = near,
                Far = far,
                Width = width,
                Height = height,
            };
        }

        /// World to camera coordinates: X right, Y up, Z along the view
        /// direction (depth in front of the eye).
        public Transform WorldToCamera
        {
            get
            {
                var t = Transform.Identity;
                // Each row is the axis dotted with (P - Location), so the camera sits at the
                // origin of camera space.
                t.M00 = X.X; t.M01 = X.Y; t.M02 = X.Z; t.M03 = -(X * (Vector3d)Location);
                t.M10 = Y.X; t.M11 = Y.Y; t.M12 = Y.Z; t.M13 = -(Y * (Vector3d)Location);
                t.M20 = Direction.X; t.M21 = Direction.Y; t.M22 = Direction.Z;
                t.M23 = -(Direction * (Vector3d)Location);
                return t;
            }
        }

        /// <summary>
        /// The capture frustum as clip planes over (x, y, depth). Near and
        /// far are exact; side planes stand in for the viewport's sides.
        /// </summary>
        public List<ClipPlane> FrustumPlanes()
        {
            double n = Near;
            var planes = new List<ClipPlane>
            {
                new ClipPlane(0, 0, 1, -n),  // depth >= Near
                new ClipPlane(0, 0, -1, Far), // depth <= Far
            };
            // Under a parallel projection the side bounds hold at every depth, so the side planes
            // are axis-aligned offsets.
            if (Parallel)
            {
                planes.Add(new ClipPlane(1, 0, 0, -Left));
                planes.Add(new ClipPlane(-1, 0, 0, Right));
                planes.Add(new ClipPlane(0, 1, 0, -Bottom));
                planes.Add(new ClipPlane(0, -1, 0, Top));
            }
            else
            {
                // Perspective: the near-plane bounds scale by depth / Near.
                planes.Add(new ClipPlane(n, 0, -Left, 0));
                // Each side plane compares x*Near against bound*depth. For example, Right = 2 and
                // Near = 1 keep x <= 2*depth, so at depth 5 the limit is x <= 10.
                planes.Add(new ClipPlane(-n, 0, Right, 0));
                planes.Add(new ClipPlane(0, n, -Bottom, 0));
                planes.Add(new ClipPlane(0, -n, Top, 0));
            }
            return planes;
        }

        /// <summary>
        /// Rhino's world clipping plane, expressed over a vertex's camera
        /// components (x, y, depth, 1). View-ray distances along the plane
        /// normal are linear in those, so clipping stays exact.
        /// </summary>
        public ClipPlane CameraPlane(Plane world)
        {
            var n = world.Normal;
            // The signed distance of world point P = Location + x*X + y*Y + d*Direction from the
            // plane is linear in (x, y, d, 1), which gives these four coefficients.
            return new ClipPlane(X * n, Y * n, Direction * n,
                (Location - world.Origin) * n);
        }

        /// <summary>Camera coordinates to pixels, top row first.</summary>
        public void ToPixel(double x, double y, double depth,
            out double px, out double py)
        {
            if (!Parallel)
            {
                // Perspective divide: scales the point onto the near plane, where Left..Right and
                // Bottom..Top are defined. Depth must be positive; near-plane clipping guarantees
                // that.
                x *= Near / depth;
                y *= Near / depth;
            }
            px = (x - Left) / (Right - Left) * Width;
            // Y is flipped so that row 0 is Top.
            py = (Top - y) / (Top - Bottom) * Height;
        }
    }

    /// <summary>A plane in view-space depth: A*x + B*y + C*depth + E >= 0 keeps.</summary>
    internal readonly struct ClipPlane
    {
        public readonly double A, B, C, E;
        public ClipPlane(double a, double b, double c, double e)
        { A = a; B = b; C = c; E = e; }
        public double Eval(in ClipVertex v) => A * v.X + B * v.Y + C * v.Depth + E;
    }

    /// <summary>
    /// A vertex in camera space: x, y and depth.
    /// </summary>
    internal struct ClipVertex
    {
        public double X, Y, Depth;

        /// <summary>
        /// Carried through Lerp alongside the position; the rasterizer never reads these.
        /// </summary>
        public double LX, LY, LZ;

        public static ClipVertex Lerp(in ClipVertex p, in ClipVertex q, double s)
            => new ClipVertex
            {
                X = p.X + s * (q.X - p.X),
                Y = p.Y + s * (q.Y - p.Y),
                Depth = p.Depth + s * (q.Depth - p.Depth),
                LX = p.LX + s * (q.LX - p.LX),
                LY = p.LY + s * (q.LY - p.LY),
                LZ = p.LZ + s * (q.LZ - p.LZ),
            };

        /// <summary>
        /// Sutherland-Hodgman: writes the part of the convex polygon on the
        /// keep side of <paramref name="plane"/> into dst. dst must hold
        /// count + 1 vertices.
        /// </summary>
        public static int Clip(ClipVertex[] src, int count, in ClipPlane plane,
            ClipVertex[] dst)
        {
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                ref var a = ref src[i];
                // Wraps to close the polygon, so the last edge runs from the last vertex back to
                // the first.
                ref var b = ref src[(i + 1) % count];
                double da = plane.Eval(in a), db = plane.Eval(in b);
                // Each plane can add at most one vertex to a convex polygon, so dst needs count +
                // 1 slots.
                if (da >= 0) dst[n++] = a;
                if ((da >= 0) != (db >= 0))
                    dst[n++] = Lerp(in a, in b, da / (da - db));
            }
            return n;
        }
    }

    /// <summary>
    /// Drives a viewport capture with the depth conduit attached and returns
    /// the depth image of everything that was drawn.
    /// </summary>
    internal static class DepthCapture
    {
        public static DepthImage Render(ZDepthConduit conduit, RhinoDoc doc,
            RhinoView view, int width, int height, out DepthCamera camera)
        {
            // The probe records the cameras and objects of every pass the capture draws; the
            // bitmap itself is thrown away.
            camera = Probe(conduit, view, width, height, out var drawn);
            if (camera == null)
                return null;
            var scene = DepthScene.Collect(doc, drawn);
            return DepthRaster.Render(camera, scene, ClippingPlanes(doc, view.ActiveViewport, camera));
        }

        private static DepthCamera Probe(ZDepthConduit conduit, RhinoView view,
            int width, int height, out List<RhinoObject> objects)
        {
            var probe = new DepthProbe { ViewportId = view.ActiveViewport.Id, Width = width, Height = height };
            conduit.Probe = probe;
            try
            {
                // Only the draw side effects matter, so the returned bitmap is disposed at once.
                using (view.CaptureToBitmap(new Size(width, height), false, false, false)) { }
            }
            finally
            {
                // Cleared in finally so that a failed capture leaves no probe attached to the
                // conduit.
                conduit.Probe = null;
            }
            objects = probe.Objects;

            // A null camera means the capture drew nothing; Render returns null for it.
            if (probe.Passes.Count == 0)
                return null;
            // With more than one pass, the first one is skipped.
            var real = probe.Passes.Count > 1 ? probe.Passes.Skip(1).ToList() : probe.Passes;
            var camera = real[0];
            // Every pass is rendered against the union frustum.
            camera.Left = real.Min(p => p.Left);
            camera.Right = real.Max(p => p.Right);
            camera.Bottom = real.Min(p => p.Bottom);
            camera.Top = real.Max(p => p.Top);
            // Reset to the requested size because the probe's recorded pass size may differ.
            camera.Width = width;
            camera.Height = height;
            return camera;
        }

        private static List<ClipPlane> ClippingPlanes(RhinoDoc doc, RhinoViewport viewport,
            DepthCamera camera)
        {
            var planes = new List<ClipPlane>();
            var settings = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.ClipPlane,
                HiddenObjects = false,
            };
            foreach (var cpObj in doc.Objects.GetObjectList(settings).OfType<ClippingPlaneObject>())
            {
                var surface = cpObj.ClippingPlaneGeometry;
                // Only clipping planes enabled for this viewport apply.
                if (surface == null || !surface.ViewportIds().Contains(viewport.Id))
                    continue;
                // Camera-space planes can join the frustum planes in a single clip loop.
                planes.Add(camera.CameraPlane(surface.Plane));
            }
            return planes;
        }
    }
}
