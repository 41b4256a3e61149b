/*
 * Feed subscription outcomes; the zero default is Accepted, not Failed or Skipped.
 */
namespace DorneRa.Domain;

public enum BrokerFeedSubscriptionState
{
    Accepted,
    AlreadyActive,
    Skipped,
    Failed,
}
