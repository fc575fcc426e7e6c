/*
 * Flattens DynamicSettings into a lookup from dot-joined paths to string values. Lookups ignore
 * case, so two leaf paths differing only in case would make ToDictionary throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.TranslationServices;

public static class TranslationsContainerExtensions
{
    public static IReadOnlyDictionary<string, string> GetTranslationMapper(this DynamicSettings container)
    {
        return container.EnumerateLeaves(".")
            .ToDictionary(a => a.Item1, a => (string)a.Item2, StringComparer.OrdinalIgnoreCase);
    }
}
