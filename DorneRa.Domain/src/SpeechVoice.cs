/*
 * Immutable description of one speech voice: its identifier, name, culture and default flag.
 */
namespace DorneRa.Domain;

public sealed record SpeechVoice
{
	public string Id { get; init; } = string.Empty;
	public string Name { get; init; } = string.Empty;
	public string Culture { get; init; } = string.Empty;
	public bool IsDefault { get; init; }
}
