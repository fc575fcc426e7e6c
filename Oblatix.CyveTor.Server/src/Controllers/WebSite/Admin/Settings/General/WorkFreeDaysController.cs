/*
 * Serves the admin UI endpoints that read and save work-free-day settings: stored days, the
 * selected country, manual-entry years, and country and holiday lookups from an external service
 * through the HTTP client. Every action first asserts that the caller's token allows editing
 * worktime settings. Reads come from a snapshot of the global app settings. Saves pass the days to
 * WorkFreeDaysService, then write the country and years through an updater that is committed at
 * the end. Two of the three service lookups catch failures and return the message in the response
 * body.
 */
using System.Globalization;
using System.Net;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General;

[Route("ui-api/workFreeDays")]
public class WorkFreeDaysController : Controller
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly WorkFreeDaysHttpClient _workFreeDaysHttpClient;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly WorkFreeDaysService _workFreeDaysService;
	private readonly ILogger<WorkFreeDaysController> _logger;

	public WorkFreeDaysController(IAuthorizationTokenAccessor authorizationTokenAccessor,
		WorkFreeDaysHttpClient workFreeDaysHttpClient,
		GlobalAppSettings globalAppSettings,
		IMultitenancySettings multitenancySettings,
		WorkFreeDaysService workFreeDaysService,
		ILogger<WorkFreeDaysController> logger)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_workFreeDaysHttpClient = workFreeDaysHttpClient;
		_globalAppSettings = globalAppSettings;
		_multitenancySettings = multitenancySettings;
		_workFreeDaysService = workFreeDaysService;
		_logger = logger;
	}

	/// <summary>
	/// Stands for "no country". On save, its code is compared with the posted selection, and a
	/// stored null country code is shown as this entry.
	/// </summary>
	private static readonly WorkFreeDaysCountry OtherCountry = new("administration.worktime.otherCountryName", "Other");

	public record WorkFreeDayStringModel(string Date, string Name);

	public record WorkFreeDaysCountryModel(string Name, string CountryCode)
	{
		public static WorkFreeDaysCountryModel Create(WorkFreeDaysCountry country)
			=> new(country.Name, country.CountryCode);
	};

	public record WorkFreeDaysModel(
		WorkFreeDaysCountryModel SelectedCountry,
		WorkFreeDayStringModel[] WorkFreeDays,
		int[] ManualEntryYears,
		WorkFreeDaysCountryModel CustomCountry);

	public record WorkFreeDaysCountriesModel(
		WorkFreeDaysCountryModel[] AllCountries,
		WorkFreeDaysCountryModel CustomCountry,
		string? ResponseError);

	[Authorize]
	[HttpGet]
	[Route("")]
	public object Get()
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);

		var globalAppSettings = _globalAppSettings.GetSnapshot();
		var workFreeDays = globalAppSettings.GetWorkFreeDays();
		var countryCode = globalAppSettings.GetWorkFreeDaysCountryCode();
		var countryName = globalAppSettings.GetWorkFreeDaysCountryName();
		var manualEntryYears = globalAppSettings.GetWorkFreeDaysManualEntryYears();

		// A null stored code means the custom option was chosen, so the stored name is ignored and
		// this shared entry is returned.
		var selectedCountry = countryCode is not null
			? new WorkFreeDaysCountry(countryName, countryCode)
			: OtherCountry;

		// WorkFreeDays is null when nothing is stored, because of the null-conditional call. Dates
		// use the invariant culture, so the text does not depend on server locale.
		return new WorkFreeDaysModel(
			WorkFreeDaysCountryModel.Create(selectedCountry),
			workFreeDays?
				.Select(x => new WorkFreeDayStringModel(
					x.Value.Date.ToString(WorkFreeDaysService.WorkFreeDayDateFormat, CultureInfo.InvariantCulture),
					x.Value.Name))
				.ToArray(),
			manualEntryYears,
			WorkFreeDaysCountryModel.Create(OtherCountry));
	}

	[Authorize]
	[HttpGet]
	[Route("WorkFreeDaysCountries")]
	public async Task<object> GetWorkFreeDaysCountries(CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);

		// Both values stay null unless set. On failure the country list stays null and the
		// exception message is sent back in a normal response instead of an error status.
		WorkFreeDaysCountry[]? allCountries = null;
		string? responseError = null;
		try
		{
			allCountries = await _workFreeDaysHttpClient.GetCountries(cancellationToken);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error contacting work free days service");
			responseError = ex.Message;
		}

		// Countries are sorted by display name. The custom entry is always sent separately, even
		// when the lookup failed.
		return new WorkFreeDaysCountriesModel(
			allCountries?.Select(WorkFreeDaysCountryModel.Create)
				.OrderBy(c => c.Name)
				.ToArray(),
			WorkFreeDaysCountryModel.Create(OtherCountry),
			responseError);
	}

	[Authorize]
	[HttpGet]
	[Route("savedWorkFreeDays")]
	public WorkFreeDayStringModel[]? GetSavedWorkFreeDays()
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);
		var workFreeDays = _globalAppSettings.GetSnapshot().GetWorkFreeDays();
		// Returning null rather than an empty array lets the client tell "never saved" apart from
		// "saved with no days".
		if (workFreeDays == null)
		{
			return null;
		}

		return workFreeDays.Select(x => new WorkFreeDayStringModel(
				x.Value.Date.ToString(WorkFreeDaysService.WorkFreeDayDateFormat, CultureInfo.InvariantCulture),
				x.Value.Name))
			.ToArray();
	}

	[Authorize]
	[HttpPost]
	[Route("saveWorkFreeDays")]
	public async Task<IActionResult> SaveWorkFreeDays([FromBody] SaveWorkFreeDaysModel model)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);

		try
		{
			// The days are saved before the updater opens, so they stay saved if the settings
			// commit below fails. A null model passes null to SaveAsync.
			await _workFreeDaysService.SaveAsync(model?.Days.Select(x => new WorkDayWithName(x.Date.ToDateOnly(), x.Name)).ToArray(), HttpContext.RequestAborted);

			// With multitenancy on, the default updater is used; otherwise the updater for the
			// global scope is used.
			var updater = _multitenancySettings.Enabled
				? await _globalAppSettings.GetUpdaterAsync()
				: await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

			// The using block disposes the updater even if a setter or CommitAsync throws. Nothing
			// is applied until CommitAsync runs.
			using (updater)
			{
				updater.SetWorkFreeDaysManualEntryYears(model?.ManualEntryYears);
				// For example, a posted CountryCode of "Other", or no selection at all, clears
				// both code and name to null, which Get reads back as the custom entry.
				var isOther = model?.SelectedCountry is null || model.SelectedCountry.CountryCode == OtherCountry.CountryCode;
				updater.SetWorkFreeDaysCountryCode(isOther ? null : model.SelectedCountry.CountryCode);
				updater.SetWorkFreeDaysCountryName(isOther ? null : model.SelectedCountry.Name);
				await updater.CommitAsync();
			}
		}
		catch (FormatException)
		{
			// Any FormatException raised inside the try block becomes a 400 with no body.
			return new StatusCodeResult((int)HttpStatusCode.BadRequest);
		}

		return new ObjectResult(true);
	}

	[HttpGet]
	[Authorize]
	[Route("fromapi")]
	public async Task<WorkFreeDaysForYearModel> GetWorkFreeDays(string country, int year, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);

		WorkDayWithName[]? workFreeDaysForYear = null;
		string? responseError = null;
		try
		{
			// Passing the same year as both bounds fetches exactly one year.
			workFreeDaysForYear = await _workFreeDaysHttpClient.GetWorkFreeDaysForYearsRange(year, year, country, cancellationToken);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error contacting work free days service");
			responseError = ex.Message;
		}

		// No culture is passed here, so the date text follows the current culture, unlike Get.
		return new WorkFreeDaysForYearModel(workFreeDaysForYear?
			.Select(x=> new WorkFreeDayStringModel(x.Date.ToString(WorkFreeDaysService.WorkFreeDayDateFormat), x.Name))
			.ToArray(), responseError);
	}

	[HttpGet]
	[Authorize]
	[Route("forYears")]
	public async Task<WorkFreeDayStringModel[]> GetWorkFreeDaysForYears(string country, int fromYear, int toYear, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);

		// This call has no try/catch, so a service failure propagates out of the action instead of
		// being reported in the body.
		var workFreeDaysForYear = await _workFreeDaysHttpClient.GetWorkFreeDaysForYearsRange(fromYear, toYear, country, cancellationToken);

		return workFreeDaysForYear.Select(x => new WorkFreeDayStringModel(x.Date.ToString(WorkFreeDaysService.WorkFreeDayDateFormat), x.Name))
			.ToArray();
	}
}
