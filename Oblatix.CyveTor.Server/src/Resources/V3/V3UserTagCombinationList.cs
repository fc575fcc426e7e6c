namespace Oblatix.CyveTor.Server.Resources.V3
{
    /// <summary>
    /// List of users and their tag combinations.
    /// </summary>
    public class V3UserTagCombinationList
    {
        /// <summary>
        /// List of users.
        /// </summary>
        public string[] Users { get; set; }

        /// <summary>
        /// List of tag combinations.
        /// </summary>
        public string[] TagCombinations { get; set; }

        /// <summary>
        /// Returns timeline user-tagCombination resource for specified user-tagCombination data.
        /// </summary>
        public static V3UserTagCombinationList Create(UserTagCombinationList tagCombinationList)
        {
            // The arrays are assigned as they are, not copied, so both objects share them.
            return new V3UserTagCombinationList {Users = tagCombinationList.Users, TagCombinations = tagCombinationList.TagCombinations};
        }
    }
}
