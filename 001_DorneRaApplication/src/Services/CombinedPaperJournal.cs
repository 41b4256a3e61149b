using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Follows combined paper mandates through the trading journal: every progress record is checked
/// against its combined mandate and batch, and an order intent naming a combined member is checked,
/// when first seen, against the last recorded progress of its mandate.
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
        if (item.Kind != TradingEventKind.OrderIntentChanged || item.Intent is not { } intent || _intents.Contains(intent.Id))
            return;
        CombinedPaperContract.ValidateSource(intent);
        // A combined member can only be placed by the batch that claimed it.
        if (intent.StrategySource is { CombinedMember: not null } source)
            CombinedPaperContract.ValidateIntent(intent, _progress.GetValueOrDefault(source.PaperMandateId ?? "")
                ?? throw new InvalidDataException("A combined strategy intention has no recorded paper batch."));
        _intents.Add(intent.Id);
    }
}
