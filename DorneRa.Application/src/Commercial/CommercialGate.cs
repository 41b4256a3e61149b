/*
 * Represents the outcome of a commercial access check as an immutable record, and a typed failure
 * as an exception whose kind, correlation id, HTTP status and problem type match the record's
 * failure fields.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Commercial;

public sealed record CommercialGateSnapshot
{
    public required CommercialGateState State { get; init; }

    public required string Message { get; init; }

    public EntitlementAccessDecision? Access { get; init; }

    public PairingChallenge? Pairing { get; init; }

    public CommercialResolution Resolution { get; init; }

    public string? CorrelationId { get; init; }

    public string? AccountEmail { get; init; }

    public bool AccountContextKnown { get; init; }

    public int? HttpStatus { get; init; }

    public string? ProblemType { get; init; }

    public CommercialFailureKind? FailureKind { get; init; }
}

public class CommercialAccessException : Exception
{
    public CommercialAccessException(
        CommercialFailureKind kind,
        string message,
        string? correlationId = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
        CorrelationId = correlationId;
    }

    public CommercialFailureKind Kind { get; }

    public string? CorrelationId { get; }

    /// <summary>
    /// HttpStatus and ProblemType are not constructor arguments, so callers set them with an object
    /// initializer; otherwise they stay null.
    /// </summary>
    public int? HttpStatus { get; init; }

    public string? ProblemType { get; init; }
}
