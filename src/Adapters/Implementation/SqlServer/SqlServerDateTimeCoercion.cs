/*
 * Clamps DateTime values into the range a SQL Server column of the given DbType can hold. Coerce
 * always returns a value, while CoerceNullable first turns a DateTime.MinValue input into null
 * through IsMinValue and otherwise clamps the same way. Date and DateTime share one upper bound
 * but differ in the lower one. DateTime2 passes through unchanged, and any other DbType throws.
 */
using System;
using System.Data;

namespace Calsafen.ETL.Lib.Adapters.Implementation.SqlServer;

public static class SqlServerDateTimeCoercion
{
    //SQL Server datetime does not handle dates earlier than 1st Jan 1753, so values are coerced into the supported range
    private static readonly DateTime MinDateTime = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime MinDate = new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// DateTime comparison ignores Kind, so bounds are checked by ticks alone. A value later on the
    /// last day, such as 9999-12-31 15:00, is clamped to midnight of that day, and every clamped
    /// result carries Kind Utc whatever the input's Kind.
    /// </summary>
    private static readonly DateTime MaxDateTime = new DateTime(9999, 12, 31, 0, 0, 0, DateTimeKind.Utc); // not really, but good enough for most cases

    public static DateTime? CoerceNullable(this DateTime dateTime, DbType targetDatabaseType)
    {
        switch (targetDatabaseType)
        {
            case DbType.Date:
                // A MinValue input means no value here and becomes null instead of being clamped,
                // so default(DateTime) yields null.
                if (dateTime.IsMinValue())
                    return default;

                if (dateTime < MinDate)
                    return MinDate;

                if (dateTime > MaxDateTime)
                    return MaxDateTime;

                return dateTime;

            case DbType.DateTime:
                if (dateTime.IsMinValue())
                    return default;

                // Example: 1700-06-01 is earlier than MinDateTime, so 1753-01-01 00:00 UTC is
                // returned.
                if (dateTime < MinDateTime)
                    return MinDateTime;

                if (dateTime > MaxDateTime)
                    return MaxDateTime;

                return dateTime;

            case DbType.DateTime2:
                return dateTime;

            default:
                throw new ArgumentOutOfRangeException(nameof(targetDatabaseType), targetDatabaseType, null);
        }
    }

    public static DateTime Coerce(this DateTime dateTime, DbType targetDatabaseType)
    {
        switch (targetDatabaseType)
        {
            case DbType.Date:
                if (dateTime < MinDate)
                    return MinDate;

                if (dateTime > MaxDateTime)
                    return MaxDateTime;

                return dateTime;

            case DbType.DateTime:
                if (dateTime < MinDateTime)
                    return MinDateTime;

                if (dateTime > MaxDateTime)
                    return MaxDateTime;

                return dateTime;

            case DbType.DateTime2:
                return dateTime;

            default:
                throw new ArgumentOutOfRangeException(nameof(targetDatabaseType), targetDatabaseType, null);
        }
    }

    private static bool IsMinValue(this DateTime a)
    {
        // Unspecified values, which share MinValue's Kind, are compared directly. A Utc value
        // skips conversion and is checked by ticks, so a Utc value with zero ticks also counts as
        // the minimum.
        if (a.Kind == DateTime.MinValue.Kind) return a <= DateTime.MinValue;

        // For non-utc compare to MinValue we have to make sure they are at same offset,
        // so better to just compare by ticks after ToUniversalTime
        if (a.Kind != DateTimeKind.Utc) a = a.ToUniversalTime();
        return a.Ticks <= DateTime.MinValue.Ticks;
    }
}
