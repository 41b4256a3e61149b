/*
 * Verifies trade qualification evidence asynchronously, returning no value.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface ITradeEvidenceVerifier
{
    Task VerifyAsync(TradeQualificationEvidence evidence, CancellationToken token);
}
