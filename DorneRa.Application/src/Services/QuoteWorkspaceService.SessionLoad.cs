/*
 * Holds two private state types: SessionLoad, which matches loads by SessionDate, ConId and
 * Expiry, and TransactionRecovery, which keeps a time window, a cursor, bars keyed by timestamp
 * and progress flags.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed partial class QuoteWorkspaceService : IQuoteWorkspaceService, IAsyncDisposable
{
    private sealed record SessionLoad(
        DateOnly SessionDate,
        DateTimeOffset From,
        int ConId,
        string Expiry)
    {
        /// <summary>
        /// From is deliberately ignored, so two loads of one session with different start times
        /// still match.
        /// </summary>
        internal bool IsSameSession(SessionLoad other) =>
            SessionDate == other.SessionDate &&
            ConId == other.ConId &&
            Expiry == other.Expiry;
        /// <summary>
        /// True when this load starts no later than other, e.g. From 09:30 includes other From
        /// 10:00.
        /// </summary>
        internal bool Includes(SessionLoad other) =>
            IsSameSession(other) &&
            From <= other.From;
    }

    private sealed class TransactionRecovery(
        DateTimeOffset from,
        DateTimeOffset to,
        bool extended)
    {
        public DateTimeOffset From = from;
        public DateTimeOffset To = to;
        /// <summary>
        /// Starts one second before To, e.g. To 16:00:00 gives 15:59:59.
        /// </summary>
        public DateTimeOffset Cursor = to.AddSeconds(-1);
        public readonly Dictionary<DateTimeOffset, RealtimeBarSnapshot> Bars = [];
        public bool Extended = extended;
        public long Trades;
        public bool Complete;
    }
}
