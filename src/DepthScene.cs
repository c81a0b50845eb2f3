/*
 * Turns the drawn objects into DepthItems for the rasterizer. Collect recurses through block
 * instances, composing their transforms, and gives every leaf object a DepthItem carrying the
 * transform accumulated on the way down. Triangulations are cached by runtime serial number. An
 * object reached through several block references is therefore meshed once, and every item placing
 * it shares the arrays.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ZDepth
{
    /// <summary>
    /// Walks a document's drawn objects into the meshes the depth
    /// rasterizer consumes: render meshes per object, cached by serial
    /// number, SubD meshed directly when it has none, and instance blocks
    /// expanded through their transforms, nested references alike.
    /// </summary>
    internal static class DepthScene
    {
        public static List<DepthItem> Collect(RhinoDoc doc, IEnumerable<RhinoObject> objects)
        {
            // One set of meshing parameters, taken from the document's current meshing style, is
            // used for any render meshes created below.
            var parameters = doc.GetMeshingParameters(doc.MeshingParameterStyle);
            var meshes = new Dictionary<uint, (float[] vertices, int[] triangles)>();
            var items = new List<DepthItem>();
            foreach (var obj in objects)
                Collect(obj, Transform.Identity, parameters, meshes, items);
            return items;
        }

        private static void Collect(RhinoObject obj, Transform xform,
            MeshingParameters parameters, Dictionary<uint, (float[] vertices, int[] triangles)> meshes, List<DepthItem> items)
        {
            if (obj is InstanceObject block)
            {
                var def = block.InstanceDefinition;
                if (def == null)
                    return;
                // The outer transform is applied after the instance's own, so an object inside
                // nested blocks ends up under the product of every enclosing block transform.
                var world = xform * block.InstanceXform;
                foreach (var inner in def.GetObjects())
                    Collect(inner, world, parameters, meshes, items);
                return;
            }

            // Failed triangulations are cached too, as a null pair, so an unmeshable object is not
            // retried; only non-null vertex arrays become items.
            if (!meshes.TryGetValue(obj.RuntimeSerialNumber, out var tri))
            {
                tri = Triangulate(obj, parameters);
                meshes[obj.RuntimeSerialNumber] = tri;
            }
            if (tri.vertices != null)
                items.Add(new DepthItem { Vertices = tri.vertices, Triangles = tri.triangles, Xform = xform });
        }

        // Meshes come back in the object's own space; the item's transform
        // places them.
        private static (float[] vertices, int[] triangles) Triangulate(RhinoObject obj, MeshingParameters parameters)
        {
            // Falls back in order: existing render meshes, then a SubD meshed at its default
            // display density, then newly created render meshes for meshable geometry.
            var meshes = obj.GetMeshes(MeshType.Render);
            if (meshes == null || meshes.Length == 0)
            {
                if (obj.Geometry is SubD sub)
                {
                    var mesh = Mesh.CreateFromSubD(sub, (int)SubDDisplayParameters.Default().DisplayDensity(sub));
                    meshes = mesh != null ? new[] { mesh } : null;
                }
                else if (obj.IsMeshable(MeshType.Render))
                {
                    // Mint render meshes only when there are none to use.
                    obj.CreateMeshes(MeshType.Render, parameters, false);
                    meshes = obj.GetMeshes(MeshType.Render);
                }
            }
            if (meshes == null || meshes.Length == 0)
                return (null, null);

            var vertices = new List<float>();
            var triangles = new List<int>();
            foreach (var mesh in meshes.Where(m => m != null))
            {
                // Several meshes merge into one array pair: each mesh's indices shift by the
                // vertices already added, so a second mesh after a 100-vertex one starts at index
                // 100.
                int offset = vertices.Count / 3;
                vertices.AddRange(mesh.Vertices.ToFloatArray());
                // Passing true asks for triangles, so quads come back split in two and every face
                // contributes indices in groups of three.
                triangles.AddRange(mesh.Faces.ToIntArray(true).Select(i => i + offset));
            }
            return (vertices.ToArray(), triangles.ToArray());
        }
    }
}
