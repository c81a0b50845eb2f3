// A stand-in for Rhino's RhinoCommon API (namespace Rhino): the document, opened from a .3dm file
// with Rhino3dm's File3dm, the command line and the plug-in settings. See the "Stand-ins" section of README.md.
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.PlugIns;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Rhino;

public class DocumentEventArgs : EventArgs
{
    internal DocumentEventArgs(RhinoDoc document) => Document = document;
    public RhinoDoc Document { get; }
}

public sealed class RhinoDoc : IDisposable
{
    RhinoDoc(string path, UnitSystem units)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        ModelUnitSystem = units;
    }

    public ViewTable Views { get; } = new();
    public ObjectTable Objects { get; } = new();
    public StringTable Strings { get; } = new();
    /// <summary>The file name, with its extension.</summary>
    public string Name { get; }
    public string Path { get; }
    public UnitSystem ModelUnitSystem { get; }
    public MeshingParameterStyle MeshingParameterStyle { get; set; } = MeshingParameterStyle.Fast;

    public MeshingParameters GetMeshingParameters(MeshingParameterStyle style) => style switch
    {
        MeshingParameterStyle.Fast => MeshingParameters.FastRenderMesh,
        MeshingParameterStyle.Quality => MeshingParameters.QualityRenderMesh,
        _ => MeshingParameters.Default,
    };

#pragma warning disable CS0067 // declared for plug-ins to subscribe to; nothing here deletes or edits
    public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
    public static event EventHandler<DocumentEventArgs> CloseDocument;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
    public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;
    public static event EventHandler<DocumentEventArgs> DocumentPropertiesChanged;
#pragma warning restore CS0067

    /// <summary>
    /// Opens a .3dm file: its objects, instance definitions, views, strings and units. Returns
    /// null when the file can't be read.
    /// </summary>
    public static RhinoDoc Open(string path)
    {
        if (!File.Exists(path))
            return null;
        using var file = File3dm.Read(path);
        if (file == null)
            return null;
        var doc = new RhinoDoc(System.IO.Path.GetFullPath(path), file.Settings.ModelUnitSystem);

        var byId = new Dictionary<Guid, RhinoObject>();
        foreach (var item in file.Objects)
        {
            var obj = RhinoObject.Create(item.Geometry.Duplicate(), item.Attributes);
            byId[item.Attributes.ObjectId] = obj;
            // Instance-definition geometry belongs to its definition only.
            if (!obj.IsInstanceDefinitionGeometry)
                doc.Objects.Items.Add(obj);
        }
        var definitions = file.AllInstanceDefinitions.ToDictionary(d => d.Id,
            d => new InstanceDefinition(d.GetObjectIds().Where(byId.ContainsKey).Select(id => byId[id])));
        foreach (var instance in byId.Values.OfType<InstanceObject>())
            instance.InstanceDefinition = definitions.GetValueOrDefault(instance.DefinitionId);

        foreach (var section in file.Strings.GetSectionNames())
            foreach (var entry in file.Strings.GetEntryNames(section))
                doc.Strings.SetString(section, entry, file.Strings.GetValue(section, entry));

        foreach (var view in file.Views)
            doc.Views.Items.Add(new RhinoView(doc, new RhinoViewport(new ViewportInfo(view.Viewport), view.Name)));
        if (doc.Views.Items.Count == 0)
            doc.Views.Items.Add(new RhinoView(doc, new RhinoViewport(Framing(doc), "Perspective")));
        return doc;
    }

    /// <summary>A perspective camera from the front, right and above that frames the objects.</summary>
    static ViewportInfo Framing(RhinoDoc doc)
    {
        var box = BoundingBox.Empty;
        foreach (var obj in doc.Objects.Items)
            box.Union(obj.Geometry.GetBoundingBox(true));
        var vp = new ViewportInfo();
        var direction = new Vector3d(-1, 1, -1);
        vp.ChangeToPerspectiveProjection(100, true, 50);
        vp.SetCameraUp(Vector3d.ZAxis);
        vp.SetCameraDirection(direction);
        vp.ScreenPort = new Rectangle(0, 0, 800, 600);
        vp.FrustumAspect = 800 / 600.0;
        if (box.IsValid)
        {
            vp.SetCameraLocation(box.Center - direction * box.Diagonal.Length);
            vp.DollyExtents(box, 1.1);
            vp.SetFrustumNearFar(box);
        }
        return vp;
    }

    public void Dispose() => CloseDocument?.Invoke(this, new DocumentEventArgs(this));
}

public static class RhinoApp
{
    /// <summary>
    /// In this stub, messages go to standard output. Rhino writes them to its command-line window
    /// instead.
    /// </summary>
    public static void WriteLine(string message) => Console.WriteLine(message);

    public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

    /// <summary>
    /// Runs the command line on <paramref name="input"/> until it ends: each command's English
    /// name (any case, a leading '_' ignored) runs it, scripted with a leading '-'.
    /// </summary>
    public static void RunCommandLine(RhinoDoc doc, TextReader input)
    {
        CommandLine.Start(input);
        for (var token = CommandLine.Next(); token != null; token = CommandLine.Next())
        {
            if (CommandLine.IsEnter(token) || CommandLine.IsEscape(token))
                continue;
            var name = token.TrimStart('_');
            var mode = name.StartsWith('-') ? RunMode.Scripted : RunMode.Interactive;
            name = name.TrimStart('-', '_');
            var command = PlugIn.Loaded.SelectMany(p => p.Commands)
                .FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command == null)
                WriteLine("Unknown command: {0}", token);
            else
                command.RunCommand(doc, mode);
        }
    }
}

/// <summary>A plug-in's settings, kept in memory for one run.</summary>
public class PersistentSettings
{
    readonly Dictionary<string, bool> _bools = new();

    public bool GetBool(string key, bool defaultValue) => _bools.TryGetValue(key, out var value) ? value : defaultValue;

    public void SetBool(string key, bool value) => _bools[key] = value;
}
