namespace Oblatix.CyveTor.Shared.TranslationServices;

/// <summary>
/// One language's texts.
/// </summary>
public interface ITranslation
{
    /// <summary>
    /// The text of the dotted key ("setup.initializingDb"), matched without regard to case.
    /// </summary>
    string Translate(string key);
}
