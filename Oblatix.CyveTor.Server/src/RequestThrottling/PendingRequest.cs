/*
 * Bundles one waiting throttled request with the indexes of the rules it matched and the
 * completion source that will carry its wait result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.RequestThrottling
{
    public class PendingRequest
    {
        public ThrottlingRequestInfo Request { get; }
        public int[] RuleMatchIndexes { get; }
        public TaskCompletionSource<RequestThrottlingWaitResult> TaskCompletionSource { get; }

        /// <summary>
        /// Unlike the other members this is settable, so a cancellation registration can be
        /// attached after construction.
        /// </summary>
        public CancellationTokenRegistration CancellationTokenRegistration { get; set; }

        public PendingRequest(ThrottlingRequestInfo request, int[] ruleMatchIndexes, TaskCompletionSource<RequestThrottlingWaitResult> taskCompletionSource)
        {
            Request = request;
            RuleMatchIndexes = ruleMatchIndexes;
            TaskCompletionSource = taskCompletionSource;
        }
    }
}
