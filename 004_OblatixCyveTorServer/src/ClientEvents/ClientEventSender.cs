/*
 * Pushes a named event to every connection in a user's hub group without waiting for the result. A
 * failed send is only logged.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ClientEvents
{
    public class ClientEventSender
    {
        private readonly IHubContext<ClientEventHub> _eventHub;
        private readonly ILogger<ClientEventSender> _logger;

        public ClientEventSender(
            IHubContext<ClientEventHub> eventHub,
            ILogger<ClientEventSender> logger)
        {
            _eventHub = eventHub;
            _logger = logger;
        }
        
        public void SendAndForget(int userId, string eventName)
        {
            // The continuation runs only when the send faults and logs its exception. Success and
            // cancellation pass silently.
            SendAsync(userId, eventName).ContinueWith(
                a => _logger.LogError(a.Exception,
                    "Error sending client event {EventName} to user {UserId}", eventName, userId),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private async Task SendAsync(int userId, string eventName)
        {
            // The group name is the user ID as a string, the same name ClientEventHub joins at
            // connect. The message is "event", with the event name as its argument.
            await _eventHub.Clients.Group(userId.ToString()).SendAsync("event", eventName).ConfigureAwait(false);
        }
    }
}
