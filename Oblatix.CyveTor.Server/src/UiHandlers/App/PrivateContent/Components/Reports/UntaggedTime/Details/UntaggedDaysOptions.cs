/*
 * Which days the untagged time details show: all days, or only days with untagged time.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime.Details;

public enum UntaggedDaysOptions
{
	All,
	WithUntaggedTime,
}
