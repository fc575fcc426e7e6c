/*
 * Three modes for custom work time settings: ignore them, inherit them, or use custom values.
 */
namespace Oblatix.CyveTor.Server.Settings;

public enum CustomWorkTimeSetingsType
{
	Ignore,
	Inherit,
	Custom,
}
