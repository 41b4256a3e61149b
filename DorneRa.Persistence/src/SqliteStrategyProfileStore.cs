/*
 * Keeps strategy profiles in a SQLite file, one row per profile holding its hex id, upper-cased
 * name key, revision and JSON payload. Each public write opens a fresh connection through Open,
 * which creates the schema in an empty file and checks the version row, and disposes it before
 * returning. Saves and deletes match the id, revision and exact stored payload, so a stale copy
 * fails instead of overwriting. Cloud puts overwrite by id and rename on name clashes, and library
 * imports read another file read-only and insert renamed copies with new ids. Encode and Decode
 * are the single path between profiles and stored or compared text.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorneRa.Domain;
using DorneRa.Application.Services;
namespace DorneRa.Persistence;
/// <summary>
/// Disallowing unmapped members makes any JSON property without a matching member fail
/// deserialization. MaxBytes caps payloads and documents at 1,000,000 bytes.
/// </summary>
public sealed class SqliteStrategyProfileStore{public const string FileName="strategy-profiles.sqlite";internal static readonly JsonSerializerOptions Json=new(){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,WriteIndented=true,MaxDepth=32};private const int MaxBytes=1_000_000;
public SqliteStrategyProfileStore(string path){Path=System.IO.Path.GetFullPath(path);}public string Path{get;}
/// <summary>
/// Pooling is off, so disposing a connection closes the file rather than parking it in a pool.
/// Tables are created only when the file has no user tables at all, so a file that has other tables
/// but no strategy_profile_info is never changed and fails the version query instead.
/// </summary>
private async Task<SqliteConnection> Open(CancellationToken token){System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path,Pooling=false}.ToString());try{await connection.OpenAsync(token);using var tx=connection.BeginTransaction();using var command=connection.CreateCommand();command.Transaction=tx;command.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";var empty=Convert.ToInt32(await command.ExecuteScalarAsync(token))==0;if(empty){command.CommandText="CREATE TABLE IF NOT EXISTS strategy_profile_info(version INTEGER NOT NULL); INSERT INTO strategy_profile_info SELECT 1 WHERE NOT EXISTS(SELECT 1 FROM strategy_profile_info); CREATE TABLE IF NOT EXISTS strategy_profiles(id TEXT PRIMARY KEY,name_key TEXT NOT NULL UNIQUE,revision INTEGER NOT NULL,payload TEXT NOT NULL);";await command.ExecuteNonQueryAsync(token);}
// The version check requires exactly one info row, with value 1. On any failure the catch disposes
// the connection, so callers only ever receive an open, checked connection and must dispose it
// themselves.
command.CommandText="SELECT CASE WHEN COUNT(*)=1 AND MIN(version)=1 THEN 1 ELSE 0 END FROM strategy_profile_info";if(Convert.ToInt32(await command.ExecuteScalarAsync(token))!=1)throw new InvalidDataException("Unsupported strategy profile library version.");token.ThrowIfCancellationRequested();tx.Commit();return connection;}
catch{await connection.DisposeAsync();throw;}}
/// <summary>
/// A missing file yields an empty list without creating it. Listing goes through the read-only
/// InspectAsync, so it never creates a schema.
/// </summary>
public async Task<IReadOnlyList<StrategyProfile>> ListAsync(CancellationToken token=default){if(!System.IO.File.Exists(Path))return Array.Empty<StrategyProfile>();return await InspectAsync(Path,token);}
/// <summary>
/// The payload length is measured as a blob, which gives UTF-8 bytes. Each row is rejected before
/// decoding if it is the 1001st row or larger than MaxBytes. After decoding, the id, upper-cased
/// name and revision must equal the index columns and be unique across rows. For example, a row
/// keyed "ALPHA" whose payload name is "Beta" throws.
/// </summary>
private static async Task<IReadOnlyList<StrategyProfile>> Read(SqliteConnection connection,CancellationToken token){using var command=connection.CreateCommand();command.CommandText="SELECT id,name_key,revision,length(CAST(payload AS BLOB)),payload FROM strategy_profiles ORDER BY name_key";await using var reader=await command.ExecuteReaderAsync(token);var result=new List<StrategyProfile>();var ids=new HashSet<Guid>();var names=new HashSet<string>(StringComparer.Ordinal);while(await reader.ReadAsync(token)){if(result.Count>=1000||reader.GetInt64(3)>MaxBytes)throw new InvalidDataException("Strategy profile library exceeds its supported bounds.");var profile=Decode(reader.GetString(4));if(!ids.Add(profile.Id)||!names.Add(profile.Name.ToUpperInvariant())||profile.Id.ToString("N")!=reader.GetString(0)||profile.Name.ToUpperInvariant()!=reader.GetString(1)||profile.Revision!=reader.GetInt64(2))throw new InvalidDataException("Strategy profile index and payload differ.");result.Add(profile);}return result;}
/// <summary>
/// Settings go through a JSON round trip, giving a separate copy that is then validated. The
/// expected profile is re-decoded so that Encode(expected) below reproduces the stored payload
/// text. A new profile gets a fresh id and revision 1, while an update keeps the id and adds one,
/// with checked overflow. The 1000-row limit applies only to inserts.
/// </summary>
public async Task<StrategyProfile> SaveAsync(string name,StrategyProfileSettings settings,StrategyProfile? expected=null,CancellationToken token=default){name=StrategyProfileContract.Name(name);settings=JsonSerializer.Deserialize<StrategyProfileSettings>(JsonSerializer.Serialize(settings),Json)!;StrategyProfileContract.Validate(settings);if(expected!=null)expected=Decode(Encode(expected));var profile=new StrategyProfile(expected?.Id??Guid.NewGuid(),name,checked((expected?.Revision??0)+1),DateTimeOffset.UtcNow,settings,StrategyProfileContract.Sha256(settings));var payload=Encode(profile);var connection=await Open(token);try{using var tx=connection.BeginTransaction();using var command=connection.CreateCommand();command.Transaction=tx;command.CommandText="SELECT COUNT(*) FROM strategy_profiles";if(expected==null&&Convert.ToInt64(await command.ExecuteScalarAsync(token))>=1_000)throw new InvalidOperationException("The library already contains 1000 strategy profiles.");
// The update must match id, revision and the exact stored payload text. Any concurrent edit, cloud
// merge or delete leaves zero rows affected, and the row-count check below turns that into a reload error.
command.CommandText=expected==null?"INSERT INTO strategy_profiles(id,name_key,revision,payload) VALUES($id,$name,$revision,$payload)":"UPDATE strategy_profiles SET name_key=$name,revision=$revision,payload=$payload WHERE id=$id AND revision=$expected AND payload=$before";command.Parameters.AddWithValue("$id",profile.Id.ToString("N"));command.Parameters.AddWithValue("$name",name.ToUpperInvariant());command.Parameters.AddWithValue("$revision",profile.Revision);command.Parameters.AddWithValue("$payload",payload);if(expected!=null){command.Parameters.AddWithValue("$expected",expected.Revision);command.Parameters.AddWithValue("$before",Encode(expected));}
// SQLite result code 19 is a constraint violation, here the unique name_key or id. Returning or
// throwing without Commit disposes the transaction uncommitted, so nothing is written, and this
// includes a cancellation just before commit.
try{if(await command.ExecuteNonQueryAsync(token)!=1)throw new InvalidOperationException("This profile changed or was removed. Reload it before saving.");}catch(SqliteException ex)when(ex.SqliteErrorCode==19){throw new InvalidOperationException("A profile already uses this name. Choose another name or update the selected revision.",ex);}token.ThrowIfCancellationRequested();tx.Commit();return profile;}finally{await connection.DisposeAsync();}}
/// <summary>
/// A single DELETE needs no explicit transaction. It needs the same id, revision and payload match
/// as an update, so a changed or already removed row raises the reload error.
/// </summary>
public async Task DeleteAsync(StrategyProfile expected,CancellationToken token=default){expected=Decode(Encode(expected));var connection=await Open(token);try{using var command=connection.CreateCommand();command.CommandText="DELETE FROM strategy_profiles WHERE id=$id AND revision=$revision AND payload=$payload";command.Parameters.AddWithValue("$id",expected.Id.ToString("N"));command.Parameters.AddWithValue("$revision",expected.Revision);command.Parameters.AddWithValue("$payload",Encode(expected));if(await command.ExecuteNonQueryAsync(token)!=1)throw new InvalidOperationException("This profile changed or was removed. Reload it before deleting.");}finally{await connection.DisposeAsync();}}
/// <summary>
/// Any revision carried by the received profile is ignored. The local revision becomes the stored
/// one plus one, or 1 for an unknown id, and only unknown ids count against the limit. Names of all
/// other rows are collected, and a clash adds a suffix starting at 2 on a base cut to 72
/// characters. For example, if "Trend" and "Trend (2)" are taken, the result is "Trend (3)".
/// </summary>
public async Task<StrategyProfile> PutFromCloudAsync(StrategyProfile received,CancellationToken token=default){received=Decode(Encode(received));var connection=await Open(token);try{using var tx=connection.BeginTransaction();using var command=connection.CreateCommand();command.Transaction=tx;command.CommandText="SELECT revision FROM strategy_profiles WHERE id=$id";command.Parameters.AddWithValue("$id",received.Id.ToString("N"));var existing=await command.ExecuteScalarAsync(token) is long value?value:(long?)null;command.CommandText="SELECT COUNT(*) FROM strategy_profiles";if(existing==null&&Convert.ToInt64(await command.ExecuteScalarAsync(token))>=1_000)throw new InvalidOperationException("The library already contains 1000 strategy profiles.");command.CommandText="SELECT name_key FROM strategy_profiles WHERE id<>$id";var names=new HashSet<string>(StringComparer.Ordinal);await using(var reader=await command.ExecuteReaderAsync(token))while(await reader.ReadAsync(token))names.Add(reader.GetString(0));var name=received.Name;for(int suffix=2;names.Contains(name.ToUpperInvariant());suffix++)name=StrategyProfileContract.Name($"{received.Name[..Math.Min(received.Name.Length,72)]} ({suffix})");
// The $id parameter added for the first query is reused. The update has no revision or payload
// condition, so the cloud copy replaces whatever is stored locally. The returned profile carries
// the local name and revision, not the received ones.
var profile=received with{Name=name,Revision=(existing??0)+1};command.CommandText=existing==null?"INSERT INTO strategy_profiles(id,name_key,revision,payload) VALUES($id,$name,$revision,$payload)":"UPDATE strategy_profiles SET name_key=$name,revision=$revision,payload=$payload WHERE id=$id";command.Parameters.AddWithValue("$name",name.ToUpperInvariant());command.Parameters.AddWithValue("$revision",profile.Revision);command.Parameters.AddWithValue("$payload",Encode(profile));await command.ExecuteNonQueryAsync(token);token.ThrowIfCancellationRequested();tx.Commit();return profile;}finally{await connection.DisposeAsync();}}
/// <summary>
/// A missing file is a no-op, and deleting an id that is not stored affects zero rows without
/// error.
/// </summary>
public async Task RemoveFromCloudAsync(Guid id,CancellationToken token=default){if(!System.IO.File.Exists(Path))return;var connection=await Open(token);try{using var command=connection.CreateCommand();command.CommandText="DELETE FROM strategy_profiles WHERE id=$id";command.Parameters.AddWithValue("$id",id.ToString("N"));await command.ExecuteNonQueryAsync(token);}finally{await connection.DisposeAsync();}}
/// <summary>
/// The profile is normalized through Encode and Decode first. The callback writes a schema-1
/// document to the temporary file and reads it back through ReadDocumentAsync, so a document that
/// would not import throws inside the callback.
/// </summary>
public async Task ExportAsync(StrategyProfile profile,string destination,CancellationToken token=default){var stable=Decode(Encode(profile));await AtomicFileExport.PublishAsync(destination,async(temporary,ct)=>{await using(var output=System.IO.File.Create(temporary))await JsonSerializer.SerializeAsync(output,new StrategyProfileDocument(1,stable),Json,ct);await ReadDocumentAsync(temporary,ct);},[Path],false,token);}
/// <summary>
/// The size is checked on the path and again on the opened stream, since the file can change
/// between the two.
/// </summary>
public static async Task<StrategyProfile> ReadDocumentAsync(string path,CancellationToken token=default){if(new System.IO.FileInfo(path).Length>MaxBytes)throw new InvalidDataException("Strategy profile document exceeds 1 MB.");await using var input=System.IO.File.OpenRead(path);if(input.Length>MaxBytes)throw new InvalidDataException("Strategy profile document exceeds 1 MB.");
// Exactly the opened length is read, and any further byte means the file grew during the read.
var bytes=new byte[checked((int)input.Length)];await input.ReadExactlyAsync(bytes,token);if(input.ReadByte()!=-1)throw new IOException("The profile document changed while reading it.");
// Only schema 1 with a non-null profile is accepted, and the profile is validated before it is
// returned.
var document=JsonSerializer.Deserialize<StrategyProfileDocument>(bytes,Json)??throw new InvalidDataException("Missing strategy profile document.");if(document.Schema!=1||document.Profile==null)throw new InvalidDataException("Unsupported strategy profile document.");StrategyProfileContract.Validate(document.Profile);return document.Profile;}
/// <summary>
/// Only the document's settings are used. Its id, name and revision are dropped, and the settings
/// are saved as a new profile under the given name.
/// </summary>
public async Task<StrategyProfile> ImportAsync(string source,string name,CancellationToken token=default){var document=await ReadDocumentAsync(source,token);return await SaveAsync(name,document.Settings,token:token);}
/// <summary>
/// The source goes through the same path check used for export destinations, with this store's
/// path. The whole source library is read and validated before this store is opened.
/// </summary>
public async Task<IReadOnlyList<StrategyProfile>> ImportLibraryAsync(string source,CancellationToken token=default){AtomicFileExport.ValidateDestination(source,[Path]);var imported=await InspectAsync(source,token);var connection=await Open(token);try{using var tx=connection.BeginTransaction();using var existingCommand=connection.CreateCommand();existingCommand.Transaction=tx;existingCommand.CommandText="SELECT name_key FROM strategy_profiles";
// The limit counts existing rows plus every imported profile, before any renaming. For example,
// 990 existing rows plus 11 imports throws.
var names=new HashSet<string>(StringComparer.Ordinal);await using(var reader=await existingCommand.ExecuteReaderAsync(token))while(await reader.ReadAsync(token))names.Add(reader.GetString(0));if(names.Count+imported.Count>1000)throw new InvalidOperationException("Import would exceed the 1000-profile limit.");
// Names are added to the set as they are used, so imports clash with each other as well as with
// existing rows. "Alpha" becomes "Alpha (imported 1)", then "(imported 2)", on a base cut to 60
// characters. Every copy gets a new id, revision 1 and the current time, all in one transaction.
var result=new List<StrategyProfile>();foreach(var item in imported){token.ThrowIfCancellationRequested();var name=item.Name;for(int suffix=1;!names.Add(name.ToUpperInvariant());suffix++)name=item.Name[..Math.Min(item.Name.Length,60)]+$" (imported {suffix})";var profile=item with{Id=Guid.NewGuid(),Name=name,Revision=1,UpdatedUtc=DateTimeOffset.UtcNow};using var command=connection.CreateCommand();command.Transaction=tx;command.CommandText="INSERT INTO strategy_profiles(id,name_key,revision,payload) VALUES($id,$name,1,$payload)";command.Parameters.AddWithValue("$id",profile.Id.ToString("N"));command.Parameters.AddWithValue("$name",name.ToUpperInvariant());command.Parameters.AddWithValue("$payload",Encode(profile));await command.ExecuteNonQueryAsync(token);result.Add(profile);}token.ThrowIfCancellationRequested();tx.Commit();return result;}finally{await connection.DisposeAsync();}}
/// <summary>
/// The file is opened read-only and must pass integrity_check, whose first result row is "ok" when
/// the file is sound, and then the version check, before Read decodes it.
/// </summary>
public static async Task<IReadOnlyList<StrategyProfile>> InspectAsync(string path,CancellationToken token=default){var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());try{await connection.OpenAsync(token);using var command=connection.CreateCommand();command.CommandText="PRAGMA integrity_check";if(!string.Equals(Convert.ToString(await command.ExecuteScalarAsync(token)),"ok",StringComparison.Ordinal))throw new InvalidDataException("Strategy profile database failed integrity_check.");command.CommandText="SELECT CASE WHEN COUNT(*)=1 AND MIN(version)=1 THEN 1 ELSE 0 END FROM strategy_profile_info";if(Convert.ToInt32(await command.ExecuteScalarAsync(token))!=1)throw new InvalidDataException("Unsupported strategy profile library version.");return await Read(connection,token);}finally{await connection.DisposeAsync();}}
/// <summary>
/// Encode measures UTF-8 bytes, not characters, against MaxBytes. Decode validates every profile it
/// returns, so a round trip both copies and checks a profile.
/// </summary>
internal static string Encode(StrategyProfile p){var payload=JsonSerializer.Serialize(p,Json);if(System.Text.Encoding.UTF8.GetByteCount(payload)>MaxBytes)throw new InvalidDataException("Strategy profile exceeds 1 MB.");return payload;}internal static StrategyProfile Decode(string payload){var v=JsonSerializer.Deserialize<StrategyProfile>(payload,Json)??throw new InvalidDataException("Missing strategy profile.");StrategyProfileContract.Validate(v);return v;}}
