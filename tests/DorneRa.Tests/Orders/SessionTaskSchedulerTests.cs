/*
 * Checks SessionTaskScheduler's plan validation and planned-time calculation. Validate needs a
 * plan version high enough for the plan's actions, which WithRequiredVersion supplies. PlannedTime
 * turns either a local clock time or an instrument's session close, plus an offset, into UTC.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Tests.Orders;

public sealed class SessionTaskSchedulerTests
{
    /// <summary>
    /// Version 1 is too low for a backup action, which needs plan version 2, so the first plan
    /// built with this task is refused.
    /// </summary>
    private static readonly SessionTaskDefinition Backup = new()
    {
        Id = "backup", Name = "Nightly backup", Action = SessionTaskAction.BackupWorkstation,
        Trigger = SessionTaskTrigger.LocalTime, LocalTime = "22:00", BackupTarget = new WorkstationBackupTarget("/srv/backups")
    };

    [Fact]
    public void A_plan_is_refused_below_the_version_its_actions_need_or_with_duplicate_or_unreviewed_tasks()
    {
        var plan = new SessionPlanDocument { Version = 1, Tasks = [Backup] };
        Assert.Contains("version 2", Assert.Throws<ArgumentException>(() => SessionTaskScheduler.Validate(plan)).Message);
        var required = SessionTaskScheduler.WithRequiredVersion(plan);
        Assert.Equal(2, required.Version);
        SessionTaskScheduler.Validate(required);

        // The same task listed twice, a task still awaiting review and an hour of 25 are each
        // refused.
        Assert.Throws<ArgumentException>(() => SessionTaskScheduler.Validate(required with { Tasks = [Backup, Backup] }));
        Assert.Throws<ArgumentException>(() => SessionTaskScheduler.ValidateTask(Backup with { RequiresReview = true }));
        Assert.Throws<ArgumentException>(() => SessionTaskScheduler.ValidateTask(Backup with { LocalTime = "25:00" }));
    }

    [Fact]
    public void Planned_times_follow_the_local_clock_and_the_session_close_with_its_offset()
    {
        var reminder = new SessionTaskDefinition
        {
            Id = "open", Name = "Open", Action = SessionTaskAction.Notification, Trigger = SessionTaskTrigger.LocalTime,
            LocalTime = "09:30", OffsetMinutes = 15
        };
        // 09:30 in Paris is 08:30 UTC in December, and the 15-minute offset moves it to 08:45.
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 8, 45, 0, TimeSpan.Zero),
            SessionTaskScheduler.PlannedTime(reminder, new DateOnly(2026, 12, 15), null));
        // 02:30 does not exist in Paris on the spring daylight-saving day.
        Assert.Null(SessionTaskScheduler.PlannedTime(reminder with { LocalTime = "02:30" }, new DateOnly(2026, 3, 29), null));

        // AIR's liquid hours end at 17:30 Paris, which is 16:30 UTC; the -15 offset gives 16:15,
        // and without the instrument there is no close to plan from.
        var close = reminder with { Trigger = SessionTaskTrigger.MarketClose, InstrumentKey = OrderFixture.Air.StableKey, OffsetMinutes = -15 };
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 16, 15, 0, TimeSpan.Zero),
            SessionTaskScheduler.PlannedTime(close, new DateOnly(2026, 12, 15), OrderFixture.Air));
        Assert.Null(SessionTaskScheduler.PlannedTime(close, new DateOnly(2026, 12, 15), null));
    }
}
