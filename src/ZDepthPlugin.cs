using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.PlugIns;

namespace ZDepth;

/// <summary>
/// Greyscale depth display. Switching a viewport to the "Z Depth" display mode turns it on; the
/// conduit collects what would be drawn and colours it by distance from the camera.
/// </summary>
public class ZDepthPlugin : PlugIn
{
    /// <summary>
    /// The settings reach the plug-in through Instance, which stays null until the constructor
    /// runs.
    /// </summary>
    public ZDepthPlugin() => Instance = this;
    public static ZDepthPlugin? Instance { get; private set; }

    internal ZDepthConduit? Conduit { get; private set; }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        var mode = ZDepthDisplayMode.Ensure();
        if (mode == null)
        {
            errorMessage = "Could not create the \"Z Depth\" display mode.";
            return LoadReturnCode.ErrorShowDialog;
        }

        Conduit = new ZDepthConduit(mode.Id) { Enabled = true };

        // A cached mesh must not outlive the geometry it describes.
        RhinoDoc.DeleteRhinoObject += (s, e) => Conduit.Forget(e.TheObject.RuntimeSerialNumber);
        RhinoDoc.CloseDocument += (s, e) => Conduit.ForgetAll();
        RhinoDoc.ModifyObjectAttributes += (s, e) => Conduit.Forget(e.RhinoObject.RuntimeSerialNumber);
        RhinoDoc.InstanceDefinitionTableEvent += (s, e) => Conduit.ForgetAll();
        RhinoDoc.DocumentPropertiesChanged += (s, e) => Conduit.ForgetAll();

        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        // Disabling the conduit stops it drawing, while the cached meshes are left as they are.
        if (Conduit != null)
            Conduit.Enabled = false;
    }
}
