/*
 * States of a Base100 anchor backfill, from pending through failed or skipped.
 */
namespace DorneRa.Application.Services;

public enum Base100AnchorBackfillState
{
    Unknown,
    Pending,
    Running,
    LoadedFromArchive,
    Backfilled,
    Failed,
    Skipped,
}
