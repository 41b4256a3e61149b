/*
 * Five strategy observation states; an unset value defaults to Idle.
 */
namespace DorneRa.Domain;

public enum StrategyObservationState
{
    Idle,
    Observing,
    Completed,
    Stopped,
    Faulted,
}
