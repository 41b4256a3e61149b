using System;

namespace DorneRa.Domain;

/// <summary>
/// What the loop should do at one moment.
/// </summary>
public enum AutoShutdownAction
{
	None,

	/// <summary>Shutting down in five minutes — speak it.</summary>
	Warn,

	Shutdown,
}

/// <summary>
/// The decision half of unattended shutdown: whether now is the moment, and
/// what has already been said about it.
///
/// Every method takes the time rather than reading the clock: this project
/// does not mock <c>DateTime.Now</c>, and never will.
/// </summary>
public sealed class AutoShutdownPlanner
{
	/// <summary>How far ahead of the shutdown the room is told.</summary>
	public static readonly TimeSpan WarningLead = TimeSpan.FromMinutes(5);

	/// <summary>How far one postponement pushes the shutdown back.</summary>
	public static readonly TimeSpan Postponement = TimeSpan.FromMinutes(30);

	/// <summary>How late it may be noticed and still performed — a suspended
	/// laptop wakes well past 23:55, and shutting down the next morning every
	/// time it sleeps through bedtime would be wrong. Beyond this it is
	/// rescheduled for tomorrow instead.</summary>
	public static readonly TimeSpan MissedTolerance = TimeSpan.FromMinutes(10);

	AutoShutdownSettings _settings = new();
	bool _warned;

	public AutoShutdownPlanner(AutoShutdownSettings settings, DateTime now) => Apply(settings, now);

	public DateTime? Due { get; private set; }

	public void Apply(AutoShutdownSettings settings, DateTime now)
	{
		_settings = settings;
		// A changed setting re-arms the warning and recomputes due from now, dropping any
		// postponement.
		_warned = false;

		Due = settings.Enabled ? NextOccurrence(time: settings.Time, after: now) : null;
	}

	public AutoShutdownAction Tick(DateTime now)
	{
		if (Due is not { } due) return AutoShutdownAction.None;

		// Past the tolerance the missed shutdown is dropped, not performed late. With 23:55 and a
		// wake at 00:10, it is fifteen minutes late, so the next 23:55 is planned and nothing
		// happens now.
		if (now >= due + MissedTolerance)
		{
			Plan(NextOccurrence(time: _settings.Time, after: now));
			return AutoShutdownAction.None;
		}

		// Between due and due plus the tolerance, a late tick still shuts down, so a wake at 00:03
		// after a 23:55 due acts.
		if (now >= due)
		{
			//		an occurrence, not `now`: a tick delayed slightly past it must
			//		not push the chosen minute off by that delay, every single day
			Plan(NextOccurrence(time: _settings.Time, after: due));
			return AutoShutdownAction.Shutdown;
		}

		// The warning is given once per planned time: a tick between five minutes before due and
		// due returns Warn only while _warned is false.
		if (_warned || now < due - WarningLead) return AutoShutdownAction.None;

		_warned = true;
		return AutoShutdownAction.Warn;
	}

	public void Postpone(DateTime now)
	{
		if (Due is not { } due) return;

		// Postponing counts from the later of now and due, so pressing it after the time has
		// passed still gives a full thirty minutes. Due 23:55 pressed at 23:57 gives 00:27.
		Plan((now > due ? now : due) + Postponement);
	}

	public void SkipTonight()
	{
		if (Due is not { } due) return;

		// The next occurrence after due, not after now, so skipping before midnight moves it
		// exactly one day.
		Plan(NextOccurrence(time: _settings.Time, after: due));
	}

	/// <summary>
	/// The next moment after <paramref name="after"/> on which the clock reads
	/// <paramref name="time"/> — tonight, or tomorrow when tonight has passed.
	/// </summary>
	public static DateTime NextOccurrence(TimeOnly time, DateTime after)
	{
		var occurrence = after.Date + time.ToTimeSpan();
		// Strictly greater: when after is exactly on the clock time, the result is the next day,
		// never after itself.
		return occurrence > after ? occurrence : occurrence.AddDays(1);
	}

	void Plan(DateTime due)
	{
		Due = due;
		// Every new due time re-arms the warning.
		_warned = false;
	}
}
