/*
 * Store of nullable objects keyed by string, which can be read, set, removed, checked for a key
 * and enumerated as pairs.
 */
namespace Oblatix.CyveTor.Server.Web;

public interface IRequestSate : IEnumerable<KeyValuePair<string, object?>>
{
	object? this[string key] { get; set; }
	bool ContainsKey(string key);
	void Remove(string key);
	IEnumerable<string> Keys { get; }
}
