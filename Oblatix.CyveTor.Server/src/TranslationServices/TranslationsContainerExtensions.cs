/*
 * Flattens a DynamicSettings into a lookup from each leaf's path to its value cast to string, with
 * keys compared ignoring case. Two paths that differ only in case make ToDictionary throw.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.TranslationServices;

public static class TranslationsContainerExtensions
{
  public static IReadOnlyDictionary<string, string> GetTranslationMapper(this DynamicSettings container)
  {
    return container
      .EnumerateLeaves(startingWithContainerPath: ".")
      .ToDictionary(
        x => x.Path,
        x => (string)x.Value,
        StringComparer.OrdinalIgnoreCase);
  }
}
