using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// One order workflow table (entry intents, cancellations, amendments, protections or
/// liquidations) in a SQLite file that the five stores may share: create, look up by id (null
/// when absent), list in creation order, and a compare-and-swap transition that applies only while
/// the stored record is still in the expected state.
/// </summary>
public abstract class SqliteOrderWorkflowStore<TIntent, TState>(
    string path,
    string table,
    Func<TIntent, string> idOf,
    Func<TIntent, TState> stateOf)
    where TIntent : class
    where TState : struct, Enum
{
    // The table name is one of the constants below, never a caller's value. States are stored by
    // name so that rows stay readable if the enum's numbers change.
    private readonly string _schema =
        $"CREATE TABLE IF NOT EXISTS {table}(id TEXT PRIMARY KEY, state TEXT NOT NULL, payload TEXT NOT NULL);";

    /// <summary>An id that is already stored is refused by the primary key.</summary>
    public Task CreateAsync(TIntent intent, CancellationToken cancellationToken = default) =>
        SqliteStoreFile.ExecuteAsync(path, _schema,
            $"INSERT INTO {table}(id,state,payload) VALUES($id,$state,$payload)", cancellationToken,
            ("$id", idOf(intent)), ("$state", stateOf(intent).ToString()), ("$payload", SqliteStoreFile.Write(intent)));

    public async Task<TIntent?> GetAsync(string id, CancellationToken cancellationToken = default) =>
        (await SqliteStoreFile.QueryAsync<TIntent>(path, _schema,
            $"SELECT payload FROM {table} WHERE id=$id", cancellationToken, ("$id", id))).SingleOrDefault();

    public Task<IReadOnlyList<TIntent>> ListAsync(CancellationToken cancellationToken = default) =>
        SqliteStoreFile.QueryAsync<TIntent>(path, _schema,
            $"SELECT payload FROM {table} ORDER BY rowid", cancellationToken);

    /// <summary>
    /// The state check and the write are one statement, so of two racing transitions from the
    /// same state only the first applies; the other, like a transition of an unknown id, throws
    /// and changes nothing.
    /// </summary>
    public async Task TransitionAsync(TIntent intent, TState expectedState, CancellationToken cancellationToken = default)
    {
        var changed = await SqliteStoreFile.ExecuteAsync(path, _schema,
            $"UPDATE {table} SET state=$state, payload=$payload WHERE id=$id AND state=$expected", cancellationToken,
            ("$id", idOf(intent)), ("$state", stateOf(intent).ToString()), ("$payload", SqliteStoreFile.Write(intent)),
            ("$expected", expectedState.ToString()));
        if (changed != 1)
            throw new InvalidOperationException(
                $"The stored record {idOf(intent)} is no longer {expectedState}; the transition was not applied.");
    }
}

public sealed class SqliteOrderIntentStore(string path)
    : SqliteOrderWorkflowStore<OrderIntent, OrderIntentState>(path, "order_intents", item => item.Id, item => item.State),
        IOrderIntentStore;

public sealed class SqliteOrderCancellationStore(string path)
    : SqliteOrderWorkflowStore<OrderCancellationIntent, OrderCancellationState>(path, "order_cancellations", item => item.Id, item => item.State),
        IOrderCancellationStore;

public sealed class SqliteOrderAmendmentStore(string path)
    : SqliteOrderWorkflowStore<OrderAmendmentIntent, OrderAmendmentState>(path, "order_amendments", item => item.Id, item => item.State),
        IOrderAmendmentStore;

public sealed class SqliteOrderProtectionStore(string path)
    : SqliteOrderWorkflowStore<OrderProtectionIntent, OrderProtectionState>(path, "order_protections", item => item.Id, item => item.State),
        IOrderProtectionStore;

public sealed class SqliteOrderLiquidationStore(string path)
    : SqliteOrderWorkflowStore<OrderLiquidationIntent, OrderLiquidationState>(path, "order_liquidations", item => item.Id, item => item.State),
        IOrderLiquidationStore;
