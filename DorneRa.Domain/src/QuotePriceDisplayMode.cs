/*
 * Quote price display modes; an unset value defaults to Automatic.
 */
namespace DorneRa.Domain;

public enum QuotePriceDisplayMode
{
    Automatic,
    Precision,
    Manual
}
