namespace Oblatix.CyveTor.Server.Extensions;

/// <summary>
/// Makes the namespace that the ConnectWise PSA plugin imports in every file (its GlobalUsings.cs) exist; none
/// of its callers use a member of it, so it holds none.
/// </summary>
public static class ServerExtensions;
