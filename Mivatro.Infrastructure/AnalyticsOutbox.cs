/*
 * Keeps analytics events in a SQLite outbox and hands them out one at a time for delivery,
 * encrypting payloads and metadata values through the protector. WriteBatch writes events,
 * once-only markers and metadata in one transaction. TakeReady prunes, then returns the oldest due
 * event whose dependency is no longer pending, and can claim it so pruning skips it. Finish moves
 * an event into receipts with its hash and status, so inserting the same id again does nothing.
 * Every public member locks the same gate around one connection, and diagnostics are sent only
 * after a commit.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace Mivatro.Infrastructure;
public sealed class AnalyticsOutbox:IDisposable
{
    readonly SqliteConnection _db;
    readonly IAnalyticsPayloadProtector _protector;
    readonly AnalyticsOutboxOptions _options;
    private readonly Action<string,string> _diagnostic;
    /// <summary>
    /// Set when TakeReady claims an event. Prune leaves this id out of expiry and capacity eviction
    /// until ReleaseClaim clears it.
    /// </summary>
    string? _inFlightId;
    readonly object _gate=new();
    public AnalyticsOutbox(string path, AnalyticsOutboxOptions options, IAnalyticsPayloadProtector protector, Action<string, string>? diagnostic = null)
    {
        // The no-op default lets the rest of the class call the diagnostic without checking for
        // null.
        _options=options;_protector=protector;_diagnostic=diagnostic??((_,_)=>{});
        if(path is not null) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A null path gives an in-memory database. With pooling off, Dispose really closes the
        // file.
        _db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path??":memory:",Pooling=false,DefaultTimeout=1}.ToString());
        // If opening or creating the schema throws, the connection is disposed before the
        // exception is rethrown.
        try
        {
            _db.Open();
            using var command=_db.CreateCommand();
            // seq records insertion order, which both the ready query and capacity eviction use.
            // The events_ready index serves the next_attempt filter.
            command.CommandText=@"PRAGMA journal_mode=WAL;
PRAGMA synchronous=FULL;
PRAGMA busy_timeout=1000;
PRAGMA wal_autocheckpoint=128;
PRAGMA journal_size_limit=1048576;
CREATE TABLE IF NOT EXISTS events(
  seq INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT NOT NULL UNIQUE, payload BLOB NOT NULL,
  hash TEXT NOT NULL, bytes INTEGER NOT NULL, occurred INTEGER NOT NULL,
  epoch TEXT NOT NULL, dependency TEXT NULL, identify INTEGER NOT NULL,
  attempts INTEGER NOT NULL DEFAULT 0, next_attempt INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS events_ready ON events(next_attempt,seq);
CREATE TABLE IF NOT EXISTS once_marks(key TEXT PRIMARY KEY,event_id TEXT NOT NULL,status TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS receipts(id TEXT PRIMARY KEY,hash TEXT NOT NULL,status TEXT NOT NULL,occurred INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS metadata(key TEXT PRIMARY KEY,value BLOB NOT NULL);";
            command.ExecuteNonQuery();
        }catch{_db.Dispose();throw;}
    }
    /// <summary>
    /// Null values become DBNull. The caller must dispose the returned command.
    /// </summary>
    SqliteCommand Command(string sql,SqliteTransaction? tx=null,params (string,object?)[] values)
    {var c=_db.CreateCommand();c.Transaction=tx;c.CommandText=sql;foreach(var(k,v)in values)c.Parameters.AddWithValue(k,v??DBNull.Value);return c;}

    /// <summary>
    /// A value that fails to decrypt is deleted and reported as metadata_decrypt_failed, so later
    /// reads just return null.
    /// </summary>
    public string? ReadMetadata(string key){lock(_gate){using var command=Command("SELECT value FROM metadata WHERE key=$key",null,("$key",key));var bytes=command.ExecuteScalar()as byte[];if(bytes is null)return null;try{return Encoding.UTF8.GetString(_protector.Unprotect(bytes));}catch(System.Security.Cryptography.CryptographicException){using var delete=Command("DELETE FROM metadata WHERE key=$key",null,("$key",key));delete.ExecuteNonQuery();_diagnostic("metadata_decrypt_failed",null!);return null;}}}
    public void SetMetadata(string key,string value){lock(_gate){using var transaction=_db.BeginTransaction();SetMetadata(transaction,key,value);transaction.Commit();}}
    /// <summary>
    /// Upserts the protected UTF-8 bytes inside the caller's transaction.
    /// </summary>
    void SetMetadata(SqliteTransaction tx,string key,string value)
    {
        using var command=Command("INSERT INTO metadata(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value",tx,("$key",key),("$value",_protector.Protect(Encoding.UTF8.GetBytes(value))));
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns how many event rows were newly inserted. An exception anywhere, including an id
    /// conflict, disposes the transaction uncommitted and rolls back the whole batch. The fault
    /// callback marks stages between steps.
    /// </summary>
    public int WriteBatch(IReadOnlyList<AnalyticsOutboxWrite> writes,long now,Action<string>? fault=null)
    {
        lock(_gate){using var tx=_db.BeginTransaction();var notifications=new List<(string,string)>();int inserted=0;
            foreach(var write in writes)
            {
                fault?.Invoke("before_event");
                // With a OnceKey and no OnceEvent, an existing marker skips the item entirely, but
                // ConsumeMetadataKey is still deleted.
                if(write.OnceKey is not null&&write.OnceEvent is null)
                {
                using var exists=Command("SELECT 1 FROM once_marks WHERE key=$key",tx,("$key",write.OnceKey));
                if(exists.ExecuteScalar()is not null)
                {
                    if(write.ConsumeMetadataKey is not null)
                    {
                        using var consume=Command("DELETE FROM metadata WHERE key=$key",tx,("$key",write.ConsumeMetadataKey));
                        consume.ExecuteNonQuery();
                    }
                    continue;
                }
                }
                inserted += Insert(tx, write.Item);
                fault?.Invoke("after_event");
                // The marker's event_id is OnceEvent's id if given, else the item's; Finish later
                // updates the status through it. OnceEvent is inserted only when INSERT OR IGNORE
                // actually added the key.
                if(write.OnceKey is not null){var marker=write.OnceEvent??write.Item;using var once=Command("INSERT OR IGNORE INTO once_marks(key,event_id,status) VALUES($key,$id,'pending')",tx,("$key",write.OnceKey),("$id",marker.EventId));if(once.ExecuteNonQuery()==1&&write.OnceEvent is not null)inserted+=Insert(tx,marker);fault?.Invoke("after_mark");}
                if(write.MetadataKey is not null&&write.MetadataValue is not null)SetMetadata(tx,write.MetadataKey,write.MetadataValue);
                if(write.ConsumeMetadataKey is not null)
                {
                    using var consume=Command("DELETE FROM metadata WHERE key=$key",tx,("$key",write.ConsumeMetadataKey));
                    consume.ExecuteNonQuery();
                }
            }
            // Pruning shares the batch's transaction. Diagnostics go out only after the commit.
            Prune(tx,now,notifications);tx.Commit();Notify(notifications);fault?.Invoke("after_commit");return inserted;}
    }
    /// <summary>
    /// Hashes the UTF-8 JSON with SHA-256. If the id already exists in events or receipts, the same
    /// hash returns 0 and a different hash throws. So resending an event that was already accepted
    /// is a no-op.
    /// </summary>
    int Insert(SqliteTransaction tx,AnalyticsOutboxItem item)
    {
        var bytes=Encoding.UTF8.GetBytes(item.Json);var hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        using(var existing=Command("SELECT hash FROM events WHERE id=$id UNION ALL SELECT hash FROM receipts WHERE id=$id",tx,("$id",item.EventId)))
            if(existing.ExecuteScalar() is string current){if(!string.Equals(current,hash,StringComparison.Ordinal))throw new InvalidOperationException("analytics_event_id_conflict");return 0;}
        using var command=Command(@"INSERT INTO events(id,payload,hash,bytes,occurred,epoch,dependency,identify,attempts,next_attempt)
VALUES($id,$payload,$hash,$bytes,$occurred,$epoch,$dependency,$identify,$attempts,$next)",tx,
            ("$id",item.EventId),("$payload",_protector.Protect(bytes)),("$hash",hash),("$bytes",bytes.Length),("$occurred",item.OccurredMs),("$epoch",item.Epoch),
            ("$dependency",item.Dependency),("$identify",item.IsIdentify?1:0),("$attempts",item.Attempts),("$next",item.NextAttemptMs));
        return command.ExecuteNonQuery();
    }
    /// <summary>
    /// The cutoff is now minus Retention. For example, now=1,000,000 with a 600,000 ms retention
    /// abandons events that occurred before 400,000, as well as any with attempts at or over
    /// MaximumAttempts.
    /// </summary>
    void Prune(SqliteTransaction tx,long now,List<(string Reason,string Id)> notifications)
    {
        var expired=new List<string>();
        using(var command=Command("SELECT id FROM events WHERE (occurred < $old OR attempts >= $max) AND ($flight IS NULL OR id != $flight)",tx,("$old",now-(long)_options.Retention.TotalMilliseconds),("$max",_options.MaximumAttempts),("$flight",_inFlightId)))
        using(var reader=command.ExecuteReader())while(reader.Read())expired.Add(reader.GetString(0));
        foreach(var id in expired)Finish(tx,id,"abandoned","expired_or_exhausted",notifications);
        // Counts and payload bytes are measured after expiry. bytes is the unencrypted UTF-8
        // length.
        long count,bytes;using(var measure=Command("SELECT COUNT(*),COALESCE(SUM(bytes),0) FROM events",tx))using(var reader=measure.ExecuteReader()){reader.Read();count=reader.GetInt64(0);bytes=reader.GetInt64(1);}
        // Evicts the oldest by seq until both limits hold. It stops early if only the claimed
        // event is left.
        while(count>_options.MaximumCount||bytes>_options.MaximumBytes)
        {
            string id;long size;
            using(var oldest=Command("SELECT id,bytes FROM events WHERE $flight IS NULL OR id != $flight ORDER BY seq LIMIT 1",tx,("$flight",_inFlightId)))using(var reader=oldest.ExecuteReader()){if(!reader.Read())break;id=reader.GetString(0);size=reader.GetInt64(1);}
            Finish(tx,id,"abandoned","capacity",notifications);count--;bytes-=size;
        }
        // Old receipts are kept while a pending event still names them as its dependency.
        using var receipts=Command("DELETE FROM receipts WHERE occurred < $old AND id NOT IN (SELECT dependency FROM events WHERE dependency IS NOT NULL)",tx,("$old",now-(long)_options.Retention.TotalMilliseconds));receipts.ExecuteNonQuery();
    }
    /// <summary>
    /// Prunes in its own transaction first. It then picks an event that is due and whose dependency
    /// is no longer in events, putting lastFailed after the others and breaking ties by seq.
    /// </summary>
    public AnalyticsOutboxItem? TakeReady(long now,string? lastFailed=null,bool claim=false)
    {lock(_gate){
            var notifications=new List<(string,string)>();
            using(var tx=_db.BeginTransaction()){Prune(tx,now,notifications);tx.Commit();}Notify(notifications);
        using var c=Command(@"SELECT id,payload,occurred,epoch,dependency,identify,attempts,next_attempt FROM events e
WHERE next_attempt <= $now AND (dependency IS NULL OR NOT EXISTS(SELECT 1 FROM events d WHERE d.id=e.dependency))
ORDER BY CASE WHEN id=$failed THEN 1 ELSE 0 END,seq LIMIT 1",null,("$now",now),("$failed",lastFailed));
        AnalyticsOutboxItem? item=null;string? corrupt=null;
        using(var reader=c.ExecuteReader()){if(reader.Read()){try{item=new AnalyticsOutboxItem(reader.GetString(0),Encoding.UTF8.GetString(_protector.Unprotect((byte[])reader[1])),reader.GetInt64(2),reader.GetString(3),reader.IsDBNull(4)?null:reader.GetString(4),reader.GetInt64(5)!=0,reader.GetInt32(6),reader.GetInt64(7));}catch(System.Security.Cryptography.CryptographicException){corrupt=reader.GetString(0);}}}
        // An undecryptable row is abandoned as decrypt_failed, and this call returns null. The
        // gate lock is re-entrant, so the nested Finish does not block.
        if(corrupt!=null)Finish(corrupt,false,"decrypt_failed");
        // Claiming counts an attempt and shields the event from Prune.
        if(item is not null && claim){AttemptStarted(item.EventId);_inFlightId=item.EventId;}
        return item;
    }}
    /// <summary>
    /// Prune abandons the event once this count reaches MaximumAttempts.
    /// </summary>
    public void AttemptStarted(string id){lock(_gate){using var c=Command("UPDATE events SET attempts=attempts+1 WHERE id=$id",null,("$id",id));c.ExecuteNonQuery();}}
    public void ReleaseClaim(){lock(_gate)_inFlightId=null;}
    /// <summary>
    /// Stores the new due time and the serialized scheduler state in one transaction, so they
    /// commit together.
    /// </summary>
    public void Retry(string id,long nextAttempt,long cooldown,string? lastFailed){lock(_gate){using var tx=_db.BeginTransaction();using var c=Command("UPDATE events SET next_attempt=$next WHERE id=$id",tx,("$next",nextAttempt),("$id",id));c.ExecuteNonQuery();SetMetadata(tx,"scheduler",JsonSerializer.Serialize(new AnalyticsSchedulerState(cooldown,lastFailed)));tx.Commit();}}
    /// <summary>
    /// Success records http_accepted; otherwise the receipt is abandoned with the reason.
    /// </summary>
    public void Finish(string id,bool success,string reason="http_rejected")
    {lock(_gate){var notifications=new List<(string,string)>();using var tx=_db.BeginTransaction();Finish(tx,id,success?"http_accepted":"abandoned",reason,notifications);tx.Commit();Notify(notifications);}}
    void Notify(List<(string Reason,string Id)> notifications){foreach((string reason,string id)in notifications)_diagnostic(reason,id);}
    void Finish(SqliteTransaction tx,string id,string status,string reason,List<(string Reason,string Id)> notifications)
    {
        // Checks the identify flag before the row is deleted, so an abandoned identify event also
        // reports identity_link_unconfirmed.
        if(status=="abandoned")
            using(var identify=Command("SELECT identify FROM events WHERE id=$id",tx,("$id",id)))
                if(identify.ExecuteScalar()is long v&&v!=0)notifications.Add(("identity_link_unconfirmed",id));
        // Copies from events, so an id that is not pending leaves receipts unchanged.
        using(var move=Command("INSERT OR REPLACE INTO receipts(id,hash,status,occurred) SELECT id,hash,$status,occurred FROM events WHERE id=$id",tx,("$status",status),("$id",id)))move.ExecuteNonQuery();
        using(var markCommand=Command("UPDATE once_marks SET status=$status WHERE event_id=$id",tx,("$status",status),("$id",id)))markCommand.ExecuteNonQuery();
        // The abandonment reason is reported only if a row was really removed.
        using(var delete=Command("DELETE FROM events WHERE id=$id",tx,("$id",id)))if(delete.ExecuteNonQuery()>0&&status=="abandoned")notifications.Add((reason,id));
    }
    /// <summary>
    /// Returns null when no marker exists; otherwise pending, http_accepted or abandoned.
    /// </summary>
    public string?OnceStatus(string key){lock(_gate){using var c=Command("SELECT status FROM once_marks WHERE key=$key",null,("$key",key));return c.ExecuteScalar()as string;}}
    /// <summary>
    /// Counts only pending events, not receipts.
    /// </summary>
    public long Count{get{lock(_gate){using var c=Command("SELECT COUNT(*) FROM events");return(long)c.ExecuteScalar()!;}}}
    /// <summary>
    /// Folds the WAL back into the database file. The connection is disposed even if the checkpoint
    /// fails.
    /// </summary>
    public void Dispose(){lock(_gate){try{using var c=Command("PRAGMA wal_checkpoint(TRUNCATE)");c.ExecuteNonQuery();}finally{_db.Dispose();}}}
}
