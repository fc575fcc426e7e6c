/*
 * A task that is run with an untyped parameters object, which can be null, as IScopedTaskRunner
 * does with its ExecuteTask methods.
 */
namespace Oblatix.CyveTor.Server.Web.ScopedTasks;

public interface IScopedTask
{
	void Execute(object? parameters);
}
