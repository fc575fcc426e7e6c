/*
 * Saves an error report sent by a signed-in user through the error report service. When the
 * service returns forwarding data, it also posts that content to the URL it gives. Any exception
 * from forwarding is logged and not passed back to the caller.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.ErrorReports;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared;

[Route("ui-api/errorReport")]
public class ErrorReportController : Controller {
    private readonly IErrorReportService _errorReportService;

    public ErrorReportController(IErrorReportService errorReportService) {
        _errorReportService = errorReportService;
    }

    [Authorize]
    [HttpPost("")]
    public async Task Post(string email, string comment, string errorDetails) {
        var data = _errorReportService.Save(email, comment, errorDetails);

        // A null result means there is nothing to forward.
        if (data == null) {
            return;
        }

        try {
            var httpClient = new HttpClient();

            var response = await httpClient.PostAsync(data.Url, new StringContent(data.Content, Encoding.UTF8, data.ContentType));
            // A non-success status becomes an exception, which is logged below.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception e) {
            ApplicationLog.WriteError(e);
        }
    }
}
