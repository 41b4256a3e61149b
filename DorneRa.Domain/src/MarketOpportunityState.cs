/*
 * Six market opportunity states; an unset value defaults to Unavailable.
 */
namespace DorneRa.Domain;

public enum MarketOpportunityState
{
    Unavailable,
    Excluded,
    Waiting,
    Ready,
    Expired,
    Invalidated,
}
