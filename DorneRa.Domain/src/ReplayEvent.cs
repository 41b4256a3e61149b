namespace DorneRa.Domain;

/// <summary>
/// One event of a recording in replay order: a market payload (definition, quote, bar, trade,
/// depth), a trading or portfolio event, or a capture lifecycle marker. The kind tells which
/// payload is set. Context events rebuild state rather than report live arrivals.
/// </summary>
public sealed record ReplayEvent
{
    public long Sequence { get; init; }
    public ReplayEventKind Kind { get; init; }
    public string InstrumentKey { get; init; } = "";
    /// <summary>The moment the event became available to the program, the replay clock.</summary>
    public DateTimeOffset AvailableAtUtc { get; init; }
    public bool IsContext { get; init; }
    public string? SourceRecordingId { get; init; }
    public MarketIngressStamp? Ingress { get; init; }
    public ReplayInstrument? Definition { get; init; }
    public QuoteTick? Quote { get; init; }
    public RealtimeBarSnapshot? Bar { get; init; }
    public HistoricalBarSnapshot? HistoricalBar { get; init; }
    public DailyBarSnapshot? DailyBar { get; init; }
    public TradePrint? Trade { get; init; }
    public MarketDepthSnapshot? Depth { get; init; }
    public TradingEvent? Trading { get; init; }
    public PortfolioEvent? Portfolio { get; init; }
    public RecordingCaptureEvent? Capture { get; init; }
}

/// <summary>
/// What a recording holds: its path, time span, event count and last sequence, how trustworthy
/// its order is, and the parts it merges when it stands for several journals.
/// </summary>
public sealed record ReplayArchiveDescriptor(
    string Path,
    DateTimeOffset? StartUtc,
    DateTimeOffset? EndUtc,
    long EventCount,
    long LastSequence,
    bool HasReceptionOrder,
    string QualityMessage)
{
    public ReplayRecordingKind Kind { get; init; }
    public string? SourceRecordingId { get; init; }
    public string? SourceFingerprint { get; init; }
    public string? MergeIdentity { get; init; }
    public string? MergeOrderPolicy { get; init; }
    public RecordingCaptureSummary? CaptureSummary { get; init; }
    public long? ByteLength { get; init; }
    public IReadOnlyList<DateOnly> MarketDates { get; init; } = [];
    public IReadOnlyList<ReplayArchiveDescriptor> Parts { get; init; } = [];

    /// <summary>A recording at the path that holds no event yet.</summary>
    public static ReplayArchiveDescriptor Empty(string path) => new(path, null, null, 0, 0, true, "Empty recording.");
}
