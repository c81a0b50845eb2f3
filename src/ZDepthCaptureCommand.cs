/*
 * Captures the active view's depth to an image file plus a JSON sidecar describing it. RunCommand
 * loops on command-line options for format and size, rejects requests over the pixel budget, gets
 * a path from GetOutputPath, then renders through DepthCapture.Render using the plugin's conduit.
 * The depth values are written either as raw floats (EXR) or as 8- or 16-bit grey mapped over a
 * near-far range. That range is the document's fixed range, else the captured geometry range, else
 * 0 to 1. BuildJson assembles the sidecar by hand with the Num, Vec and Str helpers, which make
 * numbers and strings JSON-safe.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Command = Rhino.Commands.Command;

namespace ZDepth
{
  public class ZDepthCaptureCommand : Command
  {
    /// <summary>
    /// These values are both indexes into Formats and the option-list index stored in _format, so
    /// their order must match the Formats array.
    /// </summary>
    private const int Png = 0;
    private const int Png16 = 1;
    private const int Exr = 2;
    private static readonly string[] Formats = { "PNG", "PNG16", "EXR" };

    // Background for EXR: a finite value (10^10 model units) that tells
    // "nothing here" apart from any plausible depth.
    private const float ExrBackground = 1e10f;

    // Upper bound on requested/captured size.
    private const long MaxPixels = 100000000;

    /// <summary>
    /// Kept on the command instance, so the last chosen format is offered again on the next run; it
    /// starts at PNG.
    /// </summary>
    private int _format;

    public override string EnglishName => "ZDepthCapture";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      RhinoView view = doc.Views.ActiveView;
      ZDepthConduit conduit = ZDepthPlugin.Instance.Conduit;
      if (view == null || conduit == null)
        return Result.Failure;

      Size viewSize = view.ActiveViewport.Size;
      // Width and height default to the viewport's pixel size, and the option limits them to 16 to
      // 16384 each.
      var oWidth = new OptionInteger(viewSize.Width, 16, 16384);
      var oHeight = new OptionInteger(viewSize.Height, 16, 16384);

      GetResult getResult;
      // The prompt is rebuilt after every option click. Only the format needs copying back,
      // because the integer options update through their ref arguments.
      while (true)
      {
        var go = new GetOption();
        go.SetCommandPrompt("Z Depth capture (" + ZDepthSettings.Describe(doc) + "). Press Enter to save");
        go.AcceptNothing(true);
        int formatIndex = go.AddOptionList("Format", Formats, _format);
        go.AddOptionInteger("Width", ref oWidth);
        go.AddOptionInteger("Height", ref oHeight);

        getResult = go.Get();
        if (getResult != GetResult.Option)
          break;

        var option = go.Option();
        if (option.Index == formatIndex)
          _format = option.CurrentListOptionIndex;
      }

      // Only Enter (Nothing) goes on to save; Escape or any other result cancels without writing
      // anything.
      if (getResult != GetResult.Nothing)
        return Result.Cancel;

      // Checked before the save dialog, so an oversized request costs nothing.
      if ((long)oWidth.CurrentValue * oHeight.CurrentValue > MaxPixels)
      {
        // For example, 16384x16384 is 268,435,456 pixels and is refused, while 10000x10000 is
        // exactly 100 million and passes, since the test is strictly greater.
        RhinoApp.WriteLine("Z Depth: {0}x{1} is too large; at most {2} million pixels.",
          oWidth.CurrentValue, oHeight.CurrentValue, MaxPixels / 1000000);
        return Result.Failure;
      }

      string path = GetOutputPath(doc, view, mode, _format == Exr ? ".exr" : ".png");
      if (path == null)
        return Result.Cancel;

      // Later steps read the size from depth.Width and depth.Height rather than the requested
      // values.
      DepthImage depth = DepthCapture.Render(conduit, doc, view, oWidth.CurrentValue, oHeight.CurrentValue, out DepthCamera camera);
      if (depth == null)
      {
        RhinoApp.WriteLine("Z Depth capture failed.");
        return Result.Failure;
      }

      // With no hits the files are still written, holding only background values.
      if (depth.Hits == 0)
        RhinoApp.WriteLine("Z Depth: no surfaces visible in {0}.", view.ActiveViewport.Name);

      // The 0-to-1 fallback keeps range.Length nonzero for the grey mapping when neither a fixed
      // range nor a valid geometry range exists.
      bool fixedRange = ZDepthSettings.TryGetFixedRange(doc, out double fixedNear, out double fixedFar);
      Interval range = fixedRange
        ? new Interval(fixedNear, fixedFar)
        : depth.GeometryRange.IsValid ? depth.GeometryRange : new Interval(0.0, 1.0);

      bool nearIsWhite = ZDepthSettings.NearIsWhite;
      string jsonPath = Path.ChangeExtension(path, ".json");
      try
      {
        // Creates the target folder if it is missing, since a command-line path may name a folder
        // that does not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path));

        int width = depth.Width;
        int height = depth.Height;
        float[] values = depth.Depth;

        // EXR carries model units exactly; the grey formats carry them mapped
        // over the near-far range (see below).
        string encoding;
        string background;
        if (_format == Exr)
        {
          // Works on a copy, so depth.Depth keeps its NaN background markers.
          float[] exr = new float[values.Length];
          for (int i = 0; i < exr.Length; i++)
            exr[i] = float.IsNaN(values[i]) ? ExrBackground : values[i];
          ImageWriters.WriteExr(path, width, height, exr);
          encoding = "Z = depth in model units (float)";
          background = ExrBackground.ToString("R", CultureInfo.InvariantCulture);
        }
        else
        {
          int maximum = _format == Png16 ? 65535 : 255;

          // Maps depth into the near-far range and to a channel value. Near and
          // far endpoints clamp; NaN (background) takes the background end of
          // the scale.
          int[] data = new int[values.Length];
          // Worked example: with range 10 to 110 and depth 35, t = 0.25. 8-bit far-is-white gives
          // Math.Round(63.75) = 64; near-is-white gives Math.Round(191.25) = 191.
          for (int i = 0; i < data.Length; i++)
          {
            if (float.IsNaN(values[i]))
            {
              // Background always lands at the far end of the scale: black when near is white,
              // maximum when near is black.
              data[i] = nearIsWhite ? 0 : maximum;
              continue;
            }

            double t = (values[i] - range.T0) / range.Length;
            if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
            data[i] = (int)Math.Round(maximum * (nearIsWhite ? 1.0 - t : t));
          }

          if (_format == Png16)
          {
            // The narrowing casts cannot wrap, because every value was clamped to 0..maximum
            // above.
            ImageWriters.WritePng16(path, width, height, Array.ConvertAll(data, v => (ushort)v));
          }
          else
          {
            ImageWriters.WritePng8(path, width, height, Array.ConvertAll(data, v => (byte)v));
          }
          encoding = nearIsWhite
            ? "grey = " + maximum + " * (far - depth) / (far - near), clamped"
            : "grey = " + maximum + " * (depth - near) / (far - near), clamped";
          background = nearIsWhite ? "0 (black)" : maximum + " (white)";
        }

        // The sidecar is written only after the image write returns. Exceptions other than IO and
        // access errors are not caught here and leave the command.
        File.WriteAllText(jsonPath, BuildJson(doc, view, path, depth, camera, range, fixedRange, encoding, background));
      }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
      {
        RhinoApp.WriteLine("Z Depth: could not save {0}: {1}", path, ex.Message);
        return Result.Failure;
      }

      // Invariant culture keeps the decimal point stable in the reported near and far values.
      RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture, "Z Depth: {0} {1}x{2}, near {3:G6}, far {4:G6} {5}.",
        Formats[_format], depth.Width, depth.Height, range.T0, range.T1, doc.ModelUnitSystem));
      RhinoApp.WriteLine("Saved {0}", path);
      RhinoApp.WriteLine("Saved {0}", jsonPath);
      return Result.Success;
    }

    /// <summary>
    /// Returns null when the user cancels. The default name is document_view_zdepth plus the
    /// extension, placed in the document's folder or, for an unsaved document, in My Documents.
    /// Scripted runs read a string, strip surrounding quotes and resolve relative names against
    /// that folder. The extension check is case-insensitive, so "depth.PNG" is kept, "depth"
    /// becomes "depth.png", and "depth.exr" saved as PNG becomes "depth.exr.png".
    /// </summary>
    private static string GetOutputPath(RhinoDoc doc, RhinoView view, RunMode mode, string extension)
    {
      string documentName = string.IsNullOrEmpty(doc.Name) ? "untitled" : Path.GetFileNameWithoutExtension(doc.Name);
      string defaultName = documentName + "_" + view.ActiveViewport.Name + "_zdepth" + extension;
      string folder = string.IsNullOrEmpty(doc.Path)
        ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        : Path.GetDirectoryName(doc.Path);

      string chosen;
      if (mode == RunMode.Interactive)
      {
        var dialog = new SaveFileDialog
        {
          Title = "Save Z Depth",
          Filter = extension == ".exr" ? "OpenEXR image (*.exr)|*.exr" : "PNG image (*.png)|*.png",
          DefaultExt = extension.Substring(1),
          FileName = defaultName,
          InitialDirectory = folder
        };
        if (!dialog.ShowSaveDialog())
          return null;
        chosen = dialog.FileName;
      }
      else
      {
        var gs = new GetString();
        gs.SetCommandPrompt("File name");
        gs.SetDefaultString(Path.Combine(folder, defaultName));
        gs.AcceptNothing(true);
        GetResult result = gs.Get();
        if (result == GetResult.Nothing)
          chosen = Path.Combine(folder, defaultName);
        else if (result == GetResult.String)
          chosen = gs.StringResult().Trim().Trim('"');
        else
          return null;

        if (!Path.IsPathRooted(chosen))
          chosen = Path.Combine(folder, chosen);
      }

      if (!chosen.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        chosen += extension;
      return chosen;
    }

    /// <summary>
    /// Builds indented JSON by string appends. Every member but the last in each object ends with a
    /// comma, so any added field must keep that pattern. visibleDepth is written only when the
    /// image has a valid visible range.
    /// </summary>
    private static string BuildJson(RhinoDoc doc, RhinoView view, string imagePath, DepthImage image,
      DepthCamera camera, Interval range, bool fixedRange, string encoding, string background)
    {
      var o = new StringBuilder();
      o.Append("{\n");
      o.Append("  \"image\": ").Append(Str(Path.GetFileName(imagePath))).Append(",\n");
      o.Append("  \"document\": ").Append(Str(doc.Path ?? "")).Append(",\n");
      o.Append("  \"view\": ").Append(Str(view.ActiveViewport.Name)).Append(",\n");
      o.Append("  \"width\": ").Append(image.Width).Append(",\n");
      o.Append("  \"height\": ").Append(image.Height).Append(",\n");
      o.Append("  \"depth\": \"distance from the camera along the view direction\",\n");
      o.Append("  \"units\": ").Append(Str(doc.ModelUnitSystem.ToString())).Append(",\n");
      o.Append("  \"range\": ").Append(Str(fixedRange ? "fixed" : "auto")).Append(",\n");
      o.Append("  \"near\": ").Append(Num(range.T0)).Append(",\n");
      o.Append("  \"far\": ").Append(Num(range.T1)).Append(",\n");
      if (image.VisibleRange.IsValid)
        o.Append("  \"visibleDepth\": [").Append(Num(image.VisibleRange.T0)).Append(", ").Append(Num(image.VisibleRange.T1)).Append("],\n");
      o.Append("  \"encoding\": ").Append(Str(encoding)).Append(",\n");
      o.Append("  \"background\": ").Append(Str(background)).Append(",\n");
      o.Append("  \"camera\": {\n");
      o.Append("    \"projection\": ").Append(Str(camera.Parallel ? "parallel" : "perspective")).Append(",\n");
      o.Append("    \"location\": ").Append(Vec(camera.Location)).Append(",\n");
      o.Append("    \"direction\": ").Append(Vec(camera.Direction)).Append(",\n");
      o.Append("    \"up\": ").Append(Vec(camera.Y)).Append(",\n");
      o.Append("    \"lensLength\": ").Append(Num(view.ActiveViewport.Camera35mmLensLength)).Append(",\n");
      o.Append("    \"frustum\": {\"left\": ").Append(Num(camera.Left)).Append(", \"right\": ").Append(Num(camera.Right))
        .Append(", \"bottom\": ").Append(Num(camera.Bottom)).Append(", \"top\": ").Append(Num(camera.Top))
        .Append(", \"near\": ").Append(Num(camera.Near)).Append("}\n");
      o.Append("  }\n");
      o.Append("}\n");
      return o.ToString();
    }

    // Round-trip formatting: full precision, non-finite values become null.
    private static string Num(double v) =>
      double.IsNaN(v) || double.IsInfinity(v) ? "null" : v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Overloads for points and vectors emit three-element arrays through Num, so a non-finite
    /// coordinate becomes null.
    /// </summary>
    private static string Vec(Point3d p) => "[" + Num(p.X) + ", " + Num(p.Y) + ", " + Num(p.Z) + "]";
    private static string Vec(Vector3d v) => "[" + Num(v.X) + ", " + Num(v.Y) + ", " + Num(v.Z) + "]";

    /// <summary>
    /// Produces a quoted JSON string literal; characters at or above 0x20, non-ASCII included, are
    /// copied unchanged.
    /// </summary>
    private static string Str(string s)
    {
      var o = new StringBuilder("\"");
      foreach (char c in s)
      {
        switch (c)
        {
          case '"': o.Append("\\\""); break;
          case '\\': o.Append("\\\\"); break;
          case '\n': o.Append("\\n"); break;
          case '\r': o.Append("\\r"); break;
          case '\t': o.Append("\\t"); break;
          default:
            if (c < 0x20) o.Append("\\u").Append(((int)c).ToString("x4"));
            else o.Append(c);
            break;
        }
      }
      return o.Append('"').ToString();
    }
  }
}
