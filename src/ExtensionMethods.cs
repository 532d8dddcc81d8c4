using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Velviro.DataAccess
{
    // ReSharper disable once InconsistentNaming
    public static class ExtensionMethods
    {
        /// <summary>
        /// Values compared after lower-casing and trimming when extended parsing is on, e.g. " YES
        /// " is true.
        /// </summary>
        public static readonly List<string> TrueValueList = new List<string> { "y", "yes", "t", "1" };

        public static readonly List<string> FalseValueList = new List<string> { "n", "no", "f", "0" };

        public static int ToInt(this string strToInt, int defaultValue)
        {
            if (!Int32.TryParse(strToInt, out var nValue))
                nValue = defaultValue;
            return nValue;
        }


        public static bool ToBool(this string strToBool, bool defaultValue)
        {
            return ToBool(strToBool, defaultValue, false);
        }

        /// <summary>
        /// Converts strings to bools with more options.
        /// </summary>
        /// <param name="strToBool">strToBool</param>
        /// <param name="defaultValue">defaultValue</param>
        /// <param name="extendedValues">true to return true/false from a wider range of strings. See <see cref="TrueValueList"/> and <see cref="FalseValueList"/></param>
        /// <returns></returns>
        public static bool ToBool(this string strToBool, bool defaultValue, bool extendedValues)
        {
            return strToBool.ToNullableBool(defaultValue, extendedValues) ?? defaultValue;
        }

        public static bool? ToNullableBool(this string strToBool, bool? defaultValue, bool extendedValues)
        {
            if (extendedValues)
            {
                if (strToBool == null)
                    return defaultValue;

                // Empty or whitespace-only input returns defaultValue; unmatched text still falls
                // through to bool.TryParse, so "True" works in both modes.
                var lowerAndTrimmed = strToBool.ToLower().Trim();
                if (string.IsNullOrEmpty(lowerAndTrimmed))
                    return defaultValue;
                if (TrueValueList.Contains(lowerAndTrimmed))
                    return true;
                if (FalseValueList.Contains(lowerAndTrimmed))
                    return false;
            }
            // bool.TryParse accepts only "true" or "false" in any case; "1" and "yes" need
            // extendedValues.
            return bool.TryParse(strToBool, out var result) ?
                result : defaultValue;
        }

        public static DateTime ToDateTime(this string strToParse, DateTime defaultValue)
        {
            if (!DateTime.TryParse(strToParse, out var value))
                value = defaultValue;
            return value;
        }

        public static DateTime? ToNullableDateTime(this string strToParse, DateTime? defaultValue)
        {
            return DateTime.TryParse(strToParse, out var value) ? value : defaultValue;
        }

        public static float ToFloat(this string strToFloat, float defaultValue)
        {
            if (!float.TryParse(strToFloat, out var value))
                value = defaultValue;
            return value;
        }

        public static double ToDouble(this string strToDouble, double defaultValue)
        {
            if (!double.TryParse(strToDouble, out var value))
                value = defaultValue;
            return value;
        }

        /// <summary>
        /// The default culture name is not guarded, so an invalid defaultValue still throws.
        /// </summary>
        public static CultureInfo ToCultureInfo(this string strCulture, string defaultValue)
        {
            CultureInfo cultureInfo;
            try
            {
                cultureInfo = new CultureInfo(strCulture);
            }
            catch (Exception)
            {
                cultureInfo = new CultureInfo(defaultValue);
            }

            return cultureInfo;
        }


        /// <summary>
        /// Convert an Object to an int.
        /// Use this preferentially to any type-casting for Object to int.
        /// </summary>
        /// <param name="objToInt"></param>
        /// <param name="defaultValue"></param>
        /// <returns>int</returns>
        public static int ToInt(this object objToInt, int defaultValue)
        {
            // Parses the ToString() text instead of casting, so 3.7 (text "3.7") or a long beyond
            // Int32 gives defaultValue rather than a rounded or overflowing value.
            if (objToInt == null || !Int32.TryParse(objToInt.ToString(), out var nValue))
                nValue = defaultValue;
            return nValue;
        }

        /// <summary>
        /// Convert an Object to an int?
        /// </summary>
        /// <param name="objToInt"></param>
        /// <returns>int?</returns>
        public static int? ToNullableInt(this object objToInt)
        {
            // Null and DBNull give null, but unparsable text gives -1, not null.
            if (objToInt == null || objToInt == DBNull.Value) return null;
            return objToInt.ToInt(-1);
        }

        /// <summary>
        /// Convert an Object to a bool.
        /// Use this preferentially to any type-casting for Object to bool.
        /// </summary>
        /// <param name="objToBool"></param>
        /// <param name="defaultValue"></param>
        /// <returns>bool</returns>
        public static bool ToBool(this object objToBool, bool defaultValue)
        {
            return ToBool(objToBool, defaultValue, false);
        }

        /// <summary>
        /// Converts strings to bools with more options.
        /// </summary>
        /// <param name="objToBool">objToBool</param>
        /// <param name="defaultValue"> default value to be returned if the value cannot be converted</param>
        /// <param name="extendedValues">true to return true/false from a wider range of strings</param>
        /// <returns></returns>
        public static bool ToBool(this object objToBool, bool defaultValue, bool extendedValues)
        {
            // Null and DBNull give defaultValue; anything else is parsed from its ToString() text.
            return objToBool == null || Convert.IsDBNull(objToBool) ? defaultValue : objToBool.ToString().ToBool(defaultValue, extendedValues);
        }

        /// <summary>
        /// Truncates the string.
        /// </summary>
        /// <param name="value"> truncate</param>
        /// <param name="maxChars"> maximum number of characters </param>
        /// <returns></returns>
        public static string Truncate(this string value, int maxChars)
        {
            // maxChars must not be negative, or Substring throws.
            return value == null ? null : (value.Length <= maxChars ? value : value.Substring(0, maxChars));
        }

        /// <summary>
        /// The ellipsis is added after maxChars characters, so the result can be maxChars + 3 long,
        /// e.g. "abcdef" with 4 gives "abcd...".
        /// </summary>
        public static string TruncateWithEllipsis(this string value, int maxChars)
        {
            return value == null ? null :
                value.Length <= maxChars ? value :
                value.Substring(0, maxChars) + "...";
        }

        public static string ToStringOrDefault(this object objToStr, string defaultValue)
        {
            string strReturnVal;
            try
            {
                // A null object throws here and the catch returns defaultValue.
                strReturnVal = objToStr.ToString();
                if (string.IsNullOrEmpty(strReturnVal))
                {
                    strReturnVal = defaultValue;
                }
            }
            catch (Exception)
            {
                strReturnVal = defaultValue;
            }
            return strReturnVal;
        }

        /// <summary>
        /// Doubles single quotes for use inside a SQL string literal, e.g. O'Neil becomes O''Neil.
        /// </summary>
        public static string EncodeForSQL(this object objToStr, string defaultValue)
        {
            return objToStr.ToStringOrDefault(defaultValue).Replace("'", "''");
        }

        /// <summary>
        /// Convert an Object to a float.
        /// Use this preferentially to any type-casting for Object to float.
        /// </summary>
        /// <param name="objToFloat"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static float ToFloat(this object objToFloat, float defaultValue)
        {
            if (objToFloat == null || !float.TryParse(objToFloat.ToString(), out var value))
                value = defaultValue;
            return value;
        }
        /// <summary>
        /// Convert an Object to a double.
        /// Use this preferentially to any type-casting for Object to double.
        /// </summary>
        /// <param name="objToDouble"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static double ToDouble(this object objToDouble, double defaultValue)
        {
            if (objToDouble == null || !double.TryParse(objToDouble.ToString(), out var value))
                value = defaultValue;
            return value;
        }

        /// <summary>
        /// Convert an Object to a decimal.
        /// Use this preferentially to any type-casting for Object to decimal.
        /// </summary>
        /// <param name="objToDecimal"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static decimal ToDecimal(this object objToDecimal, decimal defaultValue)
        {
            if (objToDecimal == null || !decimal.TryParse(objToDecimal.ToString(), out var value))
                value = defaultValue;
            return value;
        }

        public static DateTime ToDateTime(this object objToParse, DateTime defaultValue)
        {
            // Unlike the other object converters, a null input throws NullReferenceException here.
            if (!DateTime.TryParse(objToParse.ToString(), out var value))
                value = defaultValue;
            return value;
        }

        public static DateTime? ToNullableDateTime(this object objToParse)
        {
            // Null and DBNull give null, as does text DateTime.TryParse rejects.
            if (objToParse == null || objToParse == DBNull.Value)
                return null;

            return DateTime.TryParse(objToParse.ToString(), out var value) ? value : (DateTime?) null;
        }
    }
}
