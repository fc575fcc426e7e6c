/*
 * A SignalR hub that, on each authenticated connection, looks up or creates the request's user. It
 * then adds the connection to a group named by that user's ID, which ClientEventSender targets to
 * reach all of that user's connections.
 */
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Oblatix.CyveTor.Server.ClientEvents
{
	[Authorize]
	public class ClientEventHub : Hub
	{
		public static readonly string ClientEventsEndpoint = "/ui-api/clientEvents";
        
        private readonly RequestUserHelper _requestUserHelper;

		public ClientEventHub(RequestUserHelper requestUserHelper)
		{
            _requestUserHelper = requestUserHelper;
        }
        
		public override async Task OnConnectedAsync()
		{
            var httpContext = Context.GetHttpContext();
            // With no HTTP context, the connection joins no group.
            if (httpContext == null)
            {
                return;
            }
            
            ServerUser user = await _requestUserHelper.GetOrCreateUserAsync(httpContext);
            if (user != null)
            {
                await Groups.AddToGroupAsync(Context.ConnectionId, user.UserId.ToString());
            }
		}
	}
}
