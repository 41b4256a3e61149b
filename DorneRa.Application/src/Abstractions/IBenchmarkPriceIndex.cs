/*
 * Declares a disposable index of benchmark prices looked up by timestamp.
 */
namespace DorneRa.Application.Abstractions;

public interface IBenchmarkPriceIndex : IDisposable
{
    void AddFirst(DateTimeOffset timestamp, decimal price);
    decimal? Find(DateTimeOffset timestamp);
    void Reset();
}
