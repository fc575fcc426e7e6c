/*
 * Plain view models for the usage report's category breakdown. A CategoriesReportViewModel holds
 * the category rows and a flag saying whether any categories are defined.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage
{
    public class GroupInfo
    {
        public string Title { get; set; }
    }

    public class CategoryReportViewModel
    {
        public int DisplayKeyId { get; set; }
        /// <summary>
        /// Recomputed from DisplayName on each read, so it throws while DisplayName is null.
        /// </summary>
        public string DisplayKey => DisplayName.ToLower();
        public string DisplayName { get; set; }
        public string Color { get; set; }

        public double TotalHours { get; set; }
        public double HourPercentage { get; set; }
    }

    public class CategoriesReportViewModel
    {
        public bool CategoriesDefined { get; set; }
        public CategoryReportViewModel[] Categories { get; set; }
    }
}
