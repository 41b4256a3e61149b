/*
 * Names the three legacy markets pages: futures, France and United States.
 */
namespace DorneRa.Application.Services;

public enum LegacyMarketsPage
{
    Futures,
    France,
    UnitedStates,
}
