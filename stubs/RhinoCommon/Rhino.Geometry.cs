// A stand-in for Rhino's RhinoCommon API (namespace Rhino.Geometry): Rhino3dm supplies the
// geometry but has no Mesh.CreateFromSubD, so it is added here. See the "Stand-ins" section of README.md.
namespace Rhino.Geometry;

public static class SubDMeshing
{
    extension(Mesh)
    {
        /// <summary>
        /// The control net of a copy of <paramref name="subd"/> subdivided
        /// <paramref name="displayDensity"/> times, or null when that fails.
        /// </summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity)
        {
            using var copy = (SubD)subd.Duplicate();
            if (displayDensity > 0 && !copy.Subdivide(displayDensity))
                return null;
            return Mesh.CreateFromSubDControlNet(copy);
        }
    }
}
