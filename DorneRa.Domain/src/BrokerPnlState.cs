/*
 * Broker profit-and-loss states; an unset value defaults to Pending.
 */
namespace DorneRa.Domain;

public enum BrokerPnlState
{
    Pending,
    Received,
    Unavailable,
}
