/*
 * Checks that PriceSpeechFormatter spells numbers in French words and that AudioCueCoordinator
 * raises a cue only when a market trigger starts. Quote states come from MarketAnalysisTests.Live,
 * so previous close 100 and live feeds are the defaults. The time of each observation is set
 * relative to the fixed Now.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Tests.Analysis;

public sealed class AudioCueTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Prices_are_spoken_in_french_words()
    {
        Assert.Equal("soixante et onze", PriceSpeechFormatter.FormatInteger(71));
        Assert.Equal("quatre-vingts", PriceSpeechFormatter.FormatInteger(80));
        Assert.Equal("quatre-vingt-dix-neuf", PriceSpeechFormatter.FormatInteger(99));
        Assert.Equal("mille deux cent vingt et un", PriceSpeechFormatter.FormatInteger(1_221));
        Assert.Equal("deux millions", PriceSpeechFormatter.FormatInteger(2_000_000));
        Assert.Equal("zéro virgule zéro cinq", PriceSpeechFormatter.FormatDecimal(0.05m, 2));
        // 12.996 rounded to two fraction digits is 13.00, and the zero fraction is not spoken, so
        // only the integer is read.
        Assert.Equal("treize", PriceSpeechFormatter.FormatDecimal(12.996m, 2));
        Assert.Equal("moins un virgule cinq", PriceSpeechFormatter.FormatDecimal(-1.5m, 1));
        // Dropping three integer digits removes the leading ones: 12 345 without "123" leaves 45.
        Assert.Equal("quarante-cinq", PriceSpeechFormatter.FormatDecimal(12_345m, 0, integerDigitsToDrop: 3));

        var state = MarketAnalysisTests.Live(MarketAnalysisTests.Stock("BNP"), Now, 102.5m) with
        {
            Preferences = QuotePreferences.CreateDefault("BNP") with
            {
                Audio = new() { Voice = new() { ValueMode = QuoteVoiceValueMode.DeltaPercent, IncludeUnit = true, FractionDigitsToSpeak = 1 } }
            }
        };
        // Live's previous close is 100, so last 102.5 is a 2.5% change, read with one fraction
        // digit and the unit.
        Assert.Equal("deux virgule cinq pour cent", new PriceSpeechFormatter().Format(state));
        // Without a previous close no percentage can be derived, and the formatter returns an
        // empty string.
        Assert.Equal("", new PriceSpeechFormatter().Format(state with { Quote = state.Quote with { PreviousClose = null } }));
    }

    [Fact]
    public void Each_market_trigger_sounds_once_when_it_starts_and_not_while_it_lasts()
    {
        var audio = new AudioCueCoordinator();
        audio.ApplySettings(new() { Enabled = true, MarketEventsEnabled = true, MarketAlertsEnabled = true });
        var quiet = MarketAnalysisTests.Live(MarketAnalysisTests.Stock("BNP"), Now, 50m);
        // Reuses one quiet quote and changes only its indicators and time, so each observation
        // differs only in the trigger flags.
        InstrumentRuntimeState At(DateTimeOffset time, InstrumentRuntimeIndicators indicators) =>
            quiet with { Indicators = indicators, Quote = quiet.Quote with { TimestampUtc = time } };
        var block = new InstrumentRuntimeIndicators { BookBlockEventActive = true };
        var alert = block with { BookBlockAlertActive = true };

        // A trigger already active on the first observation is only a baseline.
        Assert.Empty(audio.Observe(At(Now, block), Now));
        // Clearing the flag re-arms the trigger, so the block returning at second 2 counts as a
        // start and sounds.
        Assert.Empty(audio.Observe(At(Now.AddSeconds(1), new()), Now.AddSeconds(1)));
        Assert.Equal(AudioCueKind.MarketEvent, Assert.Single(audio.Observe(At(Now.AddSeconds(2), block), Now.AddSeconds(2))).Kind);
        Assert.Empty(audio.Observe(At(Now.AddSeconds(3), block), Now.AddSeconds(3)));
        // The alert replaces the event of the same book condition.
        var cue = Assert.Single(audio.Observe(At(Now.AddSeconds(4), alert), Now.AddSeconds(4)));
        Assert.Equal(AudioCueKind.MarketAlert, cue.Kind);
        Assert.Equal("wav/ALERT.wav", cue.SoundPath);

        // A stale quote raises nothing, and muting keeps the trackers moving.
        Assert.Empty(audio.Observe(At(Now.AddMinutes(-1), new()), Now.AddSeconds(5)));
        // While disabled the coordinator still records the cleared flag, so the block at second 7
        // is a fresh start once sound is back on.
        audio.ApplySettings(new() { Enabled = false, MarketEventsEnabled = true });
        Assert.Empty(audio.Observe(At(Now.AddSeconds(6), new()), Now.AddSeconds(6)));
        audio.ApplySettings(new() { Enabled = true, MarketEventsEnabled = true });
        Assert.Single(audio.Observe(At(Now.AddSeconds(7), block), Now.AddSeconds(7)));
    }
}
