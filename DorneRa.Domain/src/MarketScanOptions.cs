/*
 * Carries the filter, sort and quote-quality settings for a market scan as an immutable record;
 * any property left unset takes the default shown here.
 */
#pragma warning disable
#pragma warning disable
namespace DorneRa.Domain
{
    public sealed record MarketScanOptions
    {
        public string Market { get; init; } = "All";
        public string Industry { get; init; } = string.Empty;
        public string Activity { get; init; } = string.Empty;
        public string Search { get; init; } = string.Empty;
        public bool Descending { get; init; } = true;
        public string SortBy { get; init; } = "Change";
        public global::System.TimeSpan MaximumQuoteAge { get; init; } = global::System.TimeSpan.FromSeconds(30);
        /// <summary>
        /// Null by default, unlike MaximumQuoteAge, which starts at 30 seconds.
        /// </summary>
        public global::System.Nullable<global::System.TimeSpan> MaximumLastTradeAge { get; init; }
        /// <summary>
        /// Has no initializer, so it defaults to default(QuoteFreshnessRule).
        /// </summary>
        public DorneRa.Domain.QuoteFreshnessRule QuoteFreshness { get; init; }
        public decimal MaximumSpreadPercent { get; init; } = 0.1m;
        public decimal MinimumVolumePerMinute { get; init; }
        public bool ShortCandidates { get; init; }
    }
}
