using System;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport.Updaters
{
    public class MsSqlActivityReportDbVersionUpdater_2_5_0_0 : SqlActivityReportDbVersionUpdater_2_5_0_0
    {
        public MsSqlActivityReportDbVersionUpdater_2_5_0_0(string upgradeScript) : base(upgradeScript)
        {
        }

        protected override string GetActivitySql(ActivityQuery query)
        {
            // When only active activities are wanted, a null IsActive still counts as active.
            var activityFilter = query.OnlyActive ? "and (IsActive = 1 or IsActive is null) " : "";

            // ActivityId breaks ties, so "top 1" is stable. EndLocTime sorts descending to return
            // the activity that ends last.
            var activityOrder = query.Order switch
            {
                ActivityOrder.StartLocTime => "StartLocalTime, ActivityId",
                ActivityOrder.EndLocTime => "EndLocalTime desc, ActivityId desc",
                _ => throw new ArgumentOutOfRangeException(nameof(query.Order), query.Order, null)
            };
            
            return
               "select top 1 ActivityId, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, IsActive "+
               "from Ar_Activity where Reportid = @ReportId " + activityFilter + 
               "order by " + activityOrder + " ";
        }
        
        /// <summary>
        /// A cross apply runs the inner top-N once for each timeline row, so every report
        /// contributes at most sampleSize activities.
        /// </summary>
        protected override string GetActivitiesSql(IDatabaseQueryable queryable, int sampleSize, ActivityOrder activityOrder)
        {
            // Despite its name, this holds the order by expression used for the inner select.
            var activityFilter = activityOrder switch
            {
                ActivityOrder.StartLocTime => "a.StartLocalTime",
                ActivityOrder.EndLocTime => "a.EndLocalTime desc",
                _ => throw new ArgumentOutOfRangeException(nameof(activityOrder), activityOrder, null)
            };
            
            return 
               "select l.* from Ar_Timeline t cross apply (" +
               $"  select top {sampleSize} a.ReportId, a.ActivityId, a.StartLocalTime, a.StartUtcTime, " +
               "         a.EndLocalTime, a.EndUtcTime, a.IsActive " +
               "  from Ar_Activity a " +
               " where a.ReportId = t.ReportId order by " + activityFilter + ") l";
        }
    }
}
