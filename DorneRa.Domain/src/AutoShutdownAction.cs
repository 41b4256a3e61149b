/*
 * Three shutdown options: do nothing, warn, or shut down.
 */
namespace DorneRa.Domain;

public enum AutoShutdownAction
{
    None,
    Warn,
    Shutdown
}
