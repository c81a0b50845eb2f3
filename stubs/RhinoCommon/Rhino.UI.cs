// A stand-in for Rhino's RhinoCommon API (namespace Rhino.UI). There is no window here, so the save
// dialog asks for the file name on the command line. See the "Stand-ins" section of README.md.
using Rhino.Input;
using System.IO;

namespace Rhino.UI;

public class SaveFileDialog
{
    public string Title { get; set; } = "Save";
    public string Filter { get; set; }
    public string DefaultExt { get; set; }
    public string FileName { get; set; } = "";
    public string InitialDirectory { get; set; } = "";

    /// <summary>
    /// Enter keeps FileName, a typed name replaces it; either is taken in InitialDirectory when
    /// relative. Escape or the end of input returns false.
    /// </summary>
    public bool ShowSaveDialog()
    {
        RhinoApp.WriteLine("{0} <{1}>:", Title, FileName);
        var token = CommandLine.Next();
        if (token == null || CommandLine.IsEscape(token))
            return false;
        FileName = Path.Combine(InitialDirectory ?? "", CommandLine.IsEnter(token) ? FileName : token);
        return true;
    }
}
