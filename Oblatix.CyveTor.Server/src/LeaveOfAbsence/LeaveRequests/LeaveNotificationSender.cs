/*
 * Turns leave events (creation, update, delete request, approval, decline, delete approval and
 * delete denial) into an in-app notification and an email, both built by LeaveNotificationFactory.
 * Every public method first returns without sending anything when the leave has no approver or the
 * current settings snapshot says leave approval is not required. The notification is awaited
 * through NotificationService before any mail goes out. The mail is handed to IMailSender and its
 * task is passed to Forget instead of being awaited. A null mail from the factory means only the
 * notification is stored.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests
{
    public class LeaveNotificationSender
    {
        private readonly LeaveNotificationFactory _leaveNotificationFactory;
        private readonly NotificationService _notificationService;
        private readonly IMailSender _mailSender;
        /// <summary>
        /// Read through GetSnapshot on every call rather than once in the constructor, so each
        /// event is checked against the approval setting current at that moment.
        /// </summary>
        private readonly GlobalAppSettings _appSettings;

        public LeaveNotificationSender(
            LeaveNotificationFactory leaveNotificationFactory,
            NotificationService notificationService,
            IMailSender mailSender,
            GlobalAppSettings appSettings)
        {
            _leaveNotificationFactory = leaveNotificationFactory;
            _notificationService = notificationService;
            _mailSender = mailSender;
            _appSettings = appSettings;
        }

        /// <summary>
        /// Picks the message by who created the leave. For example, with currentUserId 5,
        /// leave.UserId 5, ApproverId 9 and status Pending, the new-leave notice and mail are
        /// built. If ApproverId were 5, neither branch matches and nothing is sent.
        /// </summary>
        public async Task SendLeaveCreatedNotificationsAsync(Leave leave, int currentUserId, CancellationToken cancellationToken)
        {
            if (leave.ApproverId == null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired())
            {
                return;
            }

            CreateNotification? createLeaveNotification = null;
            Mail? mail = null;

            // The owner's own pending leave is announced only when someone else is the approver; a
            // self-approved or non-pending leave falls through to the null checks below.
            if (leave.ApprovalStatus == LeaveApprovalStatus.Pending && leave.ApproverId != currentUserId && currentUserId == leave.UserId)
            {
                createLeaveNotification = _leaveNotificationFactory.CreateNewLeaveNotificationAsync(leave);
                mail = await _leaveNotificationFactory.CreateNewLeaveMailAsync(leave, cancellationToken).ConfigureAwait(false);
            }
            else if (currentUserId != leave.UserId)
            {
                // Reached whenever the creator is not the leave's owner, whatever the approval
                // status or the approver.
                createLeaveNotification = _leaveNotificationFactory.CreateNewLeaveForOtherUserNotificationAsync(leave);
                mail = await _leaveNotificationFactory.LeaveForOtherUserCreatedMailAsync(leave, cancellationToken).ConfigureAwait(false);
            }

            // Both values stay null when the owner created a leave that is not pending or that
            // they approve themselves.
            if (createLeaveNotification != null)
            {
                await _notificationService.CreateAsync(createLeaveNotification, cancellationToken).ConfigureAwait(false);
            }

            if (mail != null)
            {
                // The send task is not awaited, so this method can return before the mail is
                // delivered.
                _mailSender.SendAsync(mail, cancellationToken: cancellationToken).Forget();
            }
        }

        /// <summary>
        /// Only leaveAfter decides whether anything is sent. An edit by someone other than the
        /// owner always produces the other-user update message. An owner edit produces a message
        /// only when the approver changed, for example from 9 to 12. That change is then announced
        /// with the same new-leave notice and mail as a fresh creation, built from leaveAfter. An
        /// owner edit that keeps the approver sends nothing.
        /// </summary>
        public async Task SendLeaveUpdatedNotificationsAsync(
            Leave leaveBefore,
            Leave leaveAfter,
            int currentUserId,
            CancellationToken cancellationToken)
        {
            if (leaveAfter.ApproverId == null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired())
            {
                return;
            }

            CreateNotification? createLeaveNotification = null;
            Mail? mail = null;

            if (leaveAfter.UserId != currentUserId)
            {
                createLeaveNotification = _leaveNotificationFactory.CreateUpdatedLeaveForOtherUseNotificationAsync(leaveAfter);

                mail = await _leaveNotificationFactory.LeaveForOtherUserUpdatedMailAsync(leaveAfter, cancellationToken).ConfigureAwait(false);
            }
            else if (leaveBefore.ApproverId != leaveAfter.ApproverId)
            {
                // A leaveBefore with no approver also counts as a change here, since null differs
                // from the new approver id.
                createLeaveNotification = _leaveNotificationFactory.CreateNewLeaveNotificationAsync(leaveAfter);
                mail = await _leaveNotificationFactory.CreateNewLeaveMailAsync(leaveAfter, cancellationToken).ConfigureAwait(false);
            }

            if (createLeaveNotification != null)
            {
                await _notificationService.CreateAsync(createLeaveNotification, cancellationToken).ConfigureAwait(false);
            }

            if (mail != null)
            {
                _mailSender.SendAsync(mail, cancellationToken: cancellationToken).Forget();
            }
        }

        /// <summary>
        /// Unlike creation and update, this path has no branching: the notification is always built
        /// and stored, and only the mail may be missing.
        /// </summary>
        public async Task SendLeaveDeleteRequestedNotificationsAsync(Leave leave, CancellationToken cancellationToken)
        {
            if (leave.ApproverId == null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired())
            {
                return;
            }

            var createLeaveNotification = _leaveNotificationFactory.CreateNewLeaveDeleteRequestNotificationAsync(leave);
            var mail = await _leaveNotificationFactory.CreateNewLeaveDeleteRequestMailAsync(leave, cancellationToken).ConfigureAwait(false);

            await _notificationService.CreateAsync(createLeaveNotification, cancellationToken).ConfigureAwait(false);

            if (mail != null)
            {
                _mailSender.SendAsync(mail, cancellationToken: cancellationToken).Forget();
            }
        }

        /// <summary>
        /// Reports the leave as the approval saved it (Approved); a leave in any other state sends
        /// nothing.
        /// </summary>
        public async Task SendLeaveApprovedNotificationsAsync(Leave leave, CancellationToken cancellationToken)
        {
            // Besides the shared checks, the status must be Approved, so a call made before the
            // approval is saved sends nothing.
            if (leave.ApproverId == null || leave.ApprovalStatus != LeaveApprovalStatus.Approved ||
                !_appSettings.GetSnapshot().GetLeaveApprovalRequired())
            {
                return;
            }

            var createLeaveNotification = _leaveNotificationFactory.CreateLeaveApprovedNotificationAsync(leave);
            await _notificationService.CreateAsync(createLeaveNotification, cancellationToken).ConfigureAwait(false);

            // The pattern match binds the mail only when the factory returned one, replacing the
            // separate null check used by the earlier methods.
            if (await _leaveNotificationFactory.CreateLeaveApprovedMailAsync(leave, cancellationToken).ConfigureAwait(false) is { } mail)
            {
                _mailSender.SendAsync(mail, cancellationToken: cancellationToken).Forget();
            }
        }

        /// <summary>
        /// The approver's notes, which may be null, are passed to both the notification and the
        /// mail. Building this notification is awaited, unlike the approval path.
        /// </summary>
        public async Task SendLeaveDeclinedNotificationsAsync(Leave leave, string? approverNotes, CancellationToken cancellationToken)
        {
            if (leave.ApproverId == null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired())
            {
                return;
            }

            var createLeaveNotification = await _leaveNotificationFactory.CreateLeaveDeniedNotificationAsync(leave, approverNotes, cancellationToken)
                                                                         .ConfigureAwait(false);

            await _notificationService.CreateAsync(createLeaveNotification, cancellationToken).ConfigureAwait(false);

            if (await _leaveNotificationFactory.CreateLeaveDeniedMailAsync(leave, approverNotes, cancellationToken).ConfigureAwait(false) is { } mail)
            {
                _mailSender.SendAsync(mail, cancellationToken: cancellationToken).Forget();
            }
        }

        /// <summary>
        /// Same order as approval, with no status check: notification first, then the optional
        /// mail.
        /// </summary>
        public async Task SendLeaveDeleteApprovedNotificationsAsync(Leave leave, CancellationToken cancellationToken)
        {
            if (leave.ApproverId == null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired())
            {
                return;
            }

            CreateNotification createLeaveNotification = _leaveNotificationFactory.CreateLeaveDeleteApprovedNotificationAsync(leave);
            await _notificationService.CreateAsync(createLeaveNotification, cancellationToken).ConfigureAwait(false);

            if (await _leaveNotificationFactory.CreateLeaveDeleteApprovedMailAsync(leave, cancellationToken).ConfigureAwait(false) is { } mail)
            {
                _mailSender.SendAsync(mail, cancellationToken: cancellationToken).Forget();
            }
        }

        /// <summary>
        /// Mirrors the decline path, carrying the approver's notes into both the notification and
        /// the mail for a refused deletion.
        /// </summary>
        public async Task SendLeaveDeleteDeniedNotificationsAsync(Leave leave, string? approverNotes, CancellationToken cancellationToken)
        {
            if (leave.ApproverId == null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired())
            {
                return;
            }

            var createLeaveNotification = await _leaveNotificationFactory.CreateLeaveDeleteDeniedNotificationAsync(leave, approverNotes, cancellationToken)
                                                                         .ConfigureAwait(false);

            await _notificationService.CreateAsync(createLeaveNotification, cancellationToken).ConfigureAwait(false);

            if (await _leaveNotificationFactory.CreateLeaveDeleteDeniedMailAsync(leave, approverNotes, cancellationToken).ConfigureAwait(false) is { } mail)
            {
                _mailSender.SendAsync(mail, cancellationToken: cancellationToken).Forget();
            }
        }
    }
}
