/*
 * Counter that each Advance raises by one, so a number taken earlier then fails IsCurrent.
 */
namespace ButlersMansion.App;

internal sealed class AppConnectionFlowVersion
{
    public int Current { get; private set; }

    public int Advance()
    {
        var current = Current + 1;
        Current = current;
        return current;
    }

    public bool IsCurrent(int version)
    {
        return version == Current;
    }
}
