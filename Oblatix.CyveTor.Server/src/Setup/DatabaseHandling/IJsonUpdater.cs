/*
 * Exposes a value of type T and edits it by string path, either setting a string value or deleting
 * an entry; T is covariant.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

public interface IJsonUpdater<out T>
{
	T Value { get; }

	void Update(string path, string value);
	void Delete(string path);
}
