/*
 * Immutable selectable user whose Key joins id and type; with id 7 it is "7;1", since the type is
 * always 1.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Teams
{
	public class User
	{
		public User(int userId, string name, bool isSelected)
		{
			this.UserId = userId;
			this.Name = name;
			this.IsSelected = isSelected;
			this.UserType = 1;

			// Built after UserType is set, so the key includes it.
			this.Key = $"{UserId};{UserType}";
		}

		public string Key { get; private set; }

		public string Name { get; private set; }

		public int UserId { get; private set; }

		public int UserType { get; private set; }

		public bool IsSelected { get; private set; }
	}
}
