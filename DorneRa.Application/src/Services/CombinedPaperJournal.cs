using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Follows the combined paper mandates of a trading journal: every progress record must agree
/// with its combined batch, and a new order intention of a combined member must belong to the
/// batch member its mandate last claimed.
/// </summary>
public sealed class CombinedPaperJournal
{
    private readonly Dictionary<string, StrategyPaperProgress> _progress = new(StringComparer.Ordinal);
    private readonly HashSet<string> _intents = new(StringComparer.Ordinal);

    public void Apply(TradingEvent item)
    {
        if (item.Kind == TradingEventKind.StrategyPaperChanged && item.StrategyPaper is { } progress)
        {
            CombinedPaperContract.Validate(progress);
            _progress[progress.Mandate.Id] = progress;
            return;
        }
        if (item.Kind != TradingEventKind.OrderIntentChanged || item.Intent is not { } intent) return;
        CombinedPaperContract.ValidateSource(intent);
        // Only the first record of an intention is tied to its batch member; later state changes
        // of the same intention happen while the batch moves on.
        if (intent.StrategySource?.CombinedMember is null || !_intents.Add(intent.Id)) return;
        if (!_progress.TryGetValue(intent.StrategySource.PaperMandateId ?? "", out var claimed))
            throw new InvalidDataException("A combined member intention has no recorded paper mandate.");
        CombinedPaperContract.ValidateIntent(intent, claimed);
    }
}
