/*
 * Turns stored email report settings into display models for the administration UI. It loads all
 * users once and builds a lookup from user id to email. It then fetches a translated
 * recipients-display template, using an English default when the key is absent, and passes both to
 * each report's conversion. Reports that convert to null are dropped.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public class EmailReportModelFactory
{
	private readonly IUserDatabase _userDatabase;
	private readonly TranslationCache _translationCache;

	public EmailReportModelFactory(IUserDatabase userDatabase, TranslationCache translationCache)
	{
		_userDatabase = userDatabase;
		_translationCache = translationCache;
	}

	public async Task<EmailReportModel[]> CreateModelsAsync(
		IEnumerable<Mailing.EmailReport.EmailReport> mailReports,
		CancellationToken cancellationToken)
	{
		var users = await _userDatabase.GetAllUsersAsync(cancellationToken);
		// ToDictionary throws if two users share a UserId.
		var userEmailsById = users.ToDictionary(u => u.UserId, u => u.Email);
		var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
		var recipientsDisplayTranslation =
			translation.Mapper.GetValueOrDefault("administration.emailReports.recipientsDisplay")
			?? "{recipient} and {noOfOtherRecipients} other recipients";

		return
			(from r in mailReports
			 select EmailReportModel.FromEmailReport(r, userEmailsById, recipientsDisplayTranslation))
			.WhereNotNull()
			.ToArray();
	}
}
