/*
 * Converts timesheet email report settings, where enum values are stored as strings, to and from
 * the editable model, where enums are ints and user data sources are "userId;environmentId"
 * strings. It also turns either form into a TimesheetEmail. CreateSettings rebuilds data sources
 * through the user accessor, assigns an Id when the model has none, stamps the current UTC time
 * and makes the name unique. Both CreateEmail overloads resolve the column list, attachment, date
 * range, total and rounding values into TimesheetParameters; they differ in where the data sources
 * and subject come from.
 */
using System.Linq;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Time.Json;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public static class TimesheetEmailReportParsingExtensions
{
    /// <summary>
    /// Flattens settings into the model. SingleOrDefault takes the one team data source and throws
    /// if more than one source has a team. Enum names are parsed ignoring case and throw on unknown
    /// text. When rounding is absent, the model gets accuracy 0 and the "nearest" option with
    /// EnableRounding false. The time of day goes through TimeOnlyMinutesJson.
    /// </summary>
    public static TimesheetEmailReportModel CreateModel(this TimesheetEmailReportSettings settings)
        => new(settings.Id,
            settings.Name,
            settings.Timesheet.DataSources?.SingleOrDefault(a => a.TeamId.HasValue)?.TeamId,
            settings.Timesheet.DataSources?.Where(a => a.UserId.HasValue).Select(a => $"{a.UserId};{a.EnvironmentId}").ToArray(),
            settings.Timesheet.GroupBy,
            (int)Enum.Parse<TotalType>(settings.Timesheet.TotalBy, true),
            settings.Timesheet.IncludeFirstLastOccurrence,
            settings.Timesheet.IncludeNotes,
            settings.Timesheet.Rounding != null,
            settings.Timesheet.Rounding?.NeverRoundToZero ?? false,
            settings.Timesheet.Rounding?.IncludeNotRounded ?? false,
            (int?)settings.Timesheet.Rounding?.Accuracy ?? 0,
            (int)Enum.Parse<RoundingOption>(settings.Timesheet.Rounding?.Type ?? "nearest", true),
            settings.Timesheet.Filter,
            settings.Timesheet.OnlyBillable,
            settings.Email.Recipients,
            settings.Timesheet.DateRangeType,
            (int)Enum.Parse<ScheduleFrequency>(settings.Schedule.Frequency, true),
            settings.Schedule.Month,
            settings.Schedule.Day,
            settings.Schedule.DaysOfWeek,
            TimeOnlyMinutesJson.Serialize(settings.Schedule.TimeOfDay),
            settings.Email.AttachmentType);

    public static TimesheetEmailReportSettings CreateSettings(this TimesheetEmailReportModel model, IReadOnlySet<string> existingNames, IUserAccessor userAccessor)
    {
        var dataSources = TimesheetDataSourceExtensions.CreateDataSources(model.TeamId, model.UserIds, userAccessor);
        // Rounding is stored only when enabled; the int round type is written back as its
        // camelCase enum name, the form CreateModel parses.
        var rounding = model.EnableRounding
            ? new TimesheetRoundingSettings(new TimeSpanSeconds(model.RoundAccuracyInSeconds), ((RoundingOption)model.RoundType).ToString().ToCamelCase(), model.NeverRoundToZero, model.IncludeNotRounded)
            : null;

        // TotalBy is stored as a camelCase enum name and ShowColumns fills the slot CreateModel
        // reads back as GroupBy, so both round-trip.
        var timesheetSettings = new TimesheetEmailReportTimesheetSettings(dataSources, model.DateRange, model.ShowColumns, ((TotalType)model.TotalBy).ToString().ToCamelCase(),
            model.IncludeFirstLastOccurrence, model.IncludeNotes, rounding, model.Filter, model.OnlyBillable);
        var emailSettings = new TimesheetEmailReportEmailSettings(model.Recipients, model.AttachmentType);

        var scheduleSettings = new ScheduleSettings(
            ((ScheduleFrequency)model.MailingFrequency).ToString().ToCamelCase(),
            model.Month,
            model.Day,
            model.DaysOfWeek,
            TimeOnlyMinutesJson.Deserialize(model.At));

        // A name that is already taken gets a numeric suffix, and a free name is kept. Example:
        // with existing names Weekly and Weekly (1), Weekly becomes Weekly (2).
        var uniqueName = existingNames.Contains(model.Name) ? model.Name.GetUniqueName(existingNames) : model.Name;
        // A model without an Id gets a fresh GUID string; the timestamp is the current UTC time
        // cast to DateTimeSeconds.
        return new TimesheetEmailReportSettings(model.Id ?? Guid.NewGuid().ToString(),
            uniqueName,
            timesheetSettings,
            emailSettings,
            scheduleSettings,
            (DateTimeSeconds)DateTime.UtcNow);
    }

    /// <summary>
    /// Tries the bare name, then name (1), name (2) and so on, returning the first candidate not in
    /// the set; the sequence is lazy, so candidates are built only until a free one is found.
    /// </summary>
    private static string GetUniqueName(this string name, IReadOnlySet<string> existingNames)
        => Enumerable.Range(0, int.MaxValue)
            .Select(a => a == 0 ? name : $"{name} ({a})")
            .First(a => !existingNames.Contains(a));
    
    public static TimesheetEmail CreateEmail(this TimesheetEmailReportSettings settings, Shared.TranslationServices.ITranslation translation)
    {
        // GroupBy is a comma-separated list of column names; this parse is case-insensitive, like
        // the model overload.
        var columnTypes = settings.Timesheet
            .GroupBy
            .Split(',', StringSplitOptions.TrimEntries)
            .Select(a => Enum.Parse<ColumnType>(a, true))
            .ToArray();
        var columns = ColumnOptions.GetColumns(translation, columnTypes);
        var attachmentType = Enum.Parse<ExportType>(settings.Email.AttachmentType, true);
        var dateRangeType = Enum.Parse<TimesheetDateRangeType>(settings.Timesheet.DateRangeType, true);
        var totalType = Enum.Parse<TotalType>(settings.Timesheet.TotalBy, true);
        // Without rounding settings the option falls to the enum's zero value; the rounding
        // argument below is null in that case anyway.
        var roundingOption = settings.Timesheet.Rounding != null ? Enum.Parse<RoundingOption>(settings.Timesheet.Rounding.Type, true) : 0;
        var timesheetParameters = new TimesheetParameters(settings.Timesheet.DataSources,
            dateRangeType,
            columns,
            totalType,
            settings.Timesheet.IncludeFirstLastOccurrence,
            settings.Timesheet.IncludeNotes,
            settings.Timesheet.Rounding == null
                ? null
                : new TimesheetRounding(settings.Timesheet.Rounding.Accuracy, roundingOption, settings.Timesheet.Rounding.NeverRoundToZero, settings.Timesheet.Rounding.IncludeNotRounded),
            settings.Timesheet.Filter,
            settings.Timesheet.OnlyBillable);
        var email = new TimesheetEmailReportEmail(settings.Email.Recipients, attachmentType);
        // The report name is used as the subject with no fallback, unlike the model overload.
        var subject = settings.Name;

        return new TimesheetEmail(subject, timesheetParameters, email);
    }

    /// <summary>
    /// Builds the email straight from the model without going through settings: data sources come
    /// through the user accessor, and the int total and rounding values are cast back to their
    /// enums instead of parsed from text.
    /// </summary>
    public static TimesheetEmail CreateEmail(this TimesheetEmailReportModel model, Shared.TranslationServices.ITranslation translation, IUserAccessor userAccessor)
    {
        var dataSources = TimesheetDataSourceExtensions.CreateDataSources(model.TeamId, model.UserIds, userAccessor);
        var columnTypes = model.ShowColumns.Split(',', StringSplitOptions.TrimEntries).Select(a => Enum.Parse<ColumnType>(a, true)).ToArray();
        var columns = ColumnOptions.GetColumns(translation, columnTypes);
        var attachmentType = Enum.Parse<ExportType>(model.AttachmentType, true);
        var dateRangeType = Enum.Parse<TimesheetDateRangeType>(model.DateRange, true);
        var totalType = (TotalType)model.TotalBy;
        var roundingOption = (RoundingOption)model.RoundType;
        var timesheetParameters = new TimesheetParameters(dataSources,
            dateRangeType,
            columns,
            totalType,
            model.IncludeFirstLastOccurrence,
            model.IncludeNotes,
            !model.EnableRounding
                ? null
                : new TimesheetRounding(new TimeSpanSeconds(model.RoundAccuracyInSeconds), roundingOption, model.NeverRoundToZero, model.IncludeNotRounded),
            model.Filter,
            model.OnlyBillable);
        var email = new TimesheetEmailReportEmail(model.Recipients, attachmentType);
        // A null or empty name falls back to the translated defaultSubject text.
        var subject = string.IsNullOrEmpty(model.Name) ? translation.Translate("defaultSubject") : model.Name;

        return new TimesheetEmail(subject, timesheetParameters, email);
    }
}
