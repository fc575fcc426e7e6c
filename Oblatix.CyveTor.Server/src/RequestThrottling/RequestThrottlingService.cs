/*
 * Keeps the current throttling state built from the "web.throttling" setting and hands each
 * request to it. Settings changes arrive through a subscription. Each change is serialized to JSON
 * and compared under a lock, and the state is rebuilt only when the JSON differs. A null state
 * means throttling is disabled, and every request then gets the not-throttled result at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.RequestThrottling
{
    public class RequestThrottlingService : IDisposable
    {
        private readonly object _syncRoot = new object();
        private readonly IDisposable? _appSettingsSubscription;
        private RequestThrottlingState? _state;
        private string? _throttlingJson;

        public bool Enabled => _state != null;
        

        public RequestThrottlingService(GlobalAppSettings appSettings)
        {
            _appSettingsSubscription = appSettings.Subscribe(OnSettingsChanged);
            OnSettingsChanged(appSettings.GetSnapshot());
        }

        public Task<RequestThrottlingWaitResult> WaitAsync(HttpContext httpContext, IUserAccessor userAccessor, CancellationToken cancellationToken)
        {
            // Read once into a local, so a concurrent settings change that swaps _state cannot
            // affect this call between the null check and the wait.
            var state = _state;
            if (state == null)
            {
                return RequestThrottlingState.NotThrottledTask;
            }

            var requestInfo = ThrottlingRequestInfo.Create(httpContext, userAccessor);
            return state.WaitAsync(requestInfo, cancellationToken);
        }

        public void Dispose()
        {
            _appSettingsSubscription?.Dispose();
        }

        private void OnSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
        {
            var throttling = snapshot.Get<Throttling>("web.throttling");
            var newThrottlingJson = throttling?.ToJson();

            lock (_syncRoot)
            {
                // When the setting is absent at startup both values are null, so this returns and
                // _state stays null.
                if (newThrottlingJson == _throttlingJson)
                {
                    return;
                }

                _throttlingJson = newThrottlingJson;

                var oldState = _state;

                _state = RequestThrottlingState.Create(throttling);

                if (oldState == null && _state != null)
                {
                    ApplicationLog.WriteInfo("Request throttling enabled.");
                }
                else if (oldState != null && _state == null)
                {
                    ApplicationLog.WriteInfo("Request throttling disabled.");
                }
            }
        }
    }
}
