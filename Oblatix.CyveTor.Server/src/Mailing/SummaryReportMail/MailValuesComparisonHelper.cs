/*
 * Compares two optional values and reduces the outcome to a three-way ComparisonResult. The
 * non-nullable overload lifts both arguments to nullable and delegates, so both paths share one
 * ordering.
 */
using System;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public static class MailValuesComparisonHelper
{
    public static ComparisonResult CompareValues<T>(T value1, T value2) where T : struct, IComparable<T>
        => CompareValues((T?)value1, (T?)value2);

    public static ComparisonResult CompareValues<T>(T? value1, T? value2) where T : struct, IComparable<T>
    {
        // A missing value ranks below any present value and two missing values are equal, so
        // (null, 5) gives Smaller and (5, null) gives Bigger.
        if (value1 == null && value2 == null)
        {
            return ComparisonResult.Equal;
        }

        if (value1 == null)
        {
            return ComparisonResult.Smaller;
        }

        if (value2 == null)
        {
            return ComparisonResult.Bigger;
        }

        // Only the sign of CompareTo is used, so (3, 10) and (3, 4) both yield Smaller.
        int compareResult = value1.Value.CompareTo(value2.Value);

        if (compareResult < 0)
        {
            return ComparisonResult.Smaller;
        }

        if (compareResult > 0)
        {
            return ComparisonResult.Bigger;
        }

        return ComparisonResult.Equal;
    }
}
