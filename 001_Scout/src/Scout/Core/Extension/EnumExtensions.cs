/*
 * Converts an int or a member-name string to enum type T through System.Enum's ToObject and Parse.
 */
using System;

namespace Scout.Core.Extension
{
    public static class EnumExtensions
    {
        public static T ToEnum<T>(this int val)
        {
            return (T)Enum.ToObject(typeof(T), val);
        }

        public static T ToEnum<T>(this string val)
        {
            return (T)Enum.Parse(typeof(T), val);
        }
    }
}
