/*
 * Defines the columns a time sheet report can show. Each column type is paired with a factory that
 * takes a translation and builds a ColumnOption. That option holds a localized title, a function
 * that names each header, and a Rows function that pulls cell values out of one activity. Lookups
 * by type go through a dictionary built from the same table. Every call runs the factories again,
 * so callers get new options translated with the translation they pass in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet
{
    public class ColumnOptions
    {


        /// <summary>
        /// The order of entries here is the order GetColumns(translation) returns. Tag columns
        /// split DisplayName on commas and trim each part. Tags returns every part and is the only
        /// multi-column entry, with headers "tag 1", "tag 2" and so on. Each level column picks one
        /// part by position: "Client, Project" gives "Project" for Level2Tag and nothing for
        /// Level3Tag. Day, Month and Year subtract DayStartShift from StartTime before taking the
        /// date, so they follow the shifted day boundary rather than midnight.
        /// </summary>
        private static readonly (ColumnType ColumnType, Func<ITranslation, ColumnOption> Factory)[] All = new(ColumnType, Func<ITranslation, ColumnOption>)[]
        {
            (ColumnType.Tags, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.allTags"),
                ColumnType = ColumnType.Tags,
                MultipleColumns = true,
                GetIndexName = i => translation.Translate("tag") + " " + i,
                Rows = a => a.DisplayName.Split(',').Select(s => s.Trim())
            }),
            (ColumnType.MainTag, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.firstLevelTags"),
                ColumnType = ColumnType.MainTag,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("tag") + " " + 1,
                Rows = a => a.DisplayName.Split(',').Select(s => s.Trim()).Take(1)
            }),
            (ColumnType.Level2Tag, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.secondLevelTags"),
                ColumnType = ColumnType.Level2Tag,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("tag") + " " + 2,
                Rows = a => a.DisplayName.Split(',').Select(s => s.Trim()).Skip(1).Take(1)
            }),
            (ColumnType.Level3Tag, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.thirdLevelTags"),
                ColumnType = ColumnType.Level3Tag,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("tag") + " " + 3,
                Rows = a => a.DisplayName.Split(',').Select(s => s.Trim()).Skip(2).Take(1)
            }),
            (ColumnType.Level4Tag, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.fourthLevelTags"),
                ColumnType = ColumnType.Level4Tag,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("tag") + " " + 4,
                Rows = a => a.DisplayName.Split(',').Select(s => s.Trim()).Skip(3).Take(1)
            }),
            (ColumnType.Notes, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.notes"),
                ColumnType = ColumnType.Notes,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("notes"),
                Rows = a => new List<object>
                {
                    a.Notes ?? ""
                },
            }),
            (ColumnType.Day, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.day"),
                ColumnType = ColumnType.Day,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("tagOptions.day"),
                Rows = a => new List<object>
                {
                    a.StartTime.Subtract(a.DayStartShift).ToDateOnly()
                },
            }),
            (ColumnType.Month, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.month"),
                ColumnType = ColumnType.Month,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("tagOptions.month"),
                Rows = a => new List<object>
                {
                    a.StartTime.Subtract(a.DayStartShift).GetMonthFirstDate().ToDateOnly()
                },
            }),
            (ColumnType.Year, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.year"),
                ColumnType = ColumnType.Year,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("tagOptions.year"),
                Rows = a => new List<object>
                {
                    (a.StartTime.Subtract(a.DayStartShift).Year)
                },
            }),
            (ColumnType.User, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.user"),
                ColumnType = ColumnType.User,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("tagOptions.user"),
                Rows = a => new List<object>
                {
                    a.User
                },
            }),
            (ColumnType.Device, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.device"),
                ColumnType = ColumnType.Device,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("tagOptions.device"),
                Rows = a => new List<object>
                {
                    a.Source
                },
            }),
            (ColumnType.Billable, translation => new ColumnOption
            {
                Name = translation.Translate("tagOptions.billable"),
                ColumnType = ColumnType.Billable,
                MultipleColumns = false,
                GetIndexName = _ => translation.Translate("tagOptions.billable"),
                Rows = a => new List<object>
                {
                    a.Labels.Contains(TagLabels.Billable, StringComparer.OrdinalIgnoreCase) ? translation.Translate("billable") : translation.Translate("notBillable")
                }
            })
        };


        /// <summary>
        /// ToDictionary throws if a ColumnType appears twice in All, and that failure happens when
        /// the type is first used. Each type must therefore appear only once.
        /// </summary>
        private static readonly Dictionary<ColumnType, Func<ITranslation, ColumnOption>> ByColumnType = All.ToDictionary(c => c.ColumnType, x => x.Factory);



        public static ColumnOption GetColumn(ColumnType columnType, ITranslation translation)
        {
            // The indexer throws KeyNotFoundException for a type that has no entry in All. It
            // returns a new option built with the given translation.
            return ByColumnType[columnType](translation);
        }

        public static ColumnOption[] GetColumns(ITranslation translation)
        {
            // Returns every column, in table order.
            return All.Select(c => c.Factory(translation)).ToArray();
        }

        public static ColumnOption[] GetColumns(ITranslation translation, params ColumnType[] columnTypeIds)
        {
            // Entries not in columnTypeIds are dropped, and the rest are sorted by their position
            // in the caller's array. For example, [Year, Tags] gives Year and then Tags. Filtering
            // walks All, so a type listed twice still gives one column. An empty argument gives an
            // empty array.
            return All.Where(c => columnTypeIds.Contains(c.ColumnType)).OrderBy(c => Array.IndexOf(columnTypeIds, c.ColumnType)).Select(c => c.Factory(translation)).ToArray();
        }
    }
}
