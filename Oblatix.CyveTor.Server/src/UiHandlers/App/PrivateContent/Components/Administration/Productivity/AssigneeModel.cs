/*
 * Converts the shared assignee, productivity and report group types into the UI-side model types,
 * and back. AssigneeModel holds an assignee as its type model plus its id and can rebuild the
 * shared Assignee. Each enum conversion has a non-nullable overload that casts to nullable, calls
 * the nullable overload and unwraps the result. That overload is the only place the mapping lives:
 * null gives null, and a value without a case throws ArgumentOutOfRangeException. Group type
 * conversion accepts an int, a byte or a ReportGroupType, narrowing step by step to the enum.
 */
using JetBrains.Annotations;
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Assignee = Oblatix.CyveTor.Shared.ProductivityAndCategories.Assignee;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity
{
    using Shared = Oblatix.CyveTor.Shared;
	[UsedImplicitly]
	public record AssigneeModel(AssigneeTypeModel Type, int Id)
	{
		/// <summary>
		/// Returns null for a null assignee; otherwise it maps Type through ToAssigneeTypeModel and
		/// copies Id unchanged.
		/// </summary>
		public static AssigneeModel? Create(Assignee? assignee)
		{
			return assignee == null ? null : new AssigneeModel(assignee.Type.ToAssigneeTypeModel(), assignee.Id);
		}

		/// <summary>
		/// Reverses Create; a Type other than User or Team throws in ToAssigneeType.
		/// </summary>
		public Assignee CreateAssignee()
		{
			return new Assignee(Type.ToAssigneeType(), Id);
		}
	}

	public static class ProductivityModelsExtensions
	{
		public static AssigneeTypeModel ToAssigneeTypeModel(this AssigneeType assigneeType)
		{
			// The argument is non-null after the cast, so the nullable overload cannot return null
			// here and .Value unwraps it.
			return ToAssigneeTypeModel((AssigneeType?)assigneeType)!.Value;
		}
		
		/// <summary>
		/// Lets nullable analysis know that a non-null argument yields a non-null result, which the
		/// non-nullable overload relies on.
		/// </summary>
		[return: NotNullIfNotNull("assigneeType")]
		public static AssigneeTypeModel? ToAssigneeTypeModel(this AssigneeType? assigneeType)
		{
			if (assigneeType == null)
				return null;

			// Maps by member name, not by numeric value, so an AssigneeType member with no case
			// here throws.
			return assigneeType switch
			{
				AssigneeType.User => AssigneeTypeModel.User,
				AssigneeType.Team => AssigneeTypeModel.Team,
				_ => throw new ArgumentOutOfRangeException(nameof(assigneeType), assigneeType, null)
			};
		}

		public static AssigneeType ToAssigneeType(this AssigneeTypeModel assigneeType)
		{
			return ToAssigneeType((AssigneeTypeModel?) assigneeType)!.Value;
		}

		[return: NotNullIfNotNull("assigneeType")]
		public static AssigneeType? ToAssigneeType(this AssigneeTypeModel? assigneeType)
		{
			if (assigneeType == null)
				return null;

			return assigneeType switch
			{
				AssigneeTypeModel.User => AssigneeType.User,
				AssigneeTypeModel.Team => AssigneeType.Team,
				_ => throw new ArgumentOutOfRangeException(nameof(assigneeType), assigneeType, null)
			};
		}

		public static ProductivityTypeModel ToProductivityTypeModel(this ProductivityType productivityType)
		{
			return ToProductivityTypeModel((ProductivityType?) productivityType)!.Value;
		}

		[return: NotNullIfNotNull("productivityType")]
		public static ProductivityTypeModel? ToProductivityTypeModel(this ProductivityType? productivityType)
		{
			if (productivityType == null)
				return null;

			return productivityType switch
			{
				ProductivityType.Ignore => ProductivityTypeModel.Ignore,
				ProductivityType.Productive => ProductivityTypeModel.Productive,
				ProductivityType.Unproductive => ProductivityTypeModel.Unproductive,
				_ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null)
			};
		}

		public static ProductivityType ToProductivityType(this ProductivityTypeModel productivityType)
		{
			return ToProductivityType((ProductivityTypeModel?) productivityType)!.Value;
		}
		
		[return: NotNullIfNotNull("productivityType")]
		public static ProductivityType? ToProductivityType(this ProductivityTypeModel? productivityType)
		{
			if (productivityType == null)
				return null;

			return productivityType switch
			{
				ProductivityTypeModel.Ignore => ProductivityType.Ignore,
				ProductivityTypeModel.Productive => ProductivityType.Productive,
				ProductivityTypeModel.Unproductive => ProductivityType.Unproductive,
				_ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null)
			};
		}
		
		/// <summary>
		/// In the default unchecked context the cast to byte keeps only the low eight bits, e.g.
		/// 257 becomes 1, before the enum switch runs.
		/// </summary>
		public static AssignmentGroupType ToAssignmentGroupType(this int groupType)
		{
			return ToAssignmentGroupType((byte) groupType);
		}
		
		public static AssignmentGroupType ToAssignmentGroupType(this byte groupType)
		{
			// Casting a byte to the enum does not check that a member exists; an undefined value
			// falls to the default arm of the switch and throws.
			return ToAssignmentGroupType((Shared.Reporting.ReportGroupType) groupType);
		}

		/// <summary>
		/// User, Team, application and web site groups are accepted; other report group types throw
		/// ArgumentOutOfRangeException.
		/// </summary>
		public static AssignmentGroupType ToAssignmentGroupType(this Shared.Reporting.ReportGroupType groupType)
		{
			// Two report group types map to Application and two map to WebSite, so the result
			// cannot be turned back into a single ReportGroupType.
			return groupType switch
			{
				Shared.Reporting.ReportGroupType.User => AssignmentGroupType.Users,
				Shared.Reporting.ReportGroupType.Team => AssignmentGroupType.Teams,
				Shared.Reporting.ReportGroupType.Application or Shared.Reporting.ReportGroupType.Application0000Shift => AssignmentGroupType.Application,
				Shared.Reporting.ReportGroupType.Web or Shared.Reporting.ReportGroupType.Document0000Shift => AssignmentGroupType.WebSite,
				_ => throw new ArgumentOutOfRangeException(nameof(groupType), groupType, null),
			};
		}
		
		/// <summary>
		/// Returns the enum's own byte value, for the types ToAssignmentGroupType takes back; anything
		/// else throws.
		/// </summary>
		public static byte ToIntValue(this Shared.Reporting.ReportGroupType groupType)
		{
			// For accepted types the result equals (byte)groupType, so passing it to
			// ToAssignmentGroupType(byte) gives the same AssignmentGroupType as converting
			// groupType directly.
			return groupType switch
			{
				Shared.Reporting.ReportGroupType.User => (byte) Shared.Reporting.ReportGroupType.User,
				Shared.Reporting.ReportGroupType.Team => (byte) Shared.Reporting.ReportGroupType.Team,
				Shared.Reporting.ReportGroupType.Application or Shared.Reporting.ReportGroupType.Application0000Shift
					or Shared.Reporting.ReportGroupType.Web or Shared.Reporting.ReportGroupType.Document0000Shift => (byte) groupType,
				_ => throw new ArgumentOutOfRangeException(nameof(groupType), groupType, null),
			};
		}
	}
}
