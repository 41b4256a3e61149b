/*
 * Six replay playback states; an unset value defaults to Empty.
 */
namespace DorneRa.Domain;

public enum ReplayPlaybackState
{
    Empty,
    Ready,
    Playing,
    Paused,
    Completed,
    Faulted
}
