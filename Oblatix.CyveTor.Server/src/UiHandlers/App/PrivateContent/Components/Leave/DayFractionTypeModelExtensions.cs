/*
 * Maps leave day fractions between the leave domain type DayFractionType and the UI model type
 * DayFractionTypeModel, one to one for FullDay and HalfDay. Any other value throws
 * ArgumentOutOfRangeException. A nullable overload passes null through and sends every other value
 * to the plain mapping.
 */
using System;
using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public static class DayFractionTypeModelExtensions
{
    public static DayFractionTypeModel? ToDayFractionTypeModel(this DayFractionType? dayDuration)
    {
        // Null stays null, so an absent fraction is never turned into whatever the enum's default
        // value maps to.
        return dayDuration is null ? null : ToDayFractionTypeModel(dayDuration.GetValueOrDefault());
    }

    public static DayFractionTypeModel ToDayFractionTypeModel(this DayFractionType dayFractionType)
    {
        return dayFractionType switch
        {
            DayFractionType.FullDay => DayFractionTypeModel.FullDay,
            DayFractionType.HalfDay => DayFractionTypeModel.HalfDay,
            _ => throw new ArgumentOutOfRangeException(nameof(dayFractionType), dayFractionType, null)
        };
    }

    public static DayFractionType ToDayFractionType(this DayFractionTypeModel dayFractionType)
    {
        return dayFractionType switch
        {
            DayFractionTypeModel.FullDay => DayFractionType.FullDay,
            DayFractionTypeModel.HalfDay => DayFractionType.HalfDay,
            _ => throw new ArgumentOutOfRangeException(nameof(dayFractionType), "Invalid day duration")
        };
    }
}
