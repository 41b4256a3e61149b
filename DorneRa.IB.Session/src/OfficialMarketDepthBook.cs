/*
 * Keeps one market depth book as separate ordered bid and ask row lists, changed in place by each
 * depth tick. Apply checks the tick, then inserts, replaces or removes a row at its position, and
 * rebuilds a complete snapshot that pairs bids and asks by position. Reset empties both lists and
 * returns a snapshot flagged as a reset.
 */
using DorneRa.Domain;
using DorneRa.IB.Transport.Official;

namespace DorneRa.IB.Session;

public sealed class OfficialMarketDepthBook
{
    private readonly List<DepthRow> _bids = new();
    private readonly List<DepthRow> _asks = new();

    public MarketDepthSnapshot Apply(
        string instrumentKey,
        OfficialIbDepthTick tick,
        string? requestedExchange = null,
        MarketIngressStamp? ingress = null)
    {
        // Side must be 0 or 1, operation 0 to 2, and position non-negative; anything else throws
        // before the book changes.
        if (tick.Side is not 0 and not 1 || tick.Operation is not 0 and not 1 and not 2 || tick.Position < 0)
        {
            throw new InvalidDataException(
                $"Invalid depth update: side {tick.Side}, operation {tick.Operation}, position {tick.Position}.");
        }

        // Side 1 selects bids and side 0 selects asks.
        var side = tick.Side == 1 ? _bids : _asks;
        // An insert may append at Count, but an update or delete needs an existing row: with 3
        // rows, inserting at 3 passes while updating at 3 throws.
        if (tick.Position > side.Count ||
            (tick.Operation != 0 && tick.Position == side.Count))
        {
            throw new InvalidDataException(
                $"Market depth position {tick.Position} cannot be applied to {side.Count} rows.");
        }

        // Deletes skip the size check because their size is never stored.
        if (tick.Operation != 2 && tick.Size < 0m)
        {
            throw new InvalidDataException("Market depth size cannot be negative.");
        }

        // The ingress receive time, when given, takes precedence over the tick's own timestamp for
        // the row origin.
        var updatedAt = ingress?.ReceivedAtUtc ?? tick.TimestampUtc;
        var origin = new MarketDepthEntryOrigin(tick.MarketMaker, tick.IsSmartDepth, updatedAt);
        switch (tick.Operation)
        {
            case 0:
                side.Insert(tick.Position, new DepthRow(tick.Price, tick.Size, origin));
                break;
            case 1:
                side[tick.Position] = new DepthRow(tick.Price, tick.Size, origin);
                break;
            case 2:
                side.RemoveAt(tick.Position);
                break;
        }

        // The level count follows the longer side, and a missing row reads as zero price and size
        // with a null origin. With 3 bids and 1 ask there are 3 levels, and levels 1 and 2 have
        // zero asks.
        var levels = new MarketDepthLevel[Math.Max(_bids.Count, _asks.Count)];
        for (var i = 0; i < levels.Length; i++)
        {
            var bid = i < _bids.Count ? _bids[i] : null;
            var ask = i < _asks.Count ? _asks[i] : null;
            levels[i] = new MarketDepthLevel
            {
                Position = i,
                BidOrigin = bid?.Origin,
                AskOrigin = ask?.Origin,
                BidPrice = bid?.Price ?? 0,
                BidSize = bid?.Size ?? 0,
                AskPrice = ask?.Price ?? 0,
                AskSize = ask?.Size ?? 0
            };
        }

        // The snapshot time stays the tick's timestamp even when the row origins use the ingress
        // time.
        return new MarketDepthSnapshot
        {
            InstrumentKey = instrumentKey,
            TimestampUtc = tick.TimestampUtc,
            Levels = levels,
            RequestedExchange = requestedExchange,
            SourceUpdate = new MarketDepthSourceUpdate
            {
                RequestId = tick.RequestId,
                Position = tick.Position,
                Operation = tick.Operation,
                Side = tick.Side,
                Price = tick.Price,
                Size = tick.Size,
                MarketMaker = tick.MarketMaker,
                IsSmartDepth = tick.IsSmartDepth,
                ReceivedAtUtc = updatedAt,
                Ingress = ingress
            }
        };
    }

    public MarketDepthSnapshot Reset(
        string instrumentKey,
        DateTimeOffset timestampUtc,
        string? reason = null)
    {
        // The reset snapshot carries no levels.
        _bids.Clear();
        _asks.Clear();
        return new MarketDepthSnapshot
        {
            InstrumentKey = instrumentKey,
            TimestampUtc = timestampUtc,
            IsReset = true,
            ResetReason = reason
        };
    }

    private sealed record DepthRow(decimal Price, decimal Size, MarketDepthEntryOrigin Origin);
}
