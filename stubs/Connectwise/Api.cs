// Stand-in for the API part of ConnectWise's SDK (not the vendor's code): one class a resource, with only the
// calls the ConnectWise PSA plugin makes, each one HTTP call under Configuration.BasePath to the stand-in
// program's ConnectWise service. List calls pass conditions, orderBy, page and pageSize in the query.
using Connectwise.Client;
using Connectwise.Model;

namespace Connectwise.Api;

public class ChargeCodesApi(Configuration configuration)
{
    private readonly ApiClient _client = new(configuration);

    public Task<ApiResponse<List<ChargeCode>>> GetTimeChargeCodesWithHttpInfoAsync(string clientId, string? conditions = null,
        string? orderBy = null, int? page = null, int? pageSize = null, int operationIndex = 0, CancellationToken cancellationToken = default) =>
        _client.SendAsync<List<ChargeCode>>(HttpMethod.Get, "/time/chargeCodes", clientId, ApiClient.ListQuery(conditions, orderBy, page, pageSize), null, cancellationToken);
}

public class TicketsApi(Configuration configuration)
{
    private readonly ApiClient _client = new(configuration);

    public async Task<List<Ticket>> GetServiceTicketsAsync(string clientId, string? conditions = null, string? orderBy = null,
        int? page = null, int? pageSize = null, int operationIndex = 0, CancellationToken cancellationToken = default) =>
        (await _client.SendAsync<List<Ticket>>(HttpMethod.Get, "/service/tickets", clientId, ApiClient.ListQuery(conditions, orderBy, page, pageSize), null, cancellationToken).ConfigureAwait(false)).Data;
}

public class ProjectTicketsApi(Configuration configuration)
{
    private readonly ApiClient _client = new(configuration);

    public async Task<List<ProjectTicket>> GetProjectTicketsAsync(string clientId, string? conditions = null, string? orderBy = null,
        int? page = null, int? pageSize = null, int operationIndex = 0, CancellationToken cancellationToken = default) =>
        (await _client.SendAsync<List<ProjectTicket>>(HttpMethod.Get, "/project/tickets", clientId, ApiClient.ListQuery(conditions, orderBy, page, pageSize), null, cancellationToken).ConfigureAwait(false)).Data;
}

public class MyMemberInfosApi(Configuration configuration)
{
    private readonly ApiClient _client = new(configuration);

    public async Task<MyMemberInfo> GetSystemMyMembersInfoAsync(string clientId, CancellationToken cancellationToken = default) =>
        (await _client.SendAsync<MyMemberInfo>(HttpMethod.Get, "/system/myMembers/info", clientId, null, null, cancellationToken).ConfigureAwait(false)).Data;
}

public class MemberInfosApi(Configuration configuration)
{
    private readonly ApiClient _client = new(configuration);

    public Task<ApiResponse<List<MemberInfo>>> GetSystemInfoMembersWithHttpInfoAsync(string clientId, string? conditions = null,
        string? orderBy = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default) =>
        _client.SendAsync<List<MemberInfo>>(HttpMethod.Get, "/system/info/members", clientId, ApiClient.ListQuery(conditions, orderBy, page, pageSize), null, cancellationToken);
}

public class TimeEntriesApi(Configuration configuration)
{
    private readonly ApiClient _client = new(configuration);

    public Task<ApiResponse<List<TimeEntry>>> GetTimeEntriesWithHttpInfoAsync(string clientId, string? conditions = null,
        string? orderBy = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default) =>
        _client.SendAsync<List<TimeEntry>>(HttpMethod.Get, "/time/entries", clientId, ApiClient.ListQuery(conditions, orderBy, page, pageSize), null, cancellationToken);

    public Task<ApiResponse<TimeEntry>> PostTimeEntriesWithHttpInfoAsync(string clientId, TimeEntry timeEntry, CancellationToken cancellationToken = default) =>
        _client.SendAsync<TimeEntry>(HttpMethod.Post, "/time/entries", clientId, null, timeEntry, cancellationToken);

    public async Task<TimeEntry> PatchTimeEntriesByIdAsync(int id, string clientId, List<PatchOperation> patchOperations, CancellationToken cancellationToken = default) =>
        (await _client.SendAsync<TimeEntry>(HttpMethod.Patch, $"/time/entries/{id}", clientId, null, patchOperations, cancellationToken).ConfigureAwait(false)).Data;

    public Task DeleteTimeEntriesByIdAsync(int id, string clientId, CancellationToken cancellationToken = default) =>
        _client.SendAsync<object>(HttpMethod.Delete, $"/time/entries/{id}", clientId, null, null, cancellationToken);
}
