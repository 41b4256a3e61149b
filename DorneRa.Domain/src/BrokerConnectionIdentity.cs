/*
 * Identifies one broker connection, built from a session snapshot that must carry a connect time.
 */
namespace DorneRa.Domain;

public sealed record BrokerConnectionIdentity(
    string Host,
    int Port,
    int ClientId,
    DateTimeOffset ConnectedAtUtc)
{
    /// <summary>
    /// Key leaves out ConnectedAtUtc, so reconnections to the same host, port and client share a
    /// key.
    /// </summary>
    public string Key => $"{Host}:{Port}/client:{ClientId}";
    public static BrokerConnectionIdentity From(BrokerSessionSnapshot session) =>
        new(session.Host, session.Port, session.ClientId,
            session.ConnectedAtUtc
            ?? throw new InvalidOperationException("Missing broker connection epoch."));
}
