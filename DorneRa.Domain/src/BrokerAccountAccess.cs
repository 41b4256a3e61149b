/*
 * Normalizes comma-separated broker account lists and classifies them by shape as demo, real,
 * mixed or unidentified. That verdict then decides write permission, a demo check against a live
 * session, and a display label.
 */
namespace DorneRa.Domain;

public static class BrokerAccountAccess
{
    /// <summary>
    /// Entries are trimmed, uppercased, deduplicated and sorted ordinally, and null or blank input
    /// gives an empty array; e.g. " u1, DU2,U1" becomes [DU2, U1].
    /// </summary>
    public static string[] Accounts(string accounts)
        => (accounts ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(account => account.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();

    public static BrokerAccountKind Classify(string accounts)
    {
        var values = Accounts(accounts);
        if (values.Length == 0)
            return BrokerAccountKind.Unknown;

        var kinds = values.Select(ClassifyOne).Distinct().ToArray();
        // A single unidentified entry makes the whole list Unknown, so Mixed only ever means a
        // blend of Demo and Real accounts.
        if (kinds.Contains(BrokerAccountKind.Unknown))
            return BrokerAccountKind.Unknown;
        return kinds.Length == 1 ? kinds[0] : BrokerAccountKind.Mixed;
    }

    private static BrokerAccountKind ClassifyOne(string account)
    {
        var prefixLength = 0;
        // An account must be uppercase ASCII letters followed by at least one digit and nothing
        // else. D-prefixed accounts such as DU123 are Demo, and U is Real only alone: U123 is
        // Real, UX1 is Unknown.
        while (prefixLength < account.Length && char.IsAsciiLetterUpper(account[prefixLength]))
            prefixLength++;
        if (prefixLength == 0
            || prefixLength == account.Length
            || account.AsSpan(prefixLength).ContainsAnyExceptInRange('0', '9'))
            return BrokerAccountKind.Unknown;

        return account[0] switch
        {
            'D' => BrokerAccountKind.Demo,
            'U' when prefixLength == 1 => BrokerAccountKind.Real,
            _ => BrokerAccountKind.Unknown
        };
    }

    public static bool AllowsWriteRequests(string accounts, bool realAccountEnabled)
        => Classify(accounts) switch
        {
            BrokerAccountKind.Demo => true,
            BrokerAccountKind.Real => realAccountEnabled,
            _ => false
        };

    /// <summary>
    /// ManagedAccounts is matched ordinally without uppercasing, so a lowercase account fails here
    /// even though Classify accepts it.
    /// </summary>
    public static bool IsDetectedDemoAccount(BrokerSessionSnapshot session, string account)
        => session.State == BrokerConnectionState.Connected
            && session.ConnectedAtUtc is not null
            && session.ApiWriteRequestsAllowed
            && session.AccountKind == BrokerAccountKind.Demo
            && Classify(account) == BrokerAccountKind.Demo
            && session.ManagedAccounts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(account, StringComparer.Ordinal);

    public static string Label(BrokerAccountKind kind)
        => kind switch
        {
            BrokerAccountKind.Demo => "Demo",
            BrokerAccountKind.Real => "Real Account",
            BrokerAccountKind.Mixed => "Mixed accounts",
            _ => "Not identified"
        };
}
