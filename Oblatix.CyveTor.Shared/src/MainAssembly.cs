using System.Reflection;

namespace Oblatix.CyveTor.Shared;

public static class MainAssembly
{
    /// <summary>
    /// The assembly of the running program (the server executable), or this library when there
    /// is none (as in a test host that has no entry assembly).
    /// </summary>
    public static Assembly Current { get; } = Assembly.GetEntryAssembly() ?? typeof(MainAssembly).Assembly;
}
