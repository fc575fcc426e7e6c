/*
 * Pairs an assignee type, converted to its UI model form, with its name as supplied by the given
 * assignee-type name entry.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record AssigneeTypeNameModel(AssigneeTypeModel AssigneeType, string Name)
{
    public static AssigneeTypeNameModel Create(AssigneeTypeName assigneeTypeName) => new(
        assigneeTypeName.Type.ToAssigneeTypeModel(),
        assigneeTypeName.Name
    );
}
