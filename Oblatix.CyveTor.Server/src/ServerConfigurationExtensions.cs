/*
 * Builds the server's Autofac registrations by chaining each feature area's registration extension
 * onto one ContainerBuilder. It returns that builder so callers can keep chaining.
 */
using Autofac;
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Server.UiHandlers;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server;

public static class ServerConfigurationExtensions
{
    public static ContainerBuilder RegisterServer(this ContainerBuilder builder, IGlobalAppSettingsSnapshot appSettingsSnapshot, bool registerHttpClient = true)
    {
        // The settings snapshot goes only to the areas that take it, and registerHttpClient is
        // forwarded only to RegisterShared. Every call returns the same builder, so the chain
        // order is the order in which registrations are added.
        return builder
            .RegisterClient()
            .RegisterClientSettings(appSettingsSnapshot)
            .RegisterMailing(appSettingsSnapshot)
            .RegisterPrimaryTeams()
            .RegisterProductivityAndCategories()
            .RegisterWorkplaces()
            .RegisterServerTagging()
            .RegisterShared(appSettingsSnapshot, registerHttpClient)
            .RegisterActiveDirectory()
            .RegisterTeams()
            .RegisterUiHandlers()
            .RegisterUsers(appSettingsSnapshot);
    }
}
