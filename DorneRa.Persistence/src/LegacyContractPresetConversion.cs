/*
 * Checks each row of a legacy Contracts dataset and turns every selected row without errors into a
 * candidate instrument with default quote preferences. Problems are collected as per-row messages
 * rather than stopping at the first one. Future rows also produce lookup requests. A caller's
 * choice, keyed by 1-based row number, replaces a future row's instrument once it validates.
 * Review returns a LegacyContractReview, and Create refuses that review unless CanCreate holds,
 * then builds a WorkspacePreset from the selected candidates.
 */
#nullable enable
using System.Globalization;
using System.Xml;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>Converts valid legacy contract-universe rows without deriving any display or security fact.</summary>
public static class LegacyContractPresetConversion
{
    public static LegacyContractReview Review(
        LegacyExchangeDataset dataset,
        IReadOnlyDictionary<int, LegacyFutureContractChoice>? futureChoices = null)
    {
        // The format is checked before any row is read, so no partial review is produced for other
        // families.
        if (dataset.Format.Family != LegacyExchangeFamily.Contracts) throw new ArgumentException("Choose a Contracts file.");
        var candidates = new List<LegacyContractCandidate>();
        var errors = new List<string>();
        var futureRequests = new List<LegacyFutureContractRequest>();
        // This records which row numbers in futureChoices matched a selected future row, so
        // leftover choices can be reported after the loop.
        var usedChoices = new HashSet<int>();
        var conIds = new HashSet<int>();
        var localIds = new HashSet<int>();
        // Stable keys are compared ignoring case, so two rows that differ only in letter case
        // count as the same contract.
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var omitted = 0;
        var selected = 0;
        for (var index = 0; index < dataset.Rows.Count; index++)
        {
            var row = dataset.Rows[index];
            // Row numbers are 1-based and are also the keys of futureChoices; the row at index 2
            // is row 3.
            var rowNumber = index + 1;
            var selectedValue = V(row, "selected");
            // The comparison is exact after trimming, so "False" is an error, and such a row is
            // counted as neither omitted nor selected.
            if (selectedValue == "false")
            {
                omitted++;
                continue;
            }
            if (selectedValue != "true")
            {
                errors.Add($"Row {rowNumber}: selected must be true or false (legacy spelling)."); continue;
            }
            selected++;
            var rowErrors = new List<string>();
            // Length limits apply to the trimmed text before upper-casing, and a row that fails
            // them still goes through the later checks, so it can gather several messages.
            foreach (var (field, limit) in new (string Name, int Limit)[]
                     {("stock", 256), ("symbol", 80), ("type", 10), ("exchange", 40), ("multiplier", 32),
                      ("category", 128), ("industry", 512), ("activity", 512), ("subactivity", 512)})
            {
                if (V(row, field).Length > limit) rowErrors.Add($"{field} exceeds the current model limit of {limit} characters");
            }
            var longName = V(row, "stock");
            var symbol = V(row, "symbol").ToUpperInvariant();
            var type = V(row, "type").ToUpperInvariant();
            var exchange = V(row, "exchange").ToUpperInvariant();
            var currency = V(row, "currency").ToUpperInvariant();
            var expiry = V(row, "expiry");
            var multiplier = V(row, "multiplier");
            if (longName.Length == 0) rowErrors.Add("stock label is missing");
            if (symbol.Length == 0) rowErrors.Add("symbol is missing");
            // This check runs after upper-casing, so "stk" is accepted as STK.
            if (type is not ("STK" or "FUT" or "IND" or "CASH")) rowErrors.Add("unsupported security type " + type);
            // The literal text NULL counts as a missing exchange.
            if (exchange.Length == 0 || exchange == "NULL") rowErrors.Add("exchange is missing");
            // Upper-casing comes first, so "usd" passes as USD, while digits or non-ASCII letters
            // fail.
            if (currency.Length != 3 || currency.Any(c => c is < 'A' or > 'Z')) rowErrors.Add("currency must be a three-letter code");
            // The duplicate check runs only when parsing succeeds; on failure localRequestId stays
            // 0 and is still stored in the source row.
            if (!int.TryParse(V(row, "tws_id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var localRequestId) || localRequestId <= 0)
                rowErrors.Add("local request id must be positive");
            else if (!localIds.Add(localRequestId)) rowErrors.Add("duplicate local request id " + localRequestId);
            // For types other than FUT any expiry is rejected, and a malformed one gets both
            // messages.
            if (type != "FUT" && expiry.Length > 0 && !LegacyFutureContractChoices.ValidExpiry(expiry)) rowErrors.Add("expiry must be a valid yyyyMM or yyyyMMdd");
            if (type != "FUT" && expiry.Length > 0) rowErrors.Add("expiry is unsupported for this security type");
            // AllowDecimalPoint permits no sign or thousands separator, so "-1" and "1,000" fail
            // and "0" fails the positive test; the multiplier itself is kept as text.
            if (multiplier.Length > 0 && (!decimal.TryParse(multiplier, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var numericMultiplier) || numericMultiplier <= 0))
                rowErrors.Add("multiplier must be a positive invariant number");
            // A blank tick column leaves the minimum tick at 0.
            decimal tick = 0;
            if (V(row, "tick") is { Length: > 0 } tickText)
            {
                try
                {
                    // XmlConvert accepts XML double spellings such as INF and NaN, so finiteness
                    // is tested next, and that rejection is routed into the same catch.
                    var numeric = XmlConvert.ToDouble(tickText);
                    if (!double.IsFinite(numeric) || numeric < 0) throw new OverflowException();
                    tick = StableNumerics.ToDecimal(numeric);
                }
                catch (Exception exception) when (exception is FormatException or OverflowException)
                { rowErrors.Add("tick must be finite, nonnegative and representable"); }
            }
            // ConId 0 means no contract id is resolved here; Category takes the activity column,
            // while the category column goes only into the source row.
            var instrument = new ResolvedInstrument
            {
                ConId = 0, Symbol = symbol, DisplaySymbol = symbol, SecurityType = type, Exchange = exchange,
                Currency = currency, LastTradeDateOrContractMonth = expiry, Multiplier = multiplier,
                MinTick = tick, LongName = longName, Industry = V(row, "industry"), Category = V(row, "activity"), Subcategory = V(row, "subactivity")
            };
            // The key is set in a second step because LookupKey reads the instrument built just
            // above.
            instrument = instrument with { PersistenceKey = LegacyFutureContractChoices.LookupKey(instrument) };
            // The source row records the seed instrument's StableKey, which a future choice may
            // later overwrite.
            var source = new LegacyContractPresetRow(rowNumber, localRequestId, longName, V(row, "category"), instrument.StableKey);
            if (type == "FUT")
            {
                // The request is built for every future row but queued only when the row has no
                // other errors.
                var request = new LegacyFutureContractRequest(dataset.Sha256, source, instrument);
                if (rowErrors.Count == 0) futureRequests.Add(request);
                // A matching choice is marked used even if the row has errors, so it does not also
                // trigger the leftover-choice message.
                var choice = futureChoices?.GetValueOrDefault(rowNumber);
                if (choice is not null)
                {
                    usedChoices.Add(rowNumber);
                    try
                    {
                        // Throwing inside the try turns this into a row error instead of letting
                        // it escape Review.
                        if (rowErrors.Count > 0) throw new ArgumentException("Fix the other source fields before choosing this future.");
                        LegacyFutureContractChoices.Validate(request, choice);
                        instrument = choice.Instrument;
                        // The stored choice keeps both the source expiry and exchange and the
                        // chosen contract's values, plus the seed key and choice time.
                        source = source with { LookupKey = instrument.StableKey, FutureChoice = new LegacyFuturePresetChoice(choice.Method.ToString(), request.Seed.StableKey, expiry, exchange, instrument.LastTradeDateOrContractMonth, instrument.Exchange, instrument.Multiplier, instrument.ConId, choice.ChosenAtUtc) };
                    }
                    catch (ArgumentException exception) { rowErrors.Add(exception.Message); }
                }
                else if (expiry.Length == 0) rowErrors.Add("future contract month is missing; choose an explicit contract before conversion");
                else if (!LegacyFutureContractChoices.ValidExpiry(expiry)) rowErrors.Add("expiry must be a valid yyyyMM or yyyyMMdd");
            }
            // This runs after a possible choice, so duplicates compare final identities; ConId is
            // compared only when positive, because unresolved instruments carry 0.
            if (!identities.Add(instrument.StableKey) || (instrument.ConId > 0 && !conIds.Add(instrument.ConId))) rowErrors.Add("duplicate contract identity");
            // Labels longer than 80 characters are cut to their first 80 plus an ellipsis in the
            // message.
            if (rowErrors.Count > 0) errors.Add($"Row {rowNumber} ({(longName.Length > 80 ? longName[..80] + "…" : longName)}): {string.Join("; ", rowErrors)}.");
            else
            {
                var quotePreferences = QuotePreferences.CreateDefault(instrument.StableKey) with
                {
                    Classification = new MarketClassification
                    {
                        Industry = V(row, "industry"),
                        Activity = V(row, "activity"),
                        Subactivity = V(row, "subactivity")
                    }
                };
                candidates.Add(new LegacyContractCandidate(source, instrument, quotePreferences));
            }
        }
        // One general error covers any choice keyed to a row that was omitted, invalid or not a
        // future.
        if (futureChoices?.Keys.Any(row => !usedChoices.Contains(row)) == true) errors.Add("Some future choices do not belong to selected future rows in this source. Review it again.");
        if (selected == 0) errors.Add("No selected contracts. Available contracts remain in the source copy.");
        // The count includes selected rows with errors, so 501 selected rows fail here even if
        // each is valid.
        if (selected > 500) errors.Add($"The selected universe has {selected} contracts; the preset limit is 500. No partial conversion is saved.");
        // The review carries the candidates that passed together with all errors.
        return new LegacyContractReview(dataset.Sha256, dataset.Rows.Count, omitted, candidates.AsReadOnly(), errors.AsReadOnly()) { FutureRequests = futureRequests.AsReadOnly() };
    }

    /// <summary>Merges converted contracts into the current copy of the editable workspace.</summary>
    public static WorkspacePreset Create(LegacyContractReview review, WorkspacePreset current, string name, string sourceCopyId)
    {
        // Trimming happens before the length check, so "  a  " counts as one character.
        name = name.Trim();
        if (!review.CanCreate) throw new InvalidOperationException("Resolve all review errors before creating a preset.");
        if (name.Length is 0 or > 80) throw new ArgumentException("Preset name must contain 1–80 characters.");
        // The "N" format requires exactly 32 hex digits with no hyphens or braces.
        if (!Guid.TryParseExact(sourceCopyId, "N", out _)) throw new ArgumentException("A verified source-copy id is required.");
        var instruments = review.Selected.Select(row => row.Instrument).ToList();
        // Each card's item id is derived from the instrument's stable key, which also serves as
        // its reference key.
        var items = instruments.Select(instrument => new WorkspaceItemLayout { ItemId = WorkspaceLayouts.CardItemId(instrument.StableKey), ReferenceKey = instrument.StableKey }).ToList();
        // All cards start at the origin and are packed into a width of three panel footprints.
        var geometry = WorkspaceCardLayout.Pack(items.Select(item => new CardFrame(item.ReferenceKey, 0, 0, item.Width, item.Height, 0)), 3 * WorkspacePanelLayout.FootprintWidth);
        // The name, items and benchmarks are replaced, and the other layout settings are kept from
        // the current workspace.
        var layout = current.Layout with { WorkspaceName = name, Items = items, Benchmarks = new List<BenchmarkRelation>() };
        // The same packed geometry is applied to every profile in the layout.
        foreach (var profile in WorkspaceLayouts.Profiles(layout).Profiles) layout = WorkspaceLayouts.WithGeometry(layout, profile.Id, geometry);
        return new WorkspacePreset
        {
            Name = name,
            Layout = JsonWorkspaceLayoutStore.Normalize(layout),
            Instruments = instruments,
            Preferences = review.Selected.ToDictionary(
                row => row.Instrument.StableKey,
                row => row.Preferences,
                StringComparer.OrdinalIgnoreCase),
            LegacyContracts = new LegacyContractPresetOrigin(review.Sha256, sourceCopyId, review.SourceRows, review.AvailableRows,
                review.Selected.Select(row => row.Source).ToList())
        };
    }

    /// <summary>
    /// A missing field or null value becomes an empty string and other values are trimmed, so every
    /// later check sees trimmed text.
    /// </summary>
    private static string V(IReadOnlyDictionary<string, string> row, string field) => row.GetValueOrDefault(field)?.Trim() ?? "";
}
