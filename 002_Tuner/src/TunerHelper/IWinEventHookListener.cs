namespace TunerHelper;

/// <summary>
/// Receives the id of the process whose window has just come to the foreground.
/// </summary>
public interface IWinEventHookListener
{
    void FocusChanged(uint newPid);
}
