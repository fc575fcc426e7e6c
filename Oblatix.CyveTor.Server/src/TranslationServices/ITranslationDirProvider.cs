/*
 * Returns the translation directories as an array of strings.
 */
namespace Oblatix.CyveTor.Server.TranslationServices;

public interface ITranslationDirProvider
{
	string[] GetDirs();
}
