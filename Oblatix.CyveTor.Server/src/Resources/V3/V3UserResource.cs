using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Resources.V3
{
    /// <summary>
    /// User resource.
    /// </summary>
    public record V3UserResource(string Username, string DisplayName)
    {
        /// <summary>
        /// User's username.
        /// </summary>
        /// <remarks>
        /// This is user's identifier that is used for user validation. This is used in the user login page.
        /// In the system's UI, <see cref="DisplayName"/> should be used.
        /// </remarks>
        public string Username { get; init; } = Username;

        /// <summary>
        /// User's name.
        /// </summary>
        public string DisplayName { get; init; } = DisplayName;

        /// <summary>
        /// Returns user resource for specified user.
        /// </summary>
        public static V3UserResource? Create(ServerUser user)
        {
            // A missing user gives a null owner rather than an exception.
            if (user == null)
            {
                return null;
            }

            return new V3UserResource(user.Username, user.DisplayName);
        }
    }
}
