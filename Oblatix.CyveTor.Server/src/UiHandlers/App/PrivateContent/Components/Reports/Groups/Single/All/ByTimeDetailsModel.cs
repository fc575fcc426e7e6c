/*
 * Record that pairs one date with a total hour count.
 */
using System;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All
{
    public record ByTimeDetailsModel(
        DateTime Date,
        double TotalHours
    );
}
