/*
 * Pairs a productivity type, converted to its UI model, with its name; types other than Ignore,
 * Productive or Unproductive throw ArgumentOutOfRangeException.
 */
using JetBrains.Annotations;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity
{
	[UsedImplicitly]
	public record ProductivityTypeNameModels(
		ProductivityTypeModel ProductivityType,
		string Name)
	{
		public static ProductivityTypeNameModels Create(ProductivityTypeName productivity)
		{
			return new ProductivityTypeNameModels(productivity.ProductivityType.ToProductivityTypeModel(), productivity.Name);
		}
	}
}
