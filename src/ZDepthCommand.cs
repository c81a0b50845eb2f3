/*
 * Two commands drive the Z depth display. ZDepth toggles the active viewport between the Z depth
 * display mode and whatever mode it had before, remembering that mode per viewport id. ZDepthRange
 * edits the document's range and colour settings live: every option change is applied and redrawn
 * at once, and a cancel puts back the values found at the start. SuggestRange renders a depth
 * image at viewport size to get the nearest and farthest visible depths.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;

namespace ZDepth
{
  public class ZDepthCommand : Command
  {
    /// <summary>
    /// Maps viewport id to the display mode id it had before Z depth was switched on. An entry is
    /// overwritten each time depth is switched on again and is not removed when it is switched off.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _previousModes = new Dictionary<Guid, Guid>();

    public ZDepthCommand()
    {
      Instance = this;
    }

    public static ZDepthCommand Instance { get; private set; }

    public override string EnglishName => "ZDepth";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      RhinoView view = doc.Views.ActiveView;
      if (view == null)
        return Result.Failure;

      DisplayModeDescription zdepth = ZDepthDisplayMode.Ensure();
      if (zdepth == null)
        return Result.Failure;

      RhinoViewport viewport = view.ActiveViewport;
      // A viewport with no display mode counts as off.
      bool isOn = viewport.DisplayMode?.Id == zdepth.Id;

      if (isOn)
      {
        DisplayModeDescription restore = _previousModes.TryGetValue(viewport.Id, out Guid previousId)
          ? DisplayModeDescription.GetDisplayMode(previousId)
          : null;
        // Falls back to Shaded when no earlier mode was recorded or the recorded mode can no
        // longer be found.
        viewport.DisplayMode = restore ?? DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId);
        RhinoApp.WriteLine("Z Depth off in {0}.", viewport.Name);
      }
      else
      {
        if (viewport.DisplayMode != null)
          _previousModes[viewport.Id] = viewport.DisplayMode.Id;
        viewport.DisplayMode = zdepth;
        RhinoApp.WriteLine("Z Depth on in {0} ({1}). Run ZDepth again to switch back; ZDepthRange to change the range.",
          viewport.Name, ZDepthSettings.Describe(doc));
      }
      view.Redraw();
      return Result.Success;
    }
  }

  public class ZDepthRangeCommand : Command
  {
    public override string EnglishName => "ZDepthRange";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      bool fixedRange = ZDepthSettings.TryGetFixedRange(doc, out double near, out double far);
      bool nearIsWhite = ZDepthSettings.NearIsWhite;

      // Working copies of the settings. The originals in fixedRange, near, far and nearIsWhite are
      // kept for restoring on cancel.
      bool fixedEdited = fixedRange;
      double nearEdited = fixedRange ? near : 0.0;
      double farEdited = fixedRange ? far : 0.0;

      // In auto mode the fixed values are seeded from the view, or else 0 to 1000, so that
      // switching to Fixed starts with usable numbers.
      if (!fixedRange && !SuggestRange(doc, out nearEdited, out farEdited))
      {
        nearEdited = 0.0;
        farEdited = 1000.0;
      }

      while (true)
      {
        var go = new GetOption();
        go.SetCommandPrompt("Z Depth " + ZDepthSettings.Describe(doc) + ". Press Enter when done");
        go.AcceptNothing(true);

        // The options are recreated on each pass so they show the current edited values. Near and
        // Far appear only in fixed mode; otherwise their indexes stay -1 and never match.
        var oMode = new OptionToggle(fixedEdited, "Auto", "Fixed");
        var oNearIs = new OptionToggle(ZDepthSettings.NearIsWhite, "Black", "White");
        var oNearValue = new OptionDouble(nearEdited);
        var oFarValue = new OptionDouble(farEdited);

        int mode_i = go.AddOptionToggle("Range", ref oMode);
        int near_i = -1, far_i = -1;
        if (fixedEdited)
        {
          near_i = go.AddOptionDouble("Near", ref oNearValue);
          far_i = go.AddOptionDouble("Far", ref oFarValue);
        }
        int fromView_i = go.AddOption("FromView");
        int nearIs_i = go.AddOptionToggle("NearIs", ref oNearIs);

        GetResult result = go.Get();

        if (result == GetResult.Nothing)
        {
          // Applied during editing; Enter just closes the command.
          return Result.Success;
        }
        if (result != GetResult.Option)
        {
          // Cancelled: restore the settings as found.
          if (fixedRange)
            ZDepthSettings.SetFixedRange(doc, near, far);
          else
            ZDepthSettings.SetAutoRange(doc);
          ZDepthSettings.NearIsWhite = nearIsWhite;
          doc.Views.Redraw();
          return Result.Cancel;
        }

        var option = go.Option();
        int index = option.Index;
        if (index == mode_i)
        {
          fixedEdited = oMode.CurrentValue;
        }
        else if (index == near_i)
        {
          nearEdited = oNearValue.CurrentValue;
        }
        else if (index == far_i)
        {
          farEdited = oFarValue.CurrentValue;
        }
        else if (index == fromView_i)
        {
          if (SuggestRange(doc, out double suggestedNear, out double suggestedFar))
          {
            nearEdited = suggestedNear;
            farEdited = suggestedFar;
            fixedEdited = true;
          }
          else
            RhinoApp.WriteLine("No surfaces visible in the active view.");
        }
        else if (index == nearIs_i)
        {
          ZDepthSettings.NearIsWhite = oNearIs.CurrentValue;
        }

        // For example, Near 50 and Far 20 gives Far 51, so the fixed range always has positive
        // length.
        if (fixedEdited && farEdited <= nearEdited)
        {
          RhinoApp.WriteLine("Far must be greater than Near.");
          farEdited = nearEdited + 1.0;
        }
        // The settings are applied after every option, so the display follows the edits before
        // Enter is pressed.
        if (fixedEdited)
          ZDepthSettings.SetFixedRange(doc, nearEdited, farEdited);
        else
          ZDepthSettings.SetAutoRange(doc);
        doc.Views.Redraw();
      }
    }

    // Near/far that frame the geometry in the active view: nearest and farthest
    // visible surface along the view direction.
    private static bool SuggestRange(RhinoDoc doc, out double near, out double far)
    {
      near = far = 0.0;
      RhinoView view = doc.Views.ActiveView;
      ZDepthConduit conduit = ZDepthPlugin.Instance.Conduit;
      if (view == null || conduit == null)
        return false;

      System.Drawing.Size size = view.ActiveViewport.Size;
      // Renders at the viewport's own size only to read the depth extent; the camera is discarded.
      DepthImage depth = DepthCapture.Render(conduit, doc, view, size.Width, size.Height, out _);
      if (depth == null || !depth.VisibleRange.IsValid)
        return false;

      near = depth.VisibleRange.T0;
      far = depth.VisibleRange.T1;
      return true;
    }
  }
}
