using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Streams an archive in replay order. A merged archive reads its journals side by side and
/// merges them by availability time, equal times following the part order of
/// <see cref="ReplayArchiveOrdering"/>; each journal keeps its own sequence.
/// </summary>
public static class ReplayArchiveStream
{
    public static async IAsyncEnumerable<ReplayEvent> ReadAsync(IReplayArchive reader, ReplayArchiveDescriptor archive,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token = default)
    {
        var prepared = ReplayArchiveOrdering.Prepare(archive);
        if (prepared.Parts.Count == 0)
        {
            await foreach (var item in reader.ReadAsync(prepared, token).ConfigureAwait(false))
                yield return item;
            yield break;
        }
        var parts = ReplayArchiveOrdering.Order(prepared.Parts);
        var readers = new List<IAsyncEnumerator<ReplayEvent>>();
        try
        {
            var heads = new List<(int Part, IAsyncEnumerator<ReplayEvent> Reader)>();
            for (var index = 0; index < parts.Length; index++)
            {
                var enumerator = reader.ReadAsync(parts[index], token).GetAsyncEnumerator(token);
                readers.Add(enumerator);
                if (await enumerator.MoveNextAsync().ConfigureAwait(false)) heads.Add((index, enumerator));
            }
            while (heads.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                // The earliest head wins; on equal times the earlier part in merge order does.
                var next = heads.OrderBy(head => head.Reader.Current.AvailableAtUtc).ThenBy(head => head.Part).First();
                yield return next.Reader.Current;
                if (!await next.Reader.MoveNextAsync().ConfigureAwait(false)) heads.Remove(next);
            }
        }
        finally
        {
            foreach (var enumerator in readers) await enumerator.DisposeAsync().ConfigureAwait(false);
        }
    }
}
