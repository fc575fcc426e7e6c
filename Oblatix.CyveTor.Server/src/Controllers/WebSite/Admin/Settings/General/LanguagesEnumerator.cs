/*
 * Turns the translation service's language codes into display models, drops codes .NET cannot
 * resolve to a culture, and sorts the rest by English name.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Helpers;
using System.Globalization;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General;

public class LanguagesEnumerator(TranslationService translationService, ILogger<LanguagesEnumerator> logger)
{
	private readonly TranslationService _translationService = translationService;
	private readonly ILogger<LanguagesEnumerator> _logger = logger;

	/// <summary>
	/// ShortName is the culture's canonical name and LongName its English name, e.g. "de-DE" gives
	/// "German (Germany)".
	/// </summary>
	public LanguageModel[] GetAllLanguages()
	{
		return _translationService
			.GetLanguages()
			.Select(GetCultureInfo)
			.WhereNotNull()
			.Select(c => new LanguageModel()
			{
				ShortName = c.Name,
				LongName = c.EnglishName
			})
			.OrderBy(x => x.LongName)
			.ToArray();
	}

	private CultureInfo GetCultureInfo(string language)
	{
		try
		{
			return CultureInfo.GetCultureInfo(language);
		}
		catch (Exception ex)
		{
			// Returning null instead of rethrowing logs one bad code without aborting the whole
			// list.
			_logger.LogError(ex, $"Culture for file '{language}' not found.");
			return null!;
		}
	}
}
