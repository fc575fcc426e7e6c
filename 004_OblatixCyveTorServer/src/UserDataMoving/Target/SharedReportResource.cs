/*
 * Transfer shape that copies a shared report's id, hash, name, tag combinations and billable
 * filter type into a standalone resource.
 */
using Oblatix.CyveTor.Server.SharedReports;

namespace Oblatix.CyveTor.Server.UserDataMoving.Target
{
    public class SharedReportResource
    {
        public int Id { get; set; }

        public string Hash { get; set; }

        public string Name { get; set; }

        public string[] TagCombinations { get; set; }

        public int BillableFilterType { get; set; }

        /// <summary>
        /// Fields are copied one for one. The TagCombinations array reference is shared with the
        /// source object, not cloned.
        /// </summary>
        public static SharedReportResource Create(SharedReport sharedReport)
        {
            return new SharedReportResource
            {
                Id = sharedReport.Id,
                Hash = sharedReport.Hash,
                Name = sharedReport.Name,
                TagCombinations = sharedReport.TagCombinations,
                BillableFilterType = sharedReport.BillableFilterType
            };
        }
    }
}
