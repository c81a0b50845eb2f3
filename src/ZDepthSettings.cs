/*
 * The depth range and the shade of near depths are kept here: the near and far pair as
 * invariant-culture strings in the document under one section, the colour choice in the plug-in's
 * settings. SetFixedRange writes the pair, SetAutoRange removes it, TryGetFixedRange reads it
 * back, and Describe reports both.
 */
using Rhino;
using System.Globalization;

namespace ZDepth;

/// <summary>
/// Where the depth range comes from: the document if it holds one, otherwise measured from the
/// geometry each frame.
/// </summary>
static class ZDepthSettings
{
    const string Section = "ZDepth";

    /// <summary>Whether near depths are drawn white. Default true.</summary>
    public static bool NearIsWhite
    {
        // Without a plug-in instance the getter returns true and the setter does nothing.
        get => ZDepthPlugin.Instance?.Settings.GetBool("NearIsWhite", true) ?? true;
        set => ZDepthPlugin.Instance?.Settings.SetBool("NearIsWhite", value);
    }

    /// <summary>
    /// A fixed range exists only if both values parse and far exceeds near; Near "5" with Far "5"
    /// returns false.
    /// </summary>
    public static bool TryGetFixedRange(RhinoDoc doc, out double near, out double far)
    {
        near = far = 0;
        if (doc == null)
            return false;
        return double.TryParse(doc.Strings.GetValue(Section, "Near"), NumberStyles.Float, CultureInfo.InvariantCulture, out near)
            && double.TryParse(doc.Strings.GetValue(Section, "Far"), NumberStyles.Float, CultureInfo.InvariantCulture, out far)
            && far > near;
    }

    public static void SetFixedRange(RhinoDoc doc, double near, double far)
    {
        var inv = CultureInfo.InvariantCulture;
        // "R" keeps enough digits for TryGetFixedRange to read back the same double.
        doc.Strings.SetString(Section, "Near", near.ToString("R", inv));
        doc.Strings.SetString(Section, "Far", far.ToString("R", inv));
    }

    public static void SetAutoRange(RhinoDoc doc)
    {
        // With both keys gone TryGetFixedRange returns false, so the conduit measures the range
        // from the geometry each frame.
        doc.Strings.Delete(Section, "Near");
        doc.Strings.Delete(Section, "Far");
    }

    public static string Describe(RhinoDoc doc)
    {
        var range = TryGetFixedRange(doc, out var near, out var far)
            ? string.Format(CultureInfo.InvariantCulture, "fixed {0:G6} to {1:G6}", near, far)
            : "auto";
        return $"range {range}, near is {(NearIsWhite ? "white" : "black")}";
    }
}
