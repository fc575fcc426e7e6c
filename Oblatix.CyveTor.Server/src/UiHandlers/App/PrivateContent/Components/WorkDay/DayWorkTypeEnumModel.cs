/*
 * Kind of day in the UI model: a work day, a work-free day, or a weekend.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

public enum DayWorkTypeEnumModel
{
	WorkDay,
	WorkFreeDay,
	Weekend,
}
