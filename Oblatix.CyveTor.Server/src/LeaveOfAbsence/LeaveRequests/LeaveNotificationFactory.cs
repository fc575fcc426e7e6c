/*
 * Builds in-app notifications and HTML mails about leave. Approvers hear of new leave and deletion
 * requests; the leave owner hears of outcomes and of leave created or updated for them. Most
 * notification builders run synchronously and pack a translation key plus values such as [from]
 * and [to], formatted with the configured display date format. The two denial notifications also
 * load translations to build a reason text. Every mail builder follows one path: load the
 * recipient and return null if their username is not a mail address, then gather the settings
 * snapshot, translations, the leave type and, for requests, the requester. That data goes into
 * LeaveApprovalMailModel.Create, and the shared MJML template is rendered to HTML.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Notifications;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests
{
    /// <summary>
    /// Each public method only reads data and returns a CreateNotification or a Mail; storing or
    /// delivering the result is left to the caller.
    /// </summary>
    public class LeaveNotificationFactory
    {
        /// <summary>
        /// Supplies the Translation whose Mapper resolves keys such as notifications.reason and
        /// leave.leaveRequestApproved; only the denial notifications and the mail builders use it.
        /// </summary>
        private readonly TranslationCache _translationCache;
        /// <summary>
        /// Read through GetSnapshot on every call, so each method uses the date format, server URL
        /// and sender address in effect at that moment. Mail builders take one snapshot and reuse
        /// it, so all three values come from the same snapshot.
        /// </summary>
        private readonly GlobalAppSettings _appSettings;
        /// <summary>
        /// Resolves the approver or the leave owner by id. Every lookup here is followed by Single,
        /// so a missing or duplicated id throws instead of yielding no user.
        /// </summary>
        private readonly IUserDatabase _userDatabase;
        /// <summary>
        /// Loads the LeaveType named by leave.LeaveTypeId so the mail model receives the full leave
        /// type and not just its id.
        /// </summary>
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        /// <summary>
        /// Turns a LeaveApprovalMailModel into HTML; every mail builder in this class renders with
        /// the same LeaveApprovalMailMjml template.
        /// </summary>
        private readonly MjmlToHtmlRenderer _mjmlToHtmlRenderer;

        /// <summary>
        /// Stores the dependencies as given without null checks, so a missing one only surfaces
        /// when a method first uses it.
        /// </summary>
        public LeaveNotificationFactory(
            TranslationCache translationCache,
            GlobalAppSettings appSettings,
            IUserDatabase userDatabase,
            LeaveTypeDatabase leaveTypeDatabase,
            MjmlToHtmlRenderer mjmlToHtmlRenderer)
        {
            _translationCache = translationCache;
            _appSettings = appSettings;
            _userDatabase = userDatabase;
            _leaveTypeDatabase = leaveTypeDatabase;
            _mjmlToHtmlRenderer = mjmlToHtmlRenderer;
        }

        /// <summary>
        /// Builds the approver's notice for a newly requested leave. It carries only a message key
        /// and no placeholder values, and links to the leave-requests page.
        /// </summary>
        public CreateNotification CreateNewLeaveNotificationAsync(Leave leave)
        {
            // The approver is the recipient, so without ApproverId there is nobody to address, and
            // the method throws instead of building a notification.
            if (leave.ApproverId == null)
                throw new InvalidOperationException();

            // The second argument embeds the leave id: leave 42 gives approveLeave/42, the same
            // string the deletion-request notice builds for that leave.
            return CreateNotification.User(
                leave.ApproverId.Value,
                $"approveLeave/{leave.Id}",
                NotificationType.Info,
                "private/leave/leave-requests",
                "notifications.newLeaveApprovalRequestMessage");
        }

        /// <summary>
        /// Same shape and recipient as the new-leave notice; only the message key differs.
        /// </summary>
        public CreateNotification CreateNewLeaveDeleteRequestNotificationAsync(Leave leave)
        {
            if (leave.ApproverId == null)
                throw new InvalidOperationException();

            return CreateNotification.User(
                leave.ApproverId.Value,
                $"approveLeave/{leave.Id}",
                NotificationType.Info,
                "private/leave/leave-requests",
                "notifications.newLeaveDeleteRequestMessage");
        }

        /// <summary>
        /// Notifies the leave's owner that leave was entered for them. It is addressed to UserId
        /// and needs no ApproverId, so there is no guard.
        /// </summary>
        public CreateNotification CreateNewLeaveForOtherUserNotificationAsync(Leave leave)
        {
            // The format comes from settings and is applied with the invariant culture. A format
            // such as dd.MM.yyyy yields only digits and dots, whatever culture the server runs
            // under.
            string dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();

            // Links to the owner's own leave page. [from] and [to] are passed as replacement
            // values for the placeholders of the leaveCreatedForYou message.
            return CreateNotification.User(
                leave.UserId,
                $"approveLeave/{leave.Id}",
                NotificationType.Info,
                "private/leave/leave",
                "notifications.leaveCreatedForYou",
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
                {
                    { "[from]", leave.From.ToString(dateFormat, CultureInfo.InvariantCulture) },
                    { "[to]", leave.To.ToString(dateFormat, CultureInfo.InvariantCulture) }
                })
            );
        }

        /// <summary>
        /// Mirrors the created-for-you notice with the leaveUpdatedForYou key. The dates are read
        /// from the leave passed in, so it must already hold the new range.
        /// </summary>
        public CreateNotification CreateUpdatedLeaveForOtherUseNotificationAsync(Leave leave)
        {
            string dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();

            return CreateNotification.User(
                leave.UserId,
                $"approveLeave/{leave.Id}",
                NotificationType.Info,
                "private/leave/leave",
                "notifications.leaveUpdatedForYou",
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
                {
                    { "[from]", leave.From.ToString(dateFormat, CultureInfo.InvariantCulture) },
                    { "[to]", leave.To.ToString(dateFormat, CultureInfo.InvariantCulture) }
                })
            );
        }

        /// <summary>
        /// Tells the owner the request was approved. The ApproverId guard applies even though only
        /// UserId and the dates feed the notification.
        /// </summary>
        public CreateNotification CreateLeaveApprovedNotificationAsync(Leave leave)
        {
            if (leave.ApproverId == null)
                throw new InvalidOperationException();

            string dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();

            // No page path is passed. The identifier switches to leave/{id}, a form that all four
            // outcome notices (approved, denied, delete approved, delete denied) share.
            return CreateNotification.User(
                leave.UserId,
                $"leave/{leave.Id}",
                NotificationType.Info,
                null,
                "notifications.approvedLeave",
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
                {
                    { "[from]", leave.From.ToString(dateFormat, CultureInfo.InvariantCulture) },
                    { "[to]", leave.To.ToString(dateFormat, CultureInfo.InvariantCulture) },
                    { "[message]", null }
                }));
        }

        /// <summary>
        /// Asynchronous only because the reason prefix must be translated before the notification
        /// is built. approverNotes may be null when no reason was given.
        /// </summary>
        public async Task<CreateNotification> CreateLeaveDeniedNotificationAsync(Leave leave, string? approverNotes, CancellationToken cancellationToken)
        {
            if (leave.ApproverId == null)
                throw new InvalidOperationException();

            string dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();
            // The named argument passes only the token and leaves any other parameters of
            // GetTranslationAsync at their defaults.
            Translation translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // [reasonMessage] starts with a space so it reads as a suffix. For example, notes Not
            // enough staff with the prefix translated as Reason: give a space, Reason:, a space,
            // then "Not enough staff" in quotes. Null notes give an empty string. The ?? fallbacks
            // elsewhere show that Mapper lookups can yield null, and a null prefix interpolates as
            // nothing, leaving two spaces before the quoted notes.
            return CreateNotification.User(
                leave.UserId,
                $"leave/{leave.Id}",
                NotificationType.Info,
                null,
                "notifications.deniedLeave",
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
                {
                    { "[from]", leave.From.ToString(dateFormat, CultureInfo.InvariantCulture) },
                    { "[to]", leave.To.ToString(dateFormat, CultureInfo.InvariantCulture) },
                    {
                        "[reasonMessage]",
                        approverNotes != null
                            ? $" {translation.Mapper.GetValueOrDefault("notifications.reason")} \"{approverNotes}\""
                            : string.Empty
                    }
                }));
        }

        /// <summary>
        /// Outcome notice for an approved deletion; it carries only the dates and no reason text.
        /// </summary>
        public CreateNotification CreateLeaveDeleteApprovedNotificationAsync(Leave leave)
        {
            if (leave.ApproverId == null)
                throw new InvalidOperationException();

            string dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();

            return CreateNotification.User(
                leave.UserId,
                $"leave/{leave.Id}",
                NotificationType.Info,
                null,
                "notifications.leaveDeleted",
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
                {
                    { "[from]", leave.From.ToString(dateFormat, CultureInfo.InvariantCulture) },
                    { "[to]", leave.To.ToString(dateFormat, CultureInfo.InvariantCulture) },
                }));
        }

        /// <summary>
        /// approverNotes is declared non-nullable here but is still tested against null. A null
        /// from a caller therefore yields an empty [reasonMessage] rather than a prefix with empty
        /// quotes.
        /// </summary>
        public async Task<CreateNotification> CreateLeaveDeleteDeniedNotificationAsync(Leave leave, string approverNotes, CancellationToken cancellationToken)
        {
            if (leave.ApproverId == null)
                throw new InvalidOperationException();

            string dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();
            Translation translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            return CreateNotification.User(
                leave.UserId,
                $"leave/{leave.Id}",
                NotificationType.Info,
                null,
                "notifications.leaveDeleteDenied",
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
                {
                    { "[from]", leave.From.ToString(dateFormat, CultureInfo.InvariantCulture) },
                    { "[to]", leave.To.ToString(dateFormat, CultureInfo.InvariantCulture) },
                    {
                        "[reasonMessage]",
                        approverNotes != null
                            ? $" {translation.Mapper.GetValueOrDefault("notifications.reason")} \"{approverNotes}\""
                            : string.Empty
                    }
                }));
        }

        /// <summary>
        /// Mail to the approver about a new request. A null result means no mail is to be sent, not
        /// that something failed.
        /// </summary>
        public async Task<Mail?> CreateNewLeaveMailAsync(Leave leave, CancellationToken cancellationToken)
        {
            // The ! only silences the compiler; .Value on a null ApproverId throws
            // InvalidOperationException, the same type the notification guards throw explicitly.
            ServerUser approver = (await _userDatabase.GetUsersAsync(cancellationToken, leave.ApproverId!.Value)
                .ConfigureAwait(false))
                .Single();
            // The approver lookup and this check come first, so an approver without a mail
            // username costs no translation, requester or leave type lookups.
            if (!approver.IsUsernameMail())
                return null;

            IGlobalAppSettingsSnapshot appSettingsSnapshot = _appSettings.GetSnapshot();
            Translation translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // The requester is loaded through a query object rather than GetUsersAsync; Single
            // still demands exactly one match. Their display name feeds both the subject and the
            // model.
            ServerUser user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(leave.UserId), cancellationToken)
                .ConfigureAwait(false))
                .Single();

            LeaveType leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken)
                .ConfigureAwait(false);

            // The subject is the newLeaveRequestSubject text with [user] replaced by the
            // requester's display name. The two nulls leave the approval flag and the notes unset,
            // whereas outcome mails pass true or false. The link target is the server URL with
            // /private/leave/leave-requests appended. The two link texts, each with an English
            // fallback, are passed alongside it.
            var approvalMailModel = LeaveApprovalMailModel.Create(
                leave,
                translation.GetTranslatedMessageFromValues(
                    "leave.mail.newLeaveRequestSubject",
                    new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
                    {
                        { "[user]", user.DisplayName }
                    })),
                translation.Mapper.GetValueOrDefault("leave.newLeaveRequest") ?? "New leave request",
                null,
                null,
                translation,
                user.DisplayName,
                leaveType,
                appSettingsSnapshot.GetActualServerUrl() + "/private/leave/leave-requests",
                translation.Mapper.GetValueOrDefault("leave.mail.newLeaveRequestMessageWithUrlPart1") ?? "You can manage your leave request",
                translation.Mapper.GetValueOrDefault("leave.mail.newLeaveRequestMessageWithUrlLabelPart2")  ?? "here.");

            // Every mail here starts from the same set of template images from
            // MailAttachmentHelper.
            var mail = new Mail(MailAttachmentHelper.GetTemplateImages());
            // The template name is a plain string and must match a template the renderer can find.
            string htmlContent = _mjmlToHtmlRenderer.RenderMjmlToHtml(approvalMailModel, "LeaveApprovalMailMjml");
            // MailAddress throws FormatException on a malformed address; the IsUsernameMail check
            // above is what lets the username be used as the recipient.
            mail.To.Add(new MailAddress(approver.Username));
            // The sender comes from the same snapshot that supplied the server URL.
            mail.From = appSettingsSnapshot.GetFromMailAddress();
            // Leave approval is used only when the model exposes no subject; every builder in this
            // class shares this fallback.
            mail.Subject = approvalMailModel.Subject ?? "Leave approval";
            mail.HtmlContent = htmlContent;

            return mail;
        }

        /// <summary>
        /// Same steps as the new-leave mail. Only the subject and headline keys differ; the link
        /// target and link texts reuse the new-request keys and page.
        /// </summary>
        public async Task<Mail?> CreateNewLeaveDeleteRequestMailAsync(Leave leave, CancellationToken cancellationToken)
        {
            ServerUser approver = (await _userDatabase.GetUsersAsync(cancellationToken, leave.ApproverId!.Value)
                    .ConfigureAwait(false))
                    .Single();
            if (!approver.IsUsernameMail())
                return null;

            IGlobalAppSettingsSnapshot appSettingsSnapshot = _appSettings.GetSnapshot();
            Translation translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            ServerUser user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(leave.UserId), cancellationToken)
                    .ConfigureAwait(false))
                .Single();

            LeaveType leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken)
                .ConfigureAwait(false);

            var approvalMailModel = LeaveApprovalMailModel.Create(
                leave,
                translation.GetTranslatedMessageFromValues(
                    "leave.mail.newLeaveDeleteRequestSubject",
                    new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
                    {
                        { "[user]", user.DisplayName }
                    })),
                translation.Mapper.GetValueOrDefault("leave.newLeaveDeleteRequest") ?? "New request to delete leave",
                null,
                null,
                translation,
                user.DisplayName,
                leaveType,
                appSettingsSnapshot.GetActualServerUrl() + "/private/leave/leave-requests",
                translation.Mapper.GetValueOrDefault("leave.mail.newLeaveRequestMessageWithUrlPart1") ?? "You can manage your leave request",
                translation.Mapper.GetValueOrDefault("leave.mail.newLeaveRequestMessageWithUrlLabelPart2")  ?? "here.");

            var mail = new Mail(MailAttachmentHelper.GetTemplateImages());
            string htmlContent = _mjmlToHtmlRenderer.RenderMjmlToHtml(approvalMailModel, "LeaveApprovalMailMjml");
            mail.To.Add(new MailAddress(approver.Username));
            mail.From = appSettingsSnapshot.GetFromMailAddress();
            mail.Subject = approvalMailModel.Subject ?? "Leave approval";
            mail.HtmlContent = htmlContent;

            return mail;
        }

        /// <summary>
        /// Outcome mails go to the leave's owner. After the mail check they load translations and
        /// the leave type, but no second user.
        /// </summary>
        public async Task<Mail?> CreateLeaveApprovedMailAsync(Leave leave, CancellationToken cancellationToken)
        {
            ServerUser user = (await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId)
                .ConfigureAwait(false))
                .Single();
            if (!user.IsUsernameMail())
                return null;

            IGlobalAppSettingsSnapshot appSettingsSnapshot = _appSettings.GetSnapshot();
            Translation translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            LeaveType leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken)
                .ConfigureAwait(false);

            // One string serves as both subject and headline, with an English fallback when the
            // key has no translation.
            string subject = translation.Mapper.GetValueOrDefault("leave.leaveRequestApproved") ?? "Leave request approved";
            // true marks the approval and null means no notes. The trailing URL and link-text
            // arguments used by the request mails are not passed here.
            var approvalMailModel = LeaveApprovalMailModel.Create(
                leave,
                subject,
                subject,
                true,
                null,
                translation,
                user.DisplayName,
                leaveType);

            var mail = new Mail(MailAttachmentHelper.GetTemplateImages());
            string htmlContent = _mjmlToHtmlRenderer.RenderMjmlToHtml(approvalMailModel, "LeaveApprovalMailMjml");
            mail.To.Add(new MailAddress(user.Username));
            mail.From = appSettingsSnapshot.GetFromMailAddress();
            mail.Subject = approvalMailModel.Subject ?? "Leave approval";
            mail.HtmlContent = htmlContent;

            return mail;
        }

        /// <summary>
        /// false marks the denial, and approverNotes go into the model unchanged. The denial
        /// notification, by contrast, wraps them in a translated prefix and quotes.
        /// </summary>
        public async Task<Mail?> CreateLeaveDeniedMailAsync(Leave leave, string approverNotes, CancellationToken cancellationToken)
        {
            ServerUser user = (await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId)
                .ConfigureAwait(false))
                .Single();
            if (!user.IsUsernameMail())
                return null;

            IGlobalAppSettingsSnapshot appSettingsSnapshot = _appSettings.GetSnapshot();
            Translation translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            LeaveType leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken)
                .ConfigureAwait(false);

            // The subject key differs from the approval mail, but the fallback pattern is the
            // same.
            string subject = translation.Mapper.GetValueOrDefault("leave.leaveRequestDenied") ?? "Leave request denied";
            var approvalMailModel = LeaveApprovalMailModel.Create(
                leave,
                subject,
                subject,
                false,
                approverNotes,
                translation,
                user.DisplayName,
                leaveType);

            var mail = new Mail(MailAttachmentHelper.GetTemplateImages());
            string htmlContent = _mjmlToHtmlRenderer.RenderMjmlToHtml(approvalMailModel, "LeaveApprovalMailMjml");
            mail.To.Add(new MailAddress(user.Username));
            mail.From = appSettingsSnapshot.GetFromMailAddress();
            mail.Subject = approvalMailModel.Subject ?? "Leave approval";
            mail.HtmlContent = htmlContent;

            return mail;
        }

        /// <summary>
        /// Same steps as the approval mail, with the leaveDeleted key and the flag set to true.
        /// </summary>
        public async Task<Mail?> CreateLeaveDeleteApprovedMailAsync(Leave leave, CancellationToken cancellationToken)
        {
            ServerUser user = (await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId)
                .ConfigureAwait(false))
                .Single();
            if (!user.IsUsernameMail())
                return null;

            IGlobalAppSettingsSnapshot appSettingsSnapshot = _appSettings.GetSnapshot();
            Translation translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            LeaveType leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken)
                .ConfigureAwait(false);

            string subject = translation.Mapper.GetValueOrDefault("leave.leaveDeleted") ?? "Leave deleted";
            var approvalMailModel = LeaveApprovalMailModel.Create(
                leave,
                subject,
                subject,
                true,
                null,
                translation,
                user.DisplayName,
                leaveType);

            var mail = new Mail(MailAttachmentHelper.GetTemplateImages());
            string htmlContent = _mjmlToHtmlRenderer.RenderMjmlToHtml(approvalMailModel, "LeaveApprovalMailMjml");
            mail.To.Add(new MailAddress(user.Username));
            mail.From = appSettingsSnapshot.GetFromMailAddress();
            mail.Subject = approvalMailModel.Subject ?? "Leave approval";
            mail.HtmlContent = htmlContent;

            return mail;
        }

        /// <summary>
        /// Denied deletion: false plus the notes, which may be null here.
        /// </summary>
        public async Task<Mail?> CreateLeaveDeleteDeniedMailAsync(Leave leave, string? approverNotes, CancellationToken cancellationToken)
        {
            ServerUser user = (await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId)
                .ConfigureAwait(false))
                .Single();
            if (!user.IsUsernameMail())
                return null;

            IGlobalAppSettingsSnapshot appSettingsSnapshot = _appSettings.GetSnapshot();
            Translation translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            LeaveType leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken)
                .ConfigureAwait(false);

            // One translated string again serves as subject and headline.
            string subject = translation.Mapper.GetValueOrDefault("leave.leaveDeleteRequestDenied") ?? "Request to delete leave denied";
            var approvalMailModel = LeaveApprovalMailModel.Create(
                leave,
                subject,
                subject,
                false,
                approverNotes,
                translation,
                user.DisplayName,
                leaveType);

            var mail = new Mail(MailAttachmentHelper.GetTemplateImages());
            string htmlContent = _mjmlToHtmlRenderer.RenderMjmlToHtml(approvalMailModel, "LeaveApprovalMailMjml");
            mail.To.Add(new MailAddress(user.Username));
            mail.From = appSettingsSnapshot.GetFromMailAddress();
            mail.Subject = approvalMailModel.Subject ?? "Leave approval";
            mail.HtmlContent = htmlContent;

            return mail;
        }

        /// <summary>
        /// Here the snapshot and translations are fetched before the user check, so they are loaded
        /// even when the method returns null.
        /// </summary>
        public async Task<Mail?> LeaveForOtherUserCreatedMailAsync(Leave leave, CancellationToken cancellationToken)
        {
            IGlobalAppSettingsSnapshot appSettingsSnapshot = _appSettings.GetSnapshot();
            Translation translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            ServerUser user = (await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId)
                .ConfigureAwait(false))
                .Single();
            if (!user.IsUsernameMail())
                return null;

            LeaveType leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken)
                .ConfigureAwait(false);

            // The key comes from the leaveApprovalMail group, not the leave group used by the
            // other outcome mails.
            string subject = translation.Mapper.GetValueOrDefault("leaveApprovalMail.leaveCreatedForYou") ?? "Leave created for you";
            // true and null notes, as for an approval.
            var approvalMailModel = LeaveApprovalMailModel.Create(
                leave,
                subject,
                subject,
                true,
                null,
                translation,
                user.DisplayName,
                leaveType);

            var mail = new Mail(MailAttachmentHelper.GetTemplateImages());
            string htmlContent = _mjmlToHtmlRenderer.RenderMjmlToHtml(approvalMailModel, "LeaveApprovalMailMjml");
            mail.To.Add(new MailAddress(user.Username));
            mail.From = appSettingsSnapshot.GetFromMailAddress();
            mail.Subject = approvalMailModel.Subject ?? "Leave approval";
            mail.HtmlContent = htmlContent;

            return mail;
        }

        /// <summary>
        /// Updated counterpart of the created-for-you mail, with the leaveUpdatedForYou key.
        /// </summary>
        public async Task<Mail?> LeaveForOtherUserUpdatedMailAsync(Leave leave, CancellationToken cancellationToken)
        {
            IGlobalAppSettingsSnapshot appSettingsSnapshot = _appSettings.GetSnapshot();
            // false is passed positionally as the first argument, unlike the calls elsewhere that
            // pass only the named token.
            Translation translation = await _translationCache.GetTranslationAsync(false, cancellationToken)
                .ConfigureAwait(false);

            ServerUser user = (await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId)
                    .ConfigureAwait(false))
                .Single();
            if (!user.IsUsernameMail())
                return null;
            
            LeaveType leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken)
                .ConfigureAwait(false);

            string subject = translation.Mapper.GetValueOrDefault("leaveApprovalMail.leaveUpdatedForYou") ?? "Leave updated for you";
            var approvalMailModel = LeaveApprovalMailModel.Create(
                leave,
                subject,
                subject,
                true,
                null,
                translation,
                user.DisplayName,
                leaveType);

            // Assembling the mail is the same in every builder, so a change to addressing, sender
            // or subject fallback must be repeated in each copy.
            var mail = new Mail(MailAttachmentHelper.GetTemplateImages());
            string htmlContent = _mjmlToHtmlRenderer.RenderMjmlToHtml(approvalMailModel, "LeaveApprovalMailMjml");
            mail.To.Add(new MailAddress(user.Username));
            mail.From = appSettingsSnapshot.GetFromMailAddress();
            mail.Subject = approvalMailModel.Subject ?? "Leave approval";
            mail.HtmlContent = htmlContent;

            return mail;
        }
    }
}
