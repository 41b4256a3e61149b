/*
 * Order side; Buy is zero, so an unset direction reads as Buy.
 */
namespace DorneRa.Domain;

public enum OrderDirection
{
    Buy,
    Sell
}
