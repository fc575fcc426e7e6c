/*
 * Exposes the productivity timeline details as an authorized GET at
 * ui-api/analytics/productivity/getActivities. The query values and the request's cancellation
 * token go straight to the model reader, and its model is returned unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Alerts;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Productivity
{
    [Route("ui-api/analytics/productivity")]
    public class ProductivityController : Controller
    {
        private readonly ProductivityAndCategoriesActivityModelReader _activityReader;

        public ProductivityController(
            ProductivityAndCategoriesActivityModelReader activityReader
        )
        {
            _activityReader = activityReader;
        }

        /// <summary>
        /// Authorize applies to this action only, since the controller class carries no attribute
        /// of its own.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("getActivities")]
        public async Task<object> GetActivities(string timelineKey, DateOnly date, string cacheId, CancellationToken cancellationToken)
        {
            var model = await _activityReader.GetActivitiesAsync(timelineKey, date, cacheId, cancellationToken);
            return model;
        }
    }
}
