using System.Runtime.CompilerServices;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Whether the dashboard shows live observation or a recording.
/// </summary>
public enum AccountDashboardSource
{
    LiveObservation,
    Recording,
}

public enum AccountDashboardSummaryTone
{
    Neutral,
    Positive,
    Negative,
}
