/*
 * Lists the five results an add-administrator operation can report, from Created through to
 * AlreadyExists.
 */
namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

public enum AddAdministratorResult
{
	Created,
	InvalidUsername,	
	InvalidPassword,
	NotFound,
	AlreadyExists,	
}
