// A stand-in for Rhino's RhinoCommon API (namespace Rhino.Commands). See the "Stand-ins" section of README.md.
namespace Rhino.Commands;

public enum Result
{
    Success,
    Cancel,
    Nothing,
    Failure,
}

public enum RunMode
{
    Interactive,
    Scripted,
}

public abstract class Command
{
    public abstract string EnglishName { get; }

    protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
}
