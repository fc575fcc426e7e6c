/*
 * Builds a per-user document key by hashing the upper-cased notification key.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Notifications;

public static class NotificationKey
{
  public static string Format(int? userId, string notificationKey)
  {
    var hash = HashHelper.GetHashAsBase32String(notificationKey.ToUpperInvariant());
    return $"{userId}/{hash}";
  }
}
