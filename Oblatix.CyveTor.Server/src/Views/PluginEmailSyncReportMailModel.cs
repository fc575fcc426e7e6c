/*
 * Immutable view model for a plugin email sync report mail, holding the subject, display labels
 * and nullable tag and error counts.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Oblatix.CyveTor.Server.Views
{
    public record PluginEmailSyncReportMailModel(string Subject,
                                                 string NoIssuesLabel,
                                                 string NoOfTagsLabel,
                                                 int? NoOfTags,
                                                 string NoOfErrorsLabel,
                                                 int? NoOfErrors,
                                                 string SeeAttachmentForDetailsLabel);
}
