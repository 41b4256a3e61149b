/*
 * Appends trading events and reads them back as sequenced journal entries, optionally only those
 * after a given sequence.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface ITradingStore
{
    Task AppendAsync(TradingEvent item, CancellationToken cancellationToken = default);
    IAsyncEnumerable<TradingJournalEntry> ReadAsync(CancellationToken cancellationToken = default);
    public async IAsyncEnumerable<TradingJournalEntry> ReadAfterAsync(
        long sequence,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sequence);
        // Rescans the whole store from the start and yields only entries with a strictly greater
        // Sequence, so reading after 5 skips entry 5 itself.
        await foreach (var entry in ReadAsync(cancellationToken))
            if (entry.Sequence > sequence) yield return entry;
    }
}
