namespace Oblatix.CyveTor.Server.Notifications;

public enum NotificationType
{
    Info,
    Success,
    Error,
    InProgress,
    Canceled,
    Server,
}
