/*
 * Four market sync phases: waiting, preparing, sending and retrying.
 */
namespace DorneRa.Commercial;

public enum MarketSyncPhase { Waiting, Preparing, Sending, Retrying }
