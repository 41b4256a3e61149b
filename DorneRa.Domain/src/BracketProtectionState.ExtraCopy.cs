/*
 * Nine bracket protection states; NotTransmitted, ordinal zero, is the default value.
 */
namespace DorneRa.Domain;

public enum BracketProtectionState
{
    NotTransmitted,
    Unverified,
    AwaitingEntry,
    StopCovered,
    Closed,
    MissingStop,
    ExcessExitQuantity,
    OrphanedExit,
    ExposureMismatch
}
