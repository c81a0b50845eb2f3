// A stand-in for Rhino's RhinoCommon API (namespace Rhino.PlugIns): a plug-in and its loading.
// See the "Stand-ins" section of README.md.
using Rhino.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.PlugIns;

public enum PlugInLoadTime
{
    WhenNeeded,
    AtStartup,
}

public enum LoadReturnCode
{
    Success,
    ErrorShowDialog,
    ErrorNoDialog,
}

public abstract class PlugIn
{
    internal static readonly List<PlugIn> Loaded = new();
    internal readonly List<Command> Commands = new();

    public PersistentSettings Settings { get; } = new();

    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    protected internal virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected internal virtual void OnShutdown() { }

    /// <summary>
    /// Loads the plug-in of <paramref name="assembly"/>: creates its PlugIn and one of each of
    /// its commands, then calls OnLoad. On a failure code prints the message and returns null.
    /// </summary>
    public static PlugIn Load(Assembly assembly)
    {
        var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
        var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(PlugIn))));
        foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Command))))
            plugIn.Commands.Add((Command)Activator.CreateInstance(type));
        string message = "";
        if (plugIn.OnLoad(ref message) != LoadReturnCode.Success)
        {
            RhinoApp.WriteLine(message);
            return null;
        }
        Loaded.Add(plugIn);
        return plugIn;
    }

    public void Shutdown()
    {
        OnShutdown();
        Loaded.Remove(this);
    }
}
