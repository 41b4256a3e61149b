/*
 * Names four backtest study phases: waiting, warmup, running and completed.
 */
namespace DorneRa.Domain;

public enum BacktestStudyPhase
{
    Waiting,
    Warmup,
    Running,
    Completed
}
