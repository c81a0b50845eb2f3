using Rhino.DocObjects;
using System.Collections.Generic;

namespace ZDepth;

/// <summary>
/// A measurement taken over a viewport without drawing into it: the objects it would draw are
/// collected, and the camera of each pass is recorded.
/// </summary>
sealed class DepthProbe
{
    /// <summary>
    /// Serial numbers, so that an object reached through several instances is noted only once.
    /// </summary>
    readonly HashSet<uint> _seen = new();

    /// <summary>The objects the viewport would draw, each once.</summary>
    public readonly List<RhinoObject> Objects = new();

    /// <summary>The cameras of the passes drawn, in order.</summary>
    public readonly List<DepthCamera> Passes = new();

    /// <summary>The viewport being measured.</summary>
    public System.Guid ViewportId;

    /// <summary>
    /// The size the cameras of the passes are made with.
    /// </summary>
    public int Width, Height;

    /// <summary>Adds the object unless one with the same serial number was added before.</summary>
    public void Add(RhinoObject obj)
    {
        if (_seen.Add(obj.RuntimeSerialNumber))
            Objects.Add(obj);
    }
}
