/*
 * Lifecycle states of a committed observation, ending as completed, stopped or faulted.
 */
using System.Runtime.CompilerServices;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public enum CommittedObservationState
{
    Idle,
    Observing,
    Completed,
    Stopped,
    Faulted,
}
