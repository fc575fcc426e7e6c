/*
 * Turns a shared Assignment into a UI record, taking the assignee from the assignment's key and
 * the productivity type and category id from its value.
 */
using JetBrains.Annotations;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity
{
	[UsedImplicitly]
	public record GroupAssignmentModel(
		AssigneeModel Assignee,
		ProductivityTypeModel? ProductivityType,
		int? CategoryId)
	{
		/// <summary>
		/// The productivity type goes through the same enum mapping, so an unmapped value throws.
		/// </summary>
		public static GroupAssignmentModel Create(Assignment assignment)
		{
			return new GroupAssignmentModel(
				AssigneeModel.Create(assignment.Key.Assignee),
				assignment.Value.ProductivityType.ToProductivityTypeModel(),
				assignment.Value.CategoryId);
		}
	}
}
