/*
 * Rasterizes scene items into a depth image on the CPU. Render moves each item's vertices into
 * camera space once, then spreads its triangles over parallel chunks. ClipToPlanes clips each
 * triangle against the frustum and any extra planes, RasterizeFan splits the result into
 * triangles, and RasterizeTriangle scan-converts them. All threads share one int key buffer, which
 * compare-and-swap updates only toward nearer depths. Each thread keeps its own clip buffers and
 * depth range, merged under a lock. A final pass decodes keys to floats, writes NaN where nothing
 * drew and records counts and ranges.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Geometry;

namespace ZDepth
{
    /// <summary>One object's triangles and its transform into world space.</summary>
    internal sealed class DepthItem
    {
        public float[] Vertices; // x,y,z per vertex
        public int[] Triangles;  // 3 indices per triangle
        public Transform Xform;  // world = Xform * local; bakes instance transforms
    }

    /// <summary>
    /// CPU rasterizer: clips every triangle to the frustum and the clip
    /// planes, then writes closest depth per pixel.
    ///
    /// Depth buffer is an int[] of float bits keyed so that for positive
    /// depths the integer order equals the float order, and negative
    /// depths map below them.
    /// </summary>
    internal static class DepthRaster
    {
        public static DepthImage Render(DepthCamera camera,
            IList<DepthItem> items, IList<ClipPlane> extraPlanes = null)
        {
            int w = camera.Width, h = camera.Height;
            // Frustum planes come first and the extra planes follow, so clipping runs near, far,
            // sides, then world clip planes; the total plane count sizes the per-thread vertex
            // buffers below.
            var planes = camera.FrustumPlanes();
            if (extraPlanes != null)
                planes.AddRange(extraPlanes);
            var planeArray = planes.ToArray();
            // Every key starts at int.MaxValue, above the key of any finite depth, so the first
            // fragment replaces it and the output pass reads an untouched key as an empty pixel.
            var keys = new int[w * h];
            for (int i = 0; i < keys.Length; i++)
                keys[i] = int.MaxValue;

            var m = camera.WorldToCamera;
            // The scene's depth range over every triangle that survives
            // clipping, including ones rasterized behind something.
            double lo = double.MaxValue, hi = double.MinValue;
            var rangeLock = new object();
            foreach (var item in items)
            {
                // One combined matrix per item takes local vertices straight to camera space; the
                // loop below applies its first three rows to get x, y and depth.
                var cam = m * item.Xform;
                var v = item.Vertices;
                var tris = item.Triangles;
                int nv = v.Length / 3;
                // Vertices are transformed once per item and shared by index among its triangles,
                // rather than once per triangle corner.
                var cv = new ClipVertex[nv];
                for (int i = 0, j = 0; i < nv; i++, j += 3)
                {
                    double x = v[j], y = v[j + 1], z = v[j + 2];
                    cv[i] = new ClipVertex
                    {
                        X = cam.M00 * x + cam.M01 * y + cam.M02 * z + cam.M03,
                        Y = cam.M10 * x + cam.M11 * y + cam.M12 * z + cam.M13,
                        Depth = cam.M20 * x + cam.M21 * y + cam.M22 * z + cam.M23,
                    };
                }
                int triCount = tris.Length / 3;
                // Chunks of 1024 triangles each so the per-iteration
                // overhead amortizes.
                const int Chunk = 1024;
                // Ceiling division: 2500 triangles give 3 chunks, the last covering triangles 2048
                // to 2499.
                int chunks = (triCount + Chunk - 1) / Chunk;
                // Per-thread buffers hold 3 plus the plane count vertices, since clipping a convex
                // polygon against one plane adds at most one vertex; Screen keeps pixel x, pixel y
                // and the interpolated depth value for each of those vertices.
                Parallel.For(0, chunks,
                    () => (Lo: double.MaxValue, Hi: double.MinValue,
                        Poly: new ClipVertex[3 + planeArray.Length],
                        Scratch: new ClipVertex[3 + planeArray.Length],
                        Screen: new double[3 * (3 + planeArray.Length)]),
                    (chunk, _, local) =>
                    {
                        int end = Math.Min(triCount, (chunk + 1) * Chunk);
                        for (int t = chunk * Chunk; t < end; t++)
                        {
                            var poly = local.Poly;
                            poly[0] = cv[tris[3 * t]];
                            poly[1] = cv[tris[3 * t + 1]];
                            poly[2] = cv[tris[3 * t + 2]];
                            // ClipToPlanes swaps the two buffers as it goes, so the result can end
                            // up in either; writing poly back keeps Poly and Scratch as two
                            // distinct arrays owned by this thread.
                            int n = ClipToPlanes(ref poly, ref local.Scratch, 3, planeArray);
                            local.Poly = poly;
                            if (n < 3)
                                continue;
                            // The range comes from the clipped polygon, so it never extends past
                            // the near, far or clip planes, even for triangles that cross them.
                            for (int i = 0; i < n; i++)
                            {
                                if (poly[i].Depth < local.Lo) local.Lo = poly[i].Depth;
                                if (poly[i].Depth > local.Hi) local.Hi = poly[i].Depth;
                            }
                            RasterizeFan(camera, poly, n, keys, local.Screen);
                        }
                        return local;
                    },
                    local =>
                    {
                        // The localFinally delegate runs once per thread state, possibly at the
                        // same time as others, hence the lock around the shared lo and hi.
                        lock (rangeLock)
                        {
                            if (local.Lo < lo) lo = local.Lo;
                            if (local.Hi > hi) hi = local.Hi;
                        }
                    });
            }

            var image = new float[keys.Length];
            int hits = 0;
            float vMin = float.MaxValue, vMax = float.MinValue;
            // Decoding pass: empty keys become NaN, and every other pixel counts as a hit and
            // widens the visible range.
            for (int i = 0; i < keys.Length; i++)
            {
                if (keys[i] == int.MaxValue) { image[i] = float.NaN; continue; }
                float d = FromKey(keys[i]);
                image[i] = d;
                hits++;
                if (d < vMin) vMin = d;
                if (d > vMax) vMax = d;
            }

            // If no polygon survived clipping, lo stays above hi and GeometryRange is left Unset;
            // VisibleRange is Unset when no pixel was written.
            return new DepthImage
            {
                Width = w,
                Height = h,
                Depth = image,
                Hits = hits,
                GeometryRange = lo <= hi ? new Interval(lo, hi) : Interval.Unset,
                VisibleRange = hits > 0 ? new Interval(vMin, vMax) : Interval.Unset,
            };
        }

        /// <summary>
        /// Runs the polygon through each plane in turn, swapping between poly and scratch. On
        /// return poly refers to whichever array holds the result. A count below 3 means the
        /// polygon vanished, and the remaining planes are skipped.
        /// </summary>
        private static int ClipToPlanes(ref ClipVertex[] poly, ref ClipVertex[] scratch,
            int n, ClipPlane[] planes)
        {
            foreach (var p in planes)
            {
                // Skip the swap when the plane cuts nothing.
                bool allInside = true;
                for (int i = 0; i < n && allInside; i++)
                    allInside = p.Eval(in poly[i]) >= 0;
                if (allInside)
                    continue;
                // Clip writes up to n + 1 vertices per plane, which the per-thread buffers are
                // sized to hold.
                n = ClipVertex.Clip(poly, n, in p, scratch);
                var tmp = poly;
                poly = scratch;
                scratch = tmp;
                if (n < 3)
                    break;
            }
            return n;
        }

        /// <summary>
        /// Projects each clipped vertex to pixels, then splits the convex polygon into a fan around
        /// vertex 0: n vertices give n - 2 triangles, so a pentagon yields (0,1,2), (0,2,3) and
        /// (0,3,4).
        /// </summary>
        private static void RasterizeFan(DepthCamera camera,
            ClipVertex[] poly, int n, int[] keys, double[] s)
        {
            for (int i = 0; i < n; i++)
            {
                // The near plane keeps depth at or above Near, so the reciprocal taken below stays
                // finite when Near is positive.
                camera.ToPixel(poly[i].X, poly[i].Y, poly[i].Depth,
                    out s[3 * i], out s[3 * i + 1]);
                // Depth value interpolates linearly in screen space: depth
                // itself under a parallel projection, 1/depth under
                // perspective.
                s[3 * i + 2] = camera.Parallel ? poly[i].Depth : 1.0 / poly[i].Depth;
            }
            for (int i = 1; i + 1 < n; i++)
                RasterizeTriangle(camera,
                    s[0], s[1], s[2],
                    s[3 * i], s[3 * i + 1], s[3 * i + 2],
                    s[3 * (i + 1)], s[3 * (i + 1) + 1], s[3 * (i + 1) + 2],
                    keys);
        }

        private static void RasterizeTriangle(DepthCamera camera,
            double x0, double y0, double q0,
            double x1, double y1, double q1,
            double x2, double y2, double q2, int[] keys)
        {
            // Twice the signed screen area; a near-zero value would make invArea huge, so such
            // slivers are dropped.
            double area = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
            if (Math.Abs(area) < 1e-12)
                return;
            int w = camera.Width, h = camera.Height;
            // Bounding box of pixels whose centres (px + 0.5) can fall inside the triangle,
            // clamped to the image; a triangle entirely off-screen leaves an empty range and the
            // loops do not run.
            int x0e = Math.Max(0, (int)Math.Floor(Math.Min(x0, Math.Min(x1, x2)) - 0.5));
            int x1e = Math.Min(w - 1, (int)Math.Ceiling(Math.Max(x0, Math.Max(x1, x2)) - 0.5));
            int y0e = Math.Max(0, (int)Math.Floor(Math.Min(y0, Math.Min(y1, y2)) - 0.5));
            int y1e = Math.Min(h - 1, (int)Math.Ceiling(Math.Max(y0, Math.Max(y1, y2)) - 0.5));
            double invArea = 1.0 / area;
            bool parallel = camera.Parallel;
            for (int py = y0e; py <= y1e; py++)
            {
                double cy = py + 0.5;
                for (int px = x0e; px <= x1e; px++)
                {
                    double cx = px + 0.5;
                    // Edge functions divided by the signed area give barycentric weights that are
                    // positive inside for either winding. The small negative tolerance lets both
                    // triangles draw pixels lying exactly on a shared edge, which is harmless
                    // under a nearest-wins test.
                    double b0 = ((x1 - cx) * (y2 - cy) - (x2 - cx) * (y1 - cy)) * invArea;
                    double b1 = ((x2 - cx) * (y0 - cy) - (x0 - cx) * (y2 - cy)) * invArea;
                    double b2 = 1.0 - b0 - b1;
                    if (b0 < -1e-9 || b1 < -1e-9 || b2 < -1e-9)
                        continue;
                    // Under perspective q is 1/depth, interpolated and then inverted: with q0 =
                    // 1/2 and q1 = 1/4, the midpoint gives q = 3/8 and depth 2.67, not the linear
                    // average 3.
                    double q = b0 * q0 + b1 * q1 + b2 * q2;
                    int d = ToKey((float)(parallel ? q : 1.0 / q));
                    int idx = py * w + px;
                    // Other threads may write the same pixel. On a failed swap the loop retries
                    // against the value another thread stored, until this depth lands or the
                    // stored key is already as near.
                    int old = Volatile.Read(ref keys[idx]);
                    while (d < old)
                    {
                        int witness = Interlocked.CompareExchange(ref keys[idx], d, old);
                        if (witness == old)
                            break;
                        old = witness;
                    }
                }
            }
        }

        // Order-preserving int key for a float depth: nearest is smallest.
        private static int ToKey(float f)
        {
            // Non-negative floats already order like their bit patterns, but negative ones order
            // backwards. XOR with int.MaxValue flips the low 31 bits and keeps the sign: -1f and
            // -2f become 0xC07FFFFF and 0xBFFFFFFF, putting -2 below -1 and both below every
            // positive key.
            var b = new FloatBits { Float = f };
            int i = b.Int;
            // Negative floats sort below positives this way.
            return i < 0 ? i ^ int.MaxValue : i;
        }

        private static float FromKey(int key)
        {
            // XOR is its own inverse and leaves the sign bit alone, so for negative keys it undoes
            // exactly the flip ToKey applied.
            var b = new FloatBits { Int = key >= 0 ? key : key ^ int.MaxValue };
            return b.Float;
        }

        /// <summary>
        /// Explicit layout puts both fields at offset 0, so writing one and reading the other
        /// reinterprets the same four bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)] public float Float;
            [FieldOffset(0)] public int Int;
        }
    }
}
