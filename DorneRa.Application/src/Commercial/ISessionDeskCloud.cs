/*
 * Reports whether this computer is the session executor, lets it claim that role and synchronize,
 * and raises Changed.
 */
using System.Threading.Tasks;
using System.Threading;
using System;
using System.Collections.Generic;
using DorneRa.Domain;

namespace DorneRa.Application.Commercial;

public interface ISessionDeskCloud
{
    bool IsExecutor { get; }
    string ExecutorName { get; }
    Task DesignateThisComputerAsync(CancellationToken cancellationToken = default);
    Task SynchronizeAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Defaults to an empty list when an implementation does not override it.
    /// </summary>
    IReadOnlyList<SessionOccurrence> ExecutorRuns => [];
    event Action? Changed;
}
