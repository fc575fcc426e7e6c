/*
 * Identifies one translation file by language (its file name without extension), size and last UTC
 * write time, so an edit changes the key. ToString prints e.g. TranslationFileKey { Language = en,
 * Length = 120, LastWriteTimeUtc = ... }.
 */
using System.Text;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.TranslationServices;

public record TranslationFileKey(
  string Language,
  long Length,
  DateTime LastWriteTimeUtc)
{
  public override string ToString()
  {
    var sb = new StringBuilder();
    sb.Append("TranslationFileKey");
    sb.Append(" { ");
    if (PrintMembers(sb))
    {
      sb.Append(' ');
    }

    sb.Append('}');
    return sb.ToString();
  }
}
