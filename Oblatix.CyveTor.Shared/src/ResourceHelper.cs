using System.Reflection;
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Reads text resources embedded in assemblies.
/// </summary>
public static class ResourceHelper
{
    /// <summary>
    /// The resource whose name, after the assembly's root namespace, is the given dotted name
    /// (e.g. "DocumentDb.Scripts.V1_0_0_0.sql"); the assembly defaults to the calling one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetStringResource(string relativeName, Assembly? assembly = null)
    {
        assembly ??= Assembly.GetCallingAssembly();
        var names = assembly.GetManifestResourceNames();
        var fullName = names.FirstOrDefault(n => n == relativeName)
                       ?? names.SingleOrDefault(n => n.EndsWith("." + relativeName, StringComparison.Ordinal))
                       ?? throw new InvalidOperationException($"Resource '{relativeName}' not found in {assembly.GetName().Name}.");
        return ReadResource(assembly, fullName);
    }

    /// <summary>
    /// The resource with the given full manifest name, looked up in the calling assembly, then
    /// in every loaded assembly.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetStringResourceByFullName(string fullName, Assembly? assembly = null)
    {
        assembly ??= Assembly.GetCallingAssembly();
        if (assembly.GetManifestResourceNames().Contains(fullName))
            return ReadResource(assembly, fullName);

        var owner = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => !a.IsDynamic)
                        .FirstOrDefault(a => a.GetManifestResourceNames().Contains(fullName))
                    ?? throw new InvalidOperationException($"Resource '{fullName}' not found.");
        return ReadResource(owner, fullName);
    }

    private static string ReadResource(Assembly assembly, string fullName)
    {
        using var stream = assembly.GetManifestResourceStream(fullName)
                           ?? throw new InvalidOperationException($"Resource '{fullName}' not found in {assembly.GetName().Name}.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
