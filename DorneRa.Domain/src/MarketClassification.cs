/*
 * Holds a three-level market classification as immutable strings, each of which is empty rather
 * than null when not set.
 */
#pragma warning disable
#pragma warning disable
namespace DorneRa.Domain
{
    public sealed record MarketClassification
    {
        public string Industry { get; init; } = string.Empty;
        public string Activity { get; init; } = string.Empty;
        public string Subactivity { get; init; } = string.Empty;
    }
}
