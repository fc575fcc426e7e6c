namespace Oblatix.CyveTor.Shared.AppSettings;

public enum Themes
{
    NotSet = 0,
    Light = 1,
    Dark = 2,
}
