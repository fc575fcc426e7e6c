/*
 * Gives delegates and IScopedTask types access to one to four services of the requested types,
 * inside a scope that can be seeded with extra instances. The overloads differ in how many
 * services they supply, whether they return a result, whether the delegate is async, and whether
 * each service slot also names an implementation Type. Extra instances come either as
 * ScopeInstance values or as pairs of an object and a Type array.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Web.ScopedTasks;

public interface IScopedTaskRunner
{
	/// <summary>
	/// TTask must implement IScopedTask; the Type-based overloads below take the task type at run
	/// time instead.
	/// </summary>
	void ExecuteTask<TTask>(object? parameters = null, params ScopeInstance[] scopeInstances) where TTask : IScopedTask;

	/// <summary>
	/// Takes the extra instances as pairs of an object and its Type array rather than as
	/// ScopeInstance values; the collection may be null.
	/// </summary>
	void ExecuteTask(Type taskType, object? parameters = null, IEnumerable<KeyValuePair<object, Type[]>>? scopeInstances = null);

	void ExecuteTask(Type taskType, object? parameters = null, params ScopeInstance[] scopeInstances);

	/// <summary>
	/// Returns the task itself, typed as TTask, rather than a Task.
	/// </summary>
	TTask ExecuteTaskAsync<TTask>(object? parameters = null, params ScopeInstance[] scopeInstances) where TTask : IScopedTask;

	object ExecuteTaskAsync(Type taskType, object? parameters = null, params ScopeInstance[] scopeInstances);

	/// <summary>
	/// Async forms: the delegate receives the services and returns a Task, and a cancellation token
	/// is passed in as well.
	/// </summary>
	Task ExecuteAsync<T>(Func<T, Task> action, CancellationToken cancellationToken, params ScopeInstance[] scopeInstances);

	Task ExecuteAsync<T1, T2>(Func<T1, T2, Task> action, CancellationToken cancellationToken, params ScopeInstance[] scopeInstances);

	void Execute<T>(Action<T> action, params ScopeInstance[] scopeInstances);

	TResult Execute<T, TResult>(Func<T, TResult> action, params ScopeInstance[] scopeInstances);

	/// <summary>
	/// Overloads with implType arguments take one Type for each delegate parameter, in the same
	/// order as T, T1, T2 and T3.
	/// </summary>
	void Execute<T>(Type implType, Action<T> action, params ScopeInstance[] scopeInstances);

	TResult Execute<T, TResult>(Type implType, Func<T, TResult> action, params ScopeInstance[] scopeInstances);

	void Execute<T1, T2>(Action<T1, T2> action, params ScopeInstance[] scopeInstances);

	TResult Execute<T1, T2, TResult>(Func<T1, T2, TResult> action, params ScopeInstance[] scopeInstances);

	void Execute<T1, T2>(Type implType1, Type implType2, Action<T1, T2> action, params ScopeInstance[] scopeInstances);

	TResult Execute<T1, T2, TResult>(Type implType1, Type implType2, Func<T1, T2, TResult> action, params ScopeInstance[] scopeInstances);

	void Execute<T1, T2, T3>(Action<T1, T2, T3> action, params ScopeInstance[] scopeInstances);

	TResult Execute<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> action, params ScopeInstance[] scopeInstances);

	void Execute<T1, T2, T3>(Type implType1, Type implType2, Type implType3, Action<T1, T2, T3> action, params ScopeInstance[] scopeInstances);

	TResult Execute<T1, T2, T3, TResult>(Type implType1, Type implType2, Type implType3, Func<T1, T2, T3, TResult> action, params ScopeInstance[] scopeInstances);

	/// <summary>
	/// The ExecuteAction overloads go up to four services and take the extra instances only as
	/// object-to-Type-array pairs, which may be null.
	/// </summary>
	void ExecuteAction<T>(Action<T> action, IEnumerable<KeyValuePair<object, Type[]>>? scopeInstances = null);

	void ExecuteAction<T1, T2>(Action<T1, T2> action, IEnumerable<KeyValuePair<object, Type[]>>? scopeInstances = null);

	void ExecuteAction<T1, T2, T3>(Action<T1, T2, T3> action, IEnumerable<KeyValuePair<object, Type[]>>? scopeInstances = null);

	void ExecuteAction<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, IEnumerable<KeyValuePair<object, Type[]>>? scopeInstances = null);

	/// <summary>
	/// Unlike Execute, hands the services back through out parameters together with an IDisposable,
	/// so the caller ends the scope by disposing it; the overloads go up to four services.
	/// </summary>
	IDisposable CreateScope<T>(out T service, params ScopeInstance[] scopeInstances);

	IDisposable CreateScope<T1, T2>(out T1 service1, out T2 service2, params ScopeInstance[] scopeInstances);

	IDisposable CreateScope<T1, T2, T3>(out T1 service1, out T2 service2, out T3 service3, params ScopeInstance[] scopeInstances);

	IDisposable CreateScope<T1, T2, T3, T4>(out T1 service1, out T2 service2, out T3 service3, out T4 service4, params ScopeInstance[] scopeInstances);
}
