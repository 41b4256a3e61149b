/*
 * Names categories of local storage, including journal, caches, logs and legacy.
 */
namespace DorneRa.Application.Abstractions;

public enum LocalStorageKind
{
    Journal,
    Projection,
    SessionCache,
    QueryCache,
    Logs,
    Other,
    Legacy,
}
