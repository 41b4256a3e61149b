/*
 * Holds two immutable records: a report snapshot of FIFO trade accounting output, and an import
 * that attaches Cboe evidence to a single broker trade print. Qualify compares the import's own
 * fields with the print, checks the evidence source and hash format, then parses the raw Cboe CSV
 * line. It cross-checks flags, size, price, publication time and trade id against the print. On
 * success it returns a copy of the print under a new observation id built from the raw record's
 * SHA-256; any mismatch throws InvalidDataException.
 */
namespace DorneRa.Domain;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed record TradeAccountingReport
{
    public int SchemaVersion { get; init; } = 1;
    public string Method { get; init; } = "observed-execution-fifo-v1";
    public string Account { get; init; } = "";
    public string Connection { get; init; } = "";
    public TradingLedgerState SourceState { get; init; }
    public string ProductVersion { get; init; } = "";
    public DateTimeOffset? ObservedThroughUtc { get; init; }
    public TradeAccountingConfiguration Configuration { get; init; } = new();
    public string InputSha256 { get; init; } = "";
    public int EffectiveExecutions { get; init; }
    public int SupersededExecutions { get; init; }
    public IReadOnlyList<ObservedExecution> Executions { get; init; } = [];
    public IReadOnlyList<OrderIntent> Intentions { get; init; } = [];
    public IReadOnlyList<OrderLiquidationIntent> Liquidations { get; init; } = [];
    public IReadOnlyList<OrderProtectionIntent> Protections { get; init; } = [];
    public IReadOnlyList<AccountedTradeLot> ClosedLots { get; init; } = [];
    public IReadOnlyList<AccountedOpenLot> OpenLots { get; init; } = [];
    public IReadOnlyList<TradeAccountingAggregate> Totals { get; init; } = [];
    public IReadOnlyList<TradeAccountingAggregate> Daily { get; init; } = [];
    public IReadOnlyList<TradeAccountingAggregate> Strategies { get; init; } = [];
    public IReadOnlyList<RealizedTradePoint> RealizedCurve { get; init; } = [];
    public IReadOnlyList<TradeAccountingIssue> Issues { get; init; } = [];
    /// <summary>
    /// This default text travels with every report unless a caller overrides it, so readers see the
    /// accounting limits alongside the figures.
    /// </summary>
    public string Assumptions { get; init; } =
        "FIFO within each account/contract, across strategies; realized lots are allocated to the opening strategy. " +
        "Initial inventory is explicitly supplied or assumed flat by the operator, never inferred from a broker snapshot. " +
        "Only received effective execution revisions are used; missing or foreign-currency fees leave net profit unknown. " +
        "No implicit FX, market valuation, tax statement, complete account equity or broker P&L equivalence. " +
        "Partial matches count as lots, not complete trading campaigns. " +
        "The realized-only curve excludes unrealized P&L, cash movements, dividends, interest and fees unrelated to executions.";
}

/// <summary>Auditable Cboe qualification for an unqualified executed observation.</summary>
public sealed record TradeEvidenceImport
{
    public int SchemaVersion { get; init; } = 1;
    public string InstrumentKey { get; init; } = "";
    public string ObservationId { get; init; } = "";
    public DateTimeOffset BrokerTimestampUtc { get; init; }
    public decimal BrokerPrice { get; init; }
    public decimal Size { get; init; }
    public decimal? BrokerPriceRoundingIncrement { get; init; }
    public TradeQualificationEvidence Evidence { get; init; } = new();

