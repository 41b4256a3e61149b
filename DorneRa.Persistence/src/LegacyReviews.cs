using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>One source parameter row and what the conversion does with it.</summary>
public sealed record LegacyParameterReviewRow(
    int Row, string Parameter, LegacyParameterDisposition Disposition, string Target, string Before, string After, string Note)
{
    /// <summary>The value as read from the source (SMTP values are never shown).</summary>
    public string SourceValue { get; init; } = "";
}

/// <summary>The proposed preset of a Parameters source and the row-by-row review behind it.</summary>
public sealed record LegacyParameterReview(
    string Sha256, int SourceRows, WorkspacePreset Proposed, IReadOnlyList<LegacyParameterReviewRow> Rows)
{
    public LegacyQuoteScreenMapping? ScreenMapping { get; init; }
    public LegacyTradeScreenMapping? TradeScreenMapping { get; init; }
    public LegacyDeskWindowMapping? DeskWindowMapping { get; init; }

    /// <summary>No invalid row, and at least one setting mapped.</summary>
    public bool CanCreate => Rows.All(row => row.Disposition != LegacyParameterDisposition.Invalid)
        && Rows.Any(row => row.Disposition == LegacyParameterDisposition.Mapped);
}

/// <summary>Quote-screen origin and scale of one region: canvas = (source - origin) / units per canvas unit.</summary>
public sealed record LegacyQuoteScreenFrame(double OriginX, double OriginY, double UnitsPerCanvasUnit)
{
    public void Validate()
    {
        if (!double.IsFinite(OriginX) || !double.IsFinite(OriginY) || !double.IsFinite(UnitsPerCanvasUnit) || UnitsPerCanvasUnit <= 0)
            throw new ArgumentException("A screen mapping needs finite origins and a positive scale.");
    }
}

/// <summary>The explicit FR and US quote-screen frames; a region left null is not converted.</summary>
public sealed record LegacyQuoteScreenMapping(LegacyQuoteScreenFrame? FR, LegacyQuoteScreenFrame? US);

/// <summary>
/// Source-to-target screen frame: target = target origin + (source - source origin) / source scale
/// × target scale.
/// </summary>
public sealed record LegacyTradeScreenMapping(double SourceX, double SourceY, double SourceScale, double TargetX, double TargetY, double TargetScale)
{
    public void Validate()
    {
        if (!new[] { SourceX, SourceY, SourceScale, TargetX, TargetY, TargetScale }.All(double.IsFinite) || SourceScale <= 0 || TargetScale <= 0)
            throw new ArgumentException("A screen mapping needs finite origins and positive scales.");
    }
}

/// <summary>Desk-window frames (inside the main window, and on the screen) and the optional windows chosen for conversion.</summary>
public sealed record LegacyDeskWindowMapping(
    LegacyTradeScreenMapping Mdi, LegacyTradeScreenMapping Screen,
    bool ConvertEvents = false, bool ConvertDebug = false, bool ConvertHeatMapFr = false, bool ConvertHeatMapUs = false)
{
    public void Validate()
    {
        Mdi.Validate();
        Screen.Validate();
    }
}

/// <summary>A selected, valid contract row ready to become a preset instrument.</summary>
public sealed record LegacyContractCandidate(LegacyContractPresetRow Source, ResolvedInstrument Instrument, QuotePreferences Preferences);

/// <summary>The selected contracts of a Contracts source, the rows left available, and every error found.</summary>
public sealed record LegacyContractReview(
    string Sha256, int SourceRows, int AvailableRows, IReadOnlyList<LegacyContractCandidate> Selected, IReadOnlyList<string> Errors)
{
    /// <summary>Futures that need an explicit contract choice before they convert.</summary>
    public IReadOnlyList<LegacyFutureContractRequest> FutureRequests { get; init; } = [];

    public bool CanCreate => Errors.Count == 0 && Selected.Count > 0;
}
