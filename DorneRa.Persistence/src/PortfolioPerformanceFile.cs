/*
 * Exports a performance report as JSON through AtomicFileExport.PublishAsync on a thread-pool
 * task, handing it the archive's source paths plus the caller's other sources. Inside the publish
 * callback the report is written to the temporary file and read back through
 * PortfolioPerformance.ReadVerifiedAsync. The protected-directory check runs both before
 * publishing and again after writing.
 */
using System.Text.Json;
using DorneRa.Application.Services;
using DorneRa.Domain;
namespace DorneRa.Persistence;
/// <summary>Persists a fully verified immutable performance audit.</summary>
public static class PortfolioPerformanceFile
{
    public static Task ExportAsync(string path, PortfolioPerformanceReport report, IReadOnlyList<string> otherSources, bool overwrite=false, CancellationToken token=default, string? protectedDirectory=null)=>Task.Run(async()=>
    {
        if(protectedDirectory is not null)
            AtomicFileExport.ValidateOutsideDirectory(path,protectedDirectory);
        var sources=SourcePaths(report.Equity.Archive).Concat(otherSources).ToArray();
        await AtomicFileExport.PublishAsync(path,async(temporary,cancellation)=>
        {
        // The inner using closes the file before it is reopened, so verification reads every
        // written byte.
        await using(var output=File.Create(temporary)) await JsonSerializer.SerializeAsync(output,report,PortfolioEquityExport.JsonOptions,cancellation);
        await using var input=File.OpenRead(temporary);
        await PortfolioPerformance.ReadVerifiedAsync(input,cancellation);
        if(protectedDirectory is not null)AtomicFileExport.ValidateOutsideDirectory(path,protectedDirectory);
        },sources,overwrite,token);
    },token);

    private static IEnumerable<string> SourcePaths(ReplayArchiveDescriptor archive)
    {
        // Depth-first: an archive's own non-blank path precedes those of its parts.
        if(!string.IsNullOrWhiteSpace(archive.Path))yield return archive.Path;
        foreach(var part in archive.Parts)
            foreach(var path in SourcePaths(part))
                yield return path;
    }
}
