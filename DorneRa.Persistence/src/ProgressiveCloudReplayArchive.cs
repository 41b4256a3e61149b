/*
 * Keeps a local SQLite cache of one cloud recording and fills it on demand as a replay reads
 * forward. InspectAsync and ReadAsync call EnsureAfterAsync, which fetches and appends the next
 * remote page whenever the cache does not yet reach past the read position. Sequence 1 in the
 * cache is a synthesized instrument event, so remote event n is stored at sequence n+1 and the
 * frozen last sequence is expected+1. A process-wide reference count keyed by full path marks
 * caches in use, and Prune deletes the least recently accessed unused files once the folder passes
 * an 8 GiB quota.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Threading;using System.Threading.Tasks;using Microsoft.Data.Sqlite;
namespace DorneRa.Persistence{
public sealed class ProgressiveCloudReplayArchive:DorneRa.Application.Abstractions.IReplayArchive,IAsyncDisposable{
/// <summary>
/// QuotaBytes is 8 × 2^30 bytes. _cachedBoundary holds the highest committed sequence and is read
/// through Interlocked and written through Volatile, so the fast path in EnsureAfterAsync can skip
/// the semaphore.
/// </summary>
public const long QuotaBytes=8L<<30;readonly string _path,_identity;readonly DorneRa.Domain.ReplayInstrument _definition;readonly long _expected;readonly DateTimeOffset _dayEnd;readonly Func<long,CancellationToken,Task<IReadOnlyList<DorneRa.Domain.ReplayEvent>>> _fetch;int _disposed;long _cachedBoundary;
/// <summary>
/// Expected counts remote events only and must be between 1 and 5,000,000. Registering the full
/// path in Active keeps Prune from deleting this cache until DisposeAsync releases it.
/// </summary>
public ProgressiveCloudReplayArchive(string path,string identity,DorneRa.Domain.ReplayInstrument definition,long expected,DateTimeOffset dayEnd,Func<long,CancellationToken,Task<IReadOnlyList<DorneRa.Domain.ReplayEvent>>> fetch){if(expected<1||expected>5000000)throw new InvalidDataException("Unsupported cloud recording size.");_path=Path.GetFullPath(path);_identity=identity;_definition=definition;_expected=expected;_dayEnd=dayEnd;_fetch=fetch;lock(Active)Active[_path]=Active.GetValueOrDefault(_path)+1;}
public string CachePath=>_path;
/// <summary>
/// Lets a caller protect a cache file from Prune without an archive instance; the lease counts once
/// however often it is disposed.
/// </summary>
public static IDisposable Pin(string path){return CacheLease.Create(Path.GetFullPath(path));}
public async Task<DorneRa.Domain.ReplayArchiveDescriptor> InspectAsync(string path,CancellationToken cancellationToken=default){
// Passing 1 requires the cache to reach past sequence 1, meaning the instrument event plus at
// least one downloaded page.
if(Path.GetFullPath(path)!=_path)throw new InvalidDataException("Unexpected cloud cache.");await EnsureAfterAsync(1,cancellationToken);
// Refreshing the access time moves this file to the front of Prune's keep order.
await using var db=await OpenAsync(cancellationToken);File.SetLastAccessTimeUtc(_path,DateTime.UtcNow);
var first=await new MarketStore.ReplayBlockStore(db,null).AtAsync(1,cancellationToken)??throw new InvalidDataException("Empty cloud cache.");
// The end is the later of the day end and the first event's time. Both sequence values are
// expected+1 because of the synthesized instrument event, and ReadAsync rejects a descriptor whose
// LastSequence differs.
return new(_path,first.AvailableAtUtc,_dayEnd>first.AvailableAtUtc?_dayEnd:first.AvailableAtUtc,_expected+1,_expected+1,false,"Cloud market history for the selected contract and source. Downloaded through the DorneRa backend. Original capture lifecycle and global reception order are unavailable; collector bars use estimated availability. Accounts and order executions are absent. Backtests require explicit acceptance of estimated order. Downloading on demand; integrity and coverage check in progress."){SourceFingerprint="unverified-interactive-preview",Kind=DorneRa.Domain.ReplayRecordingKind.CloudMarket,SourceRecordingId=_identity};}
public async IAsyncEnumerable<DorneRa.Domain.ReplayEvent> ReadAsync(DorneRa.Domain.ReplayArchiveDescriptor archive,[System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken=default){
if(archive.Path!=_path||archive.LastSequence!=_expected+1)throw new InvalidDataException("Cloud cache boundary changed.");long after=0;
// Each round downloads as needed and then reads at most 1000 events. The connection is closed
// before the page is yielded, so no SQLite handle stays open while the consumer works. Sequences
// must be contiguous from after+1, so after=1000 must yield 1001, 1002 and so on.
while(after<archive.LastSequence){await EnsureAfterAsync(after,cancellationToken);var page=new List<DorneRa.Domain.ReplayEvent>();await using(var db=await OpenAsync(cancellationToken)){using var transaction=db.BeginTransaction(true);await using var reader=new MarketStore.ReplayBlockStore(db,transaction).ReadAsync(after,Math.Min(after+1000,archive.LastSequence),cancellationToken).GetAsyncEnumerator();while(await reader.MoveNextAsync()){var item=reader.Current;if(item.Sequence!=after+page.Count+1)throw new InvalidDataException("Cloud cache has missing events.");page.Add(item);}}
// An empty page means the cache stopped short of the frozen last sequence. The value of after
// advances only as items are actually yielded.
if(page.Count==0)throw new InvalidDataException("Cloud download ended before its frozen boundary.");foreach(var item in page){cancellationToken.ThrowIfCancellationRequested();after=item.Sequence;yield return item;}}}
/// <summary>
/// With pooling off, disposing the connection releases the file, which Prune needs before it can
/// delete it.
/// </summary>
async Task<SqliteConnection> OpenAsync(CancellationToken token){SqliteConnection db=new(new SqliteConnectionStringBuilder{DataSource=_path,Pooling=false}.ToString());try{await db.OpenAsync(token);return db;}catch{await db.DisposeAsync();throw;}}
/// <summary>
/// Writes is static, so downloads for every cache in the process run one at a time, and the stored
/// maximum is re-read under it. The method returns early if the cache already passes after or is
/// complete; a cache holding only sequence 1 does not count as passing.
/// </summary>
static readonly SemaphoreSlim Writes=new(1,1);static readonly Dictionary<string,int> Active=new(StringComparer.Ordinal);sealed class CacheLease(string path):IDisposable{string _path=path;int _done;public void Dispose(){if(Interlocked.Exchange(ref _done,1)!=0)return;lock(Active){var next=Active[_path]-1;Active[_path]=next;if(next==0)Active.Remove(_path);}}public static IDisposable Create(string path){lock(Active)Active[path]=Active.GetValueOrDefault(path)+1;return new CacheLease(path);}}async Task EnsureAfterAsync(long after,CancellationToken token){token.ThrowIfCancellationRequested();if(Interlocked.Read(ref _cachedBoundary)>after)return;await Writes.WaitAsync(token);try{Directory.CreateDirectory(Path.GetDirectoryName(_path)!);await using var db=await OpenAsync(token);using(var command=db.CreateCommand()){command.CommandText=SqliteReplayJournal.CreateSchemaSql+"CREATE TABLE IF NOT EXISTS cloud_history_info(source_identity TEXT NOT NULL,quality_message TEXT NOT NULL);\r\nCREATE TABLE IF NOT EXISTS cloud_download_info(expected_events INTEGER NOT NULL);";await command.ExecuteNonQueryAsync(token);command.CommandText="SELECT source_identity FROM cloud_history_info";var identity=await command.ExecuteScalarAsync(token) as string;if(identity!=null&&identity!=_identity)throw new InvalidDataException("Cloud cache belongs to another recording revision.");var store=new MarketStore.ReplayBlockStore(db,null);var cached=await store.MaxSequenceAsync(token);if(cached>_expected+1)throw new InvalidDataException("Cloud cache exceeds its frozen boundary.");if((cached>after&&cached>1)||cached==_expected+1){Volatile.Write(ref _cachedBoundary,cached);return;}
// The remote offset excludes the instrument event, so cached=1001 fetches from 1000, and with
// expected=5000 that page may hold at most 4000 events. The floor is the last stored time, which
// stops new events from going back in time. A fresh cache (cached=0) writes its metadata rows and
// the instrument event, timestamped at the floor, in the same transaction.
Prune(Path.GetDirectoryName(_path)!);if(Directory.EnumerateFiles(Path.GetDirectoryName(_path)!,"*.sqlite").Sum(p=>new FileInfo(p).Length)>=QuotaBytes)throw new IOException("The cloud cache quota is full. Choose a smaller recording.");var page=await _fetch(Math.Max(0,cached-1),token);if(page.Count==0||page.Count>_expected-Math.Max(0,cached-1))throw new InvalidDataException("Cloud page does not match the frozen recording count.");DateTimeOffset floor=await store.LastAvailableAsync(token)??page[0].AvailableAtUtc;using(var transaction=db.BeginTransaction()){command.Transaction=transaction;var commit=new List<DorneRa.Domain.ReplayEvent>(page.Count+1);Task Add(DorneRa.Domain.ReplayEvent item){commit.Add(item with{Sequence=++cached});return Task.CompletedTask;}if(cached==0){command.CommandText="INSERT INTO cloud_download_info VALUES($expected); INSERT INTO cloud_history_info VALUES($identity,$quality)";command.Parameters.AddWithValue("$expected",_expected);command.Parameters.AddWithValue("$identity",_identity);command.Parameters.AddWithValue("$quality","Cloud market history for the selected contract and source. Downloaded through the DorneRa backend. Original capture lifecycle and global reception order are unavailable; collector bars use estimated availability. Accounts and order executions are absent. Backtests require explicit acceptance of estimated order.");await command.ExecuteNonQueryAsync(token);await Add(new DorneRa.Domain.ReplayEvent{Kind=DorneRa.Domain.ReplayEventKind.Instrument,AvailableAtUtc=floor,InstrumentKey=_definition.Instrument.StableKey,Definition=_definition});}
// Every event is renumbered through Add. The page is rejected if any time is unset or decreasing,
// or if an event is a non-market kind or carries portfolio or trading data. The boundary is
// published only after the commit.
foreach(var item in page){token.ThrowIfCancellationRequested();if(item.AvailableAtUtc==default||item.AvailableAtUtc<floor||item.Kind is DorneRa.Domain.ReplayEventKind.Instrument or DorneRa.Domain.ReplayEventKind.Status or DorneRa.Domain.ReplayEventKind.TradingHours or DorneRa.Domain.ReplayEventKind.SymbolSamples||item.Portfolio!=null||item.Trading!=null)throw new InvalidDataException("Cloud events are not an ordered market stream.");floor=item.AvailableAtUtc;await Add(item);}await new MarketStore.ReplayBlockStore(db,transaction).AppendAsync(commit,token);transaction.Commit();Volatile.Write(ref _cachedBoundary,cached);File.SetLastWriteTimeUtc(_path,DateTime.UtcNow);}}}finally{Writes.Release();}}
/// <summary>
/// The first call releases the Active count and prunes; later calls do nothing.
/// </summary>
public ValueTask DisposeAsync(){if(Interlocked.Exchange(ref _disposed,1)!=0)return ValueTask.CompletedTask;lock(Active){var next=Active[_path]-1;Active[_path]=next;if(next==0)Active.Remove(_path);}Prune(Path.GetDirectoryName(_path)!);return ValueTask.CompletedTask;}
/// <summary>
/// Files are kept newest-access first until the running total passes the quota. With 5, 3 and 2 GiB
/// files, the totals are 5, 8 and 10, so only the third is deleted, and only if it is not active.
/// Failed deletions are ignored.
/// </summary>
public static void Prune(string directory){if(!Directory.Exists(directory))return;var files=new DirectoryInfo(directory).EnumerateFiles("*.sqlite").OrderByDescending(f=>f.LastAccessTimeUtc).ToArray();long total=0;lock(Active)foreach(var file in files){total+=file.Length;if(total>QuotaBytes&&!Active.ContainsKey(file.FullName))try{file.Delete();}catch(IOException){}catch(UnauthorizedAccessException){}}}}}
