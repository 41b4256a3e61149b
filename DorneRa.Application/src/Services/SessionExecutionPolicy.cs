using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Decides where session work runs. Only the execution computer runs automatic trading,
/// scheduled closes and workstation backups; other computers observe the work it executes.
/// Pure function of plain values — no locks, no I/O.
/// </summary>
public static class SessionExecutionPolicy
{
    /// <summary>Why a rule cannot run HERE, or null when this computer may run it.</summary>
    public static string? Block(SessionTaskDefinition rule, bool manual, bool isExecutor, string? executorName)
    {
        // The execution computer may run any rule, manual or automatic.
        if (isExecutor)
            return null;
        string executor = Describe(executorName);
        // A manual run elsewhere is refused only for scheduled closes and workstation backups;
        // other actions may run locally.
        if (manual)
        {
            SessionTaskAction action = rule.Action;
            if (action != SessionTaskAction.CloseBracket && action != SessionTaskAction.BackupWorkstation)
                return null;
            return "Only the execution computer (" + executor + ") runs scheduled closes and workstation backups.";
        }
        // Automatically, only reminders fire on non-executors; every other action is left to the
        // executor.
        if (rule.Action != SessionTaskAction.Notification)
            return "Executed by the execution computer (" + executor + ").";
        return null;
    }

    /// <summary>Why automatic trading cannot run HERE, or null when this computer may run it.</summary>
    public static string? AutomaticTradingBlock(bool isExecutor, string? executorName) =>
        isExecutor ? null : "Automatic trading runs only on the execution computer (" + Describe(executorName) + "). Make this computer the execution computer in Parameters › Server first.";

    /// <summary>
    /// A null or blank name reads as "none designated" in messages.
    /// </summary>
    private static string Describe(string? executorName) =>
        string.IsNullOrWhiteSpace(executorName) ? "none designated" : executorName!;
}
