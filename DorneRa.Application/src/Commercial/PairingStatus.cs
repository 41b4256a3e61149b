/*
 * Outcome of a pairing poll. DesktopCommercialService treats Expired and Denied alike.
 */
using System.Text.Json.Serialization;

namespace DorneRa.Application.Commercial;

public enum PairingStatus
{
    Pending,
    Claimed,
    Expired,
    Denied,
}
