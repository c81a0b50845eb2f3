// The start: does Rhino's part for the ZDepth plug-in. It loads the plug-in, opens the .3dm named by
// the first argument (a second argument names the view to make active), feeds standard input to the
// command line line by line until the end of input, then shuts the plug-in down.
using Rhino;
using Rhino.PlugIns;
using System;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <model.3dm> [view]");
    return 2;
}

var plugIn = PlugIn.Load(typeof(ZDepth.ZDepthPlugin).Assembly);
if (plugIn == null)
    return 1;

using (var doc = RhinoDoc.Open(args[0]))
{
    if (doc == null)
    {
        Console.Error.WriteLine("Could not read {0}.", args[0]);
        return 1;
    }
    if (args.Length > 1)
    {
        var view = doc.Views.Find(args[1]);
        if (view == null)
        {
            Console.Error.WriteLine("No view named {0}.", args[1]);
            return 1;
        }
        doc.Views.ActiveView = view;
    }
    RhinoApp.RunCommandLine(doc, Console.In);
}
plugIn.Shutdown();
return 0;
