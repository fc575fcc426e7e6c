/*
 * Holds one shared System.Text.Json output formatter built from the UI request serializer options.
 */
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Oblatix.CyveTor.Server.Ui
{
    public static class UiRequestJsonOutputFormatter
    {
        public static readonly SystemTextJsonOutputFormatter Default = new SystemTextJsonOutputFormatter(UiRequestJsonOptions.Default);
    }
}
