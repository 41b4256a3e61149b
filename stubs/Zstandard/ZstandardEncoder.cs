// Stand-in for .NET 11's System.IO.Compression.ZstandardEncoder, which the .NET 10 SDK lacks:
// only the members DorneRa calls, handing the work on to the ZstdSharp.Port package.
using ZstdSharp;
using ZstdSharp.Unsafe;

namespace System.IO.Compression;

public static class ZstandardEncoder
{
    /// <summary>Worst-case compressed size of an input of <paramref name="inputLength"/> bytes.</summary>
    public static long GetMaxCompressedLength(long inputLength) =>
        checked((long)Compressor.GetCompressBoundLong(checked((ulong)inputLength)));

    /// <summary>One-shot compression at <paramref name="quality"/> (zstd level) with a 2^<paramref name="windowLog"/> window.</summary>
    public static bool TryCompress(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesWritten, int quality, int windowLog)
    {
        using var compressor = new Compressor(quality);
        compressor.SetParameter(ZSTD_cParameter.ZSTD_c_windowLog, windowLog);
        return compressor.TryWrap(source, destination, out bytesWritten);
    }
}
