/*
 * Serves the productivity administration data. The handler checks authorization and picks a
 * settings snapshot based on multitenancy. It builds category models from a translation, checks
 * the WebCat service only when automatic category assignment is on, and returns one list of
 * categories for selection and one for editing.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

// ReSharper disable once CheckNamespace
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity
{
	public record GetAdministrationProductivityResponse(
		IEnumerable<CategoryModel> CategoriesForSelection,
		IEnumerable<CategoryModel> CategoriesForEdit,
		bool AutomaticCategoryAssignmentEnabled,
		string? WebCatServiceError);

	public class GetAdministrationProductivityRequestHandler : IRequestHandler<GetAdministrationProductivityRequest, GetAdministrationProductivityResponse>
	{
		private readonly GlobalAppSettings _appSettings;
		private readonly TranslationCache _translationCache;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		private readonly IMultitenancySettings _multitenancySettings;
		/// <summary>
		/// Consulted only when automatic category assignment is enabled; its result becomes
		/// WebCatServiceError.
		/// </summary>
		private readonly WebCatServiceChecker _webCatApiKeyChecker;

		public GetAdministrationProductivityRequestHandler(GlobalAppSettings appSettings, TranslationCache translationCache, IAuthorizationTokenAccessor authorizationTokenAccessor, IMultitenancySettings multitenancySettings, WebCatServiceChecker webCatApiKeyChecker)
		{
			_appSettings = appSettings;
			_translationCache = translationCache;
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_multitenancySettings = multitenancySettings;
			_webCatApiKeyChecker = webCatApiKeyChecker;
		}

		public async Task<GetAdministrationProductivityResponse> Handle(GetAdministrationProductivityRequest request, CancellationToken cancellationToken)
		{
			// Runs before any settings, translations or service checks are read.
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

			// With multitenancy enabled the snapshot from GetSnapshot is used, otherwise the
			// global-scope snapshot.
			IGlobalAppSettingsSnapshot appSettingsSnapshot = _multitenancySettings.Enabled
				? _appSettings.GetSnapshot()
				: _appSettings.GetSnapshotForGlobalScope();

			Translation translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
			// ToArray runs GetCategories once, so both lists below read the same array.
			var categoriesForSelection = appSettingsSnapshot.GetCategories(translation)
				.Select(CategoryModel.Create)
				.ToArray();

			bool automaticCategoryAssignmentEnabled = appSettingsSnapshot.GetAutomaticCategoriesEnabled();

			// Stays null when automatic assignment is off, because the service check is skipped.
			string? webCatServiceError = null;
			if (automaticCategoryAssignmentEnabled)
				webCatServiceError = await _webCatApiKeyChecker.CheckAsync(cancellationToken).ConfigureAwait(false);

			// Puts the Ignore category last and sorts the rest by name, e.g. Ignore, Beta, Alpha
			// becomes Alpha, Beta, Ignore. The query is deferred and runs when the response is
			// enumerated.
			var orderedCategories = categoriesForSelection
				.OrderBy(c => c.Id == CategoryIds.Ignore ? 1 : 0)
				.ThenBy(c => c.Name);

			// The edit list leaves out Ignore and keeps the order GetCategories returned, without
			// sorting by name.
			var categoriesWithoutIgnore = new List<CategoryModel>();
			categoriesWithoutIgnore.AddRange(categoriesForSelection.Where(c => c.Id != CategoryIds.Ignore));

			return new GetAdministrationProductivityResponse(orderedCategories, new DuplicatesMakingCollection<CategoryModel>(categoriesWithoutIgnore), automaticCategoryAssignmentEnabled, webCatServiceError);
		}
	}
}
