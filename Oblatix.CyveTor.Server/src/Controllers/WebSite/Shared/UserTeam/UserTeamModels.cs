/*
 * Response shapes of the user/team endpoint; ids are sent as strings.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.UserTeam
{
    public class UserTeamModel
    {
        public UserViewModel[] Users { get; set; }
        public TeamViewModel[] Teams { get; set; }
    }

    public class UserViewModel
    {
        public string UserId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// UserTeamController leaves this empty unless the user has more than one visible device.
        /// </summary>
        public DeviceModel[] Devices  { get; set; }
    }

    public class DeviceModel
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public bool IsServerTagTimeline { get; set; }
    }

    public class TeamViewModel
    {
        public string TeamId { get; set; }
        public string Name { get; set; }
    }
}
