/*
 * Workspace display modes FR, US and Auto; FR is the zero default.
 */
namespace DorneRa.Domain;

public enum WorkspaceDisplayMode
{
    FR,
    US,
    Auto
}
