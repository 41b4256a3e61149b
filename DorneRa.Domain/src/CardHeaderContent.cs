/*
 * Selects Both, Code or Name for a card header; Both is the zero default.
 */
namespace DorneRa.Domain;

public enum CardHeaderContent
{
    Both,
    Code,
    Name
}
