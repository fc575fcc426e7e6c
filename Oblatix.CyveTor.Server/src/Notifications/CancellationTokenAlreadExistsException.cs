/*
 * Exception type with no members of its own; its three constructors forward an optional message
 * and inner exception to Exception.
 */
using System;

namespace Oblatix.CyveTor.Server.Notifications;

public class CancellationTokenAlreadExistsException : Exception
{
    public CancellationTokenAlreadExistsException()
    {
    }

    public CancellationTokenAlreadExistsException(string message)
        : base(message)
    {
    }

    public CancellationTokenAlreadExistsException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
