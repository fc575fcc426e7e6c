/*
 * Accepts a client's state by POST and hands its stopwatch state to the helper that stores it. The
 * client environment read from the current request goes along with it.
 */
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.Resources.V3;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3
{
	[Route("api/clientState")]
	[Authorize]
	public class V3ClientStateController : Controller
	{
		private readonly ClientStateControllerHelper _clientStateControllerHelper;

		public V3ClientStateController(ClientStateControllerHelper clientStateControllerHelper)
		{
			_clientStateControllerHelper = clientStateControllerHelper;
		}

		[HttpPost(), ApiVersion(3)]
		public void Post([FromBody] V3ClientStateResource clientState)
		{
			_clientStateControllerHelper.SetClientStateContainer(clientState.StopwatchState,
				HttpContext.GetClientEnvironment());
		}
	}
}
