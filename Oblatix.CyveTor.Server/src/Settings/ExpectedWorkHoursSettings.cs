/*
 * Expected work hours with an on/off switch, plus a variant whose hours may be null.
 */
namespace Oblatix.CyveTor.Server.Settings;

public record ExpectedWorkHoursSettings(bool Enabled, double Hours);

public record NullableExpectedWorkHoursSettings(bool Enabled, double? Hours);
