/*
 * Response record holding the startup services state sent by the server-starting endpoint.
 */
using Oblatix.CyveTor.Server.Hosting;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.ServerStarting;

public record ServerStartingStateModel(StartupServicesState State);
