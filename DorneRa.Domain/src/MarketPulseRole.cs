/*
 * Six market pulse roles; an unset value defaults to Cac40, not to none.
 */
namespace DorneRa.Domain;

public enum MarketPulseRole
{
    Cac40,
    DowJones,
    EurUsd,
    Oil,
    Gold,
    Bitcoin,
}
