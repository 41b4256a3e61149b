/*
 * Exercises the SQLite stores for order intents, the trading journal and session runs, each in its
 * own database file under a per-test temporary folder. The tests check compare-and-set state
 * transitions and journal numbering that survives reopening the file. They also check that a
 * scheduled run can be claimed once and completed once.
 */
using DorneRa.Domain;
using DorneRa.Persistence;

namespace DorneRa.Tests.Stores;

public sealed class StoreRulesTests : IDisposable
{
    /// <summary>
    /// A fresh GUID folder per instance keeps tests apart; nothing here creates the folder, so
    /// Dispose deletes it only when it exists.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dornera-stores-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Order_transition_applies_from_the_expected_state_and_refuses_a_stale_one()
    {
        var store = new SqliteOrderIntentStore(Path.Combine(_root, "orders.sqlite"));
        var prepared = new OrderIntent { Id = "I-1", State = OrderIntentState.Prepared, Message = "prepared" };
        await store.CreateAsync(prepared);
        var claimed = prepared with { State = OrderIntentState.TransmissionClaimed, Message = "claimed" };

        // TransitionAsync writes only when the stored state equals the expected one; this first
        // call moves the intent from Prepared to TransmissionClaimed.
        await store.TransitionAsync(claimed, OrderIntentState.Prepared);
        // A second command that read the intent while it was still Prepared must not overwrite it.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            store.TransitionAsync(prepared with { State = OrderIntentState.Discarded }, OrderIntentState.Prepared));

        // The refused Discarded write left the claimed message in place.
        Assert.Equal("claimed", (await store.GetAsync("I-1"))!.Message);
        Assert.Null(await store.GetAsync("absent"));
        // A transition on an id that was never created throws as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            store.TransitionAsync(claimed with { Id = "absent" }, OrderIntentState.TransmissionClaimed));
    }

    [Fact]
    public async Task Trading_journal_numbers_events_from_one_in_order_and_reads_after_a_checkpoint()
    {
        var path = Path.Combine(_root, "trading.sqlite");
        var journal = new SqliteTradingStore(path);
        foreach (var kind in new[] { TradingEventKind.SnapshotStarted, TradingEventKind.OpenOrdersComplete, TradingEventKind.ExecutionsComplete })
            await journal.AppendAsync(new TradingEvent
            {
                Id = Guid.NewGuid().ToString("N"), Kind = kind, Account = "DU123", Connection = "127.0.0.1:7496/client:1",
                Generation = "g1", ReceivedAtUtc = DateTimeOffset.UtcNow
            });

        // Reading through a second store on the same file shows the events were persisted,
        // numbered 1, 2, 3 in append order.
        var all = await new SqliteTradingStore(path).ReadAsync().ToListAsync();
        Assert.Equal([1L, 2L, 3L], all.Select(entry => entry.Sequence));
        Assert.Equal(TradingEventKind.OpenOrdersComplete, all[1].Event.Kind);
        // ReadAfterAsync is exclusive, so after checkpoint 1 it returns 2 and 3, and a negative
        // checkpoint throws.
        Assert.Equal([2L, 3L], (await journal.ReadAfterAsync(1).ToListAsync()).Select(entry => entry.Sequence));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(async () => await journal.ReadAfterAsync(-1).ToListAsync());
    }

    [Fact]
    public async Task Session_occurrence_is_claimed_once_and_completed_once()
    {
        var store = new SqliteSessionPlanStore(Path.Combine(_root, "session-desk.sqlite"));
        var planned = new DateTimeOffset(2026, 3, 2, 8, 0, 0, TimeSpan.Zero);
        var occurrence = new SessionOccurrence("rule:2026-03-02", "rule", "Open", new DateOnly(2026, 3, 2), planned,
            SessionRunState.Running, "Execution started; outcome pending.", planned);

        // A new database starts with a version 1 plan.
        Assert.Equal(1, (await store.LoadPlanAsync()).Version);
        Assert.True(await store.TryClaimAsync(occurrence));
        // A second claim of the same occurrence id fails even with a later timestamp.
        Assert.False(await store.TryClaimAsync(occurrence with { UpdatedUtc = planned.AddMinutes(1) }));

        var completed = occurrence with { State = SessionRunState.Completed, Message = "Completed.", UpdatedUtc = planned.AddMinutes(2) };
        await store.CompleteAsync(completed);
        // Completing a second time throws, and the stored run stays the first completion.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CompleteAsync(completed with { State = SessionRunState.Failed }));
        Assert.Equal(completed, Assert.Single(await store.ReadRunsAsync()));
    }
}
