/*
 * Says whether a leave entry covers a full day or half a day.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public enum DayFractionTypeModel
{
	FullDay,
	HalfDay,
}
