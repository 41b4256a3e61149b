using System;
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

public sealed record AutoTradeConfiguration
{
	/// <summary>
	/// The rules version the user acknowledged in the safety gate.
	///
	/// Kept as far as round trips go: the YAML carries `rules_version: v15`
	/// and the gate compares it, so dropping it would make this
	/// implementation's own export lock its own next start. It is not
	/// account state and has no place in an account fingerprint, though —
	/// that property lists fields explicitly and this one is not among them.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? RulesVersion { get; init; }

	/// <summary>
	/// Empty by default, so no instrument is enabled until the user lists one.
	/// </summary>
	public string[] EnabledInstrumentKeys { get; init; } = [];

	/// <summary>
	/// Accepted, read and written, never acted on.
	///
	/// The original program let this flag gate side-awareness itself, which
	/// no longer exists; the field survives in the model as a reserved
	/// switch. Exporting from one version and importing into another is the
	/// supported way to carry your setup forward, so an export must be
	/// readable by whatever comes after — and this is not account state, so
	/// like <see cref="RulesVersion"/> it would be dead weight in a
	/// fingerprint.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public bool? StrategyEnabled { get; init; }

	/// <summary>
	/// Defaults to 1,000 in the instrument's own currency units; decimal keeps amounts exact.
	/// </summary>
	public decimal NativePositionNotional { get; init; } = 1_000m;

	/// <summary>
	/// Serialized through System.Text.Json as TimeSpan; 120 seconds and two minutes are the same
	/// length.
	/// </summary>
	public TimeSpan MinimumEntryInterval { get; init; } = TimeSpan.FromSeconds(120);
	public TimeSpan ExtremeLifetime { get; init; } = TimeSpan.FromSeconds(120);
	public TimeSpan MaximumTrendAge { get; init; } = TimeSpan.FromMinutes(2);

	/// <summary>
	/// Windows are plain times of day with no date; nothing here checks start before end or that
	/// liquidation follows the window.
	/// </summary>
	public TimeOnly EuroEntryStart { get; init; } = new(hour: 9, minute: 5);
	public TimeOnly EuroEntryEnd { get; init; } = new(hour: 17, minute: 5);
	public TimeOnly DollarEntryStart { get; init; } = new(hour: 15, minute: 35);
	public TimeOnly DollarEntryEnd { get; init; } = new(hour: 21, minute: 35);

	public TimeOnly EuroLiquidation { get; init; } = new(hour: 17, minute: 31);
	public TimeOnly DollarLiquidation { get; init; } = new(hour: 21, minute: 56);
}
