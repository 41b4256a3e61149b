/*
 * Switches to an automatically chosen tab, one switch at a time. Twenty seconds later it returns
 * to the previous tab, unless the operator picked a tab in the meantime.
 */
namespace DorneRa.Application.Services;

/// <summary>Returns only from an automatic activity switch after twenty seconds without an explicit tab selection.</summary>
public sealed class SmartTabNavigation
{
    private string? _returnTo;
    private string? _automaticTab;
    private DateTimeOffset _expires;

    public string? Notify(string current, string target, DateTimeOffset now, bool enabled)
    {
        if (!enabled || current == target || _returnTo is not null) return null;
        _returnTo = current; _automaticTab = target; _expires = now.AddSeconds(20);
        return target;
    }
    public void OperatorSelected() { _returnTo = null; _automaticTab = null; }
    public string? Tick(string current, DateTimeOffset now)
    {
        if (_returnTo is null || now < _expires) return null;
        // If the operator has left the automatic tab, no return is issued, but the pending state
        // is still cleared.
        var back = current == _automaticTab ? _returnTo : null;
        OperatorSelected();
        return back;
    }
}
