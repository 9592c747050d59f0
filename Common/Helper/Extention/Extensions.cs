/*
 * Extension helpers that turn ints into enums, ticks into dates and enums into ints, join arrays
 * into comma lists, and read a unit's UMsAttribute.
 */
using System;
using System.Linq;
using System.Reflection;
using Common.Enum;

namespace Common.Helper.Extention
{
    // Inside namespace Common, "Enum" is the namespace Common.Enum: System.Enum is written in full.
    public static class IntExtender
    {
        public static T ToEnum<T>(this int value) where T : struct, System.Enum
        {
            // Enum.ToObject accepts any number, so a value with no named member still returns: it
            // is that number typed as T.
            return (T)System.Enum.ToObject(typeof(T), value);
        }

        public static T? ToEnumOrNull<T>(this int? value) where T : struct, System.Enum
        {
            return value.HasValue ? value.Value.ToEnum<T>() : (T?)null;
        }
    }

    public static class EnumExtender
    {
        public static int ToInt(this EntryType value) => (int)value;

        // Undefined units count as non-weight units.
        public static UMsAttribute GetUMsAttribute(this UMs value)
        {
            // The field is looked up by value.ToString(). An undefined number prints as its
            // digits, matches no field and gives null, hence the fallback.
            var field = typeof(UMs).GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
            return field?.GetCustomAttribute<UMsAttribute>() ?? new UMsAttribute();
        }
    }

    public static class StringExtender
    {
        public static bool IsNullOrEmpties(this string value) => string.IsNullOrWhiteSpace(value);

        public static string ToStringable<T>(this T[] values)
        {
            // A null array gives an empty string, and null elements print as 'null': {1, null}
            // gives '1, null'.
            return values == null ? "" : string.Join(", ", values.Select(v => v?.ToString() ?? "null"));
        }
    }

    public static class DateExtender
    {
        /// <summary>
        /// Ticks outside DateTime's range throw, and the result's Kind is Unspecified.
        /// </summary>
        public static DateTime ToDateTime(this long ticks) => new DateTime(ticks);

        public static DateTime? ToDatetimeOrNull(this long? ticks) => ticks.HasValue ? new DateTime(ticks.Value) : (DateTime?)null;
    }
}
