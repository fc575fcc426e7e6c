/*
 * Middleware that lets the rest of the pipeline run first. It then replaces a 403 response for an
 * archived user with an OperationValidationException carrying the UserArchived code, but only
 * while the response has not started sending.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    public class SetUserArchivedErrorMiddleware
    {
        private readonly RequestDelegate _next;

        public SetUserArchivedErrorMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, IUserAccessor userAccessor)
        {
            await _next(context);
            HttpResponse response = context.Response;
            // HasStarted is checked because headers already sent cannot be replaced; in that case
            // the plain 403 passes through unchanged.
            if (response != null && !response.HasStarted && response.StatusCode == StatusCodes.Status403Forbidden &&
                userAccessor != null && userAccessor.HasValue && userAccessor.User?.ActiveStatus == ServerUserStatus.Archived)
            {
                throw new OperationValidationException("User is archived", ArchivedUserErrorCodes.UserArchived);
            }
        }
    }
}
