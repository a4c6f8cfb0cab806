/*
 * Extension helpers that map sex codes to gender words, convert between null and DBNull, turn
 * objects into trimmed strings, default nullables, name enum values and reach the innermost
 * exception.
 */
using System;
using System.Collections.Generic;

namespace QUABEBEX.SyncSide
{
    public static class Extensions
    {
        /// <summary>
        /// Matching ignores case and unmatched input comes back unchanged, e.g. "M" → "Male" and
        /// "X" → "X"; null throws from ToLower.
        /// </summary>
        public static string ConvertSLSexToGender(this string sex)
        {
            switch (sex.ToLower())
            {
                case "gaweca": return "Male";
                case "weca": return "Female";
                case "f": return "Female";
                case "m": return "Male";
                case "u": return "Unknown";
                case "": return "";
                default: return sex;
            }
        }

        public static object DbNullToNull(this object obj)
        {
            switch (obj)
            {
                case null:
                    return null;
                case DBNull db:
                    return null;
            }
            return obj;
        }

        public static string ToStringFromObject(this object obj)
        {
            if (obj == null) return "";
            var text = obj.ToString().Trim();
            // Trimmed text "[]" is treated as empty, e.g. " [] " → "".
            if (text == "[]") return "";
            return text;
        }

        public static object NullToDbNull(this object obj)
        {
            return obj ?? DBNull.Value;
        }

        public static bool IsDbNull(this object obj)
        {
            return obj is DBNull ;
        }

        public static T DefaultIfNull<T>(this Nullable<T> obj, T defaultValue = default(T)) where T : struct
        {
            return obj.HasValue ? obj.GetValueOrDefault() : defaultValue;
        }

        public static string EnumToString(this Enum obj)
        {
            // Enum.GetName returns null for a value that is not a named member.
            return Enum.GetName(obj.GetType(), obj);
        }

        public static Exception GetInnerException(this Exception ex)
        {
            var e = ex;
            // Walks down to the innermost exception and returns ex itself when it has no inner
            // exception.
            while (e.InnerException != null)
            {
                e = e.InnerException;
            }
            return e;
        }
    }
}
