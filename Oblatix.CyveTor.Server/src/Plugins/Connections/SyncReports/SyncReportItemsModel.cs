/*
 * Bundles an array of sync report rows with a translations model.
 */
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;

public record SyncReportItemsModel(
	SyncReportItemsTranslationsModel Translations,
	SyncReportItemModel[] ReportItems);
