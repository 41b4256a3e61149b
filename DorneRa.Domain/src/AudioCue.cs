/*
 * Immutable cue for one instrument, carrying optional speech text or a sound path, plus voice and
 * volume.
 */
using System;

namespace DorneRa.Domain;

public sealed record AudioCue
{
	public AudioCueKind Kind { get; init; }
	public string InstrumentKey { get; init; } = string.Empty;
	public string DisplaySymbol { get; init; } = string.Empty;
	public string? SpeechText { get; init; }
	public string? SoundPath { get; init; }
	public string VoiceId { get; init; } = string.Empty;
	public int Volume { get; init; } = 100;
	/// <summary>
	/// Captured when the record is created unless an initializer sets it.
	/// </summary>
	public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
}
