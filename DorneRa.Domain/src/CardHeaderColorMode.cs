/*
 * Card header colour modes None, Text and Band; None is the zero default.
 */
namespace DorneRa.Domain;

public enum CardHeaderColorMode
{
    None,
    Text,
    Band,
}
