using Rhino.Geometry;

namespace ZDepth
{
    /// <summary>A rendering: float eye-depth per pixel, NaN where nothing drew.</summary>
    internal sealed class DepthImage
    {
        public int Width, Height;
        public float[] Depth;
        // The depth range of all geometry that survived clipping, not just
        // what landed on top in this image.
        public Interval GeometryRange = Interval.Unset;
        /// <summary>
        /// Depth span of the pixels that received geometry; Unset when Hits is 0.
        /// </summary>
        public Interval VisibleRange = Interval.Unset;
        public int Hits;
    }
}
