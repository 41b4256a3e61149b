using System;
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// An immutable point-in-time quote snapshot for a single instrument.
///
/// Two price series coexist:
/// - Last / LastSize / LastTradeTimestampUtc expose the broker quote source's last trade
///   when present. LastSource explains whether it came from the wire or last-compatible
///   synthesis.
/// - Bid / Ask remain the microstructure reference used for spread and stops.
///   Bid/Ask updates do not overwrite the headline last trade.
///
/// This keeps trade reporting trading-term correct (last = last trade) while preserving
/// top-of-book resolution for risk management.
/// </summary>
public sealed record QuoteTick
{
    /// <summary>
    /// Drives VolumePriceEligibility: only Synthetic yields Eligible, so adding a new source leaves
    /// it Unknown until that property changes.
    /// </summary>
    public QuoteLastSource LastSource { get; init; }

    /// <summary>
    /// Omitted from JSON when null, so a serialized tick without per-component times has no
    /// Components key at all; readers must treat a missing key as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QuoteComponentTimestamps? Components { get; init; }

    /// <summary>
    /// Likewise dropped from output when null; a tick with no wire trade time writes no key rather
    /// than a null value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? LastTradeTimestampUtc { get; init; }

    public InstrumentFeedStateKind? FeedState { get; init; }

    /// <summary>
    /// Defaults to empty, not null, so callers that key dictionaries by instrument never see a null
    /// key even when it was not set.
    /// </summary>
    public string InstrumentKey { get; init; } = string.Empty;
    /// <summary>
    /// Stamped with the local clock when the tick is built unless an initializer supplies one, so a
    /// tick that was never given a time still carries its construction moment rather than
    /// DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    public decimal Last { get; init; }
    public decimal LastSize { get; init; }

    /// <summary>
    /// Bid and Ask are non-nullable, so an absent side reads as zero; spread and stop logic cannot
    /// tell an unquoted side from a zero price.
    /// </summary>
    public decimal Bid { get; init; }
    public decimal Ask { get; init; }
    public decimal BidSize { get; init; }
    public decimal AskSize { get; init; }

    /// <summary>
    /// Null means the broker gave no value; zero would be a real price.
    /// </summary>
    public decimal? PreviousClose { get; init; }
    public decimal? SessionHigh { get; init; }
    public decimal? SessionLow { get; init; }

    /// <summary>
    /// Official regular-session open price, as published by the broker. Never populated from
    /// the synthetic mid — it's a wire value only.
    /// </summary>
    public decimal? Open { get; init; }

    public decimal? Low13Week { get; init; }
    public decimal? High13Week { get; init; }
    public decimal? Low26Week { get; init; }
    public decimal? High26Week { get; init; }
    public decimal? Low52Week { get; init; }
    public decimal? High52Week { get; init; }

    /// <summary>
    /// Broker-reported average daily traded-volume baseline, in raw shares/contracts.
    /// It is only a baseline. Consumers must skip unknown or zero values.
    /// </summary>
    public long? AverageVolume { get; init; }

    /// <summary>
    /// Whether this tick's <see cref="Last"/> is eligible for a per-trade volume attribution
    /// comparison. Only <see cref="QuoteLastSource.Synthetic"/> ticks are <c>Eligible</c>;
    /// every other source is <c>Unknown</c>.
    /// </summary>
    public TradePriceEligibility VolumePriceEligibility =>
        LastSource is QuoteLastSource.Synthetic ? TradePriceEligibility.Eligible : TradePriceEligibility.Unknown;

    /// <summary>
    /// Official broker day-to-date volume, when the source publishes one. Genuine broker value
    /// — never inferred from synthetic quote ticks. Null when the broker has never delivered a
    /// volume reading for this instrument in this session.
    /// </summary>
    public long? BrokerReportedVolume { get; init; }

    /// <summary>
    /// Local UTC time when the official broker volume last updated. Remains null until this
    /// session receives a broker volume event.
    /// </summary>
    public DateTimeOffset? BrokerReportedVolumeAtUtc { get; init; }

    /// <summary>
    /// Accumulated traded volume (whole shares) for the current session, per upstream feed.
    /// </summary>
    public long Volume { get; init; }

    /// <summary>
    /// Stock borrow quantity estimate, in share units. It is a point-in-time estimate, not a
    /// promise to borrow. Null when the broker has not supplied borrow depth for the instrument.
    /// </summary>
    public decimal? Shortable { get; init; }

    /// <summary>
    /// Projected lower-bound share availability.
    /// </summary>
    public long? ShortableShares { get; init; }

    /// <summary>
    /// Session-scoped trading halt or exchange suspension state. Defaults to Unknown, not Active:
    /// an unverified feed must not look actively trading.
    /// </summary>
    public TradingHaltState HaltState { get; init; } = TradingHaltState.Unknown;
}
