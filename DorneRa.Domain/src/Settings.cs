/*
 * Holds immutable settings for an events window and a debug window, each with a Normalize method
 * that returns a corrected copy, plus records for an order amendment's fingerprints and changed
 * values.
 */
namespace DorneRa.Domain;

public sealed record EventsWindowSettings
{
	public string ActiveTab { get; init; } = "Events";
	public bool LegendVisible { get; init; } = true;
	public bool NewsVisible { get; init; } = true;
	public bool SmartTab { get; init; } = false;
	public bool AutoScrollEvents { get; init; } = true;
	public bool AutoScrollLogs { get; init; } = true;
	public bool EventsScrollbar { get; init; } = true;
	public bool LogsScrollbar { get; init; } = true;
	/// <summary>
	/// Any tab name other than Events, Logs or System falls back to Events, so a stored value such
	/// as "Trades" or null reopens the Events tab.
	/// </summary>
	public EventsWindowSettings Normalize() => this with { ActiveTab = ActiveTab is "Events" or "Logs" or "System" ? ActiveTab : "Events" };
}
public sealed record DebugWindowSettings
{
	public bool Topmost { get; init; } = false;
	public bool AutoScroll { get; init; } = true;
	public bool TypeVisible { get; init; } = true;
	public bool CategoryVisible { get; init; } = true;
	public bool SourceVisible { get; init; } = true;
	public bool AlternateColors { get; init; } = false;
	public bool RecordFile { get; init; } = true;
	public bool RecordSqlite { get; init; } = true;
	public List<BrokerDiagnosticKind> HiddenCategories { get; init; } = [];
	/// <summary>
	/// A null list becomes empty, undefined enum values are dropped, and duplicates collapse to
	/// their first occurrence.
	/// </summary>
	public DebugWindowSettings Normalize() => this with { HiddenCategories = (HiddenCategories ?? []).Where(Enum.IsDefined).Distinct().ToList() };
}
public sealed record OrderAmendmentNativeReview(string Fingerprint, string QuantityIndependentFingerprint);
public sealed record OrderAmendmentChange(decimal? LimitPrice = null, decimal? StopPrice = null, decimal? TrailingAmount = null, decimal? TotalQuantity = null);
