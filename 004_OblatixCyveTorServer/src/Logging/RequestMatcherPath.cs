namespace Oblatix.CyveTor.Server.Logging;

/// <summary>
/// A pattern ending in '*' matches its base path and anything that starts with the text before the
/// '*'.
/// </summary>
public record RequestMatcherPath(string Path, string? StartsWithPath)
{
	public static RequestMatcherPath Parse(string path)
	{
		return path is [.., '*'] ? new(path[..^1].TrimEnd('/'), path[..^1]) : new(path.TrimEnd('/'), null);
	}

	public bool Matches(string path)
	{
		return Path == path || StartsWithPath != null && path.StartsWith(StartsWithPath);
	}
}
