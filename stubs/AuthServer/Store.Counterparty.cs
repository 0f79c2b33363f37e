// Stand-in for the authorization server: the in-memory state of counterparties, their contacts and
// the access log that the stand-in records from the calls it serves.
using System.Collections.Concurrent;
using AuthServer.Contracts;

namespace AuthServer;

/// <summary>
/// One recorded call: the entry as AccessLogService returns it, the exact time it was recorded
/// (the entry itself carries unix seconds) and its order of recording.
/// </summary>
public record AccessLogRecord(long Sequence, DateTimeOffset At, AccessLogEntryDto Entry);

public partial class Store
{
    private long _accessLogSequence;

    /// <summary>Counterparties by id (CounterpartyService).</summary>
    public ConcurrentDictionary<string, CounterpartyDto> Counterparties { get; } = new();

    /// <summary>Registration data by counterparty id, as last written by UpdateCounterpartyJurisdictionData.</summary>
    public ConcurrentDictionary<string, JurisdictionDataDto> CounterpartyJurisdictionData { get; } = new();

    /// <summary>Counterparty contacts by id (CounterpartyContactService).</summary>
    public ConcurrentDictionary<string, CounterpartyContactDto> CounterpartyContacts { get; } = new();

    /// <summary>Access-log entries by sequence number (written by AccessLogInterceptor).</summary>
    public ConcurrentDictionary<long, AccessLogRecord> AccessLog { get; } = new();

    /// <summary>Records one served call in the access log.</summary>
    public void RecordAccess(AccessLogEntryDto entry)
    {
        var now = DateTimeOffset.UtcNow;
        entry.Id = NewId();
        entry.Timestamp = now.ToUnixTimeSeconds();
        var sequence = Interlocked.Increment(ref _accessLogSequence);
        AccessLog[sequence] = new AccessLogRecord(sequence, now, entry);
    }
}
