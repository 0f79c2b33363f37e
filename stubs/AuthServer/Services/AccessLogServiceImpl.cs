// Stand-in for the authorization server: AccessLogService, in memory. The log is what
// AccessLogInterceptor recorded from the calls this server served; everything here is computed
// from those entries.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class AccessLogServiceImpl : AccessLogService.AccessLogServiceBase
{
    private readonly Store _store;

    public AccessLogServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<AccessLogsResponse> GetAccessLogs(GetAccessLogsRequest request, ServerCallContext context)
    {
        var entries = InRange(request.StartDate, request.EndDate, request.ServiceId, request.UserId)
            .Where(e => (!request.ErrorsOnly || !e.Success) && (!request.SuccessfulOnly || e.Success));
        return Task.FromResult(Page(entries, request.Page, request.PageSize));
    }

    public override Task<AccessLogsResponse> GetAccessLogsByUser(GetAccessLogsByUserRequest request, ServerCallContext context) =>
        Task.FromResult(Page(InRange(request.StartDate, request.EndDate, "", request.UserId), request.Page, request.PageSize));

    public override Task<AccessLogsResponse> GetAccessLogsByService(GetAccessLogsByServiceRequest request, ServerCallContext context) =>
        Task.FromResult(Page(InRange(request.StartDate, request.EndDate, request.ServiceId, ""), request.Page, request.PageSize));

    public override Task<AccessStatisticsResponse> GetAccessStatistics(GetAccessStatisticsRequest request, ServerCallContext context)
    {
        var entries = InRange(request.StartDate, request.EndDate, request.ServiceId, request.UserId).ToList();
        var statistics = new AccessStatisticsDto
        {
            TotalRequests = entries.Count,
            SuccessfulRequests = entries.Count(e => e.Success),
            FailedRequests = entries.Count(e => !e.Success),
            UniqueUsers = UsersOf(entries),
            UniqueServices = entries.Select(e => e.ServiceId).Distinct().Count(),
            SuccessRate = SuccessRate(entries)
        };
        if (request.IncludeHourly)
        {
            statistics.HourlyStats.AddRange(entries
                .GroupBy(e => DateTimeOffset.FromUnixTimeSeconds(e.Timestamp).Hour)
                .OrderBy(g => g.Key)
                .Select(g => new HourlyStatsDto { Hour = g.Key, RequestCount = g.Count(), ErrorCount = g.Count(e => !e.Success) }));
        }
        if (request.IncludeDaily)
        {
            statistics.DailyStats.AddRange(entries
                .GroupBy(e => DateTimeOffset.FromUnixTimeSeconds(e.Timestamp).ToString("yyyy-MM-dd"))
                .OrderBy(g => g.Key)
                .Select(g => new DailyStatsDto { Date = g.Key, RequestCount = g.Count(), ErrorCount = g.Count(e => !e.Success), UniqueUsers = UsersOf(g) }));
        }
        return Task.FromResult(new AccessStatisticsResponse { Success = true, Message = "Statistics computed", Statistics = statistics });
    }

    public override Task<TopUsersByActivityResponse> GetTopUsersByActivity(GetTopUsersByActivityRequest request, ServerCallContext context)
    {
        var response = new TopUsersByActivityResponse();
        response.Users.AddRange(InRange(request.StartDate, request.EndDate, "", "")
            .Where(e => e.UserId != "")
            .GroupBy(e => e.UserId)
            .Select(g => new TopUserActivityDto
            {
                UserId = g.Key,
                Username = g.Select(e => e.Username).FirstOrDefault(n => n != "") ?? "",
                RequestCount = g.Count(),
                ErrorCount = g.Count(e => !e.Success),
                LastActivity = g.Max(e => e.Timestamp),
                SuccessRate = SuccessRate(g)
            })
            .OrderByDescending(u => u.RequestCount)
            .Take(request.Limit));
        return Task.FromResult(response);
    }

    public override Task<TopServicesByUsageResponse> GetTopServicesByUsage(GetTopServicesByUsageRequest request, ServerCallContext context)
    {
        var response = new TopServicesByUsageResponse();
        response.Services.AddRange(InRange(request.StartDate, request.EndDate, "", "")
            .GroupBy(e => e.ServiceId)
            .Select(g => new TopServiceUsageDto
            {
                ServiceId = g.Key,
                ServiceName = g.First().ServiceName,
                RequestCount = g.Count(),
                ErrorCount = g.Count(e => !e.Success),
                UniqueUsers = UsersOf(g),
                SuccessRate = SuccessRate(g)
            })
            .OrderByDescending(s => s.RequestCount)
            .Take(request.Limit));
        return Task.FromResult(response);
    }

    public override Task<ErrorStatisticsResponse> GetErrorStatistics(GetErrorStatisticsRequest request, ServerCallContext context)
    {
        var entries = InRange(request.StartDate, request.EndDate, request.ServiceId, "").ToList();
        var errors = entries.Where(e => !e.Success).ToList();
        var statistics = new ErrorStatisticsDto { TotalErrors = errors.Count };
        statistics.ErrorTypes.AddRange(errors
            .GroupBy(e => e.ErrorMessage)
            .Select(g => new ErrorTypeStatsDto { ErrorMessage = g.Key, Count = g.Count(), Percentage = 100.0 * g.Count() / errors.Count })
            .OrderByDescending(t => t.Count)
            .Take(request.TopLimit));
        // Error rates are errors / requests of that service or user, over the same range.
        statistics.ServiceErrors.AddRange(errors
            .GroupBy(e => e.ServiceId)
            .Select(g => new ServiceErrorStatsDto
            {
                ServiceId = g.Key,
                ServiceName = g.First().ServiceName,
                ErrorCount = g.Count(),
                ErrorRate = (double)g.Count() / entries.Count(e => e.ServiceId == g.Key)
            })
            .OrderByDescending(s => s.ErrorCount)
            .Take(request.TopLimit));
        statistics.UserErrors.AddRange(errors
            .Where(e => e.UserId != "")
            .GroupBy(e => e.UserId)
            .Select(g => new UserErrorStatsDto
            {
                UserId = g.Key,
                Username = g.First().Username,
                ErrorCount = g.Count(),
                ErrorRate = (double)g.Count() / entries.Count(e => e.UserId == g.Key)
            })
            .OrderByDescending(u => u.ErrorCount)
            .Take(request.TopLimit));
        return Task.FromResult(new ErrorStatisticsResponse { Success = true, Message = "Error statistics computed", Statistics = statistics });
    }

    /// <summary>
    /// Removes (or with dry_run only counts) the entries recorded before now − days_to_keep days.
    /// </summary>
    public override Task<CleanupOldLogsResponse> CleanupOldLogs(CleanupOldLogsRequest request, ServerCallContext context)
    {
        var cutoff = DateTimeOffset.UtcNow.AddDays(-request.DaysToKeep);
        var old = _store.AccessLog.Values.Where(r => r.At < cutoff).Select(r => r.Sequence).ToList();
        if (!request.DryRun)
        {
            foreach (var sequence in old)
            {
                _store.AccessLog.TryRemove(sequence, out _);
            }
        }
        return Task.FromResult(new CleanupOldLogsResponse
        {
            Success = true,
            Message = request.DryRun ? $"{old.Count} entries would be deleted" : $"{old.Count} entries deleted",
            DeletedCount = old.Count
        });
    }

    /// <summary>
    /// Entries newest first, within [start, end] (unix seconds, 0 = open) and for the service and
    /// user when those are not empty.
    /// </summary>
    private IEnumerable<AccessLogEntryDto> InRange(long start, long end, string serviceId, string userId) =>
        _store.AccessLog.Values
            .OrderByDescending(r => r.Sequence)
            .Select(r => r.Entry)
            .Where(e => (start == 0 || e.Timestamp >= start) && (end == 0 || e.Timestamp <= end)
                && (serviceId == "" || e.ServiceId == serviceId)
                && (userId == "" || e.UserId == userId));

    private static AccessLogsResponse Page(IEnumerable<AccessLogEntryDto> entries, int page, int pageSize)
    {
        var all = entries.ToList();
        var response = new AccessLogsResponse { TotalCount = all.Count };
        response.Logs.AddRange(Store.Page(all, page, pageSize));
        return response;
    }

    private static int UsersOf(IEnumerable<AccessLogEntryDto> entries) =>
        entries.Select(e => e.UserId).Where(u => u != "").Distinct().Count();

    /// <summary>Share of successful requests, 0..1 (0 when there are none).</summary>
    private static double SuccessRate(IEnumerable<AccessLogEntryDto> entries)
    {
        var list = entries.ToList();
        return list.Count == 0 ? 0 : (double)list.Count(e => e.Success) / list.Count;
    }
}
