/*
 * Exports the current user's search results as a downloadable file. The handler builds a search
 * query from the request's parameters, and the search service writes the export to a randomly
 * named temp file. That file is then streamed back as a generic binary download.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

[UiRequest]
public record ExportSearchResultRequest(SearchParams SearchParams, string FileName, string ExportType)
    : IRequest<FileStreamResult>;

public class ExportSearchResultRequestHandler : IRequestHandler<ExportSearchResultRequest, FileStreamResult>
{
    private readonly IUserAccessor _userAccessor;
    private readonly SearchService _searchService;

    public ExportSearchResultRequestHandler(IUserAccessor userAccessor, SearchService searchService)
    {
        _userAccessor = userAccessor;
        _searchService = searchService;
    }

    public async Task<FileStreamResult> Handle(ExportSearchResultRequest request, CancellationToken cancellationToken)
    {
        // Parsing ignores case, and its success flag is discarded, so a string that matches no
        // ExportType member leaves exportType at the enum's default value.
        Enum.TryParse(request.ExportType, true, out ExportType exportType);

        var query = new SearchQuery(_userAccessor.User.UserId,request.SearchParams.Device,request.SearchParams.TimelineType,request.SearchParams.From,request.SearchParams.To,null,request.SearchParams.Filter,OnlyUntagged: request.SearchParams.OnlyUntagged);

        // Only the extension of the client-supplied name is kept. For example, "june.csv" gives a
        // random name such as "k3j2x9q1.abc" plus ".csv".
        var exportPath = Path.Combine(Path.GetTempPath(),
            Path.GetRandomFileName() + Path.GetExtension(Path.GetFileName(request.FileName)));

        await _searchService.ExportAsync(query, exportType, exportPath, cancellationToken)
            .ConfigureAwait(false);
        // FileMode.Open needs the file to exist, so the open must follow the awaited export.
        // DeleteOnClose removes the temp file once the result's stream is disposed.
        var result = new FileStreamResult(
            new FileStream(exportPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose),
            "application/octet-stream");
        return result;
    }
}
