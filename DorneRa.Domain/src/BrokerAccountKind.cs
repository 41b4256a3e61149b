/*
 * Broker account kinds; Unknown is zero, so an unset value reads as Unknown.
 */
namespace DorneRa.Domain;

public enum BrokerAccountKind
{
    Unknown,
    Demo,
    Real,
    Mixed
}