    /// <summary>Returns a new, more-specific qualified observation; the original immutable print is preserved.</summary>
    public TradePrint Qualify(TradePrint original, DateTimeOffset verifiedAt)
    {
        // Only prints at schema version 1 or below that TradePricePolicy does not already rate
        // Eligible may be qualified.
        if (original.SchemaVersion > 1 || TradePricePolicy.Eligibility(original) == TradePriceEligibility.Eligible)
            throw new InvalidDataException("L’import concerne les observations inconnues ou exclues ; une transaction déjà admise nécessite la révision de ses agrégats.");
        decimal Number(string text)
        {
            // Cboe is decimal-point CSV; never reuse the host culture.
            return decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
        }
        DateTimeOffset Time(string text)
        {
            // Requires exactly six fractional-second digits; text without an offset is read as UTC
            // and the result is kept in UTC.
            return DateTimeOffset.ParseExact(
                    text, "yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }
        bool MatchesPrice(decimal exact)
        {
            if (exact == BrokerPrice) return true;
            // Accepts a Cboe price that rounds, half to even, onto the broker's grid; with
            // increment 0.01, an exact 10.005 gives 1000.5, which rounds to 1000 and then 10.00,
            // so a broker price of 10.00 matches.
            return BrokerPriceRoundingIncrement is > 0m &&
                decimal.Round(exact / BrokerPriceRoundingIncrement.Value, 0, MidpointRounding.ToEven) *
                    BrokerPriceRoundingIncrement == BrokerPrice;
        }
        // Every identifying value of the import must equal the print, and a print whose
        // QualifiedObservationId is already set is refused, so a qualified copy cannot be
        // qualified again.
        if (SchemaVersion != 1 || original.InstrumentKey != InstrumentKey ||
            original.ObservationId != ObservationId || original.TimestampUtc != BrokerTimestampUtc ||
            original.Price != BrokerPrice || original.Size != Size || original.QualifiedObservationId != null)
            throw new InvalidDataException("La preuve ne correspond pas à cette observation IB.");
        // Only the format of Sha256 is checked here (64 hex characters); nothing in this method
        // hashes the downloaded file.
        if (Evidence.SchemaVersion != 1 || Evidence.Provider != "Cboe" || !(Uri.TryCreate(Evidence.SourceUrl, UriKind.Absolute, out Uri? source) &&
                source.Scheme == Uri.UriSchemeHttps && source.Host == "cdn.cboe.com" &&
                source.AbsolutePath.StartsWith("/data/europe/equities/delayed_data/", StringComparison.Ordinal)) ||
            Evidence.Sha256.Length != 64 || !Evidence.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Source Cboe et empreinte du fichier requises.");
        // The split limit of 12 leaves any further commas inside the last field, which holds the
        // quoted flag list.
        string[] fields = Evidence.RawRecord.Trim().Split(',', 12);
        if (fields.Length != 12 || fields[1].Length != 12 || fields[3].Length != 3 || fields[4] != "MONE")
            throw new InvalidDataException("Ligne Cboe invalide.");
        // Quotes around the flag field are removed before splitting, so each flag is compared as a
        // bare token.
        string[] flags = fields[11].Trim('"').Split(',');
        decimal reported = Number(fields[2]);
        DateTimeOffset publication = Time(fields[8]);
        // Duration makes the two-second window symmetric: a publication 1.5 s before or after the
        // broker timestamp passes, while 2.5 s either way fails.
        if (!flags.Contains("NPFT") || Number(fields[5]) != Size || !MatchesPrice(reported) ||
            (publication - BrokerTimestampUtc).Duration() > TimeSpan.FromSeconds(2) ||
            fields[10] != Evidence.ProviderTradeId)
            throw new InvalidDataException("Prix, quantité, publication ou identifiant Cboe incompatibles avec l'observation IB.");
        // The verification time comes from the caller, and the execution timestamp is parsed from
        // the first field.
        TradeQualificationEvidence normalized = Evidence with {
            BrokerPriceRoundingIncrement = BrokerPriceRoundingIncrement,
            Flags = flags, Venue = fields[6], Publisher = fields[9], TradingSystem = fields[7],
            ReportedPrice = reported, ExecutionTimestampUtc = Time(fields[0]),
            PublicationTimestampUtc = publication, VerifiedAtUtc = verifiedAt };
        // The digest covers the untrimmed raw record as UTF-8 bytes, written as lowercase hex, so
        // even whitespace differences yield another id.
        string rawDigest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Evidence.RawRecord))).ToLowerInvariant();
        // The original print is left unchanged; the copy keeps the old id in
        // QualifiedObservationId and gets a derived ObservationId, so it is stored beside the
        // original rather than replacing it.
        return original with {
            SchemaVersion = 1, ObservationId = "qualification:" + ObservationId + ":" + rawDigest,
            QualifiedObservationId = ObservationId, QualificationEvidence = normalized };
    }
}
