/*
 * Names the four broker feeds; an unset value defaults to Quote.
 */
namespace DorneRa.Domain;

public enum BrokerFeedKind
{
    Quote,
    Bars,
    Tape,
    Depth,
}
