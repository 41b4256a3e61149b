/*
 * Switches the current culture and UI culture to the invariant culture on construction and
 * restores the captured originals on Dispose. Text parsed or formatted inside a using block
 * therefore ignores the user's locale.
 */
using System.Globalization;

namespace DorneRa.IB.Transport.Official;

internal sealed class OfficialIbMessageDecodingCultureScope : IDisposable
{
    private readonly CultureInfo _originalCulture;
    private readonly CultureInfo _originalUiCulture;

    public OfficialIbMessageDecodingCultureScope()
    {
        _originalCulture = CultureInfo.CurrentCulture;
        _originalUiCulture = CultureInfo.CurrentUICulture;

        CultureInfo invariant = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = invariant;
        CultureInfo.CurrentUICulture = invariant;
    }

    public void Dispose()
    {
        CultureInfo.CurrentCulture = _originalCulture;
        CultureInfo.CurrentUICulture = _originalUiCulture;
    }
}
