/*
 * Holds two string arrays, users and tag combinations, with no behaviour.
 */
namespace Oblatix.CyveTor.Server.Resources
{
    public class UserTagCombinationList
    {
        public string[] Users { get; set; }
        
        public string[] TagCombinations { get; set; }
    }
}
