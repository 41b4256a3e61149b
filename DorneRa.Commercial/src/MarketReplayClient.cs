/*
 * Downloads market recordings from a cloud API and turns each row into a ReplayEvent bound to one
 * resolved instrument. ListAsync pages the catalogue by offset. ReadBatchAsync fetches one page of
 * events, optionally with a cursor, and checks it against the recording's event count. ReadAsync
 * streams every page in order and checks running totals. Both event readers reject non-market
 * events and rewrite every instrument key to the instrument's stable key.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Commercial;
public sealed class MarketReplayClient(MarketCloudClient client){private MarketCloudClient _client=client;
 /// <summary>
 /// A null nextOffset becomes a null Next, which marks the last catalogue page.
 /// </summary>
 public Task<string> CacheScopeAsync(CancellationToken token)=>_client.CacheScopeAsync(token); public async Task<CloudMarketCatalog> ListAsync(DateOnly from,DateOnly to,int offset,CancellationToken token){var page=await _client.SendAsync($"/api/v2/market-recordings?mode=catalog&from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&offset={offset}",null,token);var recordings=JsonSerializer.Deserialize<CloudMarketRecording[]>(page.GetProperty("recordings"),MarketCloudClient.Json)??[];int? next=page.GetProperty("nextOffset").ValueKind==JsonValueKind.Null?null:page.GetProperty("nextOffset").GetInt32();return new CloudMarketCatalog(recordings,next);}
 public async Task<(IReadOnlyList<ReplayEvent> Events,string? NextCursor)> ReadBatchAsync(CloudMarketRecording recording,ResolvedInstrument instrument,long offset,string? cursor,CancellationToken token){
// The recording must match the instrument's ConId, EventCount must parse to 1..5,000,000, and
// offset must fall in [0, count). For example, with count 12000, offset 12000 throws.
if(instrument.ConId!=recording.ConId||!long.TryParse(recording.EventCount,out var count)||count<1||count>5_000_000||offset<0||offset>=count)throw new InvalidDataException("Invalid cloud recording boundary.");
// The query pins the recording's identity (date, source, snapshot time, last sequence).
// installationId is sent only for STREAM origin, and the cursor only when one is given.
string parameters=$"/api/v2/market-recordings?mode=events&origin={recording.Origin}&date={recording.Date:yyyy-MM-dd}&conId={recording.ConId}&sourceId={Uri.EscapeDataString(recording.SourceId)}&snapshotUtc={Uri.EscapeDataString(recording.SnapshotUtc.ToUniversalTime().ToString("O"))}&lastSequence={recording.LastSequence}&offset={offset}&limit=5000"+(recording.Origin=="STREAM"?$"&installationId={Uri.EscapeDataString(recording.InstallationId)}":"")+(cursor is null?"":$"&cursor={Uri.EscapeDataString(cursor)}");
var page=await _client.SendAsync(parameters,null,token);var result=new List<ReplayEvent>();foreach(var row in page.GetProperty("events").EnumerateArray()){
// STREAM rows are parsed as stream events; any other origin is parsed as a collector bar for this
// instrument.
var item=recording.Origin=="STREAM"?MarketCloudSync.StreamEvent(row):MarketCloudSync.CollectorBar(row,instrument);
if(item.Kind is ReplayEventKind.None or ReplayEventKind.Trading or ReplayEventKind.Portfolio||item.Trading is not null||item.Portfolio is not null)throw new InvalidDataException("Cloud recording contains a non-market event.");
var key=instrument.StableKey;
// COLLECTOR events become available 5 seconds after their bar timestamp, which relies on the
// parsed item carrying a Bar. Each nested payload gets the same stable key as the event.
result.Add(item with{InstrumentKey=key,Ingress=null,IsContext=false,AvailableAtUtc=recording.Origin=="COLLECTOR"?item.Bar!.TimestampUtc.AddSeconds(5):item.AvailableAtUtc,Quote=item.Quote is null?null:item.Quote with{InstrumentKey=key},Bar=item.Bar is null?null:item.Bar with{InstrumentKey=key},Trade=item.Trade is null?null:item.Trade with{InstrumentKey=key},Depth=item.Depth is null?null:item.Depth with{InstrumentKey=key},HistoricalBar=item.HistoricalBar is null?null:item.HistoricalBar with{InstrumentKey=key},DailyBar=item.DailyBar is null?null:item.DailyBar with{InstrumentKey=key}});}
// A page must hold 1..5000 events and must not overrun count. A null nextOffset requires the page
// to end exactly at count; otherwise nextOffset must equal offset plus the rows read. For example,
// offset 10000 with 2000 rows needs null when count is 12000, and 12000 when count is 15000.
var next=page.GetProperty("nextOffset");if(result.Count<1||result.Count>5_000||offset+result.Count>count||(next.ValueKind==JsonValueKind.Null?offset+result.Count!=count:next.GetInt64()!=offset+result.Count))throw new InvalidDataException("Cloud page was truncated or has an invalid continuation.");
// A cursor that repeats the incoming one is rejected, so the caller cannot be sent back to the
// same page. A cursor longer than 4096 characters is also rejected.
string? nextCursor=page.TryGetProperty("nextCursor",out var c)&&c.ValueKind==JsonValueKind.String?c.GetString():null;if(nextCursor is not null&&(nextCursor.Length>4096||nextCursor==cursor))throw new InvalidDataException("Invalid cloud cursor.");
return (result,nextCursor);}
 /// <summary>
 /// EnumeratorCancellation lets a token passed through WithCancellation reach this method.
 /// </summary>
 public async IAsyncEnumerable<ReplayEvent> ReadAsync(CloudMarketRecording recording,ResolvedInstrument instrument,IProgress<long>? progress,[EnumeratorCancellation]CancellationToken token)
{if(instrument.ConId!=recording.ConId)throw new InvalidDataException("The cloud recording belongs to another contract.");if(!long.TryParse(recording.EventCount,out var count)||count<1||count>5_000_000)throw new InvalidDataException("The cloud recording exceeds the supported download size.");
string relativeQuery=$"/api/v2/market-recordings?mode=events&origin={recording.Origin}&date={recording.Date:yyyy-MM-dd}&conId={recording.ConId}&sourceId={Uri.EscapeDataString(recording.SourceId)}&snapshotUtc={Uri.EscapeDataString(recording.SnapshotUtc.ToUniversalTime().ToString("O"))}&lastSequence={recording.LastSequence}"+(recording.Origin=="STREAM"?$"&installationId={Uri.EscapeDataString(recording.InstallationId)}":"");
// A null offset ends the loop, and received counts rows across all pages.
int? offset=0;long received=0;
while(offset is not null)
{var page=await _client.SendAsync(relativeQuery+$"&offset={offset}",null,token);
var events=page.GetProperty("events");
foreach(JsonElement row in events.EnumerateArray())
{token.ThrowIfCancellationRequested();if(++received>count)throw new InvalidDataException("The cloud recording changed during download. Refresh the catalogue.");
var item=recording.Origin=="STREAM"?MarketCloudSync.StreamEvent(row):MarketCloudSync.CollectorBar(row,instrument);
if(item.Kind is ReplayEventKind.None or ReplayEventKind.Trading or ReplayEventKind.Portfolio||item.Trading is not null||item.Portfolio is not null)throw new InvalidDataException("The cloud recording contains a non-market event.");
var key=instrument.StableKey;
yield return item with{InstrumentKey=key,Ingress=null,IsContext=false,
AvailableAtUtc=recording.Origin=="COLLECTOR"?item.Bar!.TimestampUtc.AddSeconds(5):item.AvailableAtUtc,
Quote=item.Quote is null?null:item.Quote with{InstrumentKey=key},Bar=item.Bar is null?null:item.Bar with{InstrumentKey=key},Trade=item.Trade is null?null:item.Trade with{InstrumentKey=key},Depth=item.Depth is null?null:item.Depth with{InstrumentKey=key},HistoricalBar=item.HistoricalBar is null?null:item.HistoricalBar with{InstrumentKey=key},DailyBar=item.DailyBar is null?null:item.DailyBar with{InstrumentKey=key}};
}
// Progress is reported once per page, as the running total of rows.
progress?.Report(received);var next=page.GetProperty("nextOffset");
int? parsedNext=next.ValueKind==JsonValueKind.Null?null:next.GetInt32();
// This check runs only while nextOffset is present: the page must hold 1..500 rows and the next
// offset must follow directly. For example, offset 0 with 500 rows needs nextOffset 500.
if(parsedNext is int nextValue&&(events.GetArrayLength() is <1 or >500||nextValue!=offset+events.GetArrayLength()))throw new InvalidDataException("Invalid cloud pagination.");offset=parsedNext;
}
// The final page has no continuation check, so the exact total is enforced here.
if(received!=count)throw new InvalidDataException("The cloud recording changed during download. Refresh the catalogue.");}
}
