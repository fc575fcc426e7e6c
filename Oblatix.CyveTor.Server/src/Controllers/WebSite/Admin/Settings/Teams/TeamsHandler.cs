/*
 * Holds two plain models for team editing: the outcome of adding users to a group, and a
 * selectable user entry.
 */
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Hosting;
using System.Linq.Expressions;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Users;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Configuration;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Teams;

public class TeamsHandler_AddUsers {
	public string[] MissingUsers { get; set; }
	public int      NoOfInsertedUsers { get; set; }
	public int      GroupId         { get; set; }
}

public class User {
	public string Key        { get; private set; }
	public string Name       { get; private set; }
	public int    UserId     { get; private set; }
	public int    UserType   { get; private set; }
	public bool   IsSelected { get; private set; }

	/// <summary>
	/// UserType is fixed at 1, so Key is the id plus that constant; for example, user 42 gives
	/// 42;1. Properties can be set only here.
	/// </summary>
	public User(int userId, string name, bool isSelected) {
		UserId     = userId;
		Name       = name;
		IsSelected = isSelected;
		UserType   = 1;
		Key        =  $"{UserId};{UserType}";
	}
}
