/*
 * Converts timesheet email reports between three shapes: the stored settings record, with enum
 * values as camel-case names, the flat model, with enum values as integers, and the email request
 * built for sending. CreateModel and CreateSettings map settings and model in opposite directions.
 * Data sources become a team id plus "userId;environmentId" strings one way, and
 * TimesheetDataSourceExtensions rebuilds them the other way. Both CreateEmail overloads end in the
 * same TimesheetParameters and TimesheetEmailReportEmail.
 */
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Time.Json;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public static class TimesheetEmailReportParsingExtensions
{
    public static TimesheetEmailReportModel CreateModel(this TimesheetEmailReportSettings settings)
    {
        // SingleOrDefault throws if more than one data source carries a team id, and gives null
        // when there is none or DataSources is null. When Rounding is null, the model gets
        // rounding off, accuracy 0 and the type parsed from "nearest", so that name must parse as
        // a RoundingOption. Every Enum.Parse here ignores case and throws on an unknown name.
        return new TimesheetEmailReportModel(
            settings.Id, settings.Name, settings.Timesheet.DataSources?.SingleOrDefault(ds => ds.TeamId.HasValue)?.TeamId,
            settings.Timesheet.DataSources?.Where(ds => ds.UserId.HasValue).Select(ds => $"{ds.UserId};{ds.EnvironmentId}").ToArray(),
            settings.Timesheet.GroupBy, (int) Enum.Parse<TotalType>(settings.Timesheet.TotalBy, true), settings.Timesheet.IncludeFirstLastOccurrence,
            settings.Timesheet.IncludeNotes, settings.Timesheet.Rounding != null, settings.Timesheet.Rounding?.NeverRoundToZero ?? false,
            settings.Timesheet.Rounding?.IncludeNotRounded ?? false, (int?) settings.Timesheet.Rounding?.Accuracy ?? 0, (int) Enum.Parse<RoundingOption>(settings.Timesheet.Rounding?.Type ?? "nearest", true), settings.Timesheet.Filter,
            settings.Timesheet.OnlyBillable, settings.Email.Recipients, settings.Timesheet.DateRangeType, (int) Enum.Parse<ScheduleFrequency>(settings.Schedule.Frequency, true),
            settings.Schedule.Month, settings.Schedule.Day, settings.Schedule.DaysOfWeek, TimeOnlyMinutesJson.Serialize(settings.Schedule.TimeOfDay), settings.Email.AttachmentType);
    }

    public static TimesheetEmailReportSettings CreateSettings(this TimesheetEmailReportModel model, IReadOnlySet<string> existingNames, IUserAccessor userAccessor)
    {
        var dataSources = TimesheetDataSourceExtensions.CreateDataSources(model.TeamId, model.UserIds, userAccessor);

        // Rounding settings exist only when EnableRounding is set, so the model's accuracy and
        // type are dropped otherwise. Enum integers are turned back into camel-case names, the
        // form CreateModel and CreateEmail parse.
        var rounding = !model.EnableRounding ? null
            : new TimesheetRoundingSettings(new TimeSpanSeconds(model.RoundAccuracyInSeconds), ((RoundingOption) model.RoundType).ToString().ToCamelCase(), model.NeverRoundToZero,
                model.IncludeNotRounded);

        var timesheetSettings = new TimesheetEmailReportTimesheetSettings(dataSources, model.DateRange, model.ShowColumns, ((TotalType) model.TotalBy).ToString().ToCamelCase(),
            model.IncludeFirstLastOccurrence, model.IncludeNotes, rounding, model.Filter, model.OnlyBillable);

        var emailSettings = new TimesheetEmailReportEmailSettings(model.Recipients, model.AttachmentType);

        var scheduleSettings = new ScheduleSettings(((ScheduleFrequency) model.MailingFrequency).ToString().ToCamelCase(), model.Month, model.Day, model.DaysOfWeek,
            TimeOnlyMinutesJson.Deserialize(model.At));

        // A name already in existingNames is renamed rather than rejected.
        var name = existingNames.Contains(model.Name) ? GetUniqueName(model.Name, existingNames) : model.Name;

        // A model without an id gets a fresh GUID string, and an existing id is kept.
        return new TimesheetEmailReportSettings(model.Id ?? Guid.NewGuid().ToString(), name, timesheetSettings, emailSettings, scheduleSettings, DateTime.UtcNow);
    }

    private static string GetUniqueName(this string name, IReadOnlySet<string> existingNames)
    {
        // Tries the bare name first, then "name (1)", "name (2)" and so on, and stops at the first
        // one not in the set. With "Daily" and "Daily (1)" taken, the result is "Daily (2)". Range
        // is lazy, so only candidates up to the first free one are built.
        return Enumerable.Range(0, int.MaxValue).Select(i => i == 0 ? name : $"{name} ({i})").First(newName => !existingNames.Contains(newName));
    }

    public static TimesheetEmail CreateEmail(this TimesheetEmailReportSettings settings, ITranslation translation)
    {
        // Column names are parsed case-insensitively here, as on the model path.
        var listOfShownColumns = settings.Timesheet.GroupBy.Split(',', StringSplitOptions.TrimEntries).Select(e => Enum.Parse<ColumnType>(e, true)).ToArray();
        var columns = ColumnOptions.GetColumns(translation, listOfShownColumns);

        var attachmentType = Enum.Parse<ExportType>(settings.Email.AttachmentType, true);

        var dateRangeType = Enum.Parse<TimesheetDateRangeType>(settings.Timesheet.DateRangeType, true);

        var totalType = Enum.Parse<TotalType>(settings.Timesheet.TotalBy, true);

        var roundingType = settings.Timesheet.Rounding != null ? Enum.Parse<RoundingOption>(settings.Timesheet.Rounding.Type, true) : default;

        // Data sources are passed as stored, while the model overload rebuilds them from the team
        // and user ids through userAccessor.
        var parameters = new TimesheetParameters(settings.Timesheet.DataSources, dateRangeType, columns, totalType, settings.Timesheet.IncludeFirstLastOccurrence,
            settings.Timesheet.IncludeNotes,
            settings.Timesheet.Rounding == null
                ? null
                : new TimesheetRounding(settings.Timesheet.Rounding.Accuracy, roundingType, settings.Timesheet.Rounding.NeverRoundToZero, settings.Timesheet.Rounding.IncludeNotRounded),
            settings.Timesheet.Filter, settings.Timesheet.OnlyBillable);

        var email = new TimesheetEmailReportEmail(settings.Email.Recipients, attachmentType);

        return new TimesheetEmail(settings.Name, parameters, email);
    }

    public static TimesheetEmail CreateEmail(this TimesheetEmailReportModel model, ITranslation translation, IUserAccessor userAccessor)
    {
        var dataSources = TimesheetDataSourceExtensions.CreateDataSources(model.TeamId, model.UserIds, userAccessor);

        var listOfShownColumns = model.ShowColumns.Split(',', StringSplitOptions.TrimEntries).Select(e => Enum.Parse<ColumnType>(e, true)).ToArray();
        var columns = ColumnOptions.GetColumns(translation, listOfShownColumns);

        var attachmentType = Enum.Parse<ExportType>(model.AttachmentType, true);

        var dateRangeType = Enum.Parse<TimesheetDateRangeType>(model.DateRange, true);

        // TotalBy and RoundType are cast straight from integers, so an out-of-range value passes
        // through as an undefined member instead of throwing as Enum.Parse does.
        var totalType = (TotalType) model.TotalBy;

        var roundingType = (RoundingOption) model.RoundType;

        var parameters = new TimesheetParameters(dataSources, dateRangeType, columns, totalType, model.IncludeFirstLastOccurrence, model.IncludeNotes,
            !model.EnableRounding ? null : new TimesheetRounding(new TimeSpanSeconds(model.RoundAccuracyInSeconds), roundingType, model.NeverRoundToZero, model.IncludeNotRounded), model.Filter,
            model.OnlyBillable);

        var email = new TimesheetEmailReportEmail(model.Recipients, attachmentType);

        // An empty or missing name falls back to the translated "defaultSubject" text, while the
        // settings overload uses its name as is.
        return new TimesheetEmail(string.IsNullOrEmpty(model.Name) ? translation.Translate("defaultSubject") : model.Name, parameters, email);
    }
}
