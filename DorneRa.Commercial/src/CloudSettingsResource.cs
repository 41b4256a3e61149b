/*
 * Names four cloud settings resource kinds with explicit integer values 0 through 3.
 */
namespace DorneRa.Commercial;

public enum CloudSettingsResource
{
    Settings = 0,
    ConnectionCatalog = 1,
    ConnectionSelection = 2,
    SessionDesk = 3,
}
