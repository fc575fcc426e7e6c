/*
 * Runs services and IScopedTask implementations inside child Autofac lifetime scopes begun from
 * the injected scope. Each call registers the caller's ScopeInstance objects into the new scope,
 * resolves what it needs, runs the delegate or task and then disposes the scope. Synchronous
 * overloads dispose through using once the call returns. ExecuteTaskAsync leaves disposal to the
 * queued work item after the task finishes. CreateScope hands the open scope to the caller, who
 * must dispose it. Overloads that take key/value pairs convert them to ScopeInstance through
 * Transform before registration.
 */
using System.Threading.Tasks;

using Autofac;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Web.ScopedTasks
{
    public class AutofacLifetimeScopeTaskRunner : IScopedTaskRunner
    {
        /// <summary>
        /// Parent of every scope this runner opens; it is never disposed here.
        /// </summary>
        private readonly ILifetimeScope _lifetimeScope;

        public AutofacLifetimeScopeTaskRunner(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
        }

        /// <summary>
        /// The generic constraint already guarantees IScopedTask, so the runtime type check is
        /// skipped.
        /// </summary>
        public void ExecuteTask<TTask>(object? parameters = null, params ScopeInstance[] scopeInstances) where TTask : IScopedTask
        {
            Execute(typeof(TTask), parameters, scopeInstances, false);
        }

        /// <summary>
        /// Each pair's key is the instance to register and its value the service types to expose it
        /// as.
        /// </summary>
        public void ExecuteTask(Type taskType, object? parameters, IEnumerable<KeyValuePair<object, Type[]>>? scopeInstances)
        {
            Execute(taskType, parameters, Transform(scopeInstances), true);
        }

        /// <summary>
        /// A Type argument carries no compile-time guarantee, so it is checked for IScopedTask
        /// before any scope is created.
        /// </summary>
        public void ExecuteTask(Type taskType, object? parameters = null, params ScopeInstance[] scopeInstances)
        {
            Execute(taskType, parameters, scopeInstances, true);
        }

        /// <summary>
        /// Returns the resolved task at once while its Execute runs on a queued work item, so the
        /// task may still be running or have failed when the caller gets it.
        /// </summary>
        public TTask ExecuteTaskAsync<TTask>(object? parameters, params ScopeInstance[] scopeInstances) where TTask : IScopedTask
        {
            return (TTask)ExecuteAsync(typeof(TTask), parameters, scopeInstances, false);
        }

        public object ExecuteTaskAsync(Type taskType, object? parameters, params ScopeInstance[] scopeInstances)
        {
            return ExecuteAsync(taskType, parameters, scopeInstances, true);
        }

        /// <summary>
        /// The scope is disposed only after the awaited action completes, so the resolved service
        /// stays usable for the whole asynchronous call.
        /// </summary>
        public async Task ExecuteAsync<T>(Func<T, Task> action, CancellationToken cancellationToken, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                await action(lifetimeScope.Resolve<T>());
            }
        }

        public async Task ExecuteAsync<T1, T2>(Func<T1, T2, Task> action, CancellationToken cancellationToken, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                await action(lifetimeScope.Resolve<T1>(), lifetimeScope.Resolve<T2>());
            }
        }

        /// <summary>
        /// The service is valid only inside the action; the scope and its disposable components are
        /// disposed right after it returns.
        /// </summary>
        public void Execute<T>(Action<T> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                action(lifetimeScope.Resolve<T>());
            }
        }

        /// <summary>
        /// The action's result is returned after the scope is disposed, so it should not be a
        /// component that depends on the scope.
        /// </summary>
        public TResult? Execute<T, TResult>(Func<T, TResult?> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                return action(lifetimeScope.Resolve<T>());
            }
        }

        /// <summary>
        /// implType lets the caller resolve a specific registration and treat it as T; null falls
        /// back to T, and the cast throws InvalidCastException if the resolved object is not a T.
        /// </summary>
        public void Execute<T>(Type? implType, Action<T?> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                action((T?)lifetimeScope.Resolve(implType ?? typeof(T)));
            }
        }

        public TResult? Execute<T, TResult>(Type? implType, Func<T?, TResult?> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                return action((T?)lifetimeScope.Resolve(implType ?? typeof(T)));
            }
        }

        /// <summary>
        /// Both services come from the same scope, so components shared per scope are the same
        /// instance in both arguments.
        /// </summary>
        public void Execute<T1, T2>(Action<T1, T2> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                action(lifetimeScope.Resolve<T1>(), lifetimeScope.Resolve<T2>());
            }
        }

        public TResult Execute<T1, T2, TResult>(Func<T1, T2, TResult> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                return action(lifetimeScope.Resolve<T1>(), lifetimeScope.Resolve<T2>());
            }
        }

        /// <summary>
        /// Each implementation type falls back to its generic parameter when null.
        /// </summary>
        public void Execute<T1, T2>(Type implType1, Type implType2, Action<T1?, T2?> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                action((T1?)lifetimeScope.Resolve(implType1 ?? typeof(T1)), (T2?)lifetimeScope.Resolve(implType2 ?? typeof(T2)));
            }
        }

        public TResult? Execute<T1, T2, TResult>(Type? implType1, Type? implType2, Func<T1?, T2?, TResult?> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                return action((T1?)lifetimeScope.Resolve(implType1 ?? typeof(T1)), (T2?)lifetimeScope.Resolve(implType2 ?? typeof(T2)));
            }
        }

        /// <summary>
        /// Same pattern with three services resolved from one scope in argument order.
        /// </summary>
        public void Execute<T1, T2, T3>(Action<T1, T2, T3> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                action(lifetimeScope.Resolve<T1>(), lifetimeScope.Resolve<T2>(), lifetimeScope.Resolve<T3>());
            }
        }

        public TResult Execute<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                return action(lifetimeScope.Resolve<T1>(), lifetimeScope.Resolve<T2>(), lifetimeScope.Resolve<T3>());
            }
        }

        /// <summary>
        /// Resolution happens in argument order, so a failure on the second type means the first
        /// was already built before the scope is disposed.
        /// </summary>
        public void Execute<T1, T2, T3>(Type? implType1, Type? implType2, Type? implType3, Action<T1?, T2?, T3?> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                action(
                    (T1?)lifetimeScope.Resolve(implType1 ?? typeof(T1)),
                    (T2?)lifetimeScope.Resolve(implType2 ?? typeof(T2)),
                    (T3?)lifetimeScope.Resolve(implType3 ?? typeof(T3)));
            }
        }

        public TResult? Execute<T1, T2, T3, TResult>(Type implType1, Type implType2, Type implType3, Func<T1, T2, T3, TResult?> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                return action(
                    (T1?)lifetimeScope.Resolve(implType1 ?? typeof(T1)),
                    (T2?)lifetimeScope.Resolve(implType2 ?? typeof(T2)),
                    (T3?)lifetimeScope.Resolve(implType3 ?? typeof(T3)));
            }
        }

        /// <summary>
        /// Same as Execute&lt;T&gt; but takes key/value pairs, which Transform converts lazily when
        /// the scope builder runs.
        /// </summary>
        public void ExecuteAction<T>(Action<T> action, IEnumerable<KeyValuePair<object, Type[]>>? scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, Transform(scopeInstances))))
            {
                action(lifetimeScope.Resolve<T>());
            }
        }

        public void ExecuteAction<T1, T2>(Action<T1, T2> action, IEnumerable<KeyValuePair<object, Type[]>>? scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, Transform(scopeInstances))))
            {
                action(lifetimeScope.Resolve<T1>(), lifetimeScope.Resolve<T2>());
            }
        }

        public void ExecuteAction<T1, T2, T3>(Action<T1, T2, T3> action, IEnumerable<KeyValuePair<object, Type[]>>? scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, Transform(scopeInstances))))
            {
                action(lifetimeScope.Resolve<T1>(), lifetimeScope.Resolve<T2>(), lifetimeScope.Resolve<T3>());
            }
        }

        /// <summary>
        /// The four-service form; all four come from one scope.
        /// </summary>
        public void ExecuteAction<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, IEnumerable<KeyValuePair<object, Type[]>>? scopeInstances)
        {
            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, Transform(scopeInstances))))
            {
                action(lifetimeScope.Resolve<T1>(), lifetimeScope.Resolve<T2>(), lifetimeScope.Resolve<T3>(), lifetimeScope.Resolve<T4>());
            }
        }

        /// <summary>
        /// The returned IDisposable is the scope itself, and the service stays valid only until the
        /// caller disposes it. If resolving fails, the scope is disposed before rethrowing, so it
        /// is not left open.
        /// </summary>
        public IDisposable CreateScope<T>(out T service, params ScopeInstance[] scopeInstances)
        {
            var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances));
            try
            {
                service = lifetimeScope.Resolve<T>();
            }
            catch (Exception)
            {
                lifetimeScope.Dispose();
                throw;
            }
            return lifetimeScope;
        }

        /// <summary>
        /// Resolution is all or nothing: if the second service fails, the scope holding the first
        /// one is disposed and the exception propagates.
        /// </summary>
        public IDisposable CreateScope<T1, T2>(out T1 service1, out T2 service2, params ScopeInstance[] scopeInstances)
        {
            var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances));
            try
            {
                service1 = lifetimeScope.Resolve<T1>();
                service2 = lifetimeScope.Resolve<T2>();
            }
            catch (Exception)
            {
                lifetimeScope.Dispose();
                throw;
            }
            return lifetimeScope;
        }

        /// <summary>
        /// Three-service variant with the same dispose-on-failure rule.
        /// </summary>
        public IDisposable CreateScope<T1, T2, T3>(out T1 service1, out T2 service2, out T3 service3, params ScopeInstance[] scopeInstances)
        {
            var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances));
            try
            {
                service1 = lifetimeScope.Resolve<T1>();
                service2 = lifetimeScope.Resolve<T2>();
                service3 = lifetimeScope.Resolve<T3>();
            }
            catch (Exception)
            {
                lifetimeScope.Dispose();
                throw;
            }
            return lifetimeScope;
        }

        /// <summary>
        /// Four-service variant with the same dispose-on-failure rule.
        /// </summary>
        public IDisposable CreateScope<T1, T2, T3, T4>(out T1 service1, out T2 service2, out T3 service3, out T4 service4, params ScopeInstance[] scopeInstances)
        {
            var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances));
            try
            {
                service1 = lifetimeScope.Resolve<T1>();
                service2 = lifetimeScope.Resolve<T2>();
                service3 = lifetimeScope.Resolve<T3>();
                service4 = lifetimeScope.Resolve<T4>();
            }
            catch (Exception)
            {
                lifetimeScope.Dispose();
                throw;
            }
            return lifetimeScope;
        }

        /// <summary>
        /// The scope is not in a using block because it must outlive this method. Ownership passes
        /// to the work item, which disposes it in its finally block. If resolving or queueing
        /// throws, the catch disposes it here instead.
        /// </summary>
        private object ExecuteAsync(Type taskType, object? parameters, IEnumerable<ScopeInstance>? scopeInstances, bool checkTaskType)
        {
            if (checkTaskType)
            {
                AssertTaskType(taskType);
            }

            var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances));
            try
            {
                var scopedTask = (IScopedTask)lifetimeScope.Resolve(taskType);

                // Exceptions from the task are logged rather than propagated, since no caller is
                // waiting on this work item.
                Shared.Helpers.ThreadHelper.QueueUserWorkItem(() =>
                {
                    try
                    {
                        scopedTask.Execute(parameters);
                    }
                    catch (Exception e)
                    {
                        Shared.Logging.ApplicationLog.WriteError(e);
                    }
                    finally
                    {
                        lifetimeScope.Dispose();
                    }
                });
                return scopedTask;
            }
            catch
            {
                lifetimeScope.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Synchronous counterpart: the task runs on the calling thread, its exceptions reach the
        /// caller, and the scope is disposed when it returns.
        /// </summary>
        private void Execute(Type taskType, object? parameters, IEnumerable<ScopeInstance>? scopeInstances, bool checkTaskType)
        {
            if (checkTaskType)
            {
                AssertTaskType(taskType);
            }

            using (var lifetimeScope = _lifetimeScope.BeginLifetimeScope(
                builder => RegisterScopeInstances(builder, scopeInstances)))
            {
                var scopedTask = (IScopedTask)lifetimeScope.Resolve(taskType);
                scopedTask.Execute(parameters);
            }
        }

        /// <summary>
        /// Null registers nothing. Each instance is exposed under its listed Types, or under its
        /// runtime type alone when Types is null or empty. For example, an instance of WebRequest
        /// with no types resolves as WebRequest but not as IWebRequest.
        /// </summary>
        private static void RegisterScopeInstances(ContainerBuilder builder, IEnumerable<ScopeInstance>? scopeInstances)
        {
            if (scopeInstances == null)
            {
                return;
            }
            foreach (var scopeInstance in scopeInstances)
            {
                var registration = builder.RegisterInstance(scopeInstance.Instance);
                // The null-conditional comparison is false for null Types, so null falls through
                // to the runtime type.
                if (scopeInstance.Types?.Length > 0)
                {
                    registration = registration.As(scopeInstance.Types);
                }
                else
                {
                    registration = registration.As(scopeInstance.Instance.GetType());
                }
                // Without this, Autofac disposes a disposable instance when the child scope ends,
                // even though the caller supplied it.
                if (scopeInstance.ExternallyOwned)
                {
                    registration.ExternallyOwned();
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException when the type does not implement IScopedTask.
        /// </summary>
        private static void AssertTaskType(Type taskType)
        {
            if (!taskType.ImplementsInterface<IScopedTask>())
            {
                throw new ArgumentException(string.Format("Task type {0} does not impelement interface {1}", taskType, typeof(IScopedTaskRunner)));
            }
        }

        /// <summary>
        /// Null passes through as null; otherwise the projection stays lazy and runs when
        /// RegisterScopeInstances enumerates it.
        /// </summary>
        private static IEnumerable<ScopeInstance>? Transform(IEnumerable<KeyValuePair<object, Type[]>>? instances)
        {
            return instances?.Select(i => new ScopeInstance(i.Key, i.Value));
        }
    }
}
