using DorneRa.Application.Abstractions;

namespace DorneRa.Application.Services;

/// <summary>
/// Guards the order of committed market events: within one recording the sequence runs without a
/// gap, and a recording that was left is never read again.
/// </summary>
public sealed class CommittedMarketSequence
{
    private readonly HashSet<string> _finished = new(StringComparer.Ordinal);
    private string? _path;
    private long _last;

    public void Observe(CommittedMarketEvent source)
    {
        if (string.IsNullOrWhiteSpace(source.RecordingPath) || source.Event.Sequence <= 0)
            throw new InvalidDataException("A committed market event needs its recording and a positive sequence.");
        if (source.RecordingPath == _path)
        {
            if (source.Event.Sequence != _last + 1)
                throw new InvalidDataException("Committed market events skipped or repeated a sequence.");
        }
        else
        {
            if (_path is not null) _finished.Add(_path);
            if (_finished.Contains(source.RecordingPath))
                throw new InvalidDataException("A committed recording cannot be read again after another one.");
            _path = source.RecordingPath;
        }
        _last = source.Event.Sequence;
    }
}
