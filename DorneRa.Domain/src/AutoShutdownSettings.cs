using System;

namespace DorneRa.Domain;

/// <summary>
/// The user's request to turn the machine off at <see cref="Time"/> local
/// time, once a day.
///
/// <para>Part of the settings record rather than a setting of its own, for
/// the reason every other setting gives: set once under
/// <c>SaveRequested</c>, it is ordinary settings from then on — exported
/// with them, imported with them, restored with them by a factory reset.</para>
/// </summary>
public sealed record AutoShutdownSettings
{
	/// <summary>11:55 PM.</summary>
	public static readonly System.TimeOnly DefaultTime = new(hour: 23, minute: 55);

	/// <summary>Off until the user asks: shutting the machine down unprompted
	/// must never be something this program can do by accident.</summary>
	public bool Enabled { get; init; }

	/// <summary>
	/// Local clock time, compared against the DateTime passed to the planner.
	/// </summary>
	public System.TimeOnly Time { get; init; } = DefaultTime;
}
