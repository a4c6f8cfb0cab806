using System;
using System.Linq;

namespace Cyrebex.SyncSide
{
    public static class Extensions
    {
        /// <summary>
        /// Matching is case-insensitive. Unmatched values come back unchanged in their original
        /// case, and null throws at ToLower.
        /// </summary>
        public static string ConvertSLSexToGender(this string sex)
        {
            string newVal = sex.ToLower();

            switch(newVal)
            {
                case "gaweca":
                    return "Male";
                case "weca":
                    return "Female";
                case "f":
                    return "Female";
                case "m":
                    return "Male";
                case "u":
                    return "Unknown";
                case "":
                    return "";
                default:
                    break;
            }
            return sex;
        }

        /// <summary>
        /// Gets nulls from object in a Database Object
        /// </summary>
        /// <param name="obj">The obj to extend</param>
        /// <returns></returns>
        public static object DbNullToNull(this object obj)
        {
            switch (obj)
            {
                case DBNull _:
                    return null;
            }
            return obj;
        }

        /// <summary>
        /// Null and the empty JSON array text "[]" both become "". Other values are trimmed.
        /// </summary>
        public static string ToStringFromObject(this object obj)
        {
            if (obj == null) return "";
            string val = obj.ToString().Trim();
            if (val == "[]") return "";
            return val; 
        }


        /// <summary>
        /// Gets the db null.
        /// </summary>
        /// <param name="obj">The obj to extend</param>
        /// <returns></returns>
        public static object NullToDbNull(this object obj)
        {
            return obj ?? DBNull.Value;
        }

        /// <summary>
        /// Checks to see if the object is DBNull.
        /// </summary>
        /// <param name="obj">The obj to extend</param>
        /// <returns></returns>
        public static bool IsDbNull(this object obj)
        {
            return obj is DBNull;
        }



        /// <summary>
        /// this method is used on nullable types to return default values if they are null
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj">The obj to extend</param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static T DefaultIfNull<T>(this T? obj, T defaultValue = default(T)) where T : struct
        {
            return obj ?? defaultValue;
        }

        /// <summary>
        /// Converts enum to string.
        /// </summary>
        /// <param name="obj">The obj to be converted.</param>
        /// <returns></returns>
        public static string EnumToString(this Enum obj)
        {
            // Enum.GetName returns null for a value with no named member, such as a combination of
            // flags.
            return Enum.GetName(obj.GetType(), obj);
        }

        /// <summary>
        /// Deep digs an Exception to get the base Exception
        /// </summary>
        /// <param name="ex">The exception to dig into.</param>
        /// <returns>An Exception</returns>
        public static Exception GetInnerException(this Exception ex)
        {
            // Returns the innermost exception. ex must not be null.
            Exception fEx = ex;
            while (fEx.InnerException != null)
            {
                fEx = fEx.InnerException;
            }

            return fEx;
        }


    }
}
