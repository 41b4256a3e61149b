/*
 * Builds an immutable preview of one legacy export family from a captured snapshot, then writes
 * that preview as gzip-compressed XML. BuildAsync turns each source item into a dictionary of
 * string fields. Per-item data problems are recorded as errors instead of stopping the build, and
 * explanatory notes are collected alongside. PublishAsync runs only when CanExport holds. It
 * writes the rows in the column order that LegacyExchangeReader.Format gives, reads the temporary
 * file back, and requires it to match the preview before AtomicFileExport completes the publish.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Xml;
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>Legacy exports derived from validated copies of current captured data.</summary>
public sealed class LegacyCurrentExport
{
    /// <summary>
    /// Only BuildAsync creates instances, and it passes lists it no longer touches afterwards, so
    /// the read-only wrappers made here are the only access to them.
    /// </summary>
    private LegacyCurrentExport(LegacyExchangeFamily family, DateTimeOffset capturedUtc,
        string zone, string currency, List<IReadOnlyDictionary<string, string>> rows,
        List<string> notes, List<string> errors)
    { Family = family; CapturedUtc = capturedUtc; TimeZoneId = zone; Currency = currency;
        Rows = rows.AsReadOnly(); Notes = notes.AsReadOnly(); Errors = errors.AsReadOnly(); }
    public LegacyExchangeFamily Family { get; }
    public DateTimeOffset CapturedUtc { get; }
    public string TimeZoneId { get; }
    public string Currency { get; }
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; }
    public IReadOnlyList<string> Notes { get; }
    public IReadOnlyList<string> Errors { get; }
    /// <summary>
    /// PublishAsync refuses to run unless there is at least one row and no error at all, so even
    /// one rejected item blocks the whole export.
    /// </summary>
    public bool CanExport => Rows.Count > 0 && Errors.Count == 0;

    /// <summary>
    /// Uses invariant culture, so the int 1234 becomes "1234" with no group separator on any
    /// machine; a null conversion result becomes "".
    /// </summary>
    private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Converts through double before formatting, so the written text is the double's value (1.5m
    /// becomes "1.5"); this is the precision loss the second note describes.
    /// </summary>
    private static string Number(decimal value) => XmlConvert.ToString(decimal.ToDouble(value));
    /// <summary>
    /// Accepts only whole values inside the Int32 range: 12.0m gives "12", while 12.5m or
    /// 3000000000m throws InvalidDataException, which Try records as an error.
    /// </summary>
    private static string Integer(decimal value)
    {
        if (value != decimal.Truncate(value) || value < int.MinValue || value > int.MaxValue)
            throw new InvalidDataException("The legacy integer field cannot represent this value: " + Text(value));
        return Text((int)value);
    }
    /// <summary>
    /// Keys compare ordinally, and a repeated field name makes ToDictionary throw
    /// ArgumentException, which Try also records.
    /// </summary>
    private static Dictionary<string, string> Row(params (string Name, string Value)[] fields) =>
        fields.ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
    /// <summary>
    /// Lot lookup in the Trades case compares against this key. ConId 1234 gives "IB:1234", and a
    /// nonpositive ConId falls back to "KEY:" plus the upper-cased StableKey.
    /// </summary>
    private static string TradeKey(ResolvedInstrument i) =>
        i.ConId > 0 ? $"IB:{i.ConId}" : "KEY:" + i.StableKey.ToUpperInvariant();
    /// <summary>
    /// Legacy identity is "type symbol", for example STK and ABC give "STK ABC"; the duplicate
    /// checks compare it case-insensitively.
    /// </summary>
    private static string Stock(ResolvedInstrument i) => i.SecurityType + " " + i.Symbol;
    private static void ValidateInstrument(ResolvedInstrument i)
    { if (string.IsNullOrWhiteSpace(i.SecurityType) || string.IsNullOrWhiteSpace(i.Symbol))
        throw new InvalidDataException("Missing instrument type or symbol."); }

    /// <summary>
    /// Only zone lookup, the parameter conversion, and the trade-report verification can throw to
    /// the caller; problems inside Try become entries in Errors instead.
    /// </summary>
    public static async Task<LegacyCurrentExport> BuildAsync(LegacyExchangeFamily family,
        LegacyCurrentSnapshot snapshot, string timeZoneId = "UTC", string currency = "", CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var rows = new List<IReadOnlyDictionary<string, string>>(); var notes = new List<string>(); var errors = new List<string>();
        // Only Accounts and Trades convert times, so only they resolve the zone; an unknown ID
        // throws here before any row is built.
        var zone = family is LegacyExchangeFamily.Accounts or LegacyExchangeFamily.Trades
            ? TimeZoneInfo.FindSystemTimeZoneById(timeZoneId) : TimeZoneInfo.Utc;
        notes.Add($"Captured {snapshot.CapturedUtc:u}. The file contains this captured state; later workstation changes require a new preview.");
        notes.Add("Legacy numeric fields use double precision. The preview shows the values that will be written, not an exact decimal archive.");
        void Add(Dictionary<string, string> row) => rows.Add(new ReadOnlyDictionary<string, string>(row));
        // Checks cancellation before each item and turns only InvalidDataException,
        // OverflowException and ArgumentException into "label: message" errors; any other
        // exception ends the build.
        void Try(string label, Action build)
        {
            token.ThrowIfCancellationRequested();
            try { build(); } catch (Exception ex) when (ex is InvalidDataException or OverflowException or ArgumentException)
            { errors.Add(label + ": " + ex.Message); }
        }
        switch (family)
        {
            case LegacyExchangeFamily.Contracts:
                notes.Add("The captured workspace universe is selected. tws_id is a new local sequential request ID, never an IB ConId. Legacy category has no separate current equivalent and is empty; current industry/activity/subactivity are kept. Primary exchange, local symbol, time zone and other v4 identity fields are not represented.");
                var instruments = snapshot.Workspace.Instruments.ToArray();
                // A clash is only recorded as an error; rows are still built so the preview shows
                // every contract, but CanExport stays false.
                if (instruments.Select(Stock).Distinct(StringComparer.OrdinalIgnoreCase).Count() != instruments.Length)
                    errors.Add("Multiple contracts share a legacy type/symbol. The old format cannot keep their separate identities in this export.");
                for (int k = 0; k < instruments.Length; k++)
                {
                    // tws_id is the 1-based position in the captured order, so the third
                    // instrument gets "3".
                    var i = instruments[k]; int id = k + 1;
                    Try(Stock(i), () => { ValidateInstrument(i);
                        // With no preference entry q is null, and industry, activity and
                        // subactivity fall back to the instrument's own fields.
                        snapshot.Workspace.Preferences.TryGetValue(i.StableKey, out var q);
                        var c = q?.Classification;
                        Add(Row(("stock", Stock(i)), ("symbol", i.Symbol), ("type", i.SecurityType), ("tws_id", Text(id)), ("expiry", i.LastTradeDateOrContractMonth), ("multiplier", i.Multiplier), ("exchange", i.Exchange), ("currency", i.Currency), ("category", ""), ("industry", c?.Industry ?? i.Industry), ("activity", c?.Activity ?? i.Category), ("subactivity", c?.Subactivity ?? i.Subcategory), ("tick", Number(i.MinTick)), ("selected", bool.TrueString)));
                        // A nonpositive tick is still written; it only earns a note, not an error.
                        if (i.MinTick <= 0) notes.Add(Stock(i) + ": minimum tick is unknown/nonpositive in the captured configuration; this value is not resolved through a broker.");
                    });
                }
                break;
            case LegacyExchangeFamily.Parameters:
                // Runs outside Try, so a failure in the conversion propagates to the caller; Item1
                // supplies the parameter/value pairs and Item2 the notes.
                var parameters = LegacyParameterPresetConversion.ExportCurrent(snapshot.Workspace);
                foreach (var p in parameters.Item1) Add(Row(("parameter", p.Key), ("value", p.Value)));
                notes.AddRange(parameters.Item2);
                break;
            case LegacyExchangeFamily.Daily:
                notes.Add("Only stored daily bars currently loaded in the workspace are exported; no ticks or current partial quote are synthesized. perf follows legacy: round(close × 100 / open, 4) when both are positive, otherwise 0. Volume must fit a legacy integer. Local market dates are kept.");
                // Remembers the first row written per stock and market date, so repeated bars can
                // be compared against it.
                var used = new Dictionary<(string Stock, DateOnly Day), Dictionary<string, string>>();
                if (snapshot.Instruments.Select(s => Stock(s.Instrument)).Distinct(StringComparer.OrdinalIgnoreCase).Count() != snapshot.Instruments.Count)
                    errors.Add("Multiple runtime instruments share a legacy type/symbol. Choose an unambiguous workspace universe.");
                foreach (var state in snapshot.Instruments)
                    foreach (var bar in state.DailyBars.OrderBy(b => b.Date))
                        Try(Stock(state.Instrument) + " " + bar.Date, () => {
                            ValidateInstrument(state.Instrument);
                            // A bar must belong to this instrument and have a date. High must be
                            // at least Low and both open and close, Low must be at most both, and
                            // volume must be nonnegative.
                            if (bar.InstrumentKey != state.Instrument.StableKey || bar.Date == default || bar.High < bar.Low
                                || bar.High < Math.Max(bar.Open, bar.Close) || bar.Low > Math.Min(bar.Open, bar.Close) || bar.Volume < 0)
                                throw new InvalidDataException("Invalid daily identity/date/OHLC/volume.");
                            // Open 50 and close 51 give 51×100/50 = 102; open 3 and close 1 give
                            // 33.333… rounded to 33.3333; a nonpositive open or close gives 0.
                            var perf = bar.Open > 0 && bar.Close > 0 ? StableNumerics.Round(decimal.ToDouble(bar.Close) * 100.0 / decimal.ToDouble(bar.Open), 4, MidpointRounding.ToEven) : 0.0;
                            // The row is formatted before the duplicate check, so an
                            // unrepresentable volume is reported even for a repeated bar.
                            var row = Row(("date", bar.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)), ("stock", Stock(state.Instrument)), ("ouverture", Number(bar.Open)), ("cloture", Number(bar.Close)), ("bas", Number(bar.Low)), ("haut", Number(bar.High)), ("volume", Integer(bar.Volume)), ("perf", XmlConvert.ToString(perf)));
                            var key = (Stock(state.Instrument), bar.Date);
                            // An identical repeat of a stock and date is skipped silently, while a
                            // repeat with any differing field is an error; key-sorting makes the
                            // comparison independent of dictionary order.
                            if (used.TryGetValue(key, out var existing)) { if (!existing.OrderBy(p => p.Key).SequenceEqual(row.OrderBy(p => p.Key)))
                                    throw new InvalidDataException("Conflicting bars for the same market date."); }
                            else { used.Add(key, row); Add(row); }
                        });
                break;
            case LegacyExchangeFamily.Accounts:
                notes.Add($"One captured account snapshot in the explicitly chosen currency '{currency}'. Export capture date is converted to {timeZoneId}; it is not a valuation date. Currency, original receipt times and snapshot state are lost in the legacy file. NetLiquidation is the current total account field; it is not the legacy securities-only NetLiquidation-S field.");
                Try("Account snapshot", () =>
                {
                    // Each failed precondition throws inside Try, so a missing or incomplete
                    // account becomes one error and no row.
                    var p = snapshot.Portfolio ?? throw new InvalidDataException("Open and load an account in Accounts first.");
                    if (p.State != PortfolioState.Ready || !p.ValuesComplete || !p.AccountReady
                        || string.IsNullOrWhiteSpace(p.Account) || p.CompletedAtUtc is null)
                        throw new InvalidDataException("A complete ready account value snapshot is required.");
                    // Lists the currency labels present for the five exported keys, so the
                    // reviewer can see what the chosen currency must match.
                    notes.Add("Account value currency labels in this capture: " + string.Join(", ", p.Values
                        .Where(v => v.Key is "NetLiquidation" or "TotalCashValue" or "BuyingPower" or "RealizedPnL" or "UnrealizedPnL")
                        .Select(v => v.Currency).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)));
                    if (string.IsNullOrWhiteSpace(currency)) throw new InvalidDataException("Choose the source currency explicitly; the legacy file cannot store it.");
                    // Needs exactly one entry for the key in the chosen currency. Dimensionless
                    // keys may instead use an entry labelled "" or "BASE". Two USD NetLiquidation
                    // entries, none at all, or a non-decimal Number all throw.
                    Decimal Value(string key, bool dimensionless = false)
                    {
                        var matches = p.Values.Where(v => v.Key == key && v.Currency == currency).ToArray();
                        if (matches.Length == 0 && dimensionless) matches = p.Values.Where(v => v.Key == key && v.Currency is "" or "BASE").ToArray();
                        if (matches.Length != 1 || matches[0].Number is not decimal d)
                            throw new InvalidDataException("Missing, ambiguous or unavailable " + key + " in the chosen currency.");
                        return d;
                    }
                    // The date is the capture instant in the chosen zone, so a capture at 23:30
                    // UTC in a zone one hour ahead is written with the following calendar day.
                    Add(Row(
                        ("datetime", TimeZoneInfo.ConvertTime(snapshot.CapturedUtc, zone).ToString("yyyyMMdd", CultureInfo.InvariantCulture)),
                        ("account", p.Account), ("netvalue", Number(Value("NetLiquidation"))),
                        ("freecash", Number(Value("TotalCashValue"))), ("buyingpower", Number(Value("BuyingPower"))),
                        ("leverage", Number(Value("Leverage-S", true))), ("realised", Number(Value("RealizedPnL"))),
                        ("unrealised", Number(Value("UnrealizedPnL")))));
                });
                break;
            case LegacyExchangeFamily.Trades:
                notes.Add("Closed FIFO lots from the reconstruction explicitly applied in Trading. These are matched lots, not broker trade IDs or complete campaigns. New account_1… IDs identify rows in this export only. Dates are converted to " + timeZoneId + ", then written in the historical twelve-hour format without AM/PM or time zone. Holding duration truncates elapsed minutes as in legacy; original execution IDs, contract multiplier and separate closing strategy are lost.");
                var report = snapshot.Trades;
                // Without a report no rows are added, so the empty-rows check after the switch
                // adds a second error.
                if (report is null) errors.Add("Reconstruct trade accounting in Trading first, with the intended opening inventory and time settings, then capture this export again.");
                else
                {
                    // Serializes the report and reads it back through the verifying reader outside
                    // Try, so a report that fails verification throws to the caller.
                    await using (var json = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(report, TradeAccountingExport.JsonOptions)))
                        await TradeAccountingExport.ReadVerifiedAsync(json, token);
                    // When the source ledger was captured, rebuilding from it with the report's
                    // configuration and version must give identical JSON; otherwise the build
                    // throws instead of exporting a stale reconstruction.
                    if (snapshot.SourceLedger is not null && JsonSerializer.Serialize(TradeAccounting.Build(
                        snapshot.SourceLedger, report.Configuration, report.ProductVersion),
                        TradeAccountingExport.JsonOptions) != JsonSerializer.Serialize(report, TradeAccountingExport.JsonOptions))
                        throw new InvalidDataException("The applied reconstruction no longer matches the captured current ledger. Reconstruct in Trading and capture again.");
                    notes.Add(report.Assumptions);
                    notes.Add($"Source account {report.Account} · {report.SourceState} · input {report.InputSha256} · {report.Issues.Count} reconstruction issues · {report.OpenLots.Count} remaining open lots (not exported).");
                    // The row ID joins account and lot number with '_', so an account that itself
                    // contains '_' could not be split back unambiguously.
                    if (string.IsNullOrWhiteSpace(report.Account) || report.Account.Contains('_'))
                        errors.Add("The account label cannot be represented unambiguously as a legacy account_integer identity.");
                    for (int i = 0; i < report.ClosedLots.Count; i++)
                    {
                        // IDs are 1-based per closed lot, so account "U1" and the first lot give
                        // "U1_1".
                        var lot = report.ClosedLots[i]; int id = i + 1;
                        Try("Closed lot " + id, () =>
                        {
                            // Missing fees or net profit reject the lot rather than being written
                            // as zero.
                            if (lot.NetProfit is null || lot.EntryFees is null || lot.ExitFees is null || string.IsNullOrWhiteSpace(lot.Currency))
                                throw new InvalidDataException("Net result, entry/exit fees and currency must be known; unavailable fields cannot become zero.");
                            // Searches execution instruments first, then opening-lot instruments,
                            // and takes the first whose TradeKey equals the lot's key.
                            var instrument = report.Executions.Select(e => e.Execution.Instrument)
                                .Concat(report.Configuration.OpeningLots.Select(l => l.Instrument))
                                .FirstOrDefault(i => TradeKey(i) == lot.InstrumentKey)
                                ?? throw new InvalidDataException("Missing instrument definition for the matched lot.");
                            ValidateInstrument(instrument);
                            // Positive signed quantity gives BUY, otherwise SELL, with the
                            // absolute quantity. "hh" writes 13:05 as 01:05, and 90.9 elapsed
                            // minutes become timeintrade 90.
                            Add(Row(("id_trade", report.Account + "_" + id.ToString()), ("type", instrument.SecurityType),
                                ("symbol", instrument.Symbol), ("currency", lot.Currency), ("order_action", lot.SignedQuantity > 0 ? "BUY" : "SELL"),
                                ("price_entry", Number(lot.EntryPrice)), ("price_exit", Number(lot.ExitPrice)),
                                ("quantity", Integer(Math.Abs(lot.SignedQuantity))),
                                ("datetime_entry", TimeZoneInfo.ConvertTime(lot.OpenedAtUtc, zone).ToString("yyyy-MM-dd hh:mm:ss", CultureInfo.InvariantCulture)),
                                ("datetime_exit", TimeZoneInfo.ConvertTime(lot.ClosedAtUtc, zone).ToString("yyyy-MM-dd hh:mm:ss", CultureInfo.InvariantCulture)),
                                ("timeintrade", Integer(decimal.Truncate(StableNumerics.ToDecimal(lot.HoldingTime.TotalMinutes)))),
                                ("pl_brute", Number(lot.GrossProfit)), ("pl_nette", Number(lot.NetProfit.Value)),
                                ("commission", Number(lot.EntryFees.Value + lot.ExitFees.Value)), ("strategy", lot.OpeningStrategy)));
                        });
                    }
                }
                break;
            default: throw new ArgumentOutOfRangeException(nameof(family));
        }
        // These checks run for every family after its rows are built.
        if (rows.Count == 0) errors.Add("No representable rows in the captured source.");
        if (rows.Count > LegacyExchangeReader.MaximumRows) errors.Add("The export exceeds the 100,000-row legacy reader limit.");
        // Each offending value adds its own error; VerifyXmlChars throws XmlException on
        // characters XML cannot hold, such as U+0001.
        foreach (var row in rows) foreach (var v in row.Values.Where(v => v is not null))
        {
            if (v!.Length > LegacyExchangeReader.MaximumValueCharacters) errors.Add("A value exceeds the legacy field length limit.");
            try { XmlConvert.VerifyXmlChars(v); }
            catch (XmlException) { errors.Add("A captured value contains characters that cannot be represented in legacy XML."); }
        }
        return new LegacyCurrentExport(family, snapshot.CapturedUtc, timeZoneId, currency, rows, notes, errors);
    }

    /// <summary>
    /// Fails before writing anything if the preview has errors, if the name does not end in
    /// .xml.zip, or if the destination lies inside protectedDirectory.
    /// </summary>
    public async Task PublishAsync(string destination, string protectedDirectory, CancellationToken token = default)
    {
        if (!CanExport) throw new InvalidOperationException("Resolve export review errors and capture representable data first.");
        if (!destination.EndsWith(".xml.zip", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose a .xml.zip destination.");
        AtomicFileExport.ValidateOutsideDirectory(destination, protectedDirectory);
        await AtomicFileExport.PublishAsync(destination, async (temporary, ct) =>
        {
            // The format supplies the root and row element names and the column order used for
            // every row.
            var format = LegacyExchangeReader.Format(Family);
            // Nested usings dispose the writer, then the gzip stream, then the file, so the
            // compressed data is complete before the read-back below; CloseOutput false leaves
            // closing the gzip stream to its own using.
            await using (var file = File.Create(temporary))
            await using (var zip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Compress))
            using (var writer = XmlWriter.Create(zip, new XmlWriterSettings { Async = true, Encoding = new System.Text.UTF8Encoding(false), Indent = true, CloseOutput = false }))
            {
                await writer.WriteStartDocumentAsync(); await writer.WriteStartElementAsync(null, format.Root, null);
                foreach (var row in Rows)
                { ct.ThrowIfCancellationRequested(); await writer.WriteStartElementAsync(null, format.Row, null);
                  // Columns follow the format's order, a column missing from the row is skipped,
                  // and a null value is written as an empty element.
                  foreach (var c in format.Columns) if (row.TryGetValue(c.Name, out var v)) await writer.WriteElementStringAsync(null, c.Name, null, v ?? "");
                  await writer.WriteEndElementAsync(); }
                await writer.WriteEndElementAsync(); await writer.WriteEndDocumentAsync(); await writer.FlushAsync();
            }
            // Reads the finished temporary file with the legacy reader and compares row count and
            // each row's key-sorted fields with the preview; any difference throws inside the
            // callback.
            var generated = await LegacyExchangeReader.ReadAsync(temporary, Family, ct);
            if (generated.Rows.Count != Rows.Count || generated.Rows.Zip(Rows).Any(p => !p.First.OrderBy(v => v.Key).SequenceEqual(p.Second.OrderBy(v => v.Key))))
                throw new IOException("The generated legacy export differs from its preview.");
        }, Array.Empty<string>(), false, token);
    }
}
