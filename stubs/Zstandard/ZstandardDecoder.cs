// Stand-in for .NET 11's System.IO.Compression.ZstandardDecoder, which the .NET 10 SDK lacks:
// only the members DorneRa calls, handing the work on to the ZstdSharp.Port package.
using ZstdSharp;

namespace System.IO.Compression;

public static class ZstandardDecoder
{
    /// <summary>One-shot decompression of a whole zstd frame into <paramref name="destination"/>.</summary>
    public static bool TryDecompress(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesWritten)
    {
        using var decompressor = new Decompressor();
        try { return decompressor.TryUnwrap(source, destination, out bytesWritten); }
        catch (ZstdException) { bytesWritten = 0; return false; }
    }
}
