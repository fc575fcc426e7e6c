/*
 * Pairs each assignee type with a display name looked up through the given translation, team
 * before user. The sequence is lazy, so the lookups run only when it is enumerated, and again on
 * each enumeration.
 */
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public record AssigneeTypeName(AssigneeType Type, string Name);

public static class AssigneeTypeNames
{
    public static IEnumerable<AssigneeTypeName> Get(ITranslation translation)
    {
        yield return new AssigneeTypeName(AssigneeType.Team, translation.Translate("groupByUnitOptions.team"));
        yield return new AssigneeTypeName(AssigneeType.User, translation.Translate("groupByUnitOptions.user"));
    }
}
