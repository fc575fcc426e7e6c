/*
 * Exception type with the usual three constructors: none, a message, or a message plus an inner
 * exception.
 */
namespace Oblatix.CyveTor.Server.Notifications;

public class TaskAlreadyRunningException : Exception {
	public TaskAlreadyRunningException() { }
	public TaskAlreadyRunningException(string message) : base(message) { }
	public TaskAlreadyRunningException(string message, Exception inner) : base(message, inner) { }
}
