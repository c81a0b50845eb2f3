// A stand-in for Rhino's RhinoCommon API (namespaces Rhino.DocObjects and
// Rhino.DocObjects.Tables): a document's objects and tables. There is no mesher: an object's
// meshes are those it holds or that its file stored. See the "Stand-ins" section of README.md.
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.DocObjects
{
  public class RhinoObject
  {
    static uint _lastSerialNumber;

    internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
    {
      Geometry = geometry;
      IsInstanceDefinitionGeometry = attributes.IsInstanceDefinitionObject;
      Visible = attributes.Visible;
    }

    /// <summary>An object of the kind its geometry calls for.</summary>
    internal static RhinoObject Create(GeometryBase geometry, ObjectAttributes attributes) => geometry switch
    {
      InstanceReferenceGeometry => new InstanceObject(geometry, attributes),
      ClippingPlaneSurface => new ClippingPlaneObject(geometry, attributes),
      _ => new RhinoObject(geometry, attributes),
    };

    public uint RuntimeSerialNumber { get; } = ++_lastSerialNumber;
    public GeometryBase Geometry { get; }
    public bool IsInstanceDefinitionGeometry { get; }
    internal bool Visible { get; }
    public ObjectType ObjectType => Geometry.ObjectType;

    /// <summary>
    /// A mesh object's mesh, for every type; a brep's or an extrusion's meshes of that type stored
    /// in its file (a file stores render meshes only); none for the rest.
    /// </summary>
    public Mesh[] GetMeshes(MeshType meshType) => Geometry switch
    {
      Mesh mesh => new[] { mesh },
      Brep brep => brep.Faces.Select(f => f.GetMesh(meshType)).Where(m => m != null).ToArray(),
      Extrusion extrusion when extrusion.GetMesh(meshType) is Mesh mesh => new[] { mesh },
      _ => Array.Empty<Mesh>(),
    };

    public bool IsMeshable(MeshType meshType) => Geometry is Mesh or Brep or Extrusion or SubD;

    /// <summary>No mesher exists here, so no mesh is made.</summary>
    public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) => 0;
  }

  public class InstanceObject : RhinoObject
  {
    internal InstanceObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }

    internal Guid DefinitionId => ((InstanceReferenceGeometry)Geometry).ParentIdefId;
    public InstanceDefinition InstanceDefinition { get; internal set; }
    public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
  }

  public class InstanceDefinition
  {
    readonly RhinoObject[] _objects;

    internal InstanceDefinition(IEnumerable<RhinoObject> objects) => _objects = objects.ToArray();

    /// <summary>The member objects, nested instances included.</summary>
    public RhinoObject[] GetObjects() => (RhinoObject[])_objects.Clone();
  }

  public class ClippingPlaneObject : RhinoObject
  {
    internal ClippingPlaneObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }

    public ClippingPlaneSurface ClippingPlaneGeometry => (ClippingPlaneSurface)Geometry;
  }

  public class ObjectEnumeratorSettings
  {
    public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
    public bool HiddenObjects { get; set; }
  }

  public class RhinoObjectEventArgs : EventArgs
  {
    internal RhinoObjectEventArgs(RhinoObject obj) => TheObject = obj;

    public RhinoObject TheObject { get; }
  }

  public class RhinoModifyObjectAttributesEventArgs : EventArgs
  {
    internal RhinoModifyObjectAttributesEventArgs(RhinoObject obj) => RhinoObject = obj;

    public RhinoObject RhinoObject { get; }
  }
}

namespace Rhino.DocObjects.Tables
{
  public class InstanceDefinitionTableEventArgs : EventArgs
  {
  }

  /// <summary>The document's objects; instance-definition geometry is reached through its definitions.</summary>
  public class ObjectTable
  {
    internal readonly List<RhinoObject> Items = new();

    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
      => Items.Where(o => (o.ObjectType & settings.ObjectTypeFilter) != 0 && (o.Visible || settings.HiddenObjects));
  }

  public class StringTable
  {
    readonly Dictionary<(string, string), string> _values = new();

    /// <summary>The value, or null when absent.</summary>
    public string GetValue(string section, string entry) => _values.GetValueOrDefault((section, entry));

    public void SetString(string section, string entry, string value) => _values[(section, entry)] = value;

    public void Delete(string section, string entry) => _values.Remove((section, entry));
  }

  public class ViewTable
  {
    internal readonly List<RhinoView> Items = new();
    RhinoView _active;

    /// <summary>The first view unless another is made active.</summary>
    public RhinoView ActiveView
    {
      get => _active ?? Items.FirstOrDefault();
      set => _active = value;
    }

    public RhinoView Find(string mainViewportName)
      => Items.Find(v => v.ActiveViewport.Name.Equals(mainViewportName, StringComparison.OrdinalIgnoreCase));

    public void Redraw()
    {
      foreach (var view in Items)
        view.Redraw();
    }
  }
}
